/*
 * Ties the base class's disposal to the standard dispose pattern: the public Dispose overrides and
 * seals the base member and routes cleanup to a protected virtual hook.
 */
using System;
using System.Windows.Forms;

using Autodesk.ZenlaTro.ProjectManager;
using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.AcPP3dConnectorLib;
using Autodesk.ZenlaTro.DataObjects;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ZenlaTro.DataLinks;

namespace Autodesk.ZenlaTro.P3D2ACP
{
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
        }
        #region IDisposable Members
        /// <summary>
        /// Sealed, so subclasses change cleanup only through Dispose(bool).
        /// </summary>
        public sealed override void Dispose()
        {
            // True marks an explicit call, where overrides may free managed resources.
            Dispose(true);
            // Keeps the runtime from finalizing this object once disposed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
