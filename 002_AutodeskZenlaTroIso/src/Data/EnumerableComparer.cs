/*
 * Compares sequences element by element and in order with SequenceEqual, using the element type's
 * default equality. Two nulls are equal, and a null against a non-null is not.
 */
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class EnumerableComparer<T> : IEqualityComparer<IEnumerable<T>>
    {
        public static EnumerableComparer<T> Default { get; private set; }

        static EnumerableComparer()
        {
            EnumerableComparer<T>.Default = new EnumerableComparer<T>();
        }

        public bool Equals(IEnumerable<T> x, IEnumerable<T> y)
        {
            if (x == null)
                return y == null;

            if (y == null)
                return x == null;

            return x.SequenceEqual(y);
        }

        /// <summary>
        /// Hashes the concatenated string forms of the elements, so equal sequences hash alike.
        /// Example: [1, 23] and [12, 3] both give "123" and share a hash. A null sequence throws.
        /// </summary>
        public int GetHashCode(IEnumerable<T> obj)
        {
            if (obj == null)
                throw new System.ArgumentNullException();

            string combined = obj.Aggregate(string.Empty, (string s, T x) => s + x);
            return combined.GetHashCode();
        }
    }
}
