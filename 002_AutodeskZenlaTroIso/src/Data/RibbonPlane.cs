using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;


namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents the lines which make up a ribbon plane.
    ///
    /// A ribbon plane is defined by an X-axis (defined by imagining the
    /// dimension line extending infinitely in two directions) and a Y-axis,
    /// defined by the offset between the attachment points.  The two
    /// extension lines follow this direction (whether or not they are
    /// actually orthogonal to the dimension line).
    ///
    /// A ribbon plane is parallel to the XY-plane if its Y-axis is the
    /// Z-axis.  This means that the attchment points of the corresponding
    /// logical dimension are at the same height.  It may not be true that
    /// the ribbon plane is parallel to all components which it measures.
    ///
    /// Ribbon planes may overlap onto branch lines.  If this occurs, the
    /// desired behavior is to extend the offending extension line.
    ///
    /// Extension lines which are normal to the dimension lines represent
    /// pipe run planes which are normal to the pipe run at those lengths.
    /// If one extension line is normal, then it follows that the other
    /// is normal as well, because the ribbon plane is the same orientation
    /// to the pipe run.  This means that the pipe run plane is generally
    /// the ribbon plane, but not necessarily the adjusted pipe run plane
    /// as defined by NBA_Iso.cs.
    ///
    /// In isometric dimensions the dimension line indicates the distance
    /// between the attachment points, although this is possibly falisified
    /// by some special cases.  In the case of orthographic dimensions the
    /// dimension line is along the horizontal plane and may be below or
    /// above the attachment points.  Since in either case the dimension
    /// line indicates the direction, the angle, and the length, it is
    /// the most important line in the display.
    /// </summary>
    public class RibbonPlane : IXmlSerializable, IDisposable
    {
        /// <summary>
        /// Counts of extension lines found on a branch and of extension lines overlapping another
        /// plane. Each check stops once its count reaches 2. Both counts are reset to 0 at the end
        /// of the public branch IntersectWith, so they last for one call only.
        /// </summary>
        private int _numExtLinesOnBranch;
        private int _numExtLinesOverlap;
        private bool _disposed;
        /// <summary>
        /// Distances along the first extension line's direction at which
        /// GetAllPossibleDimensionLines builds candidate dimension lines. This list is not written
        /// to or read from XML.
        /// </summary>
        public List<double> DimensionOffsets;

        /// <summary>
        /// Each new instance copies this list when constructed, so later changes to it do not reach
        /// existing planes. The copy constructor takes the source's offsets instead.
        /// </summary>
        public static List<double>  offsets = new List<double>(); // for Bug #60817 offsets for multiple offset dimensions
        public RibbonPlane()
        {
            DimensionOffsets = new List<double>(offsets);
        }

        public RibbonPlane(Point3d pt1, Point3d pt2,
                Vector3d xAxis, Vector3d yAxis)
            // for Bug #60817 offsets for multiple offset dimensions
            : this()
        {
            // Rejected before any geometry is built, because a zero axis or coincident points give
            // no plane.
            if (xAxis.IsZeroLength() || yAxis.IsZeroLength() ||
                    pt1.IsEqualTo(pt2))
                throw new ArgumentException();
            InitializeLines(pt1, pt2, xAxis, yAxis);
            _numExtLinesOnBranch = _numExtLinesOverlap = 0;
            bZeroOffset = false;
            // Set only when every component of yAxis is under 0.01. A zero-length yAxis has
            // already been rejected above, so this catches only very short Y axes.
            if (Math.Abs(yAxis.X) < 0.01 && Math.Abs(yAxis.Y) < 0.01 &&
                    Math.Abs(yAxis.Z) < 0.01)
            {
                bZeroOffset = true;
            }
        }

        /// <summary>
        /// Deep copies a given ribbon plane.
        /// </summary>
        /// <param name="ribbonPlane"></param>
        public RibbonPlane(RibbonPlane ribbonPlane)
        {
            // New segments are made so that moving or disposing the copy leaves the source's
            // geometry alone. This constructor does not read the static offsets list.
            ExtensionLines = new LineSegment3d[2];
            ExtensionLines[0] = new LineSegment3d(
                ribbonPlane.ExtensionLines[0].StartPoint,
                ribbonPlane.ExtensionLines[0].EndPoint);
            ExtensionLines[1] = new LineSegment3d(
                ribbonPlane.ExtensionLines[1].StartPoint,
                ribbonPlane.ExtensionLines[1].EndPoint);
            DimensionLine = new LineSegment3d(ribbonPlane.DimensionLine
                .StartPoint, ribbonPlane.DimensionLine.EndPoint);
            _numExtLinesOnBranch = ribbonPlane._numExtLinesOnBranch;
            _numExtLinesOverlap = ribbonPlane._numExtLinesOverlap;
            bZeroOffset = ribbonPlane.bZeroOffset;
            DimensionOffsets = new List<double>(ribbonPlane.DimensionOffsets);
        }

        /// <summary>
        /// Creates the extension lines and draws the dimension line,
        /// located such that the X axis is parallel to the line through
        /// the two specified XYZ points.  The lines are created such that
        /// the ribbon plane is located in the direction of the Y-axis as
        /// defined by the input points to this constructor, so Y should
        /// be defined as the cross product of the view direction
        /// and the X-axis.
        /// </summary>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        /// <param name="xAxis"></param>
        /// <param name="yAxis"></param>
        private void InitializeLines(Point3d pt1, Point3d pt2,
                Vector3d xAxis, Vector3d yAxis)
        {
            Point3d oneEnd, otherEnd;
            double theta, ySize, halfSize, minHeight, scale;
            Vector3d oneToOther = pt1.GetVectorTo(pt2);
            // The angle is measured with xAxis × yAxis as the reference, so it can take any value
            // in a full turn. Below a quarter turn the line at pt2 gets the full Y length and the
            // line at pt1 the shortened one; otherwise the reverse. Either way, index 0 starts at
            // pt1 and index 1 at pt2.
            theta = oneToOther.GetAngleTo(xAxis, xAxis.GetNormal()
                .CrossProduct(yAxis.GetNormal()));
            ySize = yAxis.Length;

            // While not relevant to a discretized number of line segments,
            // the dimension line from the intersection of two ibbon planes
            // (when the Y-axis is non-zero) must be half the length of the
            // Y-axis, in order for the extension lines to have equal height.
            // If the length is too small, stretch it out.
            oneToOther = pt1.GetVectorTo(pt2);
            oneToOther = oneToOther.OrthoProjectTo(xAxis);
            // OrthoProjectTo removes the xAxis component, so oneToOther keeps only the part of
            // pt1→pt2 across the X axis. minHeight is the Y length left once that offset is
            // climbed. Example: Y length 10 and a cross offset of 7 give minHeight 3.
            minHeight = ySize - oneToOther.Length;
            halfSize = yAxis.Length / 2.0;
            // halfSize comes from the unstretched Y length. In the example minHeight 3 is below
            // halfSize 5, so yAxis grows by 2 to length 12 and minHeight becomes 5. With a cross
            // offset of 2, minHeight is 8 and nothing is stretched.
            if (minHeight < halfSize)
            {
                yAxis += (halfSize - minHeight) * yAxis.GetNormal();
                minHeight = halfSize;
            }

            // Compute the shortened length of the smaller ext line
            scale = minHeight / yAxis.Length;

            // Draw the extension lines.
            // x-axis is dimension direction always points toward the
            // south west, to vary this, scale it to -1
            if (theta < (Math.PI / 2.0))
            {
                // scale is minHeight over the final Y length, 5/12 in the example, so the
                // extension lines are 12 and 5 long. Their difference, 7, always equals the cross
                // offset between the attachment points, whether or not yAxis was stretched.
                otherEnd = pt2 + yAxis;
                oneEnd = pt1 + yAxis.MultiplyBy(scale);
            }
            else
            {
                oneEnd = pt1 + yAxis;
                otherEnd = pt2 + yAxis.MultiplyBy(scale);
            }
            // Both extension lines run along the same yAxis direction. YAxis and
            // GetAllPossibleDimensionLines rely on this when they read only the first line's
            // direction.
            ExtensionLines = new LineSegment3d[2];
            ExtensionLines[0] = new LineSegment3d(pt1, oneEnd);
            ExtensionLines[1] = new LineSegment3d(pt2, otherEnd);

            // Draw the dimension line.
            DimensionLine = new LineSegment3d(oneEnd, otherEnd);
        }

        /// <summary>
        /// Deep copy through the copy constructor; the clone keeps this plane's offsets and
        /// counters.
        /// </summary>
        public RibbonPlane Clone()
        {
            return new RibbonPlane(this);
        }

        /// <summary>
        /// Gets or sets the normal to this plane.  The XAxis and new
        /// NormalVector are not allowed to be collinear in the setter.
        /// </summary>
        public Vector3d NormalVector
        {
            get
            {
                // The unit axes are not necessarily orthogonal, so their cross product is
                // normalized again to give a unit normal.
                return XAxis.GetNormal().CrossProduct(
                    YAxis.GetNormal()).GetNormal();
            }
            set
            {
                // A new normal is applied only when Util.FuzzyZero reports its dot product with
                // XAxis as zero. Any other value leaves the plane unchanged, without an error.
                if (Util.FuzzyZero(XAxis.DotProduct(value)))
                {
                    // The compute the rotation angle between the X cross Y
                    // vector to the new normal.  We use both vectors instead
                    // of the yAxis or normal vector because they aren't
                    // orthogonal to each other.
                    Vector3d xCrossY = XAxis.GetNormal().CrossProduct(
                        YAxis.GetNormal());
                    // Measured about XAxis, so the rotation turns the plane about the dimension
                    // direction and keeps XAxis unchanged.
                    double angle = xCrossY.GetAngleTo(value, XAxis);

                    // Rotate the extension lines about the longer one when
                    // Both extension lines are the same length, just
                    // pick one of them.
                    Point3d point = (ExtensionLines.First().Length >=
                        ExtensionLines.Last().Length) ? Start : End;
                    ExtensionLines[0].RotateBy(angle, XAxis, point);
                    ExtensionLines[1].RotateBy(angle, XAxis, point);
                    DimensionLine.RotateBy(angle, XAxis, point);
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path only drops references. The segments are disposed only when Dispose is
        /// called directly.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (ExtensionLines != null)
                    {
                        for (int i = 0; i < 2; ++i)
                        {
                            if (ExtensionLines[i] != null)
                            {
                                ExtensionLines[i].Dispose();
                                ExtensionLines[i] = null;
                            }
                        }
                    }
                    if (DimensionLine != null)
                        DimensionLine.Dispose();
                }
                // After disposal every geometry property throws, because these references are
                // null.
                ExtensionLines = null;
                DimensionLine = null;
                _disposed = true;
            }
        }

        ~RibbonPlane()
        {
            Dispose(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the point around which all scaling, rotating, and translation
        /// occurs.
        /// </summary>
        public Point3d PointOnDimension
        {
            get { return DimensionLine.StartPoint; }
        }

        /// <summary>
        /// Gets the start of the shorter extension line.
        /// </summary>
        public Point3d Start
        {
            get { return ExtensionLines.First().StartPoint; }
        }

        /// <summary>
        /// Gets the start of the longer extension line.
        /// </summary>
        public Point3d End
        {
            get { return ExtensionLines.Last().StartPoint; }
        }

        /// <summary>
        /// Gets the X-axis (used to create the dimension line).
        /// </summary>
        public Vector3d XAxis
        {
            get
            {
                // This is the vector between the extension line ends, not the xAxis passed at
                // construction; its length is the drawn dimension length.
                return DimensionLine.StartPoint.GetVectorTo(
                    DimensionLine.EndPoint);
            }
        }

        /// <summary>
        /// Gets the Y-axis (used to create the extension line).
        /// </summary>
        public Vector3d YAxis
        {
            get
            {
                // The longest extension length times the shared direction gives the full Y axis as
                // built in InitializeLines. With lengths 12 and 5 this is a vector of length 12.
                return ExtensionLines.Max(e => e.Length) *
                    ExtensionLines.First().Direction;
            }
        }

        /// <summary>
        /// Gets or sets the dimension line, which is always shared by both
        /// the dimension and the drawn (extended) lines.  In a horizontal
        /// dimension, it is the horizontal line, and includes all attachment
        /// point intersections with horizontal branches; in an isometric
        /// dimension, it is the isometric line, and includes all attachment
        /// point intersections with isometric branches.
        /// </summary>
        [XmlIgnore]
        public LineSegment3d DimensionLine { get; set; }

        /// <summary>
        /// Gets or sets the extension lines (including the original
        /// extension lines created by CAD and any lines drawn by the
        /// converter for overlaps and offsets).
        /// </summary>
        [XmlIgnore]
        public LineSegment3d[] ExtensionLines { get; set; }

        /// <summary>
        /// used to determine if calculated by program used to create dimensions
        /// or defined by user as an edited dimension
        /// </summary>
        public bool bZeroOffset { get; set; }

        #endregion

        #region Methods

        public void AdjustOffset(double offset)
        {
            // The longer line is set to offset and the shorter to offset - lenDiff, so the step
            // between them is kept. Example: lengths 12 and 5 with offset 20 become 20 and 13. If
            // offset is below lenDiff, the shorter line points the other way; if it equals
            // lenDiff, that line has zero length.
            double lenDiff = Math.Abs(ExtensionLines[0].Length
                - ExtensionLines[1].Length);
            // With equal lengths the first extension line is taken as the longer one and lenDiff
            // is 0, so both become offset long.
            LineSegment3d bigExtLine = ExtensionLines.FirstOrDefault(
                e => e.Length == ExtensionLines.Max(f => f.Length));

            if (bigExtLine == null)
                return;

            LineSegment3d smallExtLine = ExtensionLines.Where(
                e => e != bigExtLine).FirstOrDefault();

            if (smallExtLine == null)
                return;

            bigExtLine.Set(bigExtLine.StartPoint,
                bigExtLine.Direction * offset);
            smallExtLine.Set(smallExtLine.StartPoint,
                smallExtLine.Direction * (offset - lenDiff));

            // Rebuilt from the new ends so the dimension line follows the changed offset.
            DimensionLine.Set(ExtensionLines[0].EndPoint,
                ExtensionLines[1].EndPoint);
        }

        /// <summary>
        /// Computes the new location of each point by the specified Matrix3d.
        /// </summary>
        /// <param name="matrix"></param>
        public void TransformBy(Matrix3d matrix)
        {
            // Only start points and directions are transformed; lengths are kept. A scaling matrix
            // moves the attachment points but leaves the extension lines as long as before.
            double elen0 = ExtensionLines[0].Length;
            double elen1 = ExtensionLines[1].Length;
            // Directions are normalized after the transform so that a scaled direction cannot
            // change the length passed to the new segment.
            Vector3d exd0 = ExtensionLines[0].Direction.TransformBy(
                matrix).GetNormal();
            Vector3d exd1 = ExtensionLines[1].Direction.TransformBy(
                matrix).GetNormal();
            ExtensionLines[0] = new LineSegment3d(
                ExtensionLines[0].StartPoint.TransformBy(matrix),
                elen0 * exd0);
            ExtensionLines[1] = new LineSegment3d(
                ExtensionLines[1].StartPoint.TransformBy(matrix),
                elen1 * exd1);
            DimensionLine = new LineSegment3d(ExtensionLines[0].EndPoint,
                ExtensionLines[1].EndPoint);
        }

        /// <summary>
        /// Rotates this ribbon plane by the a specified angle about a certain
        /// central line with the given specified points.
        /// </summary>
        /// <param name="angle">The angle to rotate.</param>
        /// <param name="centerLine">The central line to rotate about.</param>
        public void RotateBy(double angle, LineSegment3d centerLine)
        {
            Vector3d axis = centerLine.Direction;
            // Rotating about an axis through any point of the center line gives the same result.
            // Clamping each closest point to the segment's ends therefore still rotates all four
            // points about one infinite line.
            Point3d pCenter0 = centerLine.GetClosestPointTo(
                ExtensionLines[0].StartPoint).Point;
            Point3d pCenter1 = centerLine.GetClosestPointTo(
                ExtensionLines[0].EndPoint).Point;
            Point3d pCenter2 = centerLine.GetClosestPointTo(
                ExtensionLines[1].StartPoint).Point;
            Point3d pCenter3 = centerLine.GetClosestPointTo(
                ExtensionLines[1].EndPoint).Point;

            Point3d p0 = ExtensionLines[0].StartPoint.RotateBy(angle,
                axis, pCenter0);
            Point3d p1 = ExtensionLines[0].EndPoint.RotateBy(angle,
                axis, pCenter1);
            Point3d p2 = ExtensionLines[1].StartPoint.RotateBy(angle,
                axis, pCenter2);
            Point3d p3 = ExtensionLines[1].EndPoint.RotateBy(angle,
                axis, pCenter3);

            ExtensionLines[0] = new LineSegment3d(p0, p1);
            ExtensionLines[1] = new LineSegment3d(p2, p3);
            // The dimension line is rebuilt from the rotated extension line ends so the three
            // segments stay joined.
            DimensionLine = new LineSegment3d(ExtensionLines[0].EndPoint,
                ExtensionLines[1].EndPoint);
        }

        #endregion

        #region Region Intersection Methods

        /// <summary>
        /// Gets the attachment points of a dimension as three Booleans:
        /// underlying regular lines, overlapping lines such as those used for
        /// arrangement dimensions, and dimension/extension line overlap,
        /// as in double lines for the same measured distance.  The dimension
        /// line is actually checked against every extension line while each
        /// extension line is iterated until either it or the dimension line
        /// gets a hit; note that the entire line cannot be embedded in another
        /// line or a hit will not be generated (hence the reason for also
        /// allowing for the drawing of extension lines for pipes that are
        /// colinear in spite of producing additional extension lines).
        /// This function determines only whether the points are contained
        /// within a runlist not on a branch line: performance is a key factor.
        /// The viewDir must not be zero.
        /// </summary>
        /// <param name="skews">The skews on this ribbon plane's
        /// branch's floor.</param>
        /// <param name="viewDir">The current view direction of the dimension.
        /// </param>
        /// <returns>The intersections hit on each skew.</returns>
        public Intersections IntersectWith(IEnumerable<Skew> skews, Vector3d viewDir)
        {
            // A null skew list or a zero view direction throws. The results for all skews are
            // combined with the Intersections + operator.
            if (skews == null || viewDir.IsZeroLength())
                throw new ArgumentException();

            Intersections regions = Intersections.None;
            foreach (Skew skew in skews)
                regions += IntersectWith(skew, viewDir);
            return regions;
        }

        private Intersections IntersectWith(Skew skew, Vector3d viewDir)
        {
            Intersections regions = Intersections.None;

            // This method disposes every run and hatch segment it got from the skew before
            // returning.
            List<LinearEntity3d> runSegments = skew.Segments;
            List<LinearEntity3d> hatchSegments = skew.HatchSegments;
            if (runSegments == null)
                return regions;

            // See if any dimension line section intersects underlying runlists
            IEnumerable<LineSegment3d> possibleDimLines =
                GetAllPossibleDimensionLines();
            foreach (var segment in runSegments)
            {
                // Segments also present in the hatch list are reported as Hatch, all others as
                // Regular.
                Intersections curRegion = hatchSegments.Any(
                    s => s.IsEqualTo(segment)) ?
                        Intersections.Hatch : Intersections.Regular;

                // First test this segment with the dimension line.
                Point3d[] proj = DimensionLine.ProjectedIntersectWith(segment,
                    viewDir);
                if (proj != null && proj.Count() > 1)
                    regions += curRegion;

                // Next test each extension line for intersection.
                for (int i = 0; i < 2; ++i)
                {
                    proj = ExtensionLines[i].ProjectedIntersectWith(segment,
                        viewDir);
                    // A hit at the extension line's own start is ignored, since an attachment
                    // point lies on the run it measures.
                    if (proj != null && proj.Count() > 1 &&
                            !proj.First().IsEqualTo(ExtensionLines[i].StartPoint))
                    {
                        regions += curRegion;
                    }
                }

                // Check all dimensions for full overlap with this segment
                foreach (LineSegment3d dimLine in possibleDimLines)
                {
                    proj = segment.ProjectedIntersectWith(dimLine, viewDir);
                    if (proj != null && proj.Count() > 1)
                    {
                        regions += Intersections.Regular;
                        break;
                    }
                }
            }

            // Clean up
            foreach (LinearEntity3d item in runSegments)
                item.Dispose();
            foreach (LinearEntity3d item in hatchSegments)
                item.Dispose();

            return regions;
        }

        #endregion

        #region Branch Intersection Methods

        /// <summary>
        /// Finds any attachment point intersections with a set of branches.
        /// the viewDir must not be zero.
        /// </summary>
        /// <param name="branches">The branches to check for intersection.</param>
        /// <param name="viewDir">The current view direction of this dimension.</param>
        /// <returns>An object containing details of the attachment for this
        /// attachment point.</returns>
        public Intersections IntersectWith(IEnumerable<Branch> branches,
            Vector3d viewDir)
        {
            // Same argument rule as the skew overload. Each branch's result is added to the total
            // before the counters are reset below.
            if (branches == null || viewDir.IsZeroLength())
                throw new ArgumentException();

            Intersections res = Intersections.None;
            foreach (Branch branch in branches)
                res += IntersectWith(branch, viewDir);

            // Set this back to 0 to know whether we've found it iterating
            // this all over again next time
            _numExtLinesOnBranch = _numExtLinesOverlap = 0;
            return res;
        }

        /// <summary>
        /// This works with a vertical (which is actually logically drawn
        /// horizontally).  To rotate to any other orientation is a pain, so
        /// we try to check this without any intesection routines.
        /// </summary>
        private Intersections IntersectWith(RibbonPlane ribbonPlane, Vector3d viewDir)
        {
            Intersections intersections = Intersections.None;
            Point3d[] proj = null;
            bool done;

            // Get the region lines for this ribbon plane
            IEnumerable<LineSegment3d> thisDimLines =
                ribbonPlane.GetAllPossibleDimensionLines();
            IEnumerable<LineSegment3d> thatDimLines =
                GetAllPossibleDimensionLines();

            // Check for extension line intersections
            if (_numExtLinesOverlap < 2)
            {
                for (int i = 0; i < 2; ++i)
                {
                    for (int j = 0; j < 2; ++j)
                    {
                        // Test for a complete overlap: this stops it all
                        if (ExtensionLines[i].StartPoint.IsEqualTo(
                                ribbonPlane.ExtensionLines[j].StartPoint))
                        {
                            if (Util.IsApproxCodirectionalTo(
                                ExtensionLines[i].Direction
                                        .OrthoProjectTo(viewDir),
                                ribbonPlane.ExtensionLines[j].Direction
                                        .OrthoProjectTo(viewDir)))
                            {
                                ++_numExtLinesOverlap;

                                // Clean up
                                foreach (LineSegment3d item in thisDimLines)
                                    item.Dispose();
                                foreach (LineSegment3d item in thatDimLines)
                                    item.Dispose();
                                return intersections;
                            }
                        }

                        // Check for a hit anywhere else
                        proj = ExtensionLines[i].
                            ProjectedIntersectWith(ribbonPlane.ExtensionLines[j],
                                viewDir);
                        // A hit counts only if it does not touch either line's start or end, so
                        // lines that merely meet at their ends are not reported.
                        if (proj != null && proj.Count() > 1)
                        {
                            if (!proj.First().IsEqualTo(
                                    ExtensionLines[i].StartPoint))
                            {
                                if (!proj.First().IsEqualTo(
                                        ExtensionLines[i].EndPoint))
                                {
                                    if (!proj.Last().IsEqualTo(
                                            ribbonPlane
                                                .ExtensionLines[j].StartPoint))
                                    {
                                        if (!proj.Last().IsEqualTo(
                                                ribbonPlane.ExtensionLines[j]
                                                    .EndPoint))
                                        {
                                            intersections +=
                                                Intersections.Regular;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The only time we these all overlap is if a pipe is
                    // drawn parallel to a horizontal line in the isometric
                    // view direction and it overlaps entirely and shows up
                    // once in one dimension and once in another, and even
                    // then it may be intersecting those two overlapping
                    // dimensions and not the dimension lines directly
                    foreach (LineSegment3d cur in thisDimLines)
                    {
                        proj = ExtensionLines[i]
                            .ProjectedIntersectWith(cur, viewDir);
                        if (proj != null && proj.Count() > 1)
                        {
                            if (!proj.First().IsEqualTo(
                                    ExtensionLines[i].EndPoint))
                            {
                                if (!proj.First().IsEqualTo(
                                        ExtensionLines[i].StartPoint))
                                {
                                    if (!proj.Last().IsEqualTo(cur.StartPoint))
                                    {
                                        if (!proj.Last().IsEqualTo(
                                            cur.EndPoint))
                                        {
                                            intersections +=
                                                Intersections.Regular;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            done = false;
            // At most one flag comes from this block: the first crossing found adds Regular, or
            // else the first pair whose projections onto the view plane overlap adds
            // DimLineOverlap.
            foreach (LineSegment3d ourRegDim in thisDimLines)
            {
                foreach (LineSegment3d theirRegDim in thatDimLines)
                {
                    proj = theirRegDim.ProjectedIntersectWith(ourRegDim,
                        viewDir);
                    if (proj != null && proj.Count() > 1)
                    {
                        if (!proj.First().IsEqualTo(theirRegDim.StartPoint))
                        {
                            if (!proj.First().IsEqualTo(theirRegDim.EndPoint))
                            {
                                if (!proj.Last().IsEqualTo(
                                        ourRegDim.StartPoint))
                                {
                                    if (!proj.Last().IsEqualTo(
                                            ourRegDim.EndPoint))
                                    {
                                        intersections +=
                                            Intersections.Regular;
                                        done = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Both lines are projected onto a plane normal to the view, so lines that lie
                    // one behind the other in the view are caught as overlapping.
                    using (Plane test = new Plane(Point3d.Origin, viewDir))
                    using (LineSegment3d thisDimLine = ourRegDim
                            .GetOrthoProjectEntity(test) as LineSegment3d)
                    using (LineSegment3d thatDimLine = theirRegDim
                            .GetOrthoProjectEntity(test) as LineSegment3d)
                    {
                        if (thisDimLine != null && thatDimLine != null &&
                            thatDimLine.Overlap(thisDimLine) != null)
                        {
                            intersections += Intersections.DimLineOverlap;
                            done = true;
                        }
                    }

                    if (done)
                        break;
                }
                if (done)
                    break;
            }

            // Flipping back and forth with dimensions performing the same
            // intersections may get them to overlap, so this is also checked.
            for (int i = 0; i < 2; ++i)
            {
                // ourRegDim here runs over this plane's offset lines, checked against the other
                // plane's extension lines; each of those extension lines adds Regular at most
                // once.
                foreach (LineSegment3d ourRegDim in thatDimLines)
                {
                    proj = ourRegDim.ProjectedIntersectWith(
                        ribbonPlane.ExtensionLines[i], viewDir);
                    if (proj != null && proj.Count() > 1)
                    {
                        if (!proj.Last().IsEqualTo(
                                ribbonPlane.ExtensionLines[i].EndPoint))
                        {
                            if (!proj.Last().IsEqualTo(
                                    ribbonPlane.ExtensionLines[i]
                                        .StartPoint))
                            {
                                if (!proj.First().IsEqualTo(
                                        ourRegDim.StartPoint))
                                {
                                    if (!proj.First().IsEqualTo(
                                        ourRegDim.EndPoint))
                                    {
                                        intersections += Intersections.Regular;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Clean up
            foreach (LineSegment3d cur in thisDimLines)
                cur.Dispose();
            foreach (LineSegment3d cur in thatDimLines)
                cur.Dispose();

            return intersections;
        }

        public IEnumerable<LineSegment3d> GetAllPossibleDimensionLines()
        {
            List<LineSegment3d> dimensionLines = new List<LineSegment3d>();
            if (ExtensionLines.Count() != 2)
                return dimensionLines;

            Vector3d direction = ExtensionLines[0].Direction.GetNormal();
            if (direction.IsZeroLength())
                return dimensionLines;

            // One line per offset, from the first attachment point to the second, both moved by
            // the offset along the first extension line. Example: offsets {5, 10} give two lines
            // parallel to the attachment line. An empty offset list gives an empty result. The
            // caller disposes the returned segments.
            foreach (double cur in DimensionOffsets)
            {
                LineSegment3d dimensionLine =
                    new LineSegment3d(
                        ExtensionLines[0].StartPoint + cur * direction,
                        ExtensionLines[1].StartPoint + cur * direction);
                dimensionLines.Add(dimensionLine);
            }
            return dimensionLines;
        }

        /// <summary>
        /// Internal method for IntersectWith(IEnumerable[Branch], Vector3d).
        /// </summary>
        /// <param name="br">The branch to intersect.</param>
        /// <param name="viewDir">The direction of the current
        /// view.</param>
        /// <returns>An object containing the attachment intersections with
        /// the specified branch.</returns>
        private Intersections IntersectWith(Branch br, Vector3d viewDir)
        {
            Intersections res = Intersections.None;
            Point3d[] proj = null;

            // Get the region lines for this ribbon plane
            IEnumerable<LineSegment3d> brDimLines = br.BranchLines;

            // check for intersections with other ribbons
            if (br.RibbonPlane != null)
                res += IntersectWith(br.RibbonPlane, viewDir);

            // Check for extension line intersections
            if (_numExtLinesOnBranch < 2)
            {
                for (int i = 0; i < 2; ++i)
                {
                    // An extension line that starts on the branch is never tested against the
                    // branch lines; only the other extension line is.
                    if (br.IsOn(ExtensionLines[i].StartPoint))
                    {
                        Vector3d cur = ExtensionLines[i].Direction
                            .OrthoProjectTo(viewDir);
                        Vector3d orig = br.XAxis.OrthoProjectTo(viewDir);
                        Vector3d offsetDir;
                        {
                            Vector3d ToStart = br.Start.Point
                                .GetVectorTo(ExtensionLines[i].EndPoint);
                            Vector3d ToEnd = br.End.Point
                                .GetVectorTo(ExtensionLines[i].EndPoint);
                            // The dot product is negative when the extension end lies between the
                            // branch ends as seen from them. Example: branch (0,0,0)–(10,0,0) and
                            // end (4,1,0) give (4,1,0)·(-6,1,0) = -23.
                            if (Util.IsApproxParallelTo(orig, cur) &&
                                ((ToStart.DotProduct(ToEnd) < 0) ||
                                (!br.Start.Point.IsEqualTo(
                                    ExtensionLines[i].StartPoint) &&
                                !br.End.Point.IsEqualTo(
                                    ExtensionLines[i].StartPoint))))
                            {
                                ++_numExtLinesOnBranch;
                                bool bFitting = false;
                                foreach (double dOffset in DimensionOffsets)
                                {
                                    // The test point moves along the branch X axis, with its sign
                                    // flipped when the projected extension direction runs against
                                    // it. The first non-Pipe component found at any offset makes
                                    // the result OverlapFitting.
                                    offsetDir =
                                        Util.IsApproxCodirectionalTo(orig, cur) ?
                                            br.XAxis : br.XAxis * -1.0;
                                    offsetDir = offsetDir.GetNormal();
                                    double thickness = Util.Get3dOffsetDistance(
                                        dOffset, offsetDir, viewDir);

                                    // move along the logical direction.
                                    Point3d testPt =
                                        ExtensionLines[i].StartPoint +
                                        offsetDir * thickness;
                                    PipeRunComponent cp =
                                        br.GetComponentAtPoint(testPt);
                                    if (cp != null && !(cp is Pipe))
                                    {
                                        bFitting = true;
                                        break;
                                    }
                                }
                                res += bFitting ?
                                    Intersections.OverlapFitting :
                                    Intersections.Overlap;
                                // Returns at once, so the branch line and offset line checks below
                                // are skipped for this branch.
                                return res;
                            }
                        }
                    }
                    else
                    {
                        // Check for a hit anywhere else
                        foreach (LineSegment3d cur in brDimLines)
                        {
                            proj = cur.ProjectedIntersectWith(
                                ExtensionLines[i], viewDir);
                            if (proj != null && proj.Count() > 1)
                            {
                                if (!proj.First().IsEqualTo(
                                        cur.StartPoint))
                                {
                                    if (!proj.First().IsEqualTo(
                                            cur.EndPoint))
                                    {
                                        if (!proj.Last().IsEqualTo(
                                                ExtensionLines[i]
                                                    .StartPoint))
                                        {
                                            if (!proj.Last().IsEqualTo(
                                                    ExtensionLines[i]
                                                        .EndPoint))
                                            {
                                                res += Intersections.Regular;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Check each branch line against every possible dimension line.
            foreach (LineSegment3d curBranchRegDim in brDimLines)
            {
                // A fresh set of offset lines is built for each branch line and disposed after it.
                IEnumerable<LineSegment3d> ribbonRegDims =
                    GetAllPossibleDimensionLines();
                foreach (LineSegment3d curRibbonRegDim in ribbonRegDims)
                {
                    proj = curBranchRegDim
                        .ProjectedIntersectWith(curRibbonRegDim, viewDir);
                    if (proj != null && proj.Count() > 1)
                    {
                        if (!proj.First().IsEqualTo(
                                curBranchRegDim.StartPoint))
                        {
                            if (!proj.First().IsEqualTo(
                                    curBranchRegDim.EndPoint))
                            {
                                if (!proj.Last().IsEqualTo(
                                        curRibbonRegDim.StartPoint))
                                {
                                    if (!proj.Last().IsEqualTo(
                                            curRibbonRegDim.EndPoint))
                                    {
                                        // The component at the first projected point decides
                                        // between RegularFitting and Regular. Only the first hit
                                        // per branch line counts.
                                        PipeRunComponent cp =
                                            br.GetComponentAtPoint(
                                                proj.First());
                                        res += cp != null && !(cp is Pipe) ?
                                            Intersections.RegularFitting :
                                            Intersections.Regular;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (LineSegment3d cur in ribbonRegDims)
                    if (cur != null)
                        cur.Dispose();
            }

            // Clean up
            foreach (LineSegment3d cur in brDimLines)
                cur.Dispose();

            return res;
        }

        #endregion

        #region Overrides

        public override bool Equals(Object obj)
        {
            if (obj == this)
                return true;
            RibbonPlane ribbonPlane = obj as RibbonPlane;
            // The dimension line is not compared; in every constructor and transform shown it is
            // rebuilt from the extension line ends.
            return ribbonPlane != null && ExtensionLines[0].IsEqualTo(
                            ribbonPlane.ExtensionLines[0]) &&
                        ExtensionLines[1].IsEqualTo(
                            ribbonPlane.ExtensionLines[1]) &&
                        _numExtLinesOnBranch == ribbonPlane._numExtLinesOnBranch &&
                        _numExtLinesOverlap == ribbonPlane._numExtLinesOverlap &&
                        bZeroOffset == ribbonPlane.bZeroOffset &&
                        DimensionOffsets.SequenceEqual(
                            ribbonPlane.DimensionOffsets);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion

        #region Serialization Methods

        /// <summary>
        /// Matches the "(x,y,z)" text written by WriteXml. Example: "(1.5,2,0)" splits into 1.5, 2
        /// and 0.
        /// </summary>
        private static char[] COORD_DELIMS = {'(',',',')'};
        
        private const string  START      = "Start";
        private const string  END        = "End";
        private const string  XAXIS      = "XAxis";
        private const string  YAXIS      = "YAxis";
        private const string  LINESONBRANCH = "ExtLinesOnBranch";
        private const string  LINESOVERLAP  = "ExtLinesOverlap";

        /// <summary>
        /// IXmlSerializable expects null from this method.
        /// </summary>
        public XmlSchema GetSchema() { return null; }

        public void ReadXml(XmlReader reader)
        {
            // Invariant culture keeps '.' as the decimal mark, so a comma can only be a coordinate
            // separator.
            Point3d start = new Point3d(reader.GetAttribute(START).Split(
                COORD_DELIMS, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Double.Parse(s,
                    CultureInfo.InvariantCulture)).ToArray());
            Point3d end = new Point3d(reader.GetAttribute(END).Split(
                COORD_DELIMS, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Double.Parse(s,
                    CultureInfo.InvariantCulture)).ToArray());
            Vector3d xAxis = new Vector3d(reader.GetAttribute(XAXIS).Split(
                COORD_DELIMS, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Double.Parse(s,
                    CultureInfo.InvariantCulture)).ToArray());
            Vector3d yAxis = new Vector3d(reader.GetAttribute(YAXIS).Split(
                COORD_DELIMS, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Double.Parse(s,
                    CultureInfo.InvariantCulture)).ToArray());
            _numExtLinesOnBranch = Int32.Parse(
                reader.GetAttribute(LINESONBRANCH),
                    CultureInfo.InvariantCulture);
            _numExtLinesOverlap = Int32.Parse(
                reader.GetAttribute(LINESOVERLAP),
                    CultureInfo.InvariantCulture);

            // Data is corrupt if it cannot possibly make a ribbon plane
            if (xAxis.IsZeroLength() || yAxis.IsZeroLength() ||
                start.IsEqualTo(end))
                 throw new InvalidOperationException();

            // The plane is rebuilt from the stored points and axes. bZeroOffset and
            // DimensionOffsets are not read here.
            InitializeLines(start, end, xAxis, yAxis);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString(START,
                Start.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(END,
                End.ToString(CultureInfo.InvariantCulture));
            // XAxis is the drawn dimension vector. The Y axis is written at the length that
            // InitializeLines turns back into the current extension lines: twice the shorter line
            // when the plane was stretched, else the longest extension length.
            writer.WriteAttributeString(XAXIS,
                XAxis.ToString(CultureInfo.InvariantCulture));
            double longLen = ExtensionLines.Max(e => e.Length);
            double shortLen = ExtensionLines.Min(e => e.Length);
            double yLen = (shortLen > 0.0 && 2.0 * shortLen < longLen) ?
                2.0 * shortLen : longLen;
            writer.WriteAttributeString(YAXIS,
                (yLen * YAxis.GetNormal()).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(LINESONBRANCH,
                _numExtLinesOnBranch.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(LINESOVERLAP,
                _numExtLinesOverlap.ToString(CultureInfo.InvariantCulture));
        }

        #endregion
    }
}
