using System;
namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Special exception signalling that a given layout's severity is worse than
    /// an accepted threshold. It carries the severity of the rejected layout.
    /// </summary>
    public class LayoutTooBadException : Exception
    {
        public LayoutTooBadException(int severity)
        {
            Severity = severity;
        }

        public int Severity { get; private set; }
    }
}
