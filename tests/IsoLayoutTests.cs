/*
 * Runs the sample's config, model, drawing template and symbol library through IsoEngine.Run or
 * IsoModelLayout and checks the drawings that come out. The constructor copies the sample into a
 * new folder for each test, so Config can rewrite config.xml in place. It also makes a host
 * services object current, and Dispose clears it again. To test for free space, each pipe and each
 * annotation's MText box is projected into the plane of View, then segment crossings and box
 * overlaps are checked. Other tests build a Controller through InitController, or call
 * WhiteSpaceGrid, WhiteSpaceManager and EntityFactoryService directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using Xunit;
using IsoDimension = Autodesk.ZenlaTro.Iso.Data.Dimension;

namespace AutodeskZenlaTro.Tests
{
    /// <summary>
    /// Through the start: the layout of each drawing of the example's sample (the sample's
    /// config, model, drawing template and symbol library), with the CAD host stand-in current.
    /// </summary>
    public class IsoLayoutTests : TempFolderTest
    {
        /// <summary>
        /// Two break points, passed to every IsoEngine.Run call made through Run; the first test
        /// expects three drawings from them.
        /// </summary>
        static readonly Point3d[] BreakPoints = { new Point3d(1000, 0, 0), new Point3d(2000, 0, 0) };
        // The configured (default) view direction of the sample.
        static readonly Matrix3d View = Matrix3d.WorldToPlane(new Vector3d(1, -1, 1));

        /// <summary>
        /// Each test gets its own copy of the sample, so config and template edits made by one test
        /// never reach another.
        /// </summary>
        public IsoLayoutTests()
        {
            // The sample config names its files relative to the output folder "out" next to "sample".
            string sample = Path.Combine(_dir, "sample");
            Directory.CreateDirectory(sample);
            // Directory.GetFiles lists only the top level, so subfolders of the sample are not
            // copied.
            foreach (string f in Directory.GetFiles(FindSample())) File.Copy(f, Path.Combine(sample, Path.GetFileName(f)));
            // Set for every test and reset to null in Dispose, so one test's host object is never
            // seen by the next.
            HostApplicationServices.Current = new HostApplicationServices();
        }

        public override void Dispose()
        {
            HostApplicationServices.Current = null;
            base.Dispose();
        }

        static string FindSample()
        {
            // Walks up from the test binaries' folder one parent at a time; Parent is null at the
            // root, which ends the loop.
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string s = Path.Combine(d.FullName, "examples", "IsoExample", "sample");
                if (Directory.Exists(s)) return s;
            }
            // Reached only when no ancestor folder holds the sample.
            throw new DirectoryNotFoundException("examples/IsoExample/sample");
        }

        /// <summary>A controller on the sample config, initialized as IsoEngine.Run does.</summary>
        Controller InitController()
        {
            // CreateDirectory returns the existing folder when "out" is already there, so calling
            // this after Config edits is fine.
            var controller = new Controller { WorkingDirectory = Directory.CreateDirectory(Out).FullName };
            controller.Config.ConfigFile = Sample("config.xml");
            controller.EntityFactory = new EntityFactoryService(controller, false);
            // Init runs only after the config file and the 3D entity factory (false) are assigned;
            // every test that uses this calls Terminate in a finally block.
            controller.Init();
            return controller;
        }

        string Sample(string name) { return Path.Combine(_dir, "sample", name); }
        string Out { get { return Path.Combine(_dir, "out"); } }

        /// <summary>The sample config with one attribute text replaced.</summary>
        string Config(string from, string to)
        {
            // Reads the current file, so several Config calls build on one another's edits.
            string text = File.ReadAllText(Sample("config.xml"));
            // Fails the test if the sample no longer holds the text, rather than running an
            // unchanged config.
            Assert.Contains(from, text);
            // Replace changes every occurrence, not just the first.
            File.WriteAllText(Sample("config.xml"), text.Replace(from, to));
            return Sample("config.xml");
        }

        List<IsoModel> Run(string config)
        {
            // The null argument and the single model file match how the host example calls the
            // engine.
            IList<string> files = IsoEngine.Run(config, null, new[] { Sample("model.xml") }, Out, BreakPoints);
            // Keeps only drawing models: the split-point map, the start-point map and non-XML
            // output such as the log are dropped.
            return files.Where(f => f.EndsWith(".xml") && !f.EndsWith("-SplitPoints.xml") && !f.EndsWith("-StartPoint.xml"))
                .Select(f => Util.Deserialize<IsoModel>(f)).ToList();
        }

        /// <summary>
        /// The log file name is not set here; it comes from the engine's run in Out.
        /// </summary>
        string Log() { return File.ReadAllText(Path.Combine(Out, "IsoExample.log")); }

        /// <summary>
        /// Projects a world point into the view plane and drops the depth.
        /// </summary>
        static Point2d InView(Point3d p) { Point3d v = p.TransformBy(View); return new Point2d(v.X, v.Y); }

        /// <summary>The drawn box of a text annotation in the drawing plane (at the given text height).</summary>
        static Extents3d Box(AnnotationText anno, double height = 0.2)
        {
            // The MText is placed by the annotation's own transform first and then projected by
            // View; in the other order the box would be projected before it is placed.
            var text = new MText { Contents = anno.Content, Attachment = anno.Align, TextHeight = height };
            text.TransformBy(anno.Transform);
            text.TransformBy(View);
            return text.GeometricExtents;
        }

        static bool Overlap(Extents3d a, Extents3d b)
        {
            // The inequalities are strict, so boxes that only share an edge do not count: with
            // a.Max.X = 2 and b.Min.X = 2, the test 2 < 2 fails.
            return a.MinPoint.X < b.MaxPoint.X && b.MinPoint.X < a.MaxPoint.X && a.MinPoint.Y < b.MaxPoint.Y && b.MinPoint.Y < a.MaxPoint.Y;
        }

        /// <summary>Whether the segment a-b runs through the box (clipped against its four sides).</summary>
        static bool Crosses(Point2d a, Point2d b, Extents3d e)
        {
            // Clips the segment as parameters t in [0, 1]: t0 is the latest entry into the box and
            // t1 the earliest exit.
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            // p and q pair up per side (left, right, bottom, top): q is how far a lies inside that
            // side, and p is the rate the segment leaves it.
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - e.MinPoint.X, e.MaxPoint.X - a.X, a.Y - e.MinPoint.Y, e.MaxPoint.Y - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to a side misses the box if it starts outside that side, and
                // is not limited by it otherwise.
                if (p[i] == 0) { if (q[i] < 0) return false; continue; }
                double r = q[i] / p[i];
                // A negative p means the segment enters across this side, which can raise t0; a
                // positive p means it exits, which can lower t1.
                if (p[i] < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
                // Example: a=(0,0), b=(10,0), box x 4..6, y -1..1. Left gives t0=0.4, right gives
                // t1=0.6, and the two sides parallel to the segment have q=1, so t0 ≤ t1 and it
                // crosses; touching a corner (t0 = t1) also counts.
                if (t0 > t1) return false;
            }
            return true;
        }

        /// <summary>Every text annotation of the drawing lies off the pipes' lines and off the others.</summary>
        static void AssertInFreeSpace(IsoModel drawing, double height = 0.2)
        {
            // Only Pipe representations count as lines; other components are not tested for
            // crossings here.
            var pipes = drawing.Components.Where(c => c.Representation is Pipe).Select(c => c.Representation).ToList();
            var boxes = new List<Extents3d>();
            // Each annotation is checked against the pipes and against the boxes added before it,
            // so each pair of annotations is compared once.
            foreach (AnnotationText anno in drawing.Components.Select(c => c.Representation).OfType<AnnotationText>())
            {
                Extents3d box = Box(anno, height);
                Assert.False(pipes.Any(p => Crosses(InView(p.Start), InView(p.End), box)), anno.Content + " lies on a pipe");
                Assert.False(boxes.Any(b => Overlap(b, box)), anno.Content + " lies on another annotation");
                boxes.Add(box);
            }
        }

        [Fact]
        public void EachAnnotationOfTheSampleIsPlacedInFreeSpace()
        {
            // Optimisation is switched off, so this checks the placement made without the search.
            List<IsoModel> drawings = Run(Config("AnnotationOptimization Enabled=\"true\"", "AnnotationOptimization Enabled=\"false\""));

            // The two BreakPoints cut the sample into three drawings.
            Assert.Equal(3, drawings.Count);
            // The four annotations start on their pipe or valve; each drawing keeps its own.
            Assert.Equal(4, drawings.Sum(d => d.Components.Count(c => c.Representation is AnnotationText)));
            Assert.All(drawings, d => AssertInFreeSpace(d));
        }

        [Fact]
        public void OptimisationSearchesAndKeepsTheAnnotationsInFreeSpace()
        {
            // Debug logging is turned on so the optimiser writes the "Final severity" line checked
            // below; optimisation stays as the sample has it.
            List<IsoModel> drawings = Run(Config("<Logging LogLevel=\"Info\" />", "<Logging LogLevel=\"Debug\" />"));

            Assert.Contains("Final severity", Log());
            Assert.Equal(4, drawings.Sum(d => d.Components.Count(c => c.Representation is AnnotationText)));
            Assert.All(drawings, d => AssertInFreeSpace(d));
        }

        [Fact]
        public void TagsOfALinePastTheDrawingAreaAreAllPlacedInTheirTemplateTextStyle()
        {
            // A drawing area that starts left of and below the line, which runs past its right edge.
            Config("Origin=\"-50 -900\" Width=\"2700\"", "Origin=\"-300 -600\" Width=\"1200\"");
            // Turns on detailed logging for the run.
            Config("StopEarlyThreshold=\"100\"", "StopEarlyThreshold=\"100\" LogDetails=\"1\"");
            // The pipe and valve tags take the template's text style Tall, twice the default text height.
            Config("<AnnotationSchemes>", "<AnnotationStyles><AnnotationStyle Name=\"Tag\" TextStyle=\"Tall\" /></AnnotationStyles><AnnotationSchemes>");
            // Every annotation scheme written with Enabled="true" LeaderStyle gets the Tag style,
            // since Replace hits each occurrence.
            string config = Config("Enabled=\"true\" LeaderStyle", "AnnotationStyle=\"Tag\" Enabled=\"true\" LeaderStyle");
            // Adds the Tall text style, height 0.4, to the template copy, so the style named in
            // the config resolves.
            File.WriteAllText(Sample("Iso.dwt"), File.ReadAllText(Sample("Iso.dwt")).Replace("</drawing>", "<textStyle name=\"Tall\" height=\"0.4\" /></drawing>"));

            List<IsoModel> drawings = Run(config);

            // The log must not report any value as NOT SET.
            Assert.DoesNotContain("NOT SET", Log());
            Assert.Equal(4, drawings.Sum(d => d.Components.Count(c => c.Representation is AnnotationText)));
            // Boxes are measured at 0.4 to match the Tall style, not at the default 0.2.
            Assert.All(drawings, d => AssertInFreeSpace(d, 0.4));
        }

        [Fact]
        public void TagsOfALineLargerThanTheDrawingAreaBothWaysAreAllPlaced()
        {
            // The line overruns the area in width and height, so the annotation scale is lowered below the default.
            Config("Origin=\"-50 -900\" Width=\"2700\" Height=\"950\"", "Origin=\"0 -300\" Width=\"300\" Height=\"200\"");
            List<IsoModel> drawings = Run(Config("StopEarlyThreshold=\"100\"", "StopEarlyThreshold=\"100\" LogDetails=\"1\""));

            Assert.DoesNotContain("NOT SET", Log());
            Assert.All(drawings, d => AssertInFreeSpace(d));
        }

        [Fact]
        public void DimensionTextOnAPipeIsPlacedOffIt()
        {
            Controller controller = InitController();
            try
            {
                IsoModel model = Util.Deserialize<IsoModel>(Sample("model.xml"));
                model.Controller = controller;
                // Picks the one dimension whose ribbon plane Y axis is shorter than 0.01; Single
                // fails the test unless exactly one matches.
                IsoComponent dimComp = model.Components.Single(c => c.Representation is IsoDimension && ((IsoDimension)c.Representation).RibbonPlane.YAxis.Length < 0.01);
                var dim = (IsoDimension)dimComp.Representation;
                // The pipe ends are projected before layout; later they serve as the reference for
                // the moved text.
                Point2d a = InView(dim.Start), b = InView(dim.End);
                var first = (RotatedDimension)controller.EntityFactory.AsEntities(dim).Single().Entity;
                var parts = new DBObjectCollection();
                first.Explode(parts);
                // The exploded MText's actual height sets the tolerance: half of it decides
                // whether the text counts as on the pipe.
                double textHeight = parts.OfType<MText>().Single().ActualHeight;
                Assert.True(new LineSegment2d(a, b).GetDistanceTo(InView(first.TextPosition)) < textHeight / 2, "text starts on the pipe");

                IsoModel laidOut = new IsoModelLayout(controller).Layout(model);

                // Looked up by Id, because Layout returns a model that need not be the input
                // instance.
                dim = (IsoDimension)laidOut.FindComponentById(dimComp.Id).Representation;
                // Layout must have marked the text position as overridden, not just left it where
                // the dimension put it.
                Assert.True(dim.TextPositionOverride);
                Assert.True(new LineSegment2d(a, b).GetDistanceTo(InView(dim.TextPosition)) > textHeight / 2, "text placed off the pipe");
            }
            finally
            {
                controller.Terminate();
            }
        }

        [Fact]
        public void AnOptimisationThatAcceptsNoMoveKeepsTheModel()
        {
            // With zero iterations the optimiser has no moves to accept.
            Config("Iterations=\"200\"", "Iterations=\"0\"");
            Controller controller = InitController();
            try
            {
                IsoModel model = Util.Deserialize<IsoModel>(Sample("model.xml"));
                model.Controller = controller;

                // Layout returns the very same instance, not a copy, when nothing was moved.
                Assert.Same(model, new IsoModelLayout(controller).Layout(model));
            }
            finally
            {
                controller.Terminate();
            }
        }

        [Fact]
        public void APointPastTheRightEdgeOfTheFreeSpaceGridIsOutOfBoundsAndTaken()
        {
            // The grid spans x 0..9 and y 0..4 in a 10 by 5 rectangle.
            var grid = new WhiteSpaceGrid(new System.Drawing.Rectangle(0, 0, 10, 5));
            bool outOfBounds = false;

            // x = 12 lies past the right edge; the call reports the position as taken and sets the
            // ref flag.
            Assert.True(grid.IsGridPositionTakenBy(new System.Drawing.Point(12, 2), ref outOfBounds, WSGridComponentType.BaseComponent));
            Assert.True(outOfBounds);
        }

        static IsoComponent Part(IsoModel model, Component comp, Point3d start, Point3d end)
        {
            // The ends are named S1 and S2, the names the Relate calls use to join parts.
            comp.Start = new IsoPoint3d("S1", start, 100, "FL", new Vector3d());
            comp.End = new IsoPoint3d("S2", end, 100, "FL", new Vector3d());
            var isoc = new IsoComponent(comp);
            model.Add(isoc);
            return isoc;
        }

        [Fact]
        public void ALineWithASkewedPipeStaysConnectedThroughTheConstraintEdits()
        {
            Controller controller = InitController();
            try
            {
                // Flange, pipe along X, elbow, pipe 30 degrees off X in plan, elbow, pipe along X, flange.
                Vector3d x = Vector3d.XAxis, d = x.RotateBy(Math.PI / 6, Vector3d.ZAxis);
                // Numbers: p1 = (10,0,0), p2 = (1000,0,0), elbow centre c3 = (1100,0,0). p3 and p4
                // lie 100 and 1100 along d from c3, the second elbow centre c5 is 100 further, and
                // the last pipe runs 1000 along X from c5 + 100X.
                Point3d p1 = new Point3d(10, 0, 0), p2 = p1 + 990 * x, c3 = p2 + 100 * x, p3 = c3 + 100 * d, p4 = p3 + 1000 * d, c5 = p4 + 100 * d, p5 = c5 + 100 * x, p6 = p5 + 1000 * x;
                var model = new IsoModel(controller);
                model.Units.Coordinates = new MeasurementInfo(true);
                var line = new[] { Part(model, new Flange(), Point3d.Origin, p1), Part(model, new Pipe(), p1, p2),
                    Part(model, new Elbow { Center = new IsoPoint3d("CP", c3, 100, "", new Vector3d()) }, p2, p3), Part(model, new Pipe(), p3, p4),
                    Part(model, new Elbow { Center = new IsoPoint3d("CP", c5, 100, "", new Vector3d()) }, p4, p5), Part(model, new Pipe(), p5, p6), Part(model, new Flange(), p6, p6 + 10 * x) };
                // Joins each part's S2 to the next part's S1, so the seven parts make six
                // connections in order.
                for (int i = 0; i + 1 < line.Length; i++) model.Relate(RelationType.ConnectsTo, line[i], line[i + 1], "S2", "S1");

                IsoModel laidOut = new IsoModelLayout(controller).Layout(model);

                // Every connection's source and target points must coincide in the representation
                // after layout.
                foreach (Connection<IsoComponent> c in laidOut.FindRelations(RelationType.ConnectsTo).OfType<Connection<IsoComponent>>())
                    Assert.True(((Point3d)c.GetSourcePoint(ModelType.Representation)).IsEqualTo((Point3d)c.GetTargetPoint(ModelType.Representation)), c.Source.Id + " - " + c.Target.Id + " come apart");
                Component skewed = laidOut.FindComponentById(line[3].Id).Representation;
                // The pipe laid in at 30 degrees off X is expected at 45 degrees after layout,
                // compared to six decimal places; GetAngleTo gives an unsigned angle.
                Assert.Equal(Math.PI / 4, x.GetAngleTo(skewed.Start.Point.GetVectorTo(skewed.End.Point)), 6);
            }
            finally
            {
                controller.Terminate();
            }
        }

        [Fact]
        public void FittingsAreDrawnAsTheirLibrarySymbolsOrThePlaceholder()
        {
            Controller controller = InitController();
            try
            {
                IsoModel model = Util.Deserialize<IsoModel>(Sample("model.xml"));
                // Finds the single fitting with the given symbol name and draws it; the cast fails
                // the test if the entity is not a block reference.
                Func<string, BlockReference> symbol = name => (BlockReference)controller.EntityFactory
                    .AsEntities(model.Components.Single(c => ((c.Representation as Fitting)?.SymbolName) == name).Representation).Single().Entity;

                Assert.Equal("GateValve", symbol("GateValve").Name);
                // BlindFlange is drawn with a block of another name, the placeholder named in the
                // test.
                Assert.Equal("JUSLSTA", symbol("BlindFlange").Name);
            }
            finally
            {
                controller.Terminate();
            }
            // The log is read after Terminate, and it must name the symbol that got the
            // placeholder.
            Assert.Contains("Symbol Name: BlindFlange", Log());
        }

        [Fact]
        public void AnAnnotationThatNeedsNoMirrorKeepsItsWholeDisplacement()
        {
            // The controller is never initialised; the call below needs no config.
            var controller = new Controller();
            var wsm = new WhiteSpaceManager(controller, new EntityFactoryService(controller, true), new EntityFactoryService(controller, false));
            // A geometry whose displacement is (1, 2, 0); the two flags passed are true and false.
            var geometry = new AnnotationGeometry(new Point3dCollection(), new List<Curve>(), null, true, false, 1, 1, new Vector3d(1, 2, 0));

            // Every argument other than the geometry and the two origins is null.
            Vector3d disp = wsm.MirrorAnnotation(null, geometry, Point3d.Origin, Point3d.Origin, null, null);

            Assert.True(disp.IsEqualTo(new Vector3d(1, 2, 0)), disp.ToString());
        }

        [Fact]
        public void ACloneOnANewDatabaseLeavesTheFactoriesOfItsSourceInPlaceWhenItEnds()
        {
            Controller controller = InitController();
            try
            {
                // Both factories share one new database, which the clone must not take from them.
                var factory2d = new EntityFactoryService(controller, true);
                var factory3d = new EntityFactoryService(controller, false);
                var db = new Database(true, true);
                factory2d.Database = factory3d.Database = db;
                var wsm = new WhiteSpaceManager(controller, factory2d, factory3d) { Model = new IsoModel(controller) };

                // Terminates the clone straight away; the source's factories must still hold db
                // afterwards.
                wsm.DeepClone(true).Terminate();

                Assert.Same(db, factory2d.Database);
                Assert.Same(db, factory3d.Database);
            }
            finally
            {
                controller.Terminate();
            }
        }
    }
}
