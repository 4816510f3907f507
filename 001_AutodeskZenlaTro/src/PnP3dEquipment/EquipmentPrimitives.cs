using System;
using System.Collections.Generic;

using Autodesk.ZenlaTro.ACPUtils;
using Autodesk.ZenlaTro.PnP3dContentMgd;

namespace Autodesk.ZenlaTro.PnP3dEquipment
{
    /// <summary>
    /// The shared catalog of the primitive shapes fabricated equipment is built of. A primitive is the
    /// ACP script of the same name: its parameters, with their defaults, tips and types, make up the
    /// category. Callers clone what they get, so the catalog is never changed.
    /// </summary>
    public class EquipmentPrimitives
    {
        static EquipmentPrimitives s_primitives;
        Dictionary<string, CategoryInfo> m_categs = new Dictionary<string, CategoryInfo>(StringComparer.OrdinalIgnoreCase);

        public static EquipmentPrimitives GetPrimitives()
        {
            if (s_primitives == null)
                s_primitives = new EquipmentPrimitives();
            return s_primitives;
        }

        /// <summary>
        /// The primitive of this name, or null when no ACP script of that name is installed.
        /// </summary>
        public CategoryInfo this[string name]
        {
            get
            {
                CategoryInfo ci;
                if (name == null)
                    return null;
                if (m_categs.TryGetValue(name, out ci))
                    return ci;
                PnP3dContentManager cm = PnP3dContentManager.getContentManager();
                PnP3dACPAdapter adapter = (cm == null) ? null : cm.findAdapterByContentDomain("P3D") as PnP3dACPAdapter;
                PnP3dACPScript script = (adapter == null) ? null : adapter.getMetaData(name);
                if (script == null)
                    return null;
                ci = new CategoryInfo(name, name, string.Empty);
                foreach (PnP3dACPParam param in script.Params)
                {
                    ParameterInfo pi = new ParameterInfo();
                    pi.Name = param.ParamName;
                    pi.Value = param.DefaultValue;
                    pi.DefaultValue = param.DefaultValue;
                    pi.DisplayName = param.ShortTip;
                    pi.Tooltip = param.LongTip;
                    pi.Type = (0 == String.Compare(param.ParamType, "ANGLE", true)) ? "a"
                        : (0 == String.Compare(param.ParamType, "LENGTH0", true)) ? "d0" : "d";
                    ci.Parameters.Add(pi);
                }
                m_categs[name] = ci;
                return ci;
            }
        }
    }
}
