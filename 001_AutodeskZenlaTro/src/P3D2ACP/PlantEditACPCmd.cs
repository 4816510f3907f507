using System;
using System.Windows.Forms;

using Autodesk.ZenlaTro.ProjectManager;
using Autodesk.ZenlaTro.PnP3dProjectParts;
using Autodesk.ZenlaTro.P3dPartsRepository;
using Autodesk.ZenlaTro.PnIDUI;
using Autodesk.ZenlaTro.PnIDUI.Preference;
using Autodesk.ZenlaTro.PnIDValidation;
using Autodesk.ZenlaTro.P3dPipeUI;
using Autodesk.ZenlaTro.PnIDUI.Properties;
using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.P3dInstrumentsPanel;
using Autodesk.ZenlaTro.AppManager;
using Autodesk.ZenlaTro.PnIDObjectDB;
using Autodesk.ZenlaTro.PnIDProperties;
using Autodesk.ZenlaTro.PartsRepositoryManager;
using Autodesk.ZenlaTro.AcPP3dConnectorLib;
using Autodesk.ZenlaTro.AcPPConnectorLib;
using Autodesk.ZenlaTro.P3dInstLib;
using Autodesk.ZenlaTro.PnIDPreferences;
using Autodesk.ZenlaTro.P3dAcPPEquipParts;
using Autodesk.ZenlaTro.PnPCommon;
using Autodesk.ZenlaTro.DataObjects;
using Autodesk.ZenlaTro.P3dPathGenerator;
using Autodesk.ZenlaTro.ProjectManager.Project;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Interop.Common;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.PnPDataCore;
using Autodesk.ZenlaTro.PnPValidation;
using Autodesk.ZenlaTro.ToolsUI;
using Autodesk.ZenlaTro.PnPUIUtility;
using Autodesk.ZenlaTro.ProjectManager.Data;
using Autodesk.ZenlaTro.PlantInstanceManager;
using Autodesk.ZenlaTro.PnIDUI.UCs;
using Autodesk.ZenlaTro.PnP3dPIDDBLib;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.ZenlaTro.P3D2ACP
{
    /// <summary>
    /// Edit command over ConnectorCmds. Dispose() is sealed here, so a subclass can change cleanup
    /// only by overriding Dispose(bool).
    /// </summary>
    class PlantEditACPCmd : ConnectorCmds,IDisposable
    {
        public PlantEditACPCmd()
        {
        }
        private void GetActiveDocPath()
        {
        }
        /// <summary>
        /// disposing is true when called from Dispose() and false otherwise.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            // Base cleanup runs only when disposing is false, never on the explicit Dispose()
            // path.
            if (!disposing)
                base.Finalize();
        }
        #region IDisposable Members
        public sealed override void Dispose()
        {
            Dispose(true);
            // Runs after Dispose(true) so the runtime skips finalizing this object once it has
            // been disposed explicitly.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
