/*
 * Adapts the ILogger interface to the log4net logger of a given type: each LogLevel is mapped onto
 * a log4net Level, and messages go straight to the underlying logger.
 */
using System;
using Autodesk.ZenlaTro.Iso.Data;
using log4net;
using log4net.Core;

namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    /// <summary>
    /// <see cref="ILogger"/> over the log4net logger of a type.
    /// </summary>
    public class Log4NetLogger : ILogger
    {
        private readonly ILog _log;

        public Log4NetLogger(Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        public static Level ToLog4NetLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug: return Level.Debug;
                case LogLevel.Info: return Level.Info;
                case LogLevel.Warn: return Level.Warn;
                case LogLevel.Error: return Level.Error;
                // Any LogLevel other than the four named ones, Fatal included, falls through to
                // Level.Fatal.
                default: return Level.Fatal;
            }
        }

        public bool IsEnabled(LogLevel level)
        {
            return _log.Logger.IsEnabledFor(ToLog4NetLevel(level));
        }

        public void Message(LogLevel level, object message)
        {
            Message(level, message, null);
        }

        public void Message(LogLevel level, object message, Exception exception)
        {
            // Passing this class as the boundary type lets log4net report location info from the
            // caller of this wrapper, not from this method.
            _log.Logger.Log(typeof(Log4NetLogger), ToLog4NetLevel(level), message, exception);
        }

        public void MessageFormat(LogLevel level, string format, params object[] args)
        {
            // Formatted only when the level is on.
            if (IsEnabled(level)) Message(level, String.Format(format, args));
        }
    }
}
