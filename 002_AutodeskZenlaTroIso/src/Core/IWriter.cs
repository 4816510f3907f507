using System;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Exception to be thrown when there is no output specified.
    /// </summary>
    public class OutputNotSpecifiedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OutputNotSpecifiedException"/> class.
        /// </summary>
        public OutputNotSpecifiedException() : base()
        {
        }
    }

    /// <summary>
    /// Exception to be thrown when there is no source specified.
    /// </summary>
    public class SourceNullException : Exception
    {
        /// <summary>
        /// Thrown by IsoModelFilter.Read when no Source was wired to the filter.
        /// </summary>
        public SourceNullException() : base()
        {
        }
    }
}
