using System;

namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    /// <summary>
    /// Thrown when a service or the Controller is used before Init.
    /// </summary>
    public class ServiceNotInitializedException : Exception
    {
        public ServiceNotInitializedException() : base()
        {
        }
    }
}
