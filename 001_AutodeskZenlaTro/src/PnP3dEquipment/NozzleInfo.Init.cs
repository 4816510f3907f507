using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

using Autodesk.ZenlaTro.PnPCommonDbx;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.ACPUtils;
using Autodesk.ZenlaTro.PartsRepository;

namespace Autodesk.ZenlaTro.PnP3dEquipment
{
    public partial class NozzleInfo
    {
        /// <summary>
        /// Builds the port properties from the project's "Nozzle" class: one property per class
        /// property, set to its default. With bReset the list is built anew; otherwise only the
        /// properties it lacks are added.
        /// </summary>
        public void initPropertyList(DataLinksManager dlm, bool bReset)
        {
            StringCollection names = null;
            StringCollection defaults = null;
            dlm.GetDefaultValuesForAllProperties("Nozzle", ref names, ref defaults);
            if (bReset)
                m_Properties.Clear();
            for (int i = 0; i < names.Count; i++)
            {
                if (m_Properties[names[i]] == null)
                {
                    string v = defaults[i] ?? string.Empty;
                    m_Properties.Add(new PropertyInfo(names[i], v, v, names[i]));
                }
            }
        }

        /// <summary>
        /// Builds the position parameters of the nozzle. On fabricated equipment the first is LOC, the
        /// index of the shape the nozzle sits on: loc when given, else unset for a nozzle the user
        /// places interactively and 0 otherwise. Every nozzle then has its height H and angle A on the
        /// shape and its length L.
        /// </summary>
        public void initParameterList(bool bFabricated, bool bInteractive, string loc)
        {
            m_Params.Clear();
            if (bFabricated)
                m_Params.Add(NewParameter("LOC", loc ?? (bInteractive ? string.Empty : "0"), null));
            m_Params.Add(NewParameter("H", "0", "d0"));
            m_Params.Add(NewParameter("A", "0", "a"));
            m_Params.Add(NewParameter("L", "0", "d0"));
        }

        private static ParameterInfo NewParameter(string name, string value, string type)
        {
            ParameterInfo pi = new ParameterInfo();
            pi.Name = name;
            pi.Value = value;
            pi.DefaultValue = value;
            pi.Type = type;
            return pi;
        }

        /// <summary>
        /// The project's nozzle tag format, each property field with its value resolved: the
        /// nozzle's property of that name, or when that is empty the field's segment of currentTag
        /// (the tag is cut at the fields' delimiters). Text fields keep the format's text.
        /// </summary>
        protected FormatField[] RetrieveNozzleTagFields(DataLinksManager dlm, PpObjectId id, string currentTag)
        {
            FormatField[] fields = dlm.GetTagFormat("Nozzle");
            string tag = currentTag ?? string.Empty;
            int pos = 0;
            foreach (FormatField f in fields)
            {
                string delim = f.msDelimiter ?? string.Empty;
                int end = (delim.Length == 0) ? -1 : tag.IndexOf(delim, pos, StringComparison.Ordinal);
                if (end < 0)
                    end = tag.Length;
                string segment = tag.Substring(pos, end - pos);
                pos = Math.Min(end + delim.Length, tag.Length);
                if (f.meSource == FormatSource.fsProperty)
                {
                    string value = safeGet(f.msPropertyName);
                    f.msValue = (value.Length > 0) ? value : segment;
                }
            }
            return fields;
        }

        /// <summary>
        /// Fills the native non-spec part: its content geometry (name and "n=v,..." definition), port
        /// count, scale from the part's unit to the drawing's, unit, and the links manager it is
        /// linked through.
        /// </summary>
        public unsafe void MakePart(AcPp3dNonSpecPart* part, Part mgdPart, AcPpDataLinksManager* pDLM,
            string geomName, string geomStr, int portCount, double scale, int linUnits)
        {
            part->GeometryName = (char*)Marshal.StringToHGlobalUni(geomName).ToPointer();
            part->Geometry = (char*)Marshal.StringToHGlobalUni(geomStr).ToPointer();
            part->PortCount = portCount;
            part->Scale = scale;
            part->LinearUnit = linUnits;
            part->DataLinks = pDLM;
        }
    }
}
