// Stand-in for the plant host's data links library (Autodesk.ZenlaTro.DataLinks): the links between
// a project part's database and its drawings, class property defaults and tag formats; written from
// the callers in this repo.
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.DataObjects;
using Autodesk.ZenlaTro.PnPCommonDbx;

namespace Autodesk.ZenlaTro.DataLinks
{
    /// <summary>Id of a plant object in a project database.</summary>
    public struct PpObjectId
    {
        public static readonly PpObjectId Null = new PpObjectId();
    }

    public class DataLinksManager
    {
        readonly List<Database> m_drawings = new List<Database>();
        readonly Dictionary<string, List<KeyValuePair<string, string>>> m_classes = new Dictionary<string, List<KeyValuePair<string, string>>>();
        readonly Dictionary<string, FormatField[]> m_tagFormats = new Dictionary<string, FormatField[]>();

        /// <summary>The project part's database.</summary>
        public PnPDatabase PnPDatabase { get; } = new PnPDatabase();

        /// <summary>Links a drawing to the project part and returns its id.</summary>
        public int AddDrawing(Database dwg)
        {
            if (!m_drawings.Contains(dwg)) m_drawings.Add(dwg);
            return GetDrawingId(dwg);
        }

        /// <summary>The id of a linked drawing, or -1 for a drawing the project does not know.</summary>
        public int GetDrawingId(Database dwg)
        {
            int i = m_drawings.IndexOf(dwg);
            return i < 0 ? -1 : i + 1;
        }

        /// <summary>Defines a property of a class, in order, with its default value.</summary>
        public void AddClassProperty(string className, string name, string defaultValue)
        {
            if (!m_classes.ContainsKey(className)) m_classes[className] = new List<KeyValuePair<string, string>>();
            m_classes[className].Add(new KeyValuePair<string, string>(name, defaultValue));
        }

        /// <summary>The names of a class's properties and, at the same index, their defaults.</summary>
        public void GetDefaultValuesForAllProperties(string className, ref StringCollection names, ref StringCollection defaults)
        {
            names = new StringCollection();
            defaults = new StringCollection();
            List<KeyValuePair<string, string>> props;
            if (!m_classes.TryGetValue(className, out props)) return;
            foreach (KeyValuePair<string, string> p in props)
            {
                names.Add(p.Key);
                defaults.Add(p.Value);
            }
        }

        public void SetTagFormat(string className, params FormatField[] fields) { m_tagFormats[className] = fields; }

        /// <summary>A fresh copy of the tag format of a class (empty when the class has none).</summary>
        public FormatField[] GetTagFormat(string className)
        {
            FormatField[] f;
            if (!m_tagFormats.TryGetValue(className, out f)) return new FormatField[0];
            return System.Array.ConvertAll(f, x => new FormatField(x.meSource, x.msPropertyName, x.msValue, x.msDelimiter));
        }
    }
}
