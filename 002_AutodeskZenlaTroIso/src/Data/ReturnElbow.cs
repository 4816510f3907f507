/*
 * An Elbow with a second centre point, Center1, so the fitting bends twice and its path runs
 * Start, Center, Center1, End. Each geometry override (transform, end point lookup and update,
 * extents, connection points, start/end swap, linear pieces) calls the base version and then
 * extends it, so Center1 stays in step with the other points.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class ReturnElbow : Elbow
    {
        public IsoPoint3d Center1;

        [XmlIgnore]
        public virtual Vector3d XAxis1
        {
            get
            {
                //Center1就是原始文件(.incp or .iso)中对应行的end点。
                return Center1.Point.GetVectorTo(this.End);
            }
        }

        [XmlIgnore]
        public override Vector3d YAxis
        {
            get
            {
                // Runs from CenterPoint to Center1, so the Y axis follows the middle leg of the
                // double bend.
                return CenterPoint.GetVectorTo(this.Center1.Point);
            }
        }

        /// <summary>
        /// Center1Parameter sits between the centre and branch names, matching the order of the
        /// path.
        /// </summary>
        private static readonly ReadOnlyCollection<string> _connectionPointNames =
            new ReadOnlyCollection<string>(new[] {
                StartParameter, CenterParameter, Center1Parameter, Branch1Parameter});
        [XmlIgnore]
        public override ReadOnlyCollection<string> ConnectionPointNames
        {
            get { return _connectionPointNames; }
        }

        public ReturnElbow()
        {
        }

        public ReturnElbow(ReturnElbow obj)
            : base(obj)
        {
            this.Center1 = obj.Center1;
        }

        public override Component Clone()
        {
            return new ReturnElbow(this);
        }

        public override void TransformBy(Matrix3d matrix)
        {
            base.TransformBy(matrix);
            // Center1 is declared in this class, so base.TransformBy cannot move it; without this
            // line it would stay behind after a transform.
            Center1 = Center1.TransformBy(matrix);
        }

        public override IEnumerable<IsoPoint3d> ConnectionPoints
        {
            get { return base.ConnectionPoints.Concat(new[] {Center1}); }
        }

        public override IDictionary<EndPointType, Point3d> GetEndPoints()
        {
            var dictionary = base.GetEndPoints();
            // IDictionary.Add throws if the base dictionary already holds a Center1 key.
            dictionary.Add(EndPointType.Center1, this.Center1);
            return dictionary;
        }

        public override bool TrySetEndPoint(EndPointType type, Point3d point)
        {
            // Only the Center1 type is handled here and always reports success; any other type
            // returns whatever the base reports.
            if (EndPointType.Center1 == type)
            {
                this.Center1.Point = point;
            }
            else
            {
                return base.TrySetEndPoint(type, point);
            }
            return true;
        }

        public override bool TryTransformPoint(EndPointType type, Matrix3d mat)
        {
            if (EndPointType.Center1 == type)
            {
                Center1 = Center1.TransformBy(mat);
            }
            else
            {
                return base.TryTransformPoint(type, mat);
            }
            return true;
        }

        public override void SwapStartEndPoints()
        {
            base.SwapStartEndPoints();
            // After the base swap, Center and Center1 trade places too, so the path still reads
            // Start, Center, Center1, End from the other end.
            Util.Swap(ref this.Center, ref this.Center1);
        }

        public override Extents3d GetExtents()
        {
            var extents = base.GetExtents();
            // Adding Center1 makes the box cover the middle leg as well.
            extents.AddPoint(this.Center1);
            return extents;
        }

        public override IEnumerable<LinearEntity3d> GetLinearRepresentation()
        {
            var linearRepresentation = new List<LinearEntity3d>();

            // Three straight segments approximate the double bend, one for each leg between
            // consecutive points.
            linearRepresentation.Add(new LineSegment3d(Start, Center));
            linearRepresentation.Add(new LineSegment3d(Center, Center1));
            linearRepresentation.Add(new LineSegment3d(Center1, End));

            return linearRepresentation;
        }
        
    }
}
