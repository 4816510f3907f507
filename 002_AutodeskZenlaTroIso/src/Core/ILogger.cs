/*
 * Defines the logging contract used by the core: callers can check IsEnabled for a level, then log
 * a plain message, a message with an exception, or a formatted message.
 */
using System;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Logging interface used by the core.
    /// </summary>
    public interface ILogger
    {
        bool IsEnabled(LogLevel level);
        void Message(LogLevel level, object message);
        void Message(LogLevel level, object message, Exception exception);
        /// <summary>
        /// The params array is built at the call site, so checking IsEnabled first avoids that
        /// allocation.
        /// </summary>
        void MessageFormat(LogLevel level, string format, params object[] args);
    }
}
