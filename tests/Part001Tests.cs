/*
 * Exercises the plug-in's equipment type, nozzle tag, placeholder, spec-check and tag-string
 * helpers against host objects built in code. Vessel builds the shared sample: a length parameter
 * E, a Shell category with a diameter, an angle and four outlets, and one nozzle whose tag
 * properties come from NozzleLinks. Most tests serialize, merge, scale or tag this sample. Tests
 * that need a project set the static PlantApplication.CurrentProject and set it back to null
 * afterwards, so later tests start without a project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.ACPUtils;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.P3dProjectParts;
using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.PnP3dContentMgd;
using Autodesk.ZenlaTro.PnP3dEquipment;
using Autodesk.ZenlaTro.PnP3dPlaceholderUtil;
using Autodesk.ZenlaTro.PnP3dSpecUI;
using Autodesk.ZenlaTro.PnP3dTagUtil;
using Autodesk.ZenlaTro.PnPCommonDbx;
using Autodesk.ZenlaTro.ProjectManager;
using Xunit;

namespace AutodeskZenlaTro.Tests
{
    // Part 001 jobs through the plug-in classes; one class, so the host state they share is not raced.
    public class Part001Tests
    {
        /// <summary>
        /// Derives from EquipmentType so the test can reach its package members. Load opens the
        /// package read-only, takes the part named by the two package constants, and reads the
        /// equipment type from that part's XML stream.
        /// </summary>
        class EquipmentPackage : EquipmentType
        {
            public static EquipmentType Load(string file)
            {
                using (Package p = Package.Open(file, FileMode.Open, FileAccess.Read))
                using (Stream s = GetPackagePart(p, PkgPlantEquipmentType, PkgPlantEquipmentTypeType).GetStream())
                    return FromXmlStream(s);
            }
        }

        /// <summary>
        /// Wide converts the string to a native character buffer and back, then frees the buffer
        /// with Marshal.FreeHGlobal. Ac converts through SysStrToAcStr and reads back its Buffer.
        /// Both need unsafe code because they handle raw pointers.
        /// </summary>
        unsafe class TagFormat : PnP3dTagFormat
        {
            public static string Wide(string s) { char* p = SysStrToPtrACh(s); string r = PtrAChToSysStr(p); Marshal.FreeHGlobal((IntPtr)p); return r; }
            public static string Ac(string s) { return PtrAChToSysStr(SysStrToAcStr(s)->Buffer); }
        }

        static ParameterInfo Param(string name, string value, string type)
        {
            // Value and DefaultValue start equal. Type is a one-letter kind: the scaling test
            // shows that "d" parameters scale (E, D, L) while the "a" parameter A stays at 45.
            return new ParameterInfo { Name = name, Value = value, DefaultValue = value, Type = type };
        }

        static DataLinksManager NozzleLinks()
        {
            DataLinksManager dlm = new DataLinksManager();
            dlm.AddClassProperty("Nozzle", "Tag", "");
            dlm.AddClassProperty("Nozzle", "Number", "");
            // The nozzle tag is the fixed text "N", the delimiter "-", then the Number property
            // with no delimiter; a Number of 7 gives "N-7".
            dlm.SetTagFormat("Nozzle", new FormatField(FormatSource.fsText, null, "N", "-"), new FormatField(FormatSource.fsProperty, "Number", null, ""));
            return dlm;
        }

        static EquipmentType Vessel(string type)
        {
            // Each call gets a new GUID, so two vessels built by this method are distinct types.
            // The "in" length unit is what ScaleToProject converts from.
            EquipmentType et = new EquipmentType { Name = "Vessel", GUID = Guid.NewGuid().ToString(), Type = type, SubType = "A", LengthUnit = "in" };
            et.Parameters.Add(Param("E", "10", "d"));
            CategoryInfo shell = new CategoryInfo("Shell", "Shell", null) { NumberOfOutlets = 4 };
            shell.Parameters.Add(Param("D", "40", "d"));
            shell.Parameters.Add(Param("A", "45", "a"));
            et.Categories.Add(shell);
            NozzleInfo n = new NozzleInfo("N1", "Nozzle 1", null, 1);
            n.initPropertyList(NozzleLinks(), true);
            // Gives the nozzle its LOC, H, A and L parameters (the definition string shows LOC=2,
            // H=0, A=0); L is then set to 6.
            n.initParameterList(true, false, "2");
            n.Parameters["L"].Value = "6";
            et.Nozzles.Add(n);
            return et;
        }

        [Theory]
        [InlineData("xml")]
        [InlineData("binary")]
        [InlineData("package")]
        public void EquipmentTypeRoundTripKeepsParametersCategoriesAndNozzles(string form)
        {
            EquipmentType et = Vessel("F");
            // A unique temporary file whose extension is the form being tested.
            string file = Path.Combine(Path.GetTempPath(), "p001-" + Guid.NewGuid() + "." + form);
            EquipmentType back;
            if (form == "xml") { et.ToXmlFile(file); back = EquipmentType.FromXmlFile(file); }
            else if (form == "binary")
            {
                using (FileStream fs = File.Create(file)) et.ToBinaryStream(fs);
                using (FileStream fs = File.OpenRead(file)) back = EquipmentType.FromBinaryStream(fs);
            }
            else { et.CreatePackage(file); back = EquipmentPackage.Load(file); }
            // The file is deleted before the asserts, so a failed assert does not leave it behind.
            File.Delete(file);

            // Compares the whole type through its equality first; the asserts that follow check
            // the fields one by one.
            Assert.Equal(et, back);
            // Type parameters come first (E=10), then the Shell category's (D=40, A=45), then the
            // nozzle's (LOC=2, H=0, A=0, L=6), so the name A appears twice.
            Assert.Equal("E=10,D=40,A=45,LOC=2,H=0,A=0,L=6", back.ToDefinitionString());
            Assert.Equal(new[] { "Shell" }, back.Categories.ConvertAll(c => c.Name));
            Assert.Equal(4, back.Categories[0].NumberOfOutlets);
            Assert.Equal("a", back.Categories[0].Parameters["A"].Type);
            Assert.Equal(1, back.Nozzles[0].PortIndex);
            Assert.Equal(new[] { "Tag", "Number" }, back.Nozzles[0].PortProperties.ConvertAll(p => p.Name));
        }

        [Fact]
        public void MergingATemplateKeepsTheLargerOutletCount()
        {
            EquipmentType et = Vessel("C");
            // MakeTemplate gives a copy that can be edited separately. Its outlet count is lowered
            // to 2 while D is raised to 48.
            EquipmentType fewer = et.MakeTemplate();
            fewer.Categories[0].NumberOfOutlets = 2;
            fewer.Categories[0].Parameters["D"].Value = "48";
            et.MergeTemplate(fewer, null, false);
            // The merge takes D from the template but keeps the larger outlet count, 4 rather than
            // 2; a template with 6 outlets then raises the count.
            Assert.Equal(4, et.Categories[0].NumberOfOutlets);
            Assert.Equal("48", et.Categories[0].Parameters["D"].Value);

            EquipmentType more = et.MakeTemplate();
            more.Categories[0].NumberOfOutlets = 6;
            et.MergeTemplate(more, null, false);
            Assert.Equal(6, et.Categories[0].NumberOfOutlets);
        }

        [Fact]
        public void MergingAFabricatedTemplateRebuildsFromPrimitivesAndNozzleLocation()
        {
            // Registers a Shell script with defaults D=30 and H=60 and their tooltips.
            PnP3dACPAdapter.AddScript(new PnP3dACPScript("Shell", new PnP3dACPParam("D", "LENGTH", "30", "Diameter", "Shell diameter"),
                new PnP3dACPParam("H", "LENGTH", "60", "Height", "Shell height")));
            EquipmentType et = new EquipmentType { Name = "Vessel", GUID = "g", Type = "F", SubType = "A" };
            EquipmentType tmplt = Vessel("F").MakeTemplate();
            // The target starts with no categories or nozzles, so the merge builds them from the
            // template and the Shell script.
            et.MergeTemplate(tmplt, NozzleLinks(), false);
            CategoryInfo shell = et.Categories[0];
            Assert.Equal(4, shell.NumberOfOutlets);
            Assert.Equal("40", shell.Parameters["D"].Value);
            Assert.Equal("Shell diameter", shell.Parameters["D"].Tooltip);
            // D keeps the template's 40 over the script default of 30 but takes the script's
            // tooltip. H, which the template lacks, comes from the script default of 60.
            Assert.Equal("60", shell.Parameters["H"].Value);
            Assert.Equal("2", et.Nozzles[0].Parameters["LOC"].Value);
            Assert.Equal("6", et.Nozzles[0].Parameters["L"].Value);
            // The registered Shell primitive still holds 30, so the merge did not write the
            // template's value into it.
            Assert.Equal("30", EquipmentPrimitives.GetPrimitives()["Shell"].Parameters["D"].Value);
        }

        [Fact]
        public void ScalingScalesEveryLengthParameter()
        {
            EquipmentType et = Vessel("F");
            et.Scale(2.5);
            // Scaling by 2.5 gives E 10→25, D 40→100 and L 6→15. A=45, LOC=2 and the zero values
            // stay as they were.
            Assert.Equal("E=25,D=100,A=45,LOC=2,H=0,A=0,L=15", et.ToDefinitionString());
        }

        [Fact]
        public void ScalingToAMetricProjectConvertsInchesToMillimeters()
        {
            PlantProject prj = new PlantProject();
            // A Metric Piping part is what ScaleToProject reads the project units from.
            prj.ProjectParts.Add("Piping", new PipingProject { ProjectUnitsType = ProjectUnitsType.Metric });
            PlantApplication.CurrentProject = prj;
            EquipmentType et = Vessel("F");
            // Inches to millimetres is a factor of 25.4, so E goes from 10 to 254 and the length
            // unit becomes mm.
            Assert.Equal(25.4, et.ScaleToProject(), 9);
            Assert.Equal("mm", et.LengthUnit);
            Assert.Equal("254", et.Parameters["E"].Value);
            // A second call finds the type already in mm and returns 1.0.
            Assert.Equal(1.0, et.ScaleToProject());
            PlantApplication.CurrentProject = null;
        }

        [Fact]
        public void NozzleTagIsBuiltFromItsFormatFields()
        {
            DataLinksManager dlm = NozzleLinks();
            NozzleInfo n = new NozzleInfo("N1", null, null, 0);
            n.initPropertyList(dlm, true);
            n.PortProperties["Number"].Value = "7";
            // With Number set to 7 the format gives "N-7"; passing false builds the tag rather
            // than reading it back.
            Assert.Equal("N-7", n.MakeNozzleTag(dlm, PpObjectId.Null, false));

            // Retrieving reads an empty property back from the current tag.
            n.PortProperties["Number"].Value = "";
            n.NozzleTag = "N-12";
            // Passing true with an empty Number takes the current tag "N-12", strips the fixed "N"
            // and the "-" delimiter, and stores 12 in Number.
            Assert.Equal("N-12", n.MakeNozzleTag(dlm, PpObjectId.Null, true));
            Assert.Equal("12", n.PortProperties["Number"].Value);

            // Resetting the tag-related properties clears the tag to an empty string.
            n.resetTagRelatedProperties(dlm);
            Assert.Equal("", n.NozzleTag);
        }

        [Fact]
        public void PlaceholderTypeReadsItsParametersFromItsCatalogPart()
        {
            // A unique folder that serves as the Piping part's spec sheets directory.
            string dir = Path.Combine(Path.GetTempPath(), "p001-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            // The file name carries the units type, Imperial, which is the string passed to
            // GetPlaceholderRepository. The catalog holds a pipe (id ending a, CPP geometry, port
            // end condition PL) and an elbow (id ending b, ELL geometry), both in inches.
            File.WriteAllText(Path.Combine(dir, "PlaceHolder Imperial.pspc"),
                "<PartsRepository LinearUnit='Inches'>" +
                "<Part SizeRecordId='00000000-0000-0000-0000-00000000000a' PartType='Pipe' PartSizeLongDesc='PIPE 4'>" +
                "<Geometry Name='CPP' Domain='P3D' Definition='OF=0,D=4.5,L=240' /><Port EndCondition='PL' MatchingPipeOd='4.5' /></Part>" +
                "<Part SizeRecordId='00000000-0000-0000-0000-00000000000b' PartType='Elbow'>" +
                "<Geometry Name='ELL' Domain='P3D' Definition='A=90,D=4.5,R=6' /></Part></PartsRepository>");
            PlantProject prj = new PlantProject();
            prj.ProjectParts.Add("Piping", new PipingProject { SpecSheetsDirectory = dir, ProjectUnitsType = ProjectUnitsType.Imperial });
            PlantApplication.CurrentProject = prj;
            // The scripts give each parameter its kind and tooltip: LENGTH and LENGTH0 parameters
            // show as "d", ANGLE as "a".
            PnP3dACPAdapter.AddScript(new PnP3dACPScript("CPP", new PnP3dACPParam("D", "LENGTH", "4", "D", "Diameter"),
                new PnP3dACPParam("L", "LENGTH", "1", "L", "Length"), new PnP3dACPParam("OF", "LENGTH0", "0", "OF", "Offset")));
            PnP3dACPAdapter.AddScript(new PnP3dACPScript("ELL", new PnP3dACPParam("D", "LENGTH", "4", "D", "Diameter"),
                new PnP3dACPParam("R", "LENGTH", "6", "R", "Radius"), new PnP3dACPParam("A", "ANGLE", "90", "A", "Angle")));
            try
            {
                var rep = PlaceholderType.GetPlaceholderRepository(PlaceholderType.GetProjectUnitsType().ToString());
                // Finds the elbow by its Guid.
                PlaceholderType elbow = new PlaceholderType { CurrentPart = rep.FindPart(new Guid("00000000-0000-0000-0000-00000000000b")) };
                // The catalog definition "A=90,D=4.5,R=6" comes out in the script's order: D, R,
                // A.
                Assert.Equal("D=4.5,R=6,A=90", elbow.Parameters.ToString());
                Assert.Equal("d,d,a", string.Join(",", elbow.Parameters.ConvertAll(p => p.Type)));
                Assert.Equal("Radius", elbow.Parameters["R"].Tooltip);
                // A copy of a type with no image, script or display name.
                Assert.Equal("D=4.5,R=6,A=90", ((PlaceholderType)elbow.Clone()).Parameters.ToString());

                // A pipe drops its old offset and length.
                PlaceholderType pipe = new PlaceholderType { CurrentPart = rep.FindPart("00000000-0000-0000-0000-00000000000A") };
                // The string lookup above used an uppercase A and still found the part stored with
                // a lowercase a. Of the catalog's OF=0, D=4.5, L=240, only D is kept.
                Assert.Equal("D=4.5", pipe.Parameters.ToString());
                // EndType comes from the port's EndCondition, and PartSizeLongDesc from the part's
                // attribute.
                Assert.Equal("PL", pipe.PartProperties["EndType"].Value);
                Assert.Equal("PIPE 4", pipe.PartProperties["PartSizeLongDesc"].Value);
            }
            finally
            {
                // Clears the static project and deletes the folder even when an assert fails.
                PlantApplication.CurrentProject = null;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UpdateCheckResultsGroupsItemsUnderOneKeyPerFamilySpecAndDescription()
        {
            Dictionary<PnP3dSpecCheckKey, PnP3dSpecCheckValue> results = new Dictionary<PnP3dSpecCheckKey, PnP3dSpecCheckValue>();
            // Null and empty descriptions for F1/CS300 share one key. Steel, family F2 and spec
            // SS150 each make their own key, giving four. The last argument enables part updates
            // only for family F1.
            string[][] parts = { new[] { "F1", "CS300", null }, new[] { "F1", "CS300", "" }, new[] { "F1", "CS300", "Steel" }, new[] { "F2", "CS300", null }, new[] { "F1", "SS150", null } };
            unsafe
            {
                foreach (string[] p in parts)
                    PnP3dSpecCheckUpdateUtilMgd.UpdateCheckResults(ref results, p[0], p[1], p[2], LongDescType.FromPart,
                        new PnP3dSpecCheckValueItem(ObjectId.Null, null, null), p[0] == "F1");
                // A call with a null family adds no key, since the count stays at 4.
                PnP3dSpecCheckUpdateUtilMgd.UpdateCheckResults(ref results, null, "CS300", null, LongDescType.FromPart,
                    new PnP3dSpecCheckValueItem(ObjectId.Null, null, null), true);
            }
            Assert.Equal(4, results.Count);
            // Looking up with an empty description finds the two items filed with a null and an
            // empty description.
            PnP3dSpecCheckValue v = results[new PnP3dSpecCheckKey("F1", "CS300", "")];
            Assert.Equal(2, v.Items.Count);
            Assert.True(v.IsUpdatePartsEnabled);
            Assert.Same(LongDescType.FromPart, v.DescriptionType);
            Assert.Single(results[new PnP3dSpecCheckKey("F1", "CS300", "Steel")].Items);
            // F2's key, looked up with a null description, was filed with updates disabled.
            Assert.False(results[new PnP3dSpecCheckKey("F2", "CS300", null)].IsUpdatePartsEnabled);
        }

        [Fact]
        public void TagHelpersRoundTripAString()
        {
            // A non-ASCII character survives both conversions, and an empty string stays empty.
            Assert.Equal("N-7 Ü", TagFormat.Wide("N-7 Ü"));
            Assert.Equal("N-7 Ü", TagFormat.Ac("N-7 Ü"));
            Assert.Equal("", TagFormat.Ac(""));
        }
    }
}
