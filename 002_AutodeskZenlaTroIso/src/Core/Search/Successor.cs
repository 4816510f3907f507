namespace Search.Framework
{
    /// <summary>
    /// A state reached from another one and the action that reached it.
    /// </summary>
    public class Successor<T>
    {
        public Successor(IAction<T> action, T state)
        {
            Action = action;
            State = state;
        }

        public IAction<T> Action { get; }

        public T State { get; }
    }
}
