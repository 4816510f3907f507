using Autodesk.ZenlaTro.Iso.Properties;
using System;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Sums the value of intersections for a group of objects. Can work with double numbers up to tenths (0.1).
    /// When comparing intersections, they are first rounded to 2 decimals.
    /// </summary>
    public struct Intersections
    {
        /// <summary>
        /// The weighted sum of crossings and overlaps. It stays a double and is only rounded when
        /// compared or hashed.
        /// </summary>
        private double total;
        private Intersections(double t)
        {
            total = t;
        }

        /// <summary>
        /// Sum intersections
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static Intersections operator +(Intersections i1, Intersections i2)
        {
            return new Intersections(i1.total + i2.total);
        }

        /// <summary>
        /// Substract intersections
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static Intersections operator -(Intersections i1, Intersections i2)
        {
            // The difference can be negative, and comparisons still handle it.
            return new Intersections(i1.total - i2.total);
        }

        /// <summary>
        /// Multiply intersections by integer
        /// </summary>
        /// <param name="num"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        public static Intersections operator *(int num, Intersections i)
        {
            // Scales one weight by a count. For example, 3 * RegularFitting gives a total of 3.15.
            return new Intersections(num * i.total);
        }

        /// <summary>
        /// Multiply intersections by integer
        /// </summary>
        /// <param name="num"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        public static Intersections operator *(Intersections i, int num)
        {
            // Delegates to the other overload so that both operand orders give the same result.
            return num * i;
        }

        /// <summary>
        /// Lesser then - use compatision rounded at 2 decimals
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static bool operator <(Intersections i1, Intersections i2)
        {
            // Comparisons round each total to 2 decimals first, so totals that differ only by
            // floating-point drift from repeated sums compare as equal. For example, 0.45 + 0.48 +
            // 0.48 may not be exactly 1.41, but it still rounds to 1.41.
            return Math.Round(i1.total, 2) < Math.Round(i2.total, 2);
        }
        /// <summary>
        /// Greater then or equal - use compatision rounded at 2 decimals
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static bool operator >=(Intersections i1, Intersections i2)
        {
            // Defined as the negation of < so that >= and < always agree under the same rounding.
            return !(i1 < i2);
        }

        /// <summary>
        /// Greater then - use compatision rounded at 2 decimals
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static bool operator >(Intersections i1, Intersections i2)
        {
            return Math.Round(i1.total, 2) > Math.Round(i2.total, 2);
        }

        /// <summary>
        /// Lesser then or equal - use compatision rounded at 2 decimals
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static bool operator <=(Intersections i1, Intersections i2)
        {
            // Defined as the negation of > so that <= and > always agree under the same rounding.
            return !(i1 > i2);
        }

        /// <summary>
        /// Equal - use compatision rounded at 2 decimals
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static bool operator ==(Intersections i1, Intersections i2)
        {
            // Compares through Equals so that == and Equals share one rounding rule.
            return i1.Equals((object)i2);
        }

        /// <summary>
        /// Not equal - use compatision rounded at 2 decimals
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static bool operator !=(Intersections i1, Intersections i2)
        {
            return !(i1 == i2);
        }

        /// <summary>
        /// Equals - use compatision rounded at 2 decimals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Any object that is not an Intersections, including null, is never equal.
            if (!(obj is Intersections))
            {
                return false;
            }
            // we have to round it to 2 decimals do avoid floating points adding errors 
            return Math.Round(total, 2) == Math.Round(((Intersections)obj).total, 2);
        }

        /// <summary>
        /// Get hashcode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // The hash uses the same 2-decimal rounding as Equals. Values that are equal after
            // rounding must hash alike. Hashing the raw total would break that rule for dictionary
            // and set keys.
            return Math.Round(total, 2).GetHashCode();
        }

        /// <summary>
        /// String presntation of intersections
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The total is formatted unrounded, so the text may show floating-point drift.
            return string.Format(Resources.ToStringIntersections, total);
        }

        /// <summary>
        /// 0 intersections
        /// </summary>
        public static Intersections None = new Intersections(0d);

        /// <summary>
        /// Overlap for non fitting entities
        /// </summary>
        public static Intersections Overlap = new Intersections(0.45d);

        /// <summary>
        /// Overlap for fitting entities
        /// </summary>
        public static Intersections OverlapFitting = new Intersections(0.48d);

        /// <summary>
        /// crossing by dimension line 
        /// </summary>
        public static Intersections Regular = new Intersections(1d);

        /// <summary>
        /// crossing by pipeline
        /// </summary>
        public static Intersections RegularFitting = new Intersections(1.05d);

        /// <summary>
        /// Overlap by dimension line 
        /// </summary>
        public static Intersections DimLineOverlap = new Intersections(1.55d);

        /// <summary>
        /// Hatch
        /// </summary>
        public static Intersections Hatch = new Intersections(2d);
    }
}
