using System.Collections.Generic;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class DoubleComparer : IEqualityComparer<double>
    {
        public static DoubleComparer Default { get; private set; }

        static DoubleComparer()
        {
            Default = new DoubleComparer();
        }

        public bool Equals(double x, double y)
        {
            // Equality follows Util.FuzzyEqual's tolerance, not exact double comparison.
            return Util.FuzzyEqual(x, y);
        }

        public int GetHashCode(double obj)
        {
            // Values that compare equal within tolerance must share a hash code.
            return 0;
        }
    }
}
