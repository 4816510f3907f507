using Search.Framework;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Represents a factory for successors iterator.
    /// </summary>
    class WhiteSpaceSuccessorsIteratorFactory : SuccessorsIteratorFactory<WhiteSpaceState, WhiteSpaceHeuristic, WhiteSpaceSuccessorsIterator>
    {
        /// <summary>
        /// Creates an iterator over successors.
        /// </summary>
        /// <param name="state">State to create successors for.</param>
        /// <returns>Returns an iterator over the successors of specified state.</returns>
        public override ISuccessorsIterator<WhiteSpaceState> Create(WhiteSpaceState state)
        {
            WhiteSpaceSuccessorsIterator wsIterator = new WhiteSpaceSuccessorsIterator();
            return wsIterator.Initialize(state, this.Heuristic);
        }
    }
}
