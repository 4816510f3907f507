/*
 * Builds a three-component run of two equal flanges joined by a pipe, serializes it to one or more
 * model files, writes a config whose BOM table scheme exports the Materials aggregated list, and
 * runs IsoEngine over those files. Run assembles the config from its arguments and returns only
 * the exported BOM files. Read splits the exported lines so each test can compare the header and
 * rows field by field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using Xunit;

namespace AutodeskZenlaTro.Tests
{
    /// <summary>
    /// Through the start (IsoEngine): the bill of materials of a drawing (flange, pipe, an
    /// equal flange) exported by its table scheme as Data.Table.ExportTable writes it.
    /// </summary>
    public class IsoTableExportTests : TempFolderTest
    {

        /// <summary>
        /// Lays the component along X from x0 to x1 with ports S1 and S2. It gets a Size of 100, so
        /// the two flanges match in every listed column and aggregate into a single row.
        /// </summary>
        static IsoComponent Add(IsoModel model, PipeRunComponent comp, double x0, double x1)
        {
            comp.Start = new IsoPoint3d("S1", new Point3d(x0, 0, 0), 100, null, new Vector3d());
            comp.End = new IsoPoint3d("S2", new Point3d(x1, 0, 0), 100, null, new Vector3d());
            comp.Attributes["Size"] = "100";
            IsoComponent isoc = new IsoComponent(comp);
            model.Add(isoc);
            return isoc;
        }

        /// <param name="list">The list's index and columns.</param>
        /// <param name="models">How many copies of the model the run takes, each its own drawing.</param>
        /// <param name="edit">Called with the model and its components (flange, pipe, flange) before it is saved.</param>
        /// <returns>The files the start gave back that end in "_BOM." + the file type.</returns>
        string[] Run(string rowFilter, string fileType, bool force,
            string list = @"<Index Name=""PartNumber"" /><Columns><Column Name=""Type"" /><Column Name=""Size"" /></Columns>",
            int models = 1, Action<IsoModel, IsoComponent[]> edit = null)
        {
            IsoModel model = new IsoModel { LineNumber = "L100" };
            IsoComponent a = Add(model, new Flange(), 0, 10);
            // The pipe runs from 10 to 1000, so its quantity in the bill is its length, 990.
            IsoComponent pipe = Add(model, new Pipe(), 10, 1000);
            IsoComponent b = Add(model, new Flange(), 1000, 1010);
            // Each relation joins the S2 port of one component to the S1 port of the next, giving
            // flange, pipe, flange in that order.
            model.Relate(RelationType.ConnectsTo, a, pipe, "S2", "S1");
            model.Relate(RelationType.ConnectsTo, pipe, b, "S2", "S1");
            // The edit runs before serializing, so its changes reach every model file.
            if (edit != null) edit(model, new[] { a, pipe, b });
            // Gives one file per requested model (model1.xml to modelN.xml), all holding the same
            // model; each file becomes its own drawing in the run.
            string[] modelFiles = Enumerable.Range(1, models).Select(i => Path.Combine(_dir, "model" + i + ".xml")).ToArray();
            foreach (string modelFile in modelFiles) Util.Serialize(modelFile, model, false);

            string configFile = Path.Combine(_dir, "config.xml");
            // The format slots are: {0} the row filter, {1} the export file type, {2} the force
            // flag as lowercase text, and {3} the list markup placed inside the AggregatedList.
            // The table type Bill uses scheme BOM, and the data link binds Bill to the Materials
            // list.
            File.WriteAllText(configFile, String.Format(
@"<?xml version=""1.0"" encoding=""utf-8""?>
<IsoConfigDefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Data>
    <AggregatedLists>
      <AggregatedList xsi:type=""IsoGeneralDataListConfig"" Name=""Materials"">
        <RowFilter Filter=""{0}"" />
        {3}
      </AggregatedList>
    </AggregatedLists>
  </Data>
  <Table>
    <TableSchemes>
      <TableScheme TableType=""BOM"" Name=""BOM"">
        <ExportToFile Export=""true"" ExportFileType=""{1}"" ForceExportOnEmptyData=""{2}"">
          <ExportFileNaming Suffix=""_BOM"" />
        </ExportToFile>
      </TableScheme>
    </TableSchemes>
    <TableTypes><TableType Name=""Bill"" SchemeName=""BOM"" Enabled=""true"" /></TableTypes>
    <DataLinks><DataLink TableName=""Bill"" DataListName=""Materials"" /></DataLinks>
  </Table>
</IsoConfigDefinition>", rowFilter, fileType, force ? "true" : "false", list));

            string output = Path.Combine(_dir, "out");
            // The extension is compared in lowercase, so passing "CSV" matches files ending in
            // "_BOM.csv".
            string[] files = IsoEngine.Run(configFile, null, modelFiles, output)
                .Where(f => f.EndsWith("_BOM." + fileType.ToLowerInvariant())).ToArray();
            Assert.All(files, f => Assert.Equal(output, Path.GetDirectoryName(f)));
            // The count of returned files must equal the count of _BOM files on disk in the output
            // folder.
            Assert.Equal(files.Length, Directory.GetFiles(output, "*_BOM.*").Length);
            return files;
        }

        /// <summary>
        /// Drops blank lines and splits with StringSplitOptions.None, so empty fields are kept.
        /// When quoted is true, surrounding double quotes are trimmed from each field.
        /// </summary>
        static string[][] Read(string file, string delimiter, bool quoted)
        {
            return File.ReadAllLines(file).Where(l => l.Length != 0)
                .Select(l => l.Split(new[] { delimiter }, StringSplitOptions.None).Select(f => quoted ? f.Trim('"') : f).ToArray())
                .ToArray();
        }

        [Fact]
        public void BillOfMaterialsIsWrittenAsCsvWithOneLinePerAggregatedRow()
        {
            // The filter "Existing = false" keeps the components; "Existing = true" filters out
            // every row, as the last test relies on.
            string file = Assert.Single(Run("Existing = false", "CSV", false));

            // CSV fields are separated by the current culture's list separator, for example "," in
            // en-US, so the test reads with the same separator.
            string[][] lines = Read(file, CultureInfo.CurrentCulture.TextInfo.ListSeparator, true);
            // The index column comes first, then the listed columns, then a Quantity column that
            // is added after them.
            Assert.Equal(new[] { "PartNumber", "Type", "Size", "Quantity" }, lines[0]);
            // The two equal flanges make one row of quantity 2; the pipe's quantity is its length.
            Assert.Equal(3, lines.Length);
            Assert.Equal(new[] { "1", "Flange", "100", "2" }, lines[1]);
            // The pipe's index is not checked; only its Type, Size and quantity are (990 = 1000 -
            // 10).
            Assert.Equal(new[] { "Pipe", "100", "990" }, lines[2].Skip(1));
        }

        [Fact]
        public void TxtSeparatesFieldsWithTabs()
        {
            // TXT output is read with tab separators and no quote trimming.
            string file = Assert.Single(Run("Existing = false", "TXT", false));

            string[][] lines = Read(file, "\t", false);
            Assert.Equal(new[] { "PartNumber", "Type", "Size", "Quantity" }, lines[0]);
            Assert.Equal(new[] { "1", "Flange", "100", "2" }, lines[1]);
        }

        [Fact]
        public void MaterialsOfTheModelFileFillTheirColumnOnEveryRow()
        {
            // Without an Index element there is no index column. The Grade column is filled from
            // the model's Materials entry named by each component's Code: M1 for both flanges, M2
            // for the pipe.
            string file = Assert.Single(Run("Existing = false", "CSV", false,
                @"<Columns><Column Name=""Type"" /><Column Name=""Grade"" /></Columns>", 1, (model, comps) =>
                {
                    model.Materials["M1"] = new AttributeDictionary { { "Grade", "A105" } };
                    model.Materials["M2"] = new AttributeDictionary { { "Grade", "A106" } };
                    ((PipeRunComponent)comps[0].Model).Code = "M1";
                    ((PipeRunComponent)comps[1].Model).Code = "M2";
                    ((PipeRunComponent)comps[2].Model).Code = "M1";
                }));

            string[][] lines = Read(file, CultureInfo.CurrentCulture.TextInfo.ListSeparator, true);
            Assert.Equal(new[] { "Type", "Grade", "Quantity" }, lines[0]);
            Assert.Equal(new[] { "Flange", "A105", "2" }, lines[1]);
            Assert.Equal(new[] { "Pipe", "A106", "990" }, lines[2]);
        }

        [Theory]
        [InlineData(true, "3")]
        [InlineData(false, "1")]
        public void ContinuousIndexingNumbersOnAcrossTheDrawingsOfARun(bool continuous, string secondStart)
        {
            // Two copies of the model give two drawings with two rows each. With continuous
            // indexing the second drawing goes on from 3; without it, numbering restarts at 1.
            string[] files = Run("Existing = false", "CSV", false, String.Format(
                @"<Index Name=""PartNumber"" ContinuousIndexing=""{0}"" /><Columns><Column Name=""Type"" /><Column Name=""Size"" /></Columns>",
                continuous ? "true" : "false"), 2);

            Assert.Equal(2, files.Length);
            string separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            // The first drawing numbers its flange row and pipe row 1 and 2.
            Assert.Equal(new[] { "1", "2" }, Read(files[0], separator, true).Skip(1).Select(l => l[0]));
            Assert.Equal(secondStart, Read(files[1], separator, true)[1][0]);
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void ListWithAllRowsFilteredOutIsWrittenOnlyWhenForced(bool force, int expected)
        {
            // With every row filtered out, no file is written unless ForceExportOnEmptyData is
            // true, in which case one file is written.
            Assert.Equal(expected, Run("Existing = true", "CSV", force).Length);
        }
    }
}
