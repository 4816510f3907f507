/*
 * Produces the successors of a white space state for the search framework. Initialize runs one
 * WhiteSpaceAction on the given state and stores the result, paired with that action, as the only
 * successor. Current reads that entry after MoveNext; Reset is unsupported and Dispose empties the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Search.Framework;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Iterator for successors.
    /// </summary>
    public sealed class WhiteSpaceSuccessorsIterator : ISuccessorsIterator<WhiteSpaceState>
    {
        /// <summary>
        /// Stays -1 until MoveNext, so reading Current earlier throws IndexOutOfRangeException.
        /// </summary>
        private int _index = -1;
        private WhiteSpaceAction _action;
        private List<Successor<WhiteSpaceState>> _successors;
        private IHeuristic<WhiteSpaceState> _heuristic;

        public ISuccessorsIterator<WhiteSpaceState> Initialize(WhiteSpaceState state, IHeuristic<WhiteSpaceState> heuristic)
        {
            _action = new WhiteSpaceAction();
            _successors = new List<Successor<WhiteSpaceState>>();
            _heuristic = heuristic;

            // The successor state is computed here, at initialization, not while iterating.
            WhiteSpaceState ws_state = _action.Execute(state);

            _successors.Add(new Successor<WhiteSpaceState>(_action, ws_state));

            return this;
        }


        public IHeuristic<WhiteSpaceState> Heuristic
        {
            get { return _heuristic; }
            set { _heuristic = value; }
        }

        public Successor<WhiteSpaceState> Current
        {
            get 
            {
                if (_index < 0 || _index >= _successors.Count)
                    throw new IndexOutOfRangeException();

                return _successors[_index]; 
            }
        }

        public void Dispose()
        {
            _successors.Clear();
        }

        public bool MoveNext()
        {
            // Always picks the only successor and reports true, so enumeration never ends by
            // itself; callers must stop after one item.
            _index = 0;

            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        object System.Collections.IEnumerator.Current
        {
            get 
            {
                if (_index < 0 || _index >= _successors.Count)
                    throw new IndexOutOfRangeException();

                return _successors[_index];
            }
        }
    }
}
