/*
 * Base type for components defined by a start point and an end point, with optional extra
 * connection points, an optional stored normal, a layer name, an attribute dictionary, and XML
 * hints for the derived types. The local frame is worked out on demand: XAxis comes from the
 * start-to-end vector, YAxis is the part of that vector left over after XAxis, Length and Height
 * are their magnitudes, and the normal is either the stored Normal array or computed from those
 * axes. The transform, rotate and endpoint methods move Start, End, DynamicConnectionPoints and
 * any stored Normal together, so the derived frame follows them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [System.Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(Annotation))]
    [System.Xml.Serialization.XmlInclude(typeof(Branch))]
    [System.Xml.Serialization.XmlInclude(typeof(Dimension))]
    [System.Xml.Serialization.XmlInclude(typeof(Skew))]
    [System.Xml.Serialization.XmlInclude(typeof(SymbolBlock))]
    [System.Xml.Serialization.XmlInclude(typeof(Table))]
    [System.Xml.Serialization.XmlInclude(typeof(PipeRunComponent))]
    [XmlInclude(typeof(AngDimension))]
    public abstract class Component
    {
        /// <summary>
        /// Shared counter for new ids. It is pre-incremented, so the first component created gets
        /// id 2.
        /// </summary>
        static long CurrentCompId = 1;

        /// <summary>
        /// The default constructor sets this from the counter. The copy constructor overwrites it
        /// with the source's id, so a clone and its source share a CompId.
        /// </summary>
        long m_CompId;

        [XmlAttribute]
        public string ClassName = string.Empty;

        /// <summary>
        /// Not written to XML, so it is lost on a save-and-load round trip but kept by the copy
        /// constructor.
        /// </summary>
        [XmlIgnore]
        public string OrigClassName = string.Empty;

        public Component()
        {
            m_CompId = ++CurrentCompId;

            DynamicConnectionPoints = new List<IsoPoint3d>();

            Attributes = new AttributeDictionary();

            Orientable = false;
            FlipX = false;
            FlipY = false;
            BlockText = string.Empty;
        }

        /// <summary>
        /// Runs the default constructor first, which takes a fresh id from the counter and creates
        /// empty collections, then copies the source's state over. Normal gets its own array, so
        /// changing one copy's array leaves the other alone. The connection point list is a new
        /// list holding the source's items.
        /// </summary>
        public Component(Component comp)
            : this()
        {
            this.m_CompId = comp.CompId;

            this.ClassName = comp.ClassName;
            this.OrigClassName = comp.OrigClassName;

            this.Start = comp.Start;
            this.End = comp.End;

            if (null != comp.Normal)
                this.Normal = (double[])comp.Normal.Clone();

            this.DynamicConnectionPoints.AddRange(comp.DynamicConnectionPoints);

            this.SetAttributes(comp.Attributes);

            this.LayerName = comp.LayerName;

            this.Orientable = comp.Orientable;
            this.FlipX = comp.FlipX;
            this.FlipY = comp.FlipY;
            this.BlockText = comp.BlockText;
        }

        public long CompId
        {
            get { return this.m_CompId; }
        }

        public string BlockText { get; set; }

        [XmlAttribute]
        public bool Orientable { get; set; }
        [XmlAttribute]
        public bool FlipX { get; set; }
        [XmlAttribute]
        public bool FlipY { get; set; }

        public IsoPoint3d Start;
        public IsoPoint3d End;

        /// <summary>
        /// Null means no normal is stored, and NormalVector then derives one from the axes.
        /// </summary>
        [XmlAttribute]
        public double[] Normal;
        [XmlIgnore]
        public virtual Vector3d NormalVector
        {
            get
            {
                if (null == this.Normal)
                    return this.CalculateNormal();
                else
                    return new Vector3d(this.Normal).GetNormal();
            }

            // The value is stored only when the frame is degenerate. If Length and Height are both
            // zero or NaN, it is kept as given. If one of them is zero, the stored normal is made
            // perpendicular to the non-zero axis through Util.GetPerpendicularVector. When both
            // are non-zero the value is ignored, because the axes already fix the normal.
            set
            {
                if ((Util.FuzzyZero(this.Length) || double.IsNaN(this.Length)) && (Util.FuzzyZero(this.Height) || double.IsNaN(this.Height)))
                {
                    this.Normal = value.ToArray();
                }
                else if (Util.FuzzyZero(this.Length) || Util.FuzzyZero(this.Height))
                {
                    var a = this.XAxis.IsZeroLength() ? this.YAxis : this.XAxis;
                    this.Normal = Util.GetPerpendicularVector(a, value).ToArray();
                }
            }
        }

        public List<IsoPoint3d> DynamicConnectionPoints;

        [XmlAttribute]
        public string LayerName;

        public AttributeDictionary Attributes { get; set; }

        public abstract Component Clone();

        #region Virtual Members and Methods
        [XmlIgnore]
        public virtual Point3d CenterPoint
        {
            get { return this.Start + (this.Start.Point.GetVectorTo(this.End.Point) / 2); }
        }

        [XmlIgnore]
        public virtual Vector3d XAxis
        {
            get
            {
                var lineDir = this.Start.Point.GetVectorTo(this.End.Point);
                // Here XAxis keeps only the part of the line that lies along End.Direction. The
                // double cross product gives a vector perpendicular to End.Direction in their
                // shared plane, and projecting onto the plane normal to it removes that part.
                // Example: line (3,4,0) with End.Direction (1,0,0) gives otherVector (0,-4,0) and
                // XAxis (3,0,0).
                if (!this.Start.Direction.IsZeroLength() && !this.End.Direction.IsZeroLength() && !lineDir.IsZeroLength() && !lineDir.IsParallelTo(this.Start.Direction) && !lineDir.IsParallelTo(this.End.Direction))
                {
                    var otherVector = lineDir.CrossProduct(this.End.Direction).CrossProduct(this.End.Direction);
                    return lineDir.OrthoProjectTo(otherVector);
                }

                // Otherwise the whole start-to-end vector is the X axis, which leaves YAxis and
                // Height at zero for a straight component.
                return lineDir;
            }
        }

        [XmlIgnore]
        public virtual Vector3d YAxis
        {
            get
            {
                var line = this.Start.Point.GetVectorTo(this.End.Point);
                // YAxis is the part of the start-to-end vector perpendicular to XAxis. In the
                // example above, line (3,4,0) minus XAxis (3,0,0) leaves (0,4,0), so Length is 3
                // and Height is 4.
                if (line.IsZeroLength())
                {
                    return new Vector3d(0, 0, 0);
                }
                else if (this.XAxis.IsZeroLength())
                    return line;
                else
                    return line.OrthoProjectTo(this.XAxis);
            }
        }

        [XmlIgnore]
        public virtual double Length { get { return this.XAxis.Length; } }

        [XmlIgnore]
        public double Height { get { return this.YAxis.Length; } }

        public void SetAttributes(AttributeDictionary attributes)
        {
            if (null == attributes)
                throw new ArgumentNullException();

            // Replaces rather than merges: existing entries are cleared before the given ones are
            // added.
            this.Attributes.Clear();
            this.Attributes.Add(attributes);
        }

        public virtual void SwapStartEndPoints()
        {
            // Util.Swap takes its arguments by ref, which is possible because Start and End are
            // fields, not properties.
            Util.Swap<IsoPoint3d>(ref this.Start, ref this.End);
        }

        public virtual void TransformBy(Matrix3d matrix)
        {
            this.Start = this.Start.TransformBy(matrix);
            this.End = this.End.TransformBy(matrix);

            // Only a stored normal needs transforming, since a computed one follows the moved
            // points. It is read through NormalVector, so it is normalized before the matrix is
            // applied.
            if (null != this.Normal)
                this.Normal = this.NormalVector.TransformBy(matrix).ToArray();

            for (int r = 0; r < this.DynamicConnectionPoints.Count; r++)
            {
                this.DynamicConnectionPoints[r] = this.DynamicConnectionPoints[r].TransformBy(matrix);
            }
        }

        public virtual void RotateBy(double angle, LineSegment3d centerLine)
        {
            var ax = centerLine.Direction;
            // Each point turns about an axis through its closest point on centerLine, using the
            // line's direction. Because that point lies on the line, every point turns about the
            // same line.
            var startPoint = centerLine.GetClosestPointTo(this.Start).Point;
            var endPoint = centerLine.GetClosestPointTo(this.End).Point;

            this.Start = this.Start.TransformBy(Matrix3d.Rotation(angle, ax, startPoint));
            this.End = this.End.TransformBy(Matrix3d.Rotation(angle, ax, endPoint));
            // A normal is a direction, so it is rotated about the axis direction alone, with no
            // base point.
            if (null != this.Normal)
                this.Normal = this.NormalVector.RotateBy(angle, ax).ToArray();

            for (int p = 0; p < this.DynamicConnectionPoints.Count; p++)
            {
                var drPoint = centerLine.GetClosestPointTo(this.DynamicConnectionPoints[p]).Point;
                this.DynamicConnectionPoints[p] = this.DynamicConnectionPoints[p].TransformBy(Matrix3d.Rotation(angle, ax, drPoint));
            }
        }

        protected virtual Vector3d CalculateNormal()
        {
            Vector3d normal;
            Vector3d vect;

            // With both axes present, the normal is their cross product: XAxis (3,0,0) and YAxis
            // (0,4,0) give (0,0,12), normalized to (0,0,1). A component of zero length falls back
            // to the world Z axis.
            if (!this.XAxis.IsZeroLength() && !this.YAxis.IsZeroLength())
            {
                normal = this.XAxis.CrossProduct(this.YAxis);
                return normal.GetNormal();
            }
            vect = !this.XAxis.IsZeroLength() ? this.XAxis : this.YAxis;
            if (vect.IsZeroLength())
            {
                return Vector3d.ZAxis;
            }

            // For a single skewed axis, the cross product with that axis's own arbitrary
            // perpendicular is used.
            if (Util.IsSkewed(vect))
            {
                normal = vect.CrossProduct(vect.GetPerpendicularVector());
                return normal.GetNormal();
            }

            // Otherwise a world axis that is not parallel to vect is chosen (Y, unless vect
            // already runs along Y), so Util.GetPerpendicularVector gets two distinct directions.
            Vector3d other = Util.IsApproxParallelTo(vect, Vector3d.YAxis) ? Vector3d.XAxis : Vector3d.YAxis;
            normal = Util.GetPerpendicularVector(vect, other);
            return normal.GetNormal();
        }

        public virtual void SetDefaults(IsoConfigDefinition settings)
        {
            if (string.IsNullOrEmpty(this.Start.Name)) this.Start.Name = StaticPoints.S1.ToString();
            if (string.IsNullOrEmpty(this.End.Name)) this.End.Name = StaticPoints.S2.ToString();

            // Because && binds tighter than ||, this stops when a normal is already stored, when
            // there is no view, or when Length and Height are both non-zero. Only degenerate or
            // straight components get past this point.
            if (null != this.Normal || null == settings || null == settings.View || !Util.FuzzyZero(this.Length) && !Util.FuzzyZero(this.Height))
                return;

            var viewDir = settings.View.Direction;

            var vec = this.XAxis.IsZeroLength() ? this.YAxis : this.XAxis;
            // Zero-length or skewed directions take the view direction as the normal. It goes
            // through the NormalVector setter, which stores it as given or makes it perpendicular
            // to the axis.
            if (vec.IsZeroLength() || Util.IsSkewed(vec))
            {
                this.NormalVector = viewDir;
            }
        }

        public bool TryGetEndPoint(EndPointType type, out Point3d point)
        {
            point = default(Point3d);
            // Looks the type up in GetEndPoints, so overrides that add endpoint types are honoured
            // here. An unknown type returns false and leaves point at its default.
            var endPoints = this.GetEndPoints();
            if (!endPoints.ContainsKey(type))
                return false;

            point = endPoints[type];
            return true;
        }

        public virtual bool TrySetEndPoint(EndPointType type, Point3d point)
        {
            // Only Start and End can be set. Any other type returns false and changes nothing.
            switch (type)
            {
                case EndPointType.Start:
                    this.Start.Point = point;
                    break;

                case EndPointType.End:
                    this.End.Point = point;
                    break;

                default:
                    return false;
            }

            return true;
        }

        public virtual bool TryTransformPoint(EndPointType type, Matrix3d mat)
        {
            switch (type)
            {
                case EndPointType.Start:
                    this.Start = this.Start.TransformBy(mat);
                    break;

                case EndPointType.End:
                    this.End = this.End.TransformBy(mat);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public virtual IEnumerable<IsoPoint3d> ConnectionPoints
        {
            get
            {
                // Concat is deferred, so enumerating the result reflects the dynamic point list as
                // it is at read time.
                return new IsoPoint3d[] { this.Start, this.End }.Concat(this.DynamicConnectionPoints);
            }
        }

        public IEnumerable<Point3d> GetConnectionPoints()
        {
            return this.ConnectionPoints.Select(p => p.Point);
        }

        public virtual IDictionary<EndPointType, Point3d> GetEndPoints()
        {
            Dictionary<EndPointType, Point3d> points = new Dictionary<EndPointType, Point3d>();
            points.Add(EndPointType.Start, this.Start);
            points.Add(EndPointType.End, this.End);
            return points;
        }

        public virtual Autodesk.AutoCAD.DatabaseServices.Extents3d GetExtents()
        {
            // Bounds only Start and End; dynamic connection points are not included.
            Autodesk.AutoCAD.DatabaseServices.Extents3d boundaries = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
            boundaries.AddPoint(this.Start);
            boundaries.AddPoint(this.End);

            return boundaries;
        }

        public virtual IEnumerable<LinearEntity3d> GetLinearRepresentation()
        {
            var curves = new List<LinearEntity3d>();
            // A component of zero length yields an empty list rather than a degenerate segment.
            if (!this.Start.Point.IsEqualTo(this.End))
                curves.Add(new LineSegment3d(this.Start, this.End));
            return curves;
        }

        public override string ToString()
        {
            return string.Format(Resources.ToStringComponent, this.ClassName);
        }
        #endregion
    }
}
