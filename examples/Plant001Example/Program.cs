// Example: does the plant host's part for the plug-in pieces of part 001 and runs each job once.
// It sets up a stand-in project (metric Piping part, data links, one drawing, a placeholder catalog
// in this folder) and prints what each job gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.ACPUtils;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.P3D2ACP;
using Autodesk.ZenlaTro.P3dProjectParts;
using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.PnP3dContentMgd;
using Autodesk.ZenlaTro.PnP3dEquipment;
using Autodesk.ZenlaTro.PnP3dPlaceholderUtil;
using Autodesk.ZenlaTro.PnP3dSpecUI;
using Autodesk.ZenlaTro.PnP3dTagUtil;
using Autodesk.ZenlaTro.PnPCommonDbx;
using Autodesk.ZenlaTro.ProjectManager;

/// <summary>
/// Builds a small Plant project in memory and runs each plug-in helper once, printing one console
/// line per result. Main first fills shared state: a data links manager with Nozzle properties and
/// a tag format, one drawing registered with it, a Parts row 101, a metric Piping part set as the
/// current project, a string table entry and three part scripts. Later steps read that state: the
/// nozzle takes its properties from the manager, the spec check asks about the registered drawing,
/// and row 101 is queried by the placeholder helpers. The equipment type is written to XML, binary
/// and package files in a temp folder and read back from each, and every copy is compared with the
/// original by definition string. The two nested classes reach inherited members of library types
/// by deriving from them.
/// </summary>
static class Program
{
    /// <summary>Loads an equipment type back from its package, through the type's own package lookup.</summary>
    class EquipmentPackage : EquipmentType
    {
        /// <summary>
        /// GetPackagePart, the two Pkg values and FromXmlStream are members inherited from
        /// EquipmentType; FromXmlStream must finish before the usings dispose the part stream and
        /// then close the package.
        /// </summary>
        public static EquipmentType Load(string file)
        {
            using (Package p = Package.Open(file, FileMode.Open, FileAccess.Read))
            using (Stream s = GetPackagePart(p, PkgPlantEquipmentType, PkgPlantEquipmentTypeType).GetStream())
                return FromXmlStream(s);
        }
    }

    /// <summary>The tag format helpers, reached as the subclass they are written for.</summary>
    unsafe class TagFormat : PnP3dTagFormat
    {
        public static string ViaWideString(string s)
        {
            // The native buffer is freed only after PtrAChToSysStr has built the managed string,
            // which is its own copy; freeing it first would read released memory.
            char* p = SysStrToPtrACh(s);
            string r = PtrAChToSysStr(p);
            Marshal.FreeHGlobal((IntPtr)p);
            return r;
        }
        /// <summary>
        /// Round-trips through an AcString and reads its Buffer back, so the printout can be
        /// compared with the ViaWideString result for the same input.
        /// </summary>
        public static string ViaAcString(string s) { return PtrAChToSysStr(SysStrToAcStr(s)->Buffer); }
    }

    static int Main()
    {
        // The executable's folder becomes the Piping part's SpecSheetsDirectory, while generated
        // files go to a temp folder that CreateDirectory leaves as is when it already exists, so
        // later runs overwrite the same files.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string work = Path.Combine(Path.GetTempPath(), "Plant001Example");
        Directory.CreateDirectory(work);

        // The stand-in project.
        DataLinksManager dlm = new DataLinksManager();
        // Each pair is a property name and its default value; Number starts at 1 and is the
        // property the tag format below reads, and it is changed to 7 before the nozzle tag is
        // made.
        foreach (string[] p in new[] { new[] { "Tag", "" }, new[] { "Number", "1" }, new[] { "PressureClass", "150" }, new[] { "Facing", "RF" }, new[] { "SizeRecordId", "" } })
            dlm.AddClassProperty("Nozzle", p[0], p[1]);
        dlm.SetTagFormat("Nozzle", new FormatField(FormatSource.fsText, null, "N", "-"), new FormatField(FormatSource.fsProperty, "Number", null, ""));
        // Registered with the data links manager; the spec check section asks about this drawing
        // and compares it with a fresh database that was never added.
        Database dwg = new Database(true, true);
        dlm.AddDrawing(dwg);
        dlm.PnPDatabase.Tables.Add(new Autodesk.ZenlaTro.DataObjects.PnPTable("Parts"));
        // Row 101 with PartType Placeholder is what isPartPlaceholder(101) and
        // isPartCustomPart(101) are asked about near the end.
        dlm.PnPDatabase.Tables["Parts"].AddRow(101)["PartType"] = "Placeholder";
        PlantProject project = new PlantProject();
        project.ProjectParts.Add("Piping", new PipingProject { DataLinksManager = dlm, SpecSheetsDirectory = dir, ProjectUnitsType = ProjectUnitsType.Metric });
        PlantApplication.CurrentProject = project;
        // Gives the Elbow entry of the port string table a text for PartSizeLongDesc; the
        // placeholder section prints that property's display name.
        project.GetStringTableReader().AddString(AppStringTableReader.StringTableType.StringTableTypePortTable, "Elbow", "PartSizeLongDesc", "Long Description");
        // Each script gets a name and its parameters; the Cylinder script shares its name with the
        // primitive cloned for the vessel shell.
        PnP3dACPAdapter.AddScript(new PnP3dACPScript("CPP", new PnP3dACPParam("D", "LENGTH", "100", "Diameter", "Outside diameter"),
            new PnP3dACPParam("L", "LENGTH", "1000", "Length", "Pipe length"), new PnP3dACPParam("OF", "LENGTH0", "0", "Offset", "Offset")));
        PnP3dACPAdapter.AddScript(new PnP3dACPScript("ELL", new PnP3dACPParam("D", "LENGTH", "100", "Diameter", "Outside diameter"),
            new PnP3dACPParam("R", "LENGTH", "150", "Radius", "Bend radius"), new PnP3dACPParam("A", "ANGLE", "90", "Angle", "Bend angle")));
        PnP3dACPAdapter.AddScript(new PnP3dACPScript("Cylinder", new PnP3dACPParam("D", "LENGTH", "1000", "Diameter", "Shell diameter"),
            new PnP3dACPParam("H", "LENGTH", "2000", "Height", "Shell height")));

        // Equipment type with a nozzle: save as XML, binary and package, load each back.
        EquipmentType et = new EquipmentType();
        et.Name = "Vessel"; et.GUID = Guid.NewGuid().ToString(); et.Type = "F"; et.SubType = "A"; et.LengthUnit = "mm";
        // Works on a clone, so setting NumberOfOutlets touches the copy and not the entry held in
        // the primitives dictionary.
        CategoryInfo shell = (CategoryInfo)EquipmentPrimitives.GetPrimitives()["Cylinder"].Clone();
        shell.NumberOfOutlets = 1;
        et.Categories.Add(shell);
        NozzleInfo nozzle = new NozzleInfo("N1", "Nozzle 1", null, 0);
        nozzle.initPropertyList(dlm, true);
        nozzle.initParameterList(true, false);
        nozzle.LocationIndex = 0;
        et.Nozzles.Add(nozzle);
        Console.WriteLine("equipment: " + et.ToDefinitionString());
        string xml = Path.Combine(work, "Vessel.xml"), bin = Path.Combine(work, "Vessel.bin"), pkg = Path.Combine(work, "Vessel.peqx");
        // File.Delete does nothing when the file is missing; removing a package from an earlier
        // run means CreatePackage starts with no file there.
        File.Delete(pkg);
        et.ToXmlFile(xml);
        // The using closes the stream, so the binary data is flushed to disk before it is read
        // back below.
        using (FileStream fs = File.Create(bin)) et.ToBinaryStream(fs);
        et.CreatePackage(pkg);
        EquipmentType fromXml = EquipmentType.FromXmlFile(xml);
        EquipmentType fromBin;
        using (FileStream fs = File.OpenRead(bin)) fromBin = EquipmentType.FromBinaryStream(fs);
        EquipmentType fromPkg = EquipmentPackage.Load(pkg);
        // The dictionary only pairs a label with each loaded copy; a true on the line means that
        // copy gives the same definition string as the object it was saved from.
        foreach (KeyValuePair<string, EquipmentType> l in new Dictionary<string, EquipmentType> { { "xml", fromXml }, { "binary", fromBin }, { "package", fromPkg } })
            Console.WriteLine("loaded from " + l.Key + ": " + l.Value.Name + ", " + l.Value.Categories.Count + " category, "
                + l.Value.Nozzles.Count + " nozzle, same definition: " + (l.Value.ToDefinitionString() == et.ToDefinitionString()));

        // Nozzle tag.
        nozzle.PortProperties["Number"].Value = "7";
        // Made after Number was set to 7, so the tag reflects the changed value rather than the
        // default of 1.
        nozzle.NozzleTag = nozzle.MakeNozzleTag(dlm, PpObjectId.Null, false);
        Console.WriteLine("nozzle tag: " + nozzle.NozzleTag);

        // Placeholder type from the catalog.
        ProjectUnitsType units = PlaceholderType.GetProjectUnitsType();
        // The units string picks the catalog; the part is then looked up by a fixed id and set as
        // CurrentPart, which the property reads below depend on.
        Autodesk.ZenlaTro.PartsRepository.PartsRepository rep = PlaceholderType.GetPlaceholderRepository(units.ToString());
        PlaceholderType ph = new PlaceholderType();
        ph.CurrentPart = rep.FindPart("6c1e2a7e-1b2c-4d3e-8f40-000000000002");
        Console.WriteLine("placeholder catalog: " + PlaceholderType.GetPlaceholderSpecName(units.ToString()) + ", part " + ph.PartType
            + ", " + ph.PartProperties.Count + " properties, EndType " + ph.PartProperties["EndType"].Value
            + ", long description " + ph.PartProperties["PartSizeLongDesc"].Value + " (display name " + ph.PartProperties["PartSizeLongDesc"].DisplayName + ")");
        ParameterList pl = ph.Parameters; // loads them from the catalog part; ToDefinitionString needs them loaded
        Console.WriteLine("placeholder parameters: " + ph.ToDefinitionString() + " (types " + pl[0].Type + "," + pl[1].Type + "," + pl[2].Type + ")");
        Console.WriteLine("project row 101 is placeholder: " + PlaceholderType.isPartPlaceholder(101) + ", custom part: " + PlaceholderType.isPartCustomPart(101));

        // Spec check helpers.
        Module1.CurrentSpec = "CS300";
        // Prints what the helper reports after Module1.CurrentSpec was set just above.
        Console.WriteLine("current spec: " + PnP3dSpecCheckUpdateUtilMgd.CurrentSpec + ", busy: " + PnP3dSpecCheckUpdateUtilMgd.IsAcadBusy()
            + ", project drawing takes 3d parts: " + PnP3dSpecCheckUpdateUtilMgd.DrawingCanAccept3dParts(dwg)
            + ", other drawing: " + PnP3dSpecCheckUpdateUtilMgd.DrawingCanAccept3dParts(new Database(true, true)));
        Dictionary<PnP3dSpecCheckKey, PnP3dSpecCheckValue> results = new Dictionary<PnP3dSpecCheckKey, PnP3dSpecCheckValue>();
        unsafe
        {
            // The address of a stack local is taken, so the pointer is used only inside this
            // unsafe block, where it is converted to a managed id at once.
            AcDbObjectId nativeId = new AcDbObjectId { Id = 42 };
            ObjectId id = PnP3dSpecCheckUpdateUtilMgd.AcDbObjectIdToObjectId(&nativeId);
            // The same results dictionary goes in by ref on every call, and PH-PIPE is passed
            // twice with the same spec, so the printout below shows how a repeated family is
            // recorded.
            foreach (string family in new[] { "PH-PIPE", "PH-PIPE", "PH-ELL90" })
                PnP3dSpecCheckUpdateUtilMgd.UpdateCheckResults(ref results, family, "CS300", "Carbon steel", LongDescType.FromSpec,
                    new PnP3dSpecCheckValueItem(id, null, null), true);
        }
        foreach (KeyValuePair<PnP3dSpecCheckKey, PnP3dSpecCheckValue> r in results)
            Console.WriteLine("spec check: " + r.Key + " in " + r.Key.SpecName + ": " + r.Value.Items.Count + " part(s)");

        // Routing.
        Module1.RoutingActive = true;
        // Module1.RoutingActive was set to true just before this check.
        Console.WriteLine("pipe routing active: " + PnP3dInsertPartsWhileRouting.IsPipeRoutingActive());

        // Tag format helpers.
        Console.WriteLine("tag helpers: " + TagFormat.ViaWideString("N-7") + " " + TagFormat.ViaAcString("N-7"));

        // Part commands.
        using (PlantEditACPCmd edit = new PlantEditACPCmd()) { }
        using (PlantInsertACPCmd insert = new PlantInsertACPCmd()) { }
        Console.WriteLine("edit and insert part commands created and disposed");
        return 0;
    }
}
