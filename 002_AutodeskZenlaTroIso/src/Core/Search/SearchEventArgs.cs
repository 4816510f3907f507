using System;

namespace Search.Framework
{
    public class SearchEventArgs<T> : EventArgs
    {
        public SearchEventArgs(T state)
        {
            State = state;
        }

        /// <summary>
        /// The successor state the step accepted or rejected.
        /// </summary>
        public T State { get; }
    }
}
