namespace Search.Framework
{
    /// <summary>
    /// An action that can take itself back, for searches that change a shared state in place.
    /// </summary>
    public abstract class UndoableAction<T> : IAction<T>
    {
        /// <summary>
        /// The state the last Execute led to.
        /// </summary>
        public T To { get; private set; }

        public T Execute(T from)
        {
            To = ExecuteOverride(from);
            return To;
        }

        /// <summary>
        /// Takes back the last Execute and returns the state it restored.
        /// </summary>
        public T Undo()
        {
            return UndoOverride();
        }

        protected abstract T ExecuteOverride(T from);

        protected abstract T UndoOverride();
    }
}
