/*
 * Step cost is a move's severity change, negative when the new state is less severe.
 */
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using Search.Framework;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class WhiteSpaceStepCost : IStepCost<WhiteSpaceState>
    {
        public double Compute(WhiteSpaceState from, WhiteSpaceState to, IAction<WhiteSpaceState> action)
        {
            return to.Severity - from.Severity;
        }
    }
}
