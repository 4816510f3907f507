// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct CoordinateSystem3d : IEquatable<CoordinateSystem3d>
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) : this(origin, xAxis, yAxis, xAxis.CrossProduct(yAxis)) { }
        internal CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y, Vector3d z) { Origin = origin; Xaxis = x; Yaxis = y; Zaxis = z; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }

        public bool Equals(CoordinateSystem3d o) => Origin == o.Origin && Xaxis == o.Xaxis && Yaxis == o.Yaxis && Zaxis == o.Zaxis;
        public override bool Equals(object o) => o is CoordinateSystem3d c && Equals(c);
        public override int GetHashCode() => ((Origin.GetHashCode() * 397 ^ Xaxis.GetHashCode()) * 397 ^ Yaxis.GetHashCode()) * 397 ^ Zaxis.GetHashCode();
    }
}
