using System;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Heuristic for white space states. Currently not used.
    /// </summary>
    public class WhiteSpaceHeuristic : Search.Framework.IHeuristic<WhiteSpaceState>
    {
        #region IHeuristic Member

        /// <summary>
        /// Computes the estimated value/severity of given state.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public double Compute(WhiteSpaceState state)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
