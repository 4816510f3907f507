/*
 * Sorts points by distance from the base point given to the constructor, nearest first, and points
 * equal within tolerance give 0. Example: with base (0,0,0), a point at (1,0,0) sorts before one
 * at (0,3,0).
 */
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class IsoPoint3dSorter : IComparer<IsoPoint3d>
    {
        // a point towards which closer points will be sorted 
        private Point3d basePoint;
        public IsoPoint3dSorter(Point3d basePt)
        {
            basePoint = basePt;
        }

        public int Compare(IsoPoint3d a, IsoPoint3d b)
        {
            if (a.Point.IsEqualTo((Point3d)b))
                return 0;

            return basePoint.DistanceTo((Point3d)a).CompareTo(basePoint.DistanceTo((Point3d)b));
        }
    }
}
