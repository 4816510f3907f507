using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;
using QuikGraph;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Dimension between two points laid out on a ribbon plane. Only the XML-attribute members are
    /// written out; geometry marked XmlIgnore is rebuilt in memory.
    /// </summary>
    [Serializable]
    public class Dimension : Component
    {
        #region for PnPIso Search engine
        [XmlAttribute]
        public String StyleName { get; set; }
        
        [XmlAttribute]
        public Double ActualLength { get; set; }
        #endregion

        public RibbonPlane RibbonPlane { get; set; }

        [XmlAttribute]
        public bool TextPositionOverride { get; set; }

        [XmlAttribute]
        public string FormattedValue { get; set; }

        /// <summary>
        /// Text position
        /// </summary>
        [XmlIgnore]
        [SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="float", Justification = "AutoCAD uses meaningful names")]
        public Autodesk.AutoCAD.Geometry.Point3d TextPosition { get; set; }

        /// <summary>
        /// start point in real world coordinates
        /// </summary>
        [XmlIgnore]
        public Autodesk.AutoCAD.Geometry.Point3d StartPointInGeo { get; set; }
        /// <summary>
        /// end point in real world coordinates
        /// </summary>
        [XmlIgnore]
        public Point3d EndPointInGeo { get; set; }
        /// <summary>
        /// DIMTAD
        /// </summary>
        [XmlIgnore]
        public int Dimtad { get { return 0; } }
        [XmlIgnore]
        public int Dimtmove { get; set; }

        [XmlIgnore]
        public List<string> IntersectedDimensionGuids { get; private set; } 

        [XmlIgnore]
        public string IntersectionGuid { get; private set; }

        #region methods

        /// <summary>
        /// Dimension text lies on Dimension line
        /// </summary>
        /// <param name="viewXform"></param>
        /// <returns>vertical or horizontal direction</returns>
        public double GetDimlineAngle(Matrix3d viewXform)
        {
            // Any missing extension line gives an angle of 0 instead of throwing, so callers treat
            // a broken dimension as horizontal.
            if ((ExtensionLines == null) || (ExtensionLines[0] == null) || (ExtensionLines[1] == null))
            {
                return 0.0;
            }

            // The vector runs from the second extension line's end to the first one's end, so
            // swapping Start and End turns the angle by half a turn.
            Vector3d dimVector = new Vector3d((ExtensionLines[0].EndPoint.X - ExtensionLines[1].EndPoint.X),
                                           (ExtensionLines[0].EndPoint.Y - ExtensionLines[1].EndPoint.Y),
                                           (ExtensionLines[0].EndPoint.Z - ExtensionLines[1].EndPoint.Z));

            Vector3d viewDimVector = dimVector.TransformBy(viewXform);
            // Z is dropped after the view transform, so the angle is measured in the view plane.
            // Vector2d.Angle is in [0, 2π), for example (0, 1) gives π/2.
            Vector2d v2ViewDimVector = new Vector2d(viewDimVector.X, viewDimVector.Y);
            return v2ViewDimVector.Angle;
        }

        /// <summary>
        /// Extension lines direction, up to the dimension line or down
        /// </summary>
        /// <param name="viewXform"></param>
        /// <returns>positive or negative orientation</returns>
        public double GetExtensionlineAngle(Matrix3d viewXform)
        {
            if ((this.ExtensionLines == null) || (this.ExtensionLines[0] == null) || (this.ExtensionLines[1] == null))
            {
                return 0.0;
            }
            // Only the first extension line is used; both are taken to share a direction because
            // each runs perpendicular to the same centerline.
            Vector3d extVector = new Vector3d((this.ExtensionLines[0].EndPoint.X - this.ExtensionLines[0].StartPoint.X),
                                           (this.ExtensionLines[0].EndPoint.Y - this.ExtensionLines[0].StartPoint.Y),
                                           (this.ExtensionLines[0].EndPoint.Z - this.ExtensionLines[0].StartPoint.Z));

            Vector3d viewExtVector = extVector.TransformBy(viewXform);
            Vector2d v2ViewExtVector = new Vector2d(viewExtVector.X, viewExtVector.Y);
            return v2ViewExtVector.Angle;
        }

        /// <summary>
        /// Dimension text are reverse if its angle is between 90 and 270
        /// </summary>
        /// <param name="viewXform"></param>
        /// <returns>reverse or not</returns>
        public bool GetTextViewDirection(Matrix3d viewXform)
        {
            double dimlineAngle = this.GetDimlineAngle(viewXform);
            double extAngle = this.GetExtensionlineAngle(viewXform);
            bool bIsReverse = false;     
            // Text can only be reversed when the extension line points into [π/2, 3π/2], that is,
            // to the left in view. Otherwise the result stays false.
            if(!(extAngle < Math.PI/2) && !(extAngle > Math.PI * 1.5))
            {
                // The reverse test uses a small tolerance, so a dimension line at exactly π/2 or
                // 3π/2 is not counted as past the boundary.
                if(!Util.IsAngleALittleBiggerThan(dimlineAngle, Math.PI/2) || Util.IsAngleALittleBiggerThan(dimlineAngle, Math.PI * 1.5))
                {
                    bIsReverse = false;
                }
                else
                {
                    bIsReverse = true;
                }
            }
            
            return bIsReverse;
        }

        /// <summary>
        /// Get 2d angle of a 3d vector in the specified 2D view plane
        ///          A 2d vector is derived from the 3d vector    
        ///          angle is used to locate the text position and the dimension orientation
        /// </summary>
        /// <param name="viewXform"></param>
        /// <returns>angle</returns>
        public double GetRibbonAngle2D(Matrix3d viewXform)
        {
            // YAxis builds extension lines, so this throws if RibbonPlane is null.
            Vector3d dimVector = this.YAxis.TransformBy(viewXform);
            Vector2d v2ViewDimVector = new Vector2d(dimVector.X, dimVector.Y);
            double angle;
            // A view looking straight along YAxis projects it to zero length, which has no angle,
            // so 0 is used.
            angle = v2ViewDimVector.IsZeroLength() ? 0.0 : v2ViewDimVector.Angle;
            
            return angle;
        }
        #endregion

        #region constructors
        /// <summary>
        /// default constructor
        /// </summary>
        public Dimension()
        {
            // The lists are made here too, so a dimension read from XML can be copied and moved.
            this.ExtensionLinesSupressStatus = new[] { false, false };
            this.GasketHacheMarkPositions = new System.Collections.ObjectModel.Collection<IsoPoint3d>();
            this.IntersectedDimensionGuids = new List<string>();
        } 

        /// <summary>
        /// Constructor
        /// start point and end point could be the external attachment point or gap area's two crossing hinge point
        /// TextPositionOverride and TextPosition are used only for dimension adjustment in intersection by hache
        /// and don't write into iso.dat file
        /// </summary>
        /// <param name="startPt"></param>
        /// <param name="endPt"></param>
        /// <param name="ribbon"></param>
        /// <param name="actualLength"></param>
        /// <param name="formattedValue"></param>
        public Dimension(Point3d startPt, Point3d endPt, RibbonPlane ribbon, double actualLength, string formattedValue, string stylename)
            :base()
        {
            Start.Point = startPt;
            // The end directions point outward along the ribbon X axis, opposite at each end.
            Start.Direction = ribbon.XAxis.Negate();
            End.Point = endPt;
            End.Direction = ribbon.XAxis;
            RibbonPlane = ribbon.Clone();
            NormalVector = ribbon.NormalVector;
            // A zero, near-zero or negative length is stored as 1.0, so ActualLength is always
            // positive. For example, -3 becomes 1.0.
            this.ActualLength = (Util.FuzzyZero(actualLength) || (actualLength <= 0)) ? 1.0 : actualLength;
            this.StyleName = string.IsNullOrEmpty(stylename) ? "Standard" : stylename;
            this.ExtensionLinesSupressStatus = new[] { false, false };
            this.SupressDimensionLine = false;
            this.TextPositionOverride = false;
            this.FormattedValue = formattedValue;
            this.IsReferenceDimension = false;
            this.OverrideReferenceDimensionExtStyle = false;
            this.ReferenceDimensionExe = 0.0;
            this.ReferenceDimensionExo = 0.0;
            Dimtmove = 1;
            // A ribbon with zero offset sets Dimtmove to 2 instead of 1.
            if (ribbon.bZeroOffset)
                Dimtmove = 2;
            this.GasketHacheMarkPositions = new System.Collections.ObjectModel.Collection<IsoPoint3d>(); // alway ensure it will not be null.
            this.IntersectedDimensionGuids = new List<string>();
            // Each new dimension gets a fresh GUID. The copy constructor keeps the GUID, so clones
            // share it.
            IntersectionGuid = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// return true if two dimensions are overlapped
        /// </summary>
        /// <param name="d">the dimension to compare</param>
        /// <returns></returns>
        public bool IsEqualTo(Dimension d)
        {
            // The endpoints match in either order, so a reversed duplicate still counts as
            // overlapping, but only if the X axes are parallel.
            if((d.StartPointInGeo.IsEqualTo(this.StartPointInGeo) 
                && d.EndPointInGeo.IsEqualTo(this.EndPointInGeo))
                || (d.StartPointInGeo.IsEqualTo(this.EndPointInGeo) 
                && d.EndPointInGeo.IsEqualTo(this.StartPointInGeo)))
            {
                return d.XAxis.IsParallelTo(this.XAxis);
            }
            return false;
        }
        #endregion
        
        public override void TransformBy(Matrix3d matrix)
        {
            base.TransformBy(matrix);
            this.RibbonPlane.TransformBy(matrix);
            // TextPosition is moved only when overridden, because otherwise it is derived and not
            // stored.
            if(TextPositionOverride)
            {
                this.TextPosition = TextPosition.TransformBy(matrix);
            }
            for (int i = 0; i < GasketHacheMarkPositions.Count; i++)
            {
                GasketHacheMarkPositions[i] = GasketHacheMarkPositions[i].TransformBy(matrix);
            }
        }

        public override void RotateBy(Double angle, LineSegment3d centerLine)
        {
            base.RotateBy(angle, centerLine);
            // The midpoint is captured before rotation so the overridden text can follow the
            // dimension line by translation alone. The text is moved, not rotated.
            Point3d midPoint = this.RibbonPlane.DimensionLine.MidPoint;
            this.RibbonPlane.RotateBy(angle, centerLine);

            Vector3d dir = ((LinearEntity3d)centerLine).Direction;

            if (TextPositionOverride)
            {
                Vector3d v = midPoint.GetVectorTo(this.RibbonPlane.DimensionLine.MidPoint);
                this.TextPosition = TextPosition.TransformBy(Matrix3d.Displacement(v));
            }

            for (int i = 0; i < GasketHacheMarkPositions.Count; i++)
            {
                // Each mark rotates about the axis through its own closest point on the
                // centerline, with the centerline direction as the axis.
                Point3d pointOnCenterline = centerLine.GetClosestPointTo(GasketHacheMarkPositions[i]).Point;
                GasketHacheMarkPositions[i] = GasketHacheMarkPositions[i].TransformBy(Matrix3d.Rotation(angle, dir, pointOnCenterline));
            }
        }

        public override Vector3d XAxis
        {
            // The X axis is not normalized: its length equals the dimension line length.
            get { using (LineSegment3d dimensionline = this.DimensionLine)
            {
                return dimensionline.StartPoint.GetVectorTo(dimensionline.EndPoint);}
            }
        }

        public override Vector3d YAxis
        {
            get
            {
                // Extension lines are built fresh on each access and disposed here. The first one
                // gives the Y direction, from Start toward the centerline.
                var extensionLines = this.ExtensionLines;
                var v3 = extensionLines.First().StartPoint.GetVectorTo(extensionLines.First().EndPoint);
                foreach (var l in extensionLines)
                {
                    l.Dispose();
                }
                return v3;
            }
        }

        /// <summary>
        /// Gets the point on this dimension that is closest to the Start. This point should be on the dimension line. If they are not, this is a signal that something is wrong.
        /// </summary>
        /// <remarks>This code was introduced when trying to determine why pipe length was becoming too small as a result of skewing (merging red and green pipes). what was happening was that
        /// the collapsing of dimensions was actually making the dimensions zero length; just because the start and the end point calculated the same distance (0) from the dimension aka, the problem.....
        /// </remarks>
        public Point3d PointOnDimension
        {
            get
            {
                // This projects the dimension line start onto the plane through Start with the
                // normal NormalVector.
                using(var plane = new Plane(Start, NormalVector))
                using (var line = DimensionLine)
                {
                    return plane.ClosestPointTo(line.StartPoint);   
                }
            }
        }

        /// <summary>
        /// gets length of dimensionline
        /// </summary>
        public Double DimensionLineLength
        {
            get
            {
                // The segment returned by DimensionLine is not disposed here.
                return this.DimensionLine.Length;
                
            }
        }

        /// <summary>
        /// computed geometric property
        /// </summary>
        public LineSegment3d DimensionLine
        {
            get
            {
                // Each call allocates new geometry; callers own and must dispose the returned
                // segment.
                var extensionlines = this.ExtensionLines;
                var dimensionline = new LineSegment3d(extensionlines[0].EndPoint, extensionlines[1].EndPoint);
                foreach (var l in extensionlines)
                {
                    l.Dispose();
                }
                return dimensionline;
            }
        }

        /// <summary>
        /// computed geometric property
        /// </summary>
        public LineSegment3d[] ExtensionLines
        {
            get
            {
                // Each extension line runs from an endpoint to its perpendicular foot on the
                // infinite line through the ribbon's dimension line.
                using(var centerline = new Line3d(this.RibbonPlane.DimensionLine.StartPoint, this.RibbonPlane.DimensionLine.EndPoint))
                {
                    var extlines = new LineSegment3d[2];
                    extlines[0] = new LineSegment3d(this.Start, centerline.GetClosestPointTo(this.Start).Point);
                    extlines[1] = new LineSegment3d(this.End, centerline.GetClosestPointTo(this.End).Point);
                    return extlines;
                }
            }
        }
        /// <summary>
        /// ExtensionLinesSupressStatus, true:don't draw extension line
        /// </summary>
        public bool[] ExtensionLinesSupressStatus { get; set; }
 
        public bool SupressDimensionLine { get; set; }
    
        public bool IsReferenceDimension { get; set; }
        
        public bool OverrideReferenceDimensionExtStyle { get; set; }

        public double ReferenceDimensionExe { get; set; }
        
        public double ReferenceDimensionExo { get; set; }

        public System.Collections.ObjectModel.Collection<IsoPoint3d> GasketHacheMarkPositions { get; set; }
        
        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="obj"></param>
        public Dimension(Dimension obj) : base(obj)
        {
			this.StyleName = obj.StyleName;
            this.ActualLength = obj.ActualLength;
            if (obj.RibbonPlane != null)
            {
                this.RibbonPlane = obj.RibbonPlane.Clone();
            }
            // A fresh array is made so the copy never shares suppress flags with the source. The
            // source array must hold at least two items.
            this.ExtensionLinesSupressStatus = new[] {false, false};
            this.ExtensionLinesSupressStatus[0] = obj.ExtensionLinesSupressStatus[0];
            this.ExtensionLinesSupressStatus[1] = obj.ExtensionLinesSupressStatus[1];
            this.SupressDimensionLine = obj.SupressDimensionLine;
            // The list is copied, so edits to one dimension's marks never affect the other. This
            // throws if the source list is null.
            this.GasketHacheMarkPositions = new System.Collections.ObjectModel.Collection<IsoPoint3d>(obj.GasketHacheMarkPositions); // alway ensure it will not be null.
            this.StartPointInGeo = obj.StartPointInGeo;
            this.EndPointInGeo = obj.EndPointInGeo;
            this.FormattedValue = obj.FormattedValue;
            this.TextPosition = obj.TextPosition;
            this.TextPositionOverride = obj.TextPositionOverride;
            this.IsReferenceDimension = obj.IsReferenceDimension;
            this.OverrideReferenceDimensionExtStyle = obj.OverrideReferenceDimensionExtStyle;
            this.ReferenceDimensionExe = obj.ReferenceDimensionExe;
            this.ReferenceDimensionExo = obj.ReferenceDimensionExo;
            this.Dimtmove = obj.Dimtmove;
            this.IntersectedDimensionGuids = new List<string>(obj.IntersectedDimensionGuids);
            this.IntersectionGuid = obj.IntersectionGuid;
        }

        public override Component Clone()
        {
            return new Dimension(this);
        }
    }
}
