using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Non-generic holder so the type argument can be inferred, as in Pair.Create(a, b).
    /// </summary>
    public struct Pair
    {
        /// <summary>
        /// Creates an instance of the Pair<T> class.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="first">first element</param>
        /// <param name="second">second element</param>
        /// <returns>a new instance of the Pair<T> class</returns>
        public static Pair<T> Create<T>(T first, T second)
        {
            return new Pair<T>(first, second);
        }
    }

    /// <summary>
    /// Represents a pair of similar types
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public struct Pair<T>
    {
        /// <summary>
        /// default(Pair&lt;T&gt;) leaves this null, so First, Second, the indexer, Equals and
        /// GetHashCode throw on an uninitialized pair.
        /// </summary>
        Tuple<T, T> _pair;

        /// <summary>
        /// Initializes a new instance of the Pair<T> class.
        /// </summary>
        /// <param name="first">first element</param>
        /// <param name="second">second element</param>
        public Pair(T first, T second)
        {
            _pair = Tuple.Create<T, T>(first, second);
        }

        /// <summary>
        /// Initializes a new instance of the Pair<T> class.
        /// </summary>
        /// <param name="tuple">the tuple to initialize with</param>
        private Pair(Tuple<T, T> tuple)
        {
            _pair = tuple;
        }

        /// <summary>
        /// Gets the first element of the pair.
        /// </summary>
        public T First { get { return _pair.Item1; } }

        /// <summary>
        /// Gets the second element of the pair.
        /// </summary>
        public T Second { get { return _pair.Item2; } }

        /// <summary>
        /// Gets the element at the specified index.
        /// </summary>
        /// <param name="index">0-based index of the object to retrieve</param>
        /// <returns>The requested object</returns>
        public T this[int index]
        {
            get
            {
                // Only 0 and 1 are valid; any other index throws.
                if (index != 0 && index != 1)
                {
                    throw new ArgumentOutOfRangeException();
                }
                return index == 0 ? _pair.Item1 : _pair.Item2;
            }
        }

        /// <summary>
        /// Implicit conversion to the underlying <see cref="Tuple"/>.
        /// </summary>
        /// <param name="pair">the <see cref="Pair<T>"/> to convert</param>
        public static implicit operator Tuple<T, T>(Pair<T> pair)
        {
            return pair._pair;
        }

        /// <summary>
        /// Implicit conversion to an instance of the <see cref="Pair<T>"/> struct.
        /// </summary>
        /// <param name="tuple">the <see cref="Tuple<T, T>"/> to convert</param>
        public static implicit operator Pair<T>(Tuple<T, T> tuple)
        {
            // The tuple is wrapped without copying, so a null tuple gives a pair that throws when
            // used.
            return new Pair<T>(tuple);
        }

        /// <summary>
        /// Determines whether two objects are equal.
        /// </summary>
        /// <param name="obj">object to check</param>
        /// <returns>true if obj is equal current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is Pair<T>)) return false;

            Pair<T> other = (Pair<T>)obj;

            // Tuple equality compares the items in order, so (a, b) does not equal (b, a).
            return _pair.Equals(other._pair);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current object.</returns>
        public override int GetHashCode()
        {
            return _pair.GetHashCode();
        }
    }
}
