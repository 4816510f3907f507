/*
 * Treats two points as the same by Name. Only when both names are null or empty does it fall back
 * to Point3dComparer's tolerant position test, so a named point never equals an unnamed one. The
 * hash follows the same split, and Point3dComparer's hash is constant, so all unnamed points share
 * one hash.
 */
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class IsoPoint3dNameComparer : IEqualityComparer<IsoPoint3d>
    {
        public static IsoPoint3dNameComparer Default { get; private set; }

        static IsoPoint3dNameComparer()
        {
            Default = new IsoPoint3dNameComparer();
        }

        public bool Equals(IsoPoint3d x, IsoPoint3d y)
        {
            if (string.IsNullOrEmpty(x.Name) && string.IsNullOrEmpty(y.Name))
            {
                return Point3dComparer.Default.Equals((Point3d)x, (Point3d)y);
            }
            return string.Equals(x.Name, y.Name);
        }

        public int GetHashCode(IsoPoint3d point)
        {
            if (string.IsNullOrEmpty(point.Name))
            {
                return Point3dComparer.Default.GetHashCode((Point3d)point);
            }
            return point.Name.GetHashCode();
        }
    }
}
