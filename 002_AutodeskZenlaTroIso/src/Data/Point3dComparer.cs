/*
 * Compares points with Point3d.IsEqualTo, which applies AutoCAD's global tolerance. GetHashCode
 * returns 0 for every point, so points that are equal within tolerance but differ slightly still
 * share a hash, and hashed collections decide by Equals alone.
 */
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class Point3dComparer : IEqualityComparer<Point3d>
    {
        public static Point3dComparer Default { get; private set; }

        static Point3dComparer()
        {
            Default = new Point3dComparer();
        }

        public bool Equals(Point3d x, Point3d y)
        {
            if (x.IsEqualTo(y))
                return true;

            return false;
        }

        public int GetHashCode(Point3d obj)
        {
            return 0;
        }
    }
}
