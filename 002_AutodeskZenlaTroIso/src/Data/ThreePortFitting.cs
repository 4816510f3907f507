/*
 * Extends Elbow with a third port, Branch1, for tee and wye fittings. The geometry members choose
 * among three shapes. An elbow-teed fitting has class name ELBOW-TEED or BEND-TEED and a branch
 * parallel to one end. A true wye is flagged by IsTrueWye, and anything else is a plain three-port
 * fitting. Each point-handling override first calls the base class and then adds or handles
 * Branch1.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [XmlInclude(typeof(ThreePortFlange))]
    [XmlInclude(typeof(FourPortFitting))]
    public class ThreePortFitting : Elbow
    {
        #region Fields

        /// <summary>
        /// The third port, which gets a default name from StaticPoints.S3 in SetDefaults when its
        /// name is empty.
        /// </summary>
        public IsoPoint3d Branch1;
        public bool IsTrueWye;

        /// <summary>
        /// Built once in the static constructor and shared by every instance, in the order start,
        /// end, center, branch.
        /// </summary>
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _connectionPointNames;

        #endregion Fields

        #region Constructors
        static ThreePortFitting()
        {
            _connectionPointNames = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new string[] { StartParameter, EndParameter, CenterParameter, Branch1Parameter });
        }

        public ThreePortFitting()
        {
        }

        public ThreePortFitting(ThreePortFitting obj)
            : base(obj)
        {
            Branch1 = obj.Branch1;
            IsTrueWye = obj.IsTrueWye;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// True only for the two teed class names when the branch is roughly parallel to the start
        /// or end direction and the center differs from both the start and end points. Any
        /// exception raised during the test yields false.
        /// </summary>
        public bool IsElbowTeed
        {
            get
            {
                bool value = false;

                try
                {
                    value = (ClassName == "ELBOW-TEED" || ClassName == "BEND-TEED")
                        && (Util.IsApproxParallelTo(Start.Direction, Branch1.Direction)
                            || Util.IsApproxParallelTo(End.Direction, Branch1.Direction))
                        && !CenterPoint.IsEqualTo(Start.Point) && !CenterPoint.IsEqualTo(End.Point);
                }
                catch (System.Exception)
                {
                    value = false;
                }

                return value;
            }
        }

        [XmlIgnore]
        public override Vector3d XAxis
        {
            get
            {
                // For wyes and elbow-teed fittings the X axis runs from start to center; otherwise
                // it runs from start to end.
                if (IsTrueWye || IsElbowTeed)
                {
                    return Start.Point.GetVectorTo(Center);
                }
                else
                {
                    return Start.Point.GetVectorTo(End);
                }
            }
        }

        [XmlIgnore]
        public override double Length
        {
            get
            {
                // The length is the path through the center, ending at Branch1 when elbow-teed and
                // at End otherwise. For example, start (0,0,0), center (2,0,0) and end (2,3,0)
                // give 2 + 3 = 5.
                if (IsElbowTeed)
                {
                    return Start.Point.DistanceTo(Center) + CenterPoint.DistanceTo(Branch1);
                }
                else
                {
                    return Start.Point.DistanceTo(Center) + CenterPoint.DistanceTo(End);
                }
            }
        }

        [XmlIgnore]
        public override Vector3d YAxis
        {
            get
            {
                // IsElbowTeed is evaluated again on each call, so the axis follows any change to
                // the points or class name.
                if (IsElbowTeed)
                {
                    return CenterPoint.GetVectorTo(End.Point);
                }
                else
                {
                    return CenterPoint.GetVectorTo(Branch1);
                }
            }
        }

        [XmlIgnore]
        public override System.Collections.ObjectModel.ReadOnlyCollection<string> ConnectionPointNames
        {
            get
            {
                return _connectionPointNames;
            }
        }

        #endregion Public Properties

        #region Other Methods

        public override Component Clone()
        {
            return new ThreePortFitting(this);
        }

        public override void TransformBy(Matrix3d matrix)
        {
            base.TransformBy(matrix);
            // The base class moves the inherited points, and the branch is moved here.
            Branch1 = Branch1.TransformBy(matrix);
        }

        /// <summary>
        /// A nonzero length uses the base normal. A zero length, where the start, center and far
        /// point coincide, takes a vector perpendicular to YAxis and returns it as a unit vector.
        /// </summary>
        protected override Vector3d CalculateNormal()
        {
            if (!Util.FuzzyZero(Length))
            {
                return base.CalculateNormal();
            }
            Vector3d normal = YAxis;
            normal = normal.GetPerpendicularVector();
            return normal.GetNormal();
        }

        /// <summary>
        /// Base points come first and Branch1 is appended, matching the order of
        /// ConnectionPointNames.
        /// </summary>
        public override IEnumerable<IsoPoint3d> ConnectionPoints
        { get { return base.ConnectionPoints.Concat<IsoPoint3d>(new IsoPoint3d[] { Branch1 }); } }

        public override System.Collections.Generic.IDictionary<EndPointType, Point3d> GetEndPoints()
        {
            var points = base.GetEndPoints();
            points.Add(EndPointType.Branch1, Branch1);
            return points;
        }

        public override bool TrySetEndPoint(EndPointType type, Point3d point)
        {
            // Branch1 is handled here and reports success, and every other type is passed to the
            // base class.
            if (EndPointType.Branch1 == type)
            {
                Branch1.Point = point;
            }
            else
            {
                return base.TrySetEndPoint(type, point);
            }
            return true;
        }

        public override bool TryTransformPoint(EndPointType type, Matrix3d mat)
        {
            if (EndPointType.Branch1 == type)
            {
                Branch1 = Branch1.TransformBy(mat);
            }
            else
            {
                return base.TryTransformPoint(type, mat);
            }
            return true;
        }

        public override void SetDefaults(IsoConfigDefinition settings)
        {
            base.SetDefaults(settings);
            if (string.IsNullOrEmpty(this.Branch1.Name))
            {
                this.Branch1.Name = StaticPoints.S3.ToString();
            }
        }

        public override Extents3d GetExtents()
        {
            Extents3d extents = base.GetExtents();
            extents.AddPoint(this.Branch1);
            return extents;
        }

        /// <summary>
        /// An elbow-teed fitting gives start–branch and end–center segments. A wye gives
        /// start–center and center–end. Any other fitting gives one start–end run, left out when
        /// the two points are equal. Both of the last two cases then add center–branch.
        /// </summary>
        public override IEnumerable<LinearEntity3d> GetLinearRepresentation()
        {
            List<LinearEntity3d> results = new List<LinearEntity3d>();
            if (this.IsElbowTeed)
            {
                results.Add(new LineSegment3d(Start, Branch1));
                results.Add(new LineSegment3d(End, Center));
            }
            else
            {
                if (IsTrueWye)
                {
                    results.Add(new LineSegment3d(Start, Center));
                    results.Add(new LineSegment3d(Center, End));
                }
                else if (!this.Start.Point.IsEqualTo(End))
                {
                    results.Add(new LineSegment3d(Start, End));
                }

                results.Add(new LineSegment3d(Center, Branch1));
            }

            return results;
        }
        #endregion Other Methods
    }
}
