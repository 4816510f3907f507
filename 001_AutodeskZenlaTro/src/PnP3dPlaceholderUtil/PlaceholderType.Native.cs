using System;

using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.ProjectManager;
using Autodesk.ZenlaTro.DataObjects;

namespace Autodesk.ZenlaTro.PnP3dPlaceholderUtil
{
    public partial class PlaceholderType
    {
        /// <summary>
        /// The native links manager of the current project's Piping part; null without one.
        /// </summary>
        static unsafe AcPpDataLinksManager* getDataLinkManager()
        {
            Project prj = PlantApplication.ProjectPart("Piping");
            if (null == prj || null == prj.DataLinksManager)
            {
                return null;
            }
            return NativeDataLinks.GetNativeLinksManager(prj.DataLinksManager);
        }

        /// <summary>
        /// True when the row's class name or part type contains text, in any case; false for no row.
        /// </summary>
        static bool RowContains(PnPDataRow row, string text)
        {
            if (null == row)
            {
                return false;
            }
            return row["PnPClassName"].ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || row["PartType"].ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
