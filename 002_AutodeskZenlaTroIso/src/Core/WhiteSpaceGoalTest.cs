/*
 * Goal test that reports GoalTestResult.Global for every state, whatever it holds.
 */
using Autodesk.ZenlaTro.Iso.Data;
using Search.Framework;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class WhiteSpaceGoalTest : IGoalTest<WhiteSpaceState>
    {
        public GoalTestResult IsGoalState(WhiteSpaceState state)
        {
            return GoalTestResult.Global;
        }
    }
}
