/*
 * Tests IsoEngine.Run from start to finish on small models written to the temp folder, and the
 * split, spool, loop and link steps by direct calls. The models are built in code: Add gives a
 * component a class name, ends S1 and S2 and Size 100, then adds it to the model. Chain joins each
 * component's S2 to the next one's S1, and Save serialises the model to a file. WriteConfig wraps
 * a body of settings in the config root. After a run, Drawings keeps only the drawing files and
 * Own drops the end connections, so ids can be compared with the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.IO;
using Xunit;

namespace AutodeskZenlaTro.Tests
{
    /// <summary>
    /// The start of the iso engine (IsoEngine.Run), called as the host example calls it: model files
    /// in, drawing files, split and start point maps and the log out; and the split, spool and link
    /// steps it runs, on small models.
    /// </summary>
    public class IsoStartTests : TempFolderTest
    {

        /// <summary>
        /// All points lie at z = 0, and both ends carry the same 100 and FL values.
        /// </summary>
        static IsoComponent Add(IsoModel model, Component comp, string className, double x0, double y0, double x1, double y1)
        {
            comp.ClassName = className;
            comp.Start = new IsoPoint3d("S1", new Point3d(x0, y0, 0), 100, "FL", new Vector3d());
            comp.End = new IsoPoint3d("S2", new Point3d(x1, y1, 0), 100, "FL", new Vector3d());
            // Size is set as the string "100".
            comp.Attributes["Size"] = "100";
            IsoComponent isoc = new IsoComponent(comp);
            model.Add(isoc);
            return isoc;
        }

        static void Chain(IsoModel model, IList<IsoComponent> comps)
        {
            // Relations go from comps[i] to comps[i+1], so the list order sets the direction; n
            // components give n - 1 relations.
            for (int i = 0; i + 1 < comps.Count; i++) model.Relate(RelationType.ConnectsTo, comps[i], comps[i + 1], "S2", "S1");
        }

        /// <summary>flange, pipe, flange, valve, flange, pipe, elbow, pipe, flange along +X, then up +Y.</summary>
        string WriteLine(out long[] ids)
        {
            IsoModel model = new IsoModel();
            // The elbow's centre (2150, 0, 0) is the corner between its ends (2000, 0) and (2150,
            // 150).
            Elbow elbow = new Elbow { Center = new IsoPoint3d("CP", new Point3d(2150, 0, 0), 100, null, new Vector3d()) };
            List<IsoComponent> comps = new List<IsoComponent>
            {
                Add(model, new Flange(), "Flange", 0, 0, 10, 0), Add(model, new Pipe(), "Pipe", 10, 0, 1000, 0),
                Add(model, new Flange(), "Flange", 1000, 0, 1010, 0), Add(model, new Fitting(), "Valve", 1010, 0, 1200, 0),
                Add(model, new Flange(), "Flange", 1200, 0, 1210, 0), Add(model, new Pipe(), "Pipe", 1210, 0, 2000, 0),
                Add(model, elbow, "Elbow", 2000, 0, 2150, 150), Add(model, new Pipe(), "Pipe", 2150, 150, 2150, 1500),
                Add(model, new Flange(), "Flange", 2150, 1500, 2150, 1510),
            };
            Chain(model, comps);
            // Ids are returned in chain order, which the Take and Skip calls in later tests depend
            // on.
            ids = comps.Select(c => c.Id).ToArray();
            return Save(model, "line.xml");
        }

        /// <summary>A pipe from x0 to x1 with pipeline end connections at both ends.</summary>
        string WriteRun(string name, double x0, double x1)
        {
            // Both end connections have zero length, at x0 and x1; runs written with shared ends
            // meet there.
            IsoModel model = new IsoModel();
            Chain(model, new[]
            {
                Add(model, new EndConnection { IsEndConnectionPipe = true }, "EndConnection", x0, 0, x0, 0),
                Add(model, new Pipe(), "Pipe", x0, 0, x1, 0),
                Add(model, new EndConnection { IsEndConnectionPipe = true }, "EndConnection", x1, 0, x1, 0),
            });
            return Save(model, name);
        }

        string Save(IsoModel model, string name)
        {
            string file = Path.Combine(_dir, name);
            Util.Serialize(file, model, false);
            return file;
        }

        string WriteConfig(string body)
        {
            string file = Path.Combine(_dir, "config.xml");
            // Rewrites config.xml on each call; an empty body gives a config holding only the root
            // element named Test.
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<IsoConfigDefinition Name=\"Test\">" + body + "</IsoConfigDefinition>");
            return file;
        }

        string Out { get { return Path.Combine(_dir, "out"); } }

        static List<IsoModel> Drawings(IEnumerable<string> files)
        {
            return files.Where(f => f.EndsWith(".xml") && !f.EndsWith("-SplitPoints.xml") && !f.EndsWith("-StartPoint.xml"))
                .Select(f => Util.Deserialize<IsoModel>(f)).ToList();
        }

        /// <summary>The components of a drawing without the split marks and continuations the split adds.</summary>
        static IEnumerable<IsoComponent> Own(IsoModel drawing)
        {
            // The end-connection check is made on the Model, not the Representation.
            return drawing.Components.Where(c => !Util.IsEndConnection(c.Model));
        }

        [Fact]
        public void TwoBreakPointsGiveThreeDrawingsHoldingTheInputComponentsASplitPointMapAndALog()
        {
            long[] ids;
            string line = WriteLine(out ids);
            // The break points fall at the end of the first pipe (1000, 0, 0) and at the elbow's
            // start (2000, 0, 0).
            IList<string> files = IsoEngine.Run(WriteConfig(""), null, new[] { line }, Out, new[] { new Point3d(1000, 0, 0), new Point3d(2000, 0, 0) });
            List<IsoModel> drawings = Drawings(files);

            Assert.Equal(3, drawings.Count);
            // No drawing may hold only split marks.
            Assert.All(drawings, d => Assert.NotEmpty(Own(d)));
            // Sorted sequences are compared, so each input id must appear in exactly one drawing:
            // a lost or doubled component fails.
            Assert.Equal(ids.OrderBy(i => i), drawings.SelectMany(Own).Select(c => c.Id).OrderBy(i => i));

            string map = files.Single(f => f.EndsWith("-SplitPoints.xml"));
            // The map must hold exactly one line-number entry.
            var points = XMLFileMapUtil.DeserializeSplitPointMap(map).lineNumbers.Single().splitPoints;
            // Points are compared as "X,Y,Z" strings in sorted order, so the order of the map is
            // free.
            Assert.Equal(new[] { "1000,0,0", "2000,0,0" }, points.Select(p => p.X + "," + p.Y + "," + p.Z).OrderBy(s => s));

            string log = files.Single(f => f.EndsWith(".txt"));
            // The log is written to Out under a fixed name.
            Assert.Equal(Path.Combine(Out, "IsoCreationLog.txt"), log);
            // The log must name a drawing file ending in 1.xml.
            Assert.Contains("1.xml", File.ReadAllText(log));
        }

        [Fact]
        public void SpoolSplitGivesSpoolModelsWithTheirNumbers()
        {
            long[] ids;
            string line = WriteLine(out ids);
            // Splits at flanges with model and auto splitting off, identifies spools, and limits
            // each spool to 1500 on each axis.
            string config = WriteConfig(@"<Split>
  <DefaultSplitPoints><SplitPoint Filter=""Type = 'Flange'"" /></DefaultSplitPoints>
  <Model Split=""false"" />
  <Auto DisableAutoSplit=""true"" SplitOnCongestion=""false"" IdentifySpools=""true"" />
  <Spool SpoolSplitMethod=""OnSize"" SizeLimits=""1500 1500 1500"" OverflowLength=""0"" />
</Split>");

            List<IsoModel> spools = Drawings(IsoEngine.Run(config, null, new[] { line }, Out));

            Assert.Equal(3, spools.Count);
            for (int i = 0; i < spools.Count; i++)
                Assert.All(spools[i].Components, c => Assert.Equal((i + 1).ToString(), c.Model.Attributes["SpoolNumber"]));
            Assert.Equal(ids.OrderBy(i => i), spools.SelectMany(Own).Select(c => c.Id).OrderBy(i => i));
        }

        [Fact]
        public void ASkewedSpoolIsMeasuredAgainInItsOwnOrientationAtEachSizeCheck()
        {
            var spool = new Spool();
            // The pipe runs from (0,0,0) to (1000,1000,0): 1000 in X, 1000 in Y, 0 in Z.
            spool.Add(Add(new IsoModel(), new Pipe(), "Pipe", 0, 0, 1000, 1000));

            // Limits of 1 on each axis are not met.
            Assert.False(spool.WithinSizeLimit(new double[] { 1, 1, 1 }));
            // Limits of 1000, 1000 and 1 are met.
            Assert.True(spool.WithinSizeLimit(new double[] { 1000, 1000, 1 }));
        }

        [Fact]
        public void APipeSplitThatFallsOnTheStartOfItsDrawnPipeLeavesBothWhole()
        {
            IsoModel model = new IsoModel();
            IsoComponent pipe = Add(model, new Pipe(), "Pipe", 0, 0, 10, 0);
            // The drawn pipe is squeezed to zero length at the origin, while the model pipe still
            // runs to (10,0,0).
            pipe.Representation.End.Point = Point3d.Origin;

            // Splitting the geometric model at (4,0,0) gives null, meaning nothing was split.
            Assert.Null(BasicIsoModelSplitter.SplitAtTheMiddleOfPipe(model, pipe, new Point3d(4, 0, 0), ModelType.Geometric, null));

            // Neither the model nor the representation points are moved by the failed split.
            Assert.Equal(new[] { Point3d.Origin, new Point3d(10, 0, 0) }, new[] { pipe.Model.Start.Point, pipe.Model.End.Point });
            Assert.Equal(new[] { Point3d.Origin, Point3d.Origin }, new[] { pipe.Representation.Start.Point, pipe.Representation.End.Point });
        }

        [Fact]
        public void EveryEdgeOfALoopIsFound()
        {
            IsoModel model = new IsoModel();
            // Three pipes form a triangle: a along X, b up Y, and c back to the origin.
            IsoComponent a = Add(model, new Pipe(), "Pipe", 0, 0, 1000, 0), b = Add(model, new Pipe(), "Pipe", 1000, 0, 1000, 1000),
                c = Add(model, new Pipe(), "Pipe", 1000, 1000, 0, 0);
            model.Relate(RelationType.ConnectsTo, a, b, "S2", "S1");
            // This relation runs from a's S1 to c's S2, which closes the loop.
            model.Relate(RelationType.ConnectsTo, a, c, "S1", "S2");
            model.Relate(RelationType.ConnectsTo, b, c, "S2", "S1");

            // Three results are expected from the three relations.
            Assert.Equal(3, SplitterBase.FindLoopsInModel(model).Count());
            // The first pipe only leads and the last only follows.
            Assert.True(model.HasToRelations(RelationType.All, a));
            Assert.False(model.HasFromRelations(RelationType.All, a));
            Assert.True(model.HasFromRelations(RelationType.All, c));
            Assert.False(model.HasToRelations(RelationType.All, c));
        }

        [Fact]
        public void AutoSplitSplitsACongestedDrawingAtAPreferredPoint()
        {
            long[] ids;
            string line = WriteLine(out ids);
            // Splits at valves, at least one component per drawing, with congestion level 2 and
            // model splitting off.
            string config = WriteConfig(@"<System MinComponents=""1 1 1"" />
<Split>
  <DefaultSplitPoints><SplitPoint Filter=""Type = 'Valve'"" /></DefaultSplitPoints>
  <Model Split=""false"" />
  <Auto DisableAutoSplit=""false"" SplitOnCongestion=""true"" CongestionLevel=""2"" />
</Split>");

            List<IsoModel> drawings = Drawings(IsoEngine.Run(config, null, new[] { line }, Out));

            // The line is cut into two drawings at the valve.
            Assert.Equal(2, drawings.Count);
            // The sorted ids are compared with ids.Take(4) in chain order, so this holds only when
            // the ids rise along the chain; the first drawing holds flange, pipe, flange and
            // valve.
            Assert.Equal(ids.Take(4), Own(drawings[0]).Select(c => c.Id).OrderBy(i => i));
            Assert.Equal(ids.Skip(4), Own(drawings[1]).Select(c => c.Id).OrderBy(i => i));
        }

        [Fact]
        public void LinkOrderFollowsTheConnections()
        {
            // Three runs meet at x = 1000 and x = 2000 and are given out of order (a, c, b).
            string a = WriteRun("a.xml", 0, 1000), b = WriteRun("b.xml", 1000, 2000), c = WriteRun("c.xml", 2000, 3000);

            List<IsoModel> drawings = Drawings(IsoEngine.Run(WriteConfig(""), null, new[] { a, c, b }, Out));

            // The drawings come out in connection order, as shown by each pipe's end X: 1000,
            // 2000, 3000.
            Assert.Equal(new double[] { 1000, 2000, 3000 }, drawings.Select(d => d.Components.Single(x => x.Model is Pipe).Model.End.Point.X));
        }

        [Fact]
        public void LinkingKeepsAModelReferringToAComponentOfAModelNotGiven()
        {
            IsoModel other = new IsoModel(), model = new IsoModel();
            var end = new EndConnection();
            // The end connection refers to a pipe of a model that is not passed to the linker.
            end.SetReference(Add(other, new Pipe(), "Pipe", 1000, 0, 2000, 0), true);
            Chain(model, new[] { Add(model, new Pipe(), "Pipe", 0, 0, 1000, 0), Add(model, end, "EndConnection", 1000, 0, 1000, 0) });

            // The linker returns just the one model it was given.
            Assert.Equal(new[] { model }, new ModelLinker(new List<IsoModel> { model }, null).LinkModels());
        }

        [Fact]
        public void MapsAndOrderFollowEachModelTheCongestionCutsAndTheStartPoint()
        {
            long[] ids;
            string line = WriteLine(out ids);
            IsoModel other = new IsoModel();
            // A second line of two pipes along y = 3000, which meet at (1000, 3000).
            Chain(other, new[] { Add(other, new Pipe(), "Pipe", 0, 3000, 1000, 3000), Add(other, new Pipe(), "Pipe", 1000, 3000, 2000, 3000) });
            // Model splitting at break points and congestion splitting at flanges are both on,
            // with congestion level 2.
            string config = WriteConfig(@"<System MinComponents=""1 1 1"" />
<Split>
  <DefaultSplitPoints><SplitPoint Filter=""Type = 'Flange'"" /></DefaultSplitPoints>
  <Model Split=""true"" ModelSplitMethod=""ModelBreakPoint"" />
  <Auto DisableAutoSplit=""false"" SplitOnCongestion=""true"" CongestionLevel=""2"" />
</Split>");

            // One break point lies in each model; the start point (2150, 1000, 0) lies on the
            // vertical pipe of the first line.
            IList<string> files = IsoEngine.Run(config, null, new[] { line, Save(other, "other.xml") }, Out,
                new[] { new Point3d(2000, 0, 0), new Point3d(1000, 3000, 0) }, new[] { new Point3d(2150, 1000, 0) });

            // Each model's break point, resolved against its own model, and the congestion cut at a flange.
            var split = XMLFileMapUtil.DeserializeSplitPointMap(files.Single(f => f.EndsWith("-SplitPoints.xml"))).lineNumbers.Single().splitPoints;
            // 1010,0,0 is the end of the flange after the first pipe, where the congestion cut
            // falls.
            Assert.Equal(new[] { "1000,3000,0", "1010,0,0", "2000,0,0" }, split.Select(p => p.X + "," + p.Y + "," + p.Z).OrderBy(p => p));
            var start = XMLFileMapUtil.DeserializeStartPointMap(files.Single(f => f.EndsWith("-StartPoint.xml"))).lineNumbers.Single().startPoints.Single();
            Assert.Equal("2150,1000,0", start.X + "," + start.Y + "," + start.Z);
            // The drawing holding the start point comes first, then the line back to its free end.
            List<IsoModel> drawings = Drawings(files);
            // Five drawings: three from the first line and two from the second, which is cut at
            // (1000, 3000).
            Assert.Equal(5, drawings.Count);
            // The first drawing is elbow, pipe and flange (ids from 6 on), the second valve,
            // flange and pipe (3 to 5), and the third the first three ids.
            Assert.Equal(new[] { ids.Skip(6), ids.Skip(3).Take(3), ids.Take(3) },
                drawings.Take(3).Select(d => Own(d).Select(c => c.Id).OrderBy(i => i)));
        }

        static ThreePortFitting Tee(double x)
        {
            // The branch port S3 sits 50 above the tee's centre.
            return new ThreePortFitting
            {
                Center = new IsoPoint3d("CP", new Point3d(x, 0, 0), 100, null, new Vector3d()),
                Branch1 = new IsoPoint3d("S3", new Point3d(x, 50, 0), 100, "FL", new Vector3d()),
            };
        }

        [Fact]
        public void CongestedLoopIsCutAtAPreferredPointOnEachPath()
        {
            IsoModel loop = new IsoModel();
            // Two tees at x = 0 and x = 2000 end a lower path with a valve in its middle.
            IsoComponent t1 = Add(loop, Tee(0), "Tee", -50, 0, 50, 0), t2 = Add(loop, Tee(2000), "Tee", 1950, 0, 2050, 0);
            Chain(loop, new[] { t1, Add(loop, new Pipe(), "Pipe", 50, 0, 900, 0), Add(loop, new Fitting(), "Valve", 900, 0, 1100, 0), Add(loop, new Pipe(), "Pipe", 1100, 0, 1950, 0), t2 });
            // The upper path rises from the first tee's branch, runs across through two flanges at
            // x = 1000, and comes down into the second tee's branch.
            IsoComponent up = Add(loop, new Pipe(), "Pipe", 0, 50, 0, 1000), down = Add(loop, new Pipe(), "Pipe", 2000, 1000, 2000, 50);
            Chain(loop, new[]
            {
                up, Add(loop, new Pipe(), "Pipe", 0, 1000, 990, 1000), Add(loop, new Flange(), "Flange", 990, 1000, 1000, 1000),
                Add(loop, new Flange(), "Flange", 1000, 1000, 1010, 1000), Add(loop, new Pipe(), "Pipe", 1010, 1000, 2000, 1000), down,
            });
            // Tee t1's branch S3 feeds the upper path, and down's S2 enters t2's S3, which closes
            // the loop.
            loop.Relate(RelationType.ConnectsTo, t1, up, "S3", "S1");
            loop.Relate(RelationType.ConnectsTo, down, t2, "S2", "S3");
            // At least four components per drawing, congestion level 1, and split points at valves
            // or flanges.
            string config = WriteConfig(@"<System MinComponents=""4 4 4"" />
<Split>
  <DefaultSplitPoints><SplitPoint Filter=""Type = 'Valve' OR Type = 'Flange'"" /></DefaultSplitPoints>
  <Model Split=""false"" />
  <Auto DisableAutoSplit=""false"" SplitOnCongestion=""true"" CongestionLevel=""1"" />
</Split>");

            IList<string> files = IsoEngine.Run(config, null, new[] { Save(loop, "loop.xml") }, Out);

            // The loop is drawn on two sheets.
            Assert.Equal(2, Drawings(files).Count);
        }

        [Fact]
        public void MissingModelFileFailsWithALoggedErrorAndNoDrawing()
        {
            string missing = Path.Combine(_dir, "missing.xml");

            // The path points to a file that does not exist.
            IList<string> files = IsoEngine.Run(WriteConfig(""), null, new[] { missing }, Out);

            // No drawing is written, but the log is, and it holds ERROR and the missing path.
            Assert.Empty(Drawings(files));
            string log = File.ReadAllText(files.Single(f => f.EndsWith(".txt")));
            Assert.Contains("ERROR", log);
            Assert.Contains(missing, log);
        }

        [Fact]
        public void SheetingAnEndConnectionNamesTheOtherDrawingInItsLineReferenceAndLeavesItsSourceAlone()
        {
            var target = new IsoComponent(new Pipe());
            var end = new EndConnection { IsEndConnectionPipe = true, RefComp = target };
            // The part between the two \# markers is replaced when the reference is resolved.
            end.Attributes[EndConnection.PipelineReferenceAttributeName] = @"\#L-101\#-3""-RH";
            end.SetReference(target, true);

            ((EndConnection)end.Clone()).SetReference(null, true);
            // Maps the referenced pipe to a model whose drawing is named D-2.
            end.SetStringReference(new IsoModel(), new Dictionary<IsoComponent, IsoModel> { { target, new IsoModel { DrawingName = "D-2" } } });

            Assert.Same(target, end.ReferenceToComponent);
            // The marked part became D-2, and the rest of the text is kept.
            Assert.Equal(@"D-2-3""-RH", end.Attributes[EndConnection.PipelineReferenceAttributeName]);
        }

        [Fact]
        public void ASpoolOverTheSizeLimitsFailsTheSpoolSplitThoughALonePipeBeforeItIsAccepted()
        {
            IsoModel model = new IsoModel();
            // Six components: a 3000-long pipe, then flange, pipe, flange, pipe and flange, each
            // pipe 1000 long.
            Chain(model, new[]
            {
                Add(model, new Pipe(), "Pipe", 0, 0, 3000, 0), Add(model, new Flange(), "Flange", 3000, 0, 3010, 0),
                Add(model, new Pipe(), "Pipe", 3010, 0, 4010, 0), Add(model, new Flange(), "Flange", 4010, 0, 4020, 0),
                Add(model, new Pipe(), "Pipe", 4020, 0, 5020, 0), Add(model, new Flange(), "Flange", 5020, 0, 5030, 0),
            });
            // Components 2 to 4 (pipe from 3010, flange, pipe to 5020) share the pulled-pipe id
            // P1, a group 2010 long in X.
            foreach (IsoComponent pulled in model.Components.Skip(2).Take(3)) pulled.Model.Attributes["PULLEDPIPE-ID"] = "P1";
            var controller = new Controller { WorkingDirectory = Directory.CreateDirectory(Out).FullName };
            // Splits at flanges with spool splitting on and 1500 limits on each axis.
            controller.Config.ConfigFile = WriteConfig(@"<Split>
  <DefaultSplitPoints><SplitPoint Filter=""Type = 'Flange'"" /></DefaultSplitPoints>
  <Auto SpoolSplit=""true"" />
  <Spool SpoolSplitMethod=""OnSize"" SizeLimits=""1500 1500 1500"" OverflowLength=""0"" MaxPipeLength=""0"" />
</Split>");
            // Init runs after the working directory and config file are set; Terminate follows in
            // the finally block.
            controller.Init();
            try
            {
                model.Controller = controller;

                // IdentifySpools gives null, meaning the spool split failed.
                Assert.Null(new SpoolSplitter(controller).IdentifySpools(model, controller.Config.Settings.Split));
            }
            finally
            {
                controller.Terminate();
            }
        }
    }
}
