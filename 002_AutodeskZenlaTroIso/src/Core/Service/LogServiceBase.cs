using System;

namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    /// <summary>
    /// Log service of the Controller. GetLogger must work before Init, because the Controller takes
    /// its own logger before it initializes the services.
    /// </summary>
    public abstract class LogService : ControlledService
    {
        protected LogService(Controller controller)
            : base(controller)
        {
        }

        /// <summary>
        /// Path of the log file, set by Init.
        /// </summary>
        public string LogFilePath { get; protected set; }

        /// <summary>
        /// Append to an existing log file instead of overwriting it; set before Init.
        /// </summary>
        public bool AppendToFile { get; set; }

        public abstract ILogger GetLogger(Type type);

        /// <summary>
        /// Writes the buffered log events out.
        /// </summary>
        public abstract void FlushLogEvents();

        public abstract string GetCloudLogfilePath();
    }
}
