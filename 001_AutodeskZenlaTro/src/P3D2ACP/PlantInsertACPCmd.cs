using System;
using System.Windows.Forms;

using Autodesk.ZenlaTro.ProjectManager;
using Autodesk.ZenlaTro.P3dPartsRepository;
using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.PnIDObjectDB;
using Autodesk.ZenlaTro.PartsRepositoryManager;
using Autodesk.ZenlaTro.AcPP3dConnectorLib;
using Autodesk.ZenlaTro.AcPPConnectorLib;
using Autodesk.ZenlaTro.P3dInstLib;
using Autodesk.ZenlaTro.PnIDPreferences;
using Autodesk.ZenlaTro.P3dAcPPEquipParts;
using Autodesk.ZenlaTro.DataObjects;
using Autodesk.ZenlaTro.P3dPathGenerator;
using Autodesk.ZenlaTro.ProjectManager.Project;
using Autodesk.ZenlaTro.P3dPipeUI;
using Autodesk.ZenlaTro.PnPPIDUIDataModel;
using Autodesk.ZenlaTro.P3dPHandler;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Interop.Common;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.PnPValidation;
using Autodesk.ZenlaTro.PnPUIUtility;
using Autodesk.ZenlaTro.ToolsUI;
using Autodesk.ZenlaTro.PnIDUI.UCs;
using Autodesk.ZenlaTro.PnP3dPIDDBLib;
using Autodesk.ZenlaTro.DataLinksManager;
using Autodesk.ZenlaTro.Licensing;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.ZenlaTro.PnPDataObjects;

namespace Autodesk.ZenlaTro.P3D2ACP
{
    /// <summary>
    /// Insert command over ConnectorCmds, with the same dispose layout as PlantEditACPCmd:
    /// Dispose() is sealed and cleanup is extended through Dispose(bool).
    /// </summary>
    class PlantInsertACPCmd : ConnectorCmds,IDisposable
    {
        public PlantInsertACPCmd()
        {
        }
        private void GetActiveDocPath()
        {
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Dispose() passes true, so this branch is skipped on explicit disposal.
            if (!disposing)
                base.Finalize();
        }
        #region IDisposable Members
        public sealed override void Dispose()
        {
            Dispose(true);
            // After explicit disposal the runtime no longer finalizes this object.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
