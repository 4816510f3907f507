/*
 * Models a fitting with a second branch point on top of the three-port base, and keeps that extra
 * point in step with the base: each override runs the base behavior and then applies the same step
 * to Branch2. Endpoint lookups, transforms, defaults and extents include Branch2, the
 * straight-line view draws it, and the connection names grow to five.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// XmlInclude lets XmlSerializer read and write FourPortFlange objects wherever this type is
    /// declared.
    /// </summary>
    [XmlInclude(typeof(FourPortFlange))]
    public class FourPortFitting : ThreePortFitting
    {
        //Branch1 will represent top branch ie y 
        public IsoPoint3d Branch2;
        /// <summary>
        /// Shared read-only list, in order start, end, center, first branch and second branch.
        /// </summary>
        static readonly ReadOnlyCollection<string> _connectionPointNames = new ReadOnlyCollection<string>(
            new string[] { StartParameter, EndParameter, CenterParameter, Branch1Parameter, Branch2Parameter });

        [XmlIgnore]
        public override Vector3d YAxis
        {
            get
            {
                // Runs from Branch2 toward Branch1, so the Y axis follows the branch line through
                // the fitting.
                return Branch2.Point.GetVectorTo(Branch1);
            }
        }

        [XmlIgnore]
        public override ReadOnlyCollection<string> ConnectionPointNames
        {
            get
            {
                return _connectionPointNames;
            }
        }


        #region Constructor

        public FourPortFitting()
            : base()
        {
        }

        public FourPortFitting(FourPortFitting obj)
            : base(obj)
        {
            // IsoPoint3d is a struct, so this copies the point's fields into the new fitting.
            this.Branch2 = obj.Branch2;
        }
        #endregion

        public override Component Clone()
        {
            return new FourPortFitting(this);
        }

        public override void TransformBy(Matrix3d matrix)
        {
            base.TransformBy(matrix);
            // TransformBy returns a new value and leaves Branch2 unchanged, so the result must be
            // assigned back.
            this.Branch2 = Branch2.TransformBy(matrix);
        }

        public override IEnumerable<IsoPoint3d> ConnectionPoints
        {
            get { return base.ConnectionPoints.Concat(new IsoPoint3d[] { this.Branch2 }); }
        }

        public override IDictionary<EndPointType, Point3d> GetEndPoints()
        {
            IDictionary<EndPointType, Point3d> dict = base.GetEndPoints();
            dict.Add(EndPointType.Branch2, (Point3d)Branch2);
            return dict;
        }

        public override bool TrySetEndPoint(EndPointType type, Point3d point)
        {
            switch (type)
            {
                case EndPointType.Branch2:
                    // Only the coordinates change; the point's name, diameter, connection type and
                    // direction are kept. Branch2 returns true, while other types go to the base,
                    // which decides.
                    Branch2.Point = point;
                    break;
                default:
                    return base.TrySetEndPoint(type, point);
            }
            return true;
        }

        public override bool TryTransformPoint(EndPointType type, Matrix3d mat)
        {
            switch (type)
            {
                case EndPointType.Branch2:
                    this.Branch2 = Branch2.TransformBy(mat);
                    break;
                default:
                    return base.TryTransformPoint(type, mat);
            }
            return true;
        }

        public override void SetDefaults(Autodesk.ZenlaTro.Iso.Config.IsoConfigDefinition settings)
        {
            base.SetDefaults(settings);
            // The default name applies only when none is set, so names from loaded data survive.
            if (string.IsNullOrEmpty(Branch2.Name))
                this.Branch2.Name = StaticPoints.S4.ToString();
        }

        public override Extents3d GetExtents()
        {
            Extents3d ext = base.GetExtents();
            ext.AddPoint((Point3d)this.Branch2);
            return ext;
        }

        public override IEnumerable<LinearEntity3d> GetLinearRepresentation()
        {
            List<LinearEntity3d> lines = new List<LinearEntity3d>();
            lines.Add(new LineSegment3d((Point3d)this.Start, (Point3d)this.End));
            // The fitting is drawn as two segments, the main run from Start to End and the branch
            // run from Branch1 to Branch2; the center is an endpoint of neither.
            lines.Add(new LineSegment3d((Point3d)this.Branch1, (Point3d)this.Branch2));
            return lines;
        }
    }
}
