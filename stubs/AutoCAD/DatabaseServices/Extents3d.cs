// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Axis-aligned box. A default value holds no point until one is added.
    public struct Extents3d : IEquatable<Extents3d>
    {
        private readonly bool _set;
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; _set = true; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            if (!_set) { this = new Extents3d(p, p); return; }
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d e)
        {
            if (!e._set) return;
            AddPoint(e.MinPoint);
            AddPoint(e.MaxPoint);
        }

        // Grows the box along the vector: a positive component moves the max side, a negative one the min side.
        public void ExpandBy(Vector3d v)
        {
            Point3d lo = MinPoint, hi = MaxPoint;
            this = new Extents3d(new Point3d(lo.X + Math.Min(v.X, 0), lo.Y + Math.Min(v.Y, 0), lo.Z + Math.Min(v.Z, 0)),
                                 new Point3d(hi.X + Math.Max(v.X, 0), hi.Y + Math.Max(v.Y, 0), hi.Z + Math.Max(v.Z, 0)));
        }

        public bool IsEqualTo(Extents3d e) => IsEqualTo(e, Tolerance.Global);
        public bool IsEqualTo(Extents3d e, Tolerance tol) => MinPoint.IsEqualTo(e.MinPoint, tol) && MaxPoint.IsEqualTo(e.MaxPoint, tol);

        public bool Equals(Extents3d e) => _set == e._set && MinPoint == e.MinPoint && MaxPoint == e.MaxPoint;
        public override bool Equals(object o) => o is Extents3d e && Equals(e);
        public override int GetHashCode() => MinPoint.GetHashCode() * 397 ^ MaxPoint.GetHashCode();
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }
}
