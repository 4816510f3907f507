namespace Search.Framework
{
    /// <summary>
    /// Creates the successors iterator of a state; the heuristic is handed to the iterators.
    /// </summary>
    public abstract class SuccessorsIteratorFactory<TState, THeuristic, TIterator> : ISuccessorsIteratorFactory<TState>
        where THeuristic : IHeuristic<TState>, new()
        where TIterator : ISuccessorsIterator<TState>
    {
        protected SuccessorsIteratorFactory()
        {
            Heuristic = new THeuristic();
        }

        public THeuristic Heuristic { get; set; }

        public abstract ISuccessorsIterator<TState> Create(TState state);
    }
}
