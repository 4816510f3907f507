/*
 * Tests for the Controller's configuration loading, IsoModel XML serialization and transforms, and
 * dimension settings merge and copy. Each test works in the folder held in _dir. Config tests
 * build a Controller with NewController, call Init, and always call Terminate in a finally block.
 * Model tests build a small IsoModel with Add, then save it and read it back, or transform it. The
 * dimension tests parse XML strings with Read and check that Merge and the copy constructor keep
 * values.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using Xunit;

// The engine's Controller changes the process's current directory and shared tolerances: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutodeskZenlaTro.Tests
{
    /// <summary>
    /// 002: a style file loaded through the Controller's ConfigService, a merge of dimension
    /// settings, and an IsoModel round trip through its XML form, a save and a transform.
    /// </summary>
    public class IsoConfigAndModelTests : TempFolderTest
    {
        /// <summary>
        /// Both themes name a filter rather than giving one. The FieldFilter fills its template
        /// placeholders in order from the space-separated Fields. So "2 4" yields "Size = '2' OR
        /// Size = '4'", which the test checks against the second theme.
        /// </summary>
        const string StyleXml =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<IsoConfigDefinition Name=""TestStyle"" Version=""2"">
  <Output Overwrite=""false"" />
  <View Scheme=""SEIsometric"">
    <Schemes>
      <Scheme Name=""SEIsometric"" Direction=""1 -1 1"" />
      <Scheme Name=""NWIsometric"" Direction=""-1 1 1"" />
    </Schemes>
  </View>
  <Themes>
    <Theme Name=""Pipes"" Filter=""PipesOnly"">
      <Symbols Placeholder=""Placeholder"" />
    </Theme>
    <Theme Name=""Small"" Filter=""SmallSizes"" />
  </Themes>
  <Filters>
    <Filter Name=""PipesOnly"" Value=""ClassName = 'Pipe'"" />
    <FieldFilter Name=""SmallSizes"" Template=""Size = '{0}' OR Size = '{1}'"" Fields=""2 4"" />
  </Filters>
</IsoConfigDefinition>";

        /// <summary>
        /// The working directory, config file and overrides must all be set before Init, which
        /// reads the file. Overrides may be null, as the missing-file test passes.
        /// </summary>
        Controller NewController(string configFile, IsoConfigOverrides overrides)
        {
            Controller controller = new Controller();
            controller.WorkingDirectory = _dir;
            controller.Config.ConfigFile = configFile;
            controller.Config.Overrides = overrides;
            return controller;
        }

        [Fact]
        public void ConfigFileIsLoadedWithNamedFiltersExpandedAndOverridesApplied()
        {
            File.WriteAllText(Path.Combine(_dir, "style.xml"), StyleXml);
            // A relative file name resolves against the working directory.
            Controller controller = NewController("style.xml",
                new IsoConfigOverrides { ViewSchemeName = "NWIsometric", OverwriteIfExisting = true });
            try
            {
                // After Init, the overrides win over the file. The scheme NWIsometric replaces
                // SEIsometric, and Overwrite false becomes true.
                controller.Init();
                IsoConfigDefinition settings = controller.Config.Settings;

                Assert.Equal("TestStyle", settings.Name);
                Assert.Equal(new[] { "Pipes", "Small" }, settings.Themes.Select(t => t.Name));
                Assert.Equal("ClassName = 'Pipe'", settings.Themes[0].Filter);
                Assert.Equal("Size = '2' OR Size = '4'", settings.Themes[1].Filter);
                Assert.Equal("NWIsometric", settings.View.IsoScheme.Name);
                // The direction comes from the chosen scheme's "-1 1 1". It is compared with
                // IsEqualTo, which allows for tolerance, instead of exact equality.
                Assert.True(settings.View.Direction.IsEqualTo(new Vector3d(-1, 1, 1)));
                Assert.True(settings.Output.Overwrite);
            }
            finally
            {
                controller.Terminate();
            }
        }

        [Fact]
        public void MissingConfigFileFailsInit()
        {
            // An absolute path to a file that was never written, so the relative resolution
            // through the working directory plays no part.
            Controller controller = NewController(Path.Combine(_dir, "missing.xml"), null);
            try
            {
                // A failed Init must leave the controller uninitialized and with no settings.
                // Terminate is still called afterwards.
                Assert.Throws<FileLoadException>(() => controller.Init());
                Assert.False(controller.IsInitialized);
                Assert.Null(controller.Config.Settings);
            }
            finally
            {
                controller.Terminate();
            }
        }

        /// <summary>
        /// The start point is named S1 and the end S2. The relations in the round-trip test refer
        /// to these names.
        /// </summary>
        static IsoComponent Add(IsoModel model, Component comp, Point3d start, Point3d end)
        {
            comp.Start = new IsoPoint3d("S1", start, 0, null, new Vector3d());
            comp.End = new IsoPoint3d("S2", end, 0, null, new Vector3d());
            IsoComponent isoc = new IsoComponent(comp);
            model.Add(isoc);
            return isoc;
        }

        [Fact]
        public void IsoModelRoundTripsThroughXml()
        {
            IsoModel model = new IsoModel();
            // The three components form a chain: a ends where the pipe starts, and the pipe ends
            // where b starts.
            IsoComponent a = Add(model, new Fitting(), new Point3d(-1, 0, 0), new Point3d(0, 0, 0));
            IsoComponent pipe = Add(model, new Pipe(), new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            IsoComponent b = Add(model, new Fitting(), new Point3d(10, 0, 0), new Point3d(10, 2.5, 0));
            // Each connection joins the source's S2 end to the target's S1 start, matching the
            // shared points above.
            model.Relate(RelationType.ConnectsTo, a, pipe, "S2", "S1");
            model.Relate(RelationType.ConnectsTo, pipe, b, "S2", "S1");

            string file = Path.Combine(_dir, "model.xml");
            Util.Serialize(file, model, false);
            IsoModel copy = Util.Deserialize<IsoModel>(file);

            // Ids are sorted on both sides, so the order in which the copy lists its components
            // does not matter.
            Assert.Equal(model.Components.Select(c => c.Id).OrderBy(i => i), copy.Components.Select(c => c.Id).OrderBy(i => i));
            foreach (IsoComponent original in model.Components)
            {
                IsoComponent read = copy.FindComponentById(original.Id);
                Assert.IsType(original.Model.GetType(), read.Model);
                Assert.IsType(original.Representation.GetType(), read.Representation);
                Assert.Equal(original.Model.Start.Point, read.Model.Start.Point);
                Assert.Equal(original.Model.End.Point, read.Model.End.Point);
                Assert.Equal(original.Model.Start.Name, read.Model.Start.Name);
                Assert.Equal(original.Representation.End.Point, read.Representation.End.Point);
            }

            // Each relation becomes a "sourceId:point-targetId:point" string. Both sides are
            // sorted, so the order of relations is not compared.
            var relations = copy.FindRelations(RelationType.ConnectsTo).Cast<Connection<IsoComponent>>()
                .Select(r => r.Source.Id + ":" + r.SourcePointName + "-" + r.Target.Id + ":" + r.TargetPointName)
                .OrderBy(s => s);
            Assert.Equal(new[] { a.Id + ":S2-" + pipe.Id + ":S1", pipe.Id + ":S2-" + b.Id + ":S1" }.OrderBy(s => s), relations);

            // An attribute list holding only white space reads as empty, and what follows it is still read.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<Attributes />", "<Attributes>\n    </Attributes>"));
            // All three components must still be read after the attribute list that follows the
            // edited one.
            Assert.Equal(3, Util.Deserialize<IsoModel>(file).Components.Count());
        }

        [Fact]
        public void SavingAModelIntoAMissingFolderFails()
        {
            // The save goes into a subfolder that does not exist and is expected to throw rather
            // than create it.
            Assert.Throws<DirectoryNotFoundException>(() => Util.Serialize(Path.Combine(_dir, "missing", "model.xml"), new IsoModel(), false));
        }

        [Fact]
        public void TransformingAModelTurnsItsAnnotationTextsWithIt()
        {
            IsoModel model = new IsoModel();
            // The text is positioned at (1,0,0) and points along the X axis.
            var text = new AnnotationText("TAG") { Position = new IsoPoint3d(new Point3d(1, 0, 0)), DirectionVector = Vector3d.XAxis };
            IsoComponent anno = Add(model, text, new Point3d(1, 0, 0), new Point3d(1, 0, 0));

            // A quarter turn about Z through the origin maps (1,0,0) to (0,1,0) and the X axis to
            // the Y axis. The next assertions check both values.
            model.TransformBy(ModelType.Representation, Matrix3d.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin));

            var turned = (AnnotationText)anno.Representation;
            // The actual value is put into the failure message, because IsEqualTo only reports
            // true or false.
            Assert.True(turned.Position.Point.IsEqualTo(new Point3d(0, 1, 0)), "position " + turned.Position.Point);
            Assert.True(turned.DirectionVector.IsEqualTo(Vector3d.YAxis), "direction " + turned.DirectionVector);
        }

        static T Read<T>(string xml)
        {
            // The string is encoded as UTF-8 into a memory stream, which is disposed once
            // deserialization returns.
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))) return Util.Deserialize<T>(stream);
        }

        [Fact]
        public void MergingADimensionOverlayKeepsTheValveOperatorSettingsItLeavesOut()
        {
            // The base sets only the valve operator dimension, as Dimensioned with operator text
            // OP.
            var dims = Read<IsoDimensionConfig>("<IsoDimensionConfig><ValveOperatorDimension DimensionType='Dimensioned'><Dimensioned OperatorTxt='OP' /></ValveOperatorDimension></IsoDimensionConfig>");

            // The overlay sets only Enabled. The assertions expect the base's valve operator
            // settings to survive the merge.
            dims.Merge(Read<IsoDimensionConfig>("<IsoDimensionConfig Enabled='true' />"));

            Assert.True(dims.Enabled);
            Assert.Equal(ValveOperatorDimension.Dimensioned, dims.ValveOperatorDimension.DimensionType);
            Assert.Equal("OP", dims.ValveOperatorDimension.Dimensioned.OperatorTxt);
        }

        [Fact]
        public void CopyingADimensionConfigKeepsItsAnchorPointsWhole()
        {
            // The xsi:type attribute selects the DimensionAnchorPoint type for the exclusion,
            // which the assertion below confirms.
            var dims = Read<IsoDimensionConfig>(@"<IsoDimensionConfig xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><DimensionTypes><DimensionType Name='T'>
<Exclusions><Exclusion xsi:type='DimensionAnchorPoint' Name='Valve' IsLocatingPoint='true' ConnectionType='FL' /></Exclusions>
<PropertyChangeAnchorPoints><PropertyChangeAnchorPoint Name='Piping' Global='true' PropertyName='Size' /></PropertyChangeAnchorPoints>
</DimensionType></DimensionTypes></IsoDimensionConfig>");

            // The copy constructor is checked to keep the subtype and every field of both anchor
            // points.
            IsoDimensionType copy = new IsoDimensionConfig(dims).DimensionTypes.Single();

            var exclusion = Assert.IsType<DimensionAnchorPoint>(copy.Exclusions.Single());
            Assert.Equal(new object[] { "Valve", true, "FL" }, new object[] { exclusion.Name, exclusion.IsLocatingPoint, exclusion.ConnectionType });
            PropertyChangeAnchorPoint change = copy.PropertyChangeAnchorPoints.Single();
            // GlobalSpecified is expected to be true together with Global, since the attribute was
            // present in the XML.
            Assert.Equal(new object[] { "Piping", true, true, "Size" }, new object[] { change.Name, change.Global, change.GlobalSpecified, change.PropertyName });
        }
    }
}
