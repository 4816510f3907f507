// Stand-in for the plant host's connector command library (Autodesk.ZenlaTro.AcPP3dConnectorLib): the
// base of the plug-ins' part commands; written from the callers in this repo.
using System;

namespace Autodesk.ZenlaTro.AcPP3dConnectorLib
{
    /// <summary>Base of a command object the host creates and disposes; it holds nothing to release.</summary>
    public class ConnectorCmds : IDisposable
    {
        public virtual void Dispose() { }
    }
}
