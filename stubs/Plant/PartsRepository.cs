// Stand-in for the plant host's parts repository (Autodesk.ZenlaTro.PartsRepository): spec catalogs,
// their parts, ports and geometry, linear units; written from the callers in this repo.
// A catalog file of this stand-in is XML of the form
//   <PartsRepository LinearUnit="Millimeters">
//     <Part SizeRecordId="guid" PartType="..." AnyProperty="...">
//       <Geometry Name="script" Domain="P3D" Definition="n=v,n=v" />
//       <Port EndCondition="..." AnyProperty="..." />
//     </Part>
//     <Table Name="..."><Row Column="..." /></Table>
//   </PartsRepository>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Autodesk.ZenlaTro.DataObjects;
using LenUnit = Autodesk.ZenlaTro.PartsRepository.Units;

namespace Autodesk.ZenlaTro.PartsRepository
{
    public enum Units { Inches, Millimeters }

    public class PartsRepository
    {
        readonly List<Part> m_parts = new List<Part>();

        public PnPDatabase Database { get; } = new PnPDatabase();

        /// <summary>Opens a catalog file; Windows separators in the path are taken as directory separators.</summary>
        public static PartsRepository Open(string path)
        {
            XElement root = XDocument.Load(path.Replace('\\', Path.DirectorySeparatorChar)).Root;
            PartsRepository rep = new PartsRepository();
            Units unit = ParseUnit((string)root.Attribute("LinearUnit"), Units.Inches);
            foreach (XElement p in root.Elements("Part"))
                rep.m_parts.Add(new Part(p, ParseUnit((string)p.Attribute("LinearUnit"), unit)));
            int rowId = 0;
            foreach (XElement t in root.Elements("Table"))
            {
                PnPTable table = new PnPTable((string)t.Attribute("Name"));
                foreach (XElement r in t.Elements("Row"))
                {
                    PnPDataRow row = table.AddRow(++rowId);
                    foreach (XAttribute a in r.Attributes()) row[a.Name.LocalName] = a.Value;
                }
                rep.Database.Tables.Add(table);
            }
            return rep;
        }

        static Units ParseUnit(string s, Units dflt)
        {
            return s == null ? dflt : (Units)Enum.Parse(typeof(Units), s, true);
        }

        /// <summary>The part with this size record id (compared as a GUID when it is one), or null.</summary>
        public Part FindPart(string sizeRecordId)
        {
            Guid g;
            if (Guid.TryParse(sizeRecordId, out g)) return FindPart(g);
            return m_parts.Find(p => p["SizeRecordId"].ToString() == sizeRecordId);
        }

        public Part FindPart(Guid sizeRecordId)
        {
            Guid g;
            return m_parts.Find(p => Guid.TryParse(p["SizeRecordId"].ToString(), out g) && g == sizeRecordId);
        }
    }

    /// <summary>A catalog row; a property it lacks reads as an empty string.</summary>
    public class Part
    {
        readonly XElement m_row;

        internal Part(XElement row, Units unit)
        {
            m_row = row;
            LinearUnit = unit;
            XElement g = row.Element("Geometry");
            if (g != null)
                Geometry = new PartGeometry((string)g.Attribute("Name"), (string)g.Attribute("Domain"), (string)g.Attribute("Definition"));
            foreach (XElement p in row.Elements("Port")) Ports.Add(new Port(p));
        }

        public object this[string name] { get { return (string)m_row.Attribute(name) ?? string.Empty; } }
        public string PartType { get { return this["PartType"].ToString(); } }
        public Units LinearUnit { get; }
        public PartGeometry Geometry { get; }
        public List<Port> Ports { get; } = new List<Port>();
    }

    public class Port
    {
        readonly XElement m_row;
        internal Port(XElement row) { m_row = row; }
        public object this[string name] { get { return (string)m_row.Attribute(name) ?? string.Empty; } }
        public string EndCondition { get { return this["EndCondition"].ToString(); } }
    }

    /// <summary>The content geometry of a part: script name, content domain and "n=v,..." definition.</summary>
    public class PartGeometry
    {
        public PartGeometry(string name, string domain, string definition) { Name = name; Domain = domain; Definition = definition; }
        public string Name { get; }
        public string Domain { get; }
        public string Definition { get; }
    }

    /// <summary>A size with its length unit; the unit is kept as enum and as unit string in step.</summary>
    public class NominalDiameter
    {
        public static string Imperial = "in";
        public static string Metric = "mm";

        public NominalDiameter() { EUnits = LenUnit.Inches; }
        public NominalDiameter(string units, double value)
        {
            if (units == Imperial) EUnits = LenUnit.Inches;
            else if (units == Metric) EUnits = LenUnit.Millimeters;
            else throw new ArgumentException("unknown length unit " + units, "units");
        }

        public LenUnit EUnits { get; set; }
        public string Units { get { return EUnits == LenUnit.Inches ? Imperial : Metric; } }

        /// <summary>The factor that turns a length in unit from into unit to.</summary>
        public static double GetScale(LenUnit from, LenUnit to)
        {
            return MillimetersPer(from) / MillimetersPer(to);
        }

        static double MillimetersPer(LenUnit u) { return u == LenUnit.Inches ? 25.4 : 1.0; }
    }
}
