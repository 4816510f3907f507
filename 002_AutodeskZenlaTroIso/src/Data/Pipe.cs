/*
 * A pipe run component that also keeps a sorted list of gaps, each a start offset and a length
 * measured along the pipe from Start. AddGap clamps a new gap to the pipe length and merges it
 * with any gap it overlaps. TransformBy rescales gap offsets and lengths when a scaling transform
 * is applied. The copy constructor copies each gap, so a clone never shares PipeGap objects with
 * its source. SetFloorNormal derives a direction from the endpoints and their Direction vectors.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [Serializable]
    public class Pipe : PipeRunComponent
    {
        #region Variables

        List<PipeGap> _gaps;

        #endregion

        #region Properties

        public IEnumerable<PipeGap> Gaps
        {
            get
            {
                return _gaps;
            }
        }

        #endregion

        #region Constructors
        public Pipe()
        {
            _gaps = new List<PipeGap>();
        }

        /// <summary>
        /// Each gap is copied through PipeGap's copy constructor.
        /// </summary>
        public Pipe(Pipe obj)
            : base(obj)
        {
            _gaps = new List<PipeGap>(obj.Gaps.Select(gap => new PipeGap(gap)));
        }

        #endregion

        #region Public Methods
        public override void TransformBy(Matrix3d matrix)
        {
            base.TransformBy(matrix);
            // Gaps that are null or carry a negative offset or length are left unchanged.
            if (Gaps != null)
            {
                foreach (var gap in Gaps)
                {
                    if (gap == null || gap.StartOffset < 0.0 || gap.Length < 0.0)
                        continue;

                    TransformGap(gap, matrix);
                }
            }
        }

        /// <summary>
        /// Rebuilds the gap as a segment along the pipe axis, transforms it with the matrix and
        /// reads the new offset and length back. Example: a scale of 2 turns an offset of 2 and a
        /// length of 3 into an offset of 4 and a length of 6. A transform with a scale of exactly
        /// 1.0, or a pipe with zero or negative Length, leaves the gap as it is.
        /// </summary>
        private void TransformGap(PipeGap gap, Matrix3d matrix)
        {
            if (matrix.GetScale() == 1.0)
                return;

            if (Length <= 0)
                return;

            Point3d oldGapStart = (Point3d)Start;
            Vector3d rayNormal = XAxis.GetNormal();
            Point3d oldGapFinish = oldGapStart + rayNormal * gap.StartOffset;
            // oldGapFinish is the point at StartOffset along the axis, and the segment runs
            // gap.Length from there. The using block disposes the segment after its values are
            // read.
            using (LineSegment3d oldGap = new LineSegment3d(oldGapFinish, rayNormal * gap.Length))
            {
                Point3d newGapStart = oldGapStart.TransformBy(matrix);
                oldGap.TransformBy(matrix);
                gap.StartOffset = newGapStart.DistanceTo(oldGap.StartPoint);
                gap.Length = oldGap.Length;
            }
        }

        public override Component Clone()
        {
            return new Pipe(this);
        }

        /// <summary>
        /// Uses the runtime type name as the layer when the base defaults leave LayerName empty.
        /// </summary>
        public override void SetDefaults(IsoConfigDefinition configSettings)
        {
            base.SetDefaults(configSettings);
            if (String.IsNullOrEmpty(LayerName))
                LayerName = GetType().Name;
        }

        /// <summary>
        /// Adds a gap, merging it with at most one overlapping gap per pass and calling itself
        /// again until no overlap remains. A null gap throws ArgumentNullException and a negative
        /// start throws ArgumentOutOfRangeException. A gap that runs past Length is cut at Length
        /// by changing the caller's gap object. Example: on a pipe of length 10 with a gap at
        /// offset 2, length 2, adding offset 3, length 3 overlaps [2, 4], so the old gap is removed
        /// and offset 2, length 4 is added in its place.
        /// </summary>
        public void AddGap(PipeGap gap)
        {
            // Check for null inputs
            if (gap == null)
                throw new System.ArgumentNullException();

            // Get gap limits
            double gapStartOffset = gap.StartOffset;
            double gapFinishOffset = gapStartOffset + gap.Length;

            // Check for invalid inputs
            if (gapStartOffset < 0)
                throw new System.ArgumentOutOfRangeException();
            else if (gapFinishOffset > this.Length)
            {
                gapFinishOffset = Length;
                gap.Length = gapFinishOffset - gapStartOffset;
            }

            // Variables to hold the information of existing gaps that have to be handled
            bool gapIntersectsAnExisting = false;
            int gapExistingIndex = -1;
            PipeGap gapExisting = null;
						
            // Check for collisions against Existing Gaps
            for (int index = 0; index < _gaps.Count; index++)
            {
                PipeGap item = _gaps[index];

                // Existing Gap Limits
                double itemStart = item.StartOffset;
                double itemFinish = itemStart + item.Length;

                // Check if we are trying to add a gap inside a existing gap
                if (((gapStartOffset >= itemStart && gapStartOffset <= itemFinish)
                    || (gapFinishOffset >= itemStart && gapFinishOffset <= itemFinish)
                    || (gapStartOffset <= itemStart && gapFinishOffset >= itemFinish)))
                {
                    double finalMinValue = (Math.Min(gapStartOffset, itemStart));
                    double finalMaxValue = (Math.Max(gapFinishOffset, itemFinish));
                    // When the new gap lies wholly inside the existing one, the union equals the
                    // existing gap and nothing changes.
                    if (finalMinValue != itemStart || finalMaxValue != itemFinish)
                    {
                        double finalLenghtValue = finalMaxValue - finalMinValue;

                        gapExisting = new PipeGap(finalMinValue, finalLenghtValue);
                        gapExistingIndex = index;
                    }
                    gapIntersectsAnExisting = true;
                    break;
                }
            }

            // Check if we need to create a new gap or remove the gap already existing
            if (gapIntersectsAnExisting)
            {
                // Check if we have a new gap more expanded
                if (gapExisting != null && gapExistingIndex != -1)
                {
                    // remove the old gap and add the new gap.
                    this._gaps.RemoveAt(gapExistingIndex);
                    // The recursion lets the merged gap absorb further gaps it now overlaps. It
                    // ends because each pass removes one stored gap.
                    AddGap(gapExisting);
                }
            }
            else
            {
                // We didn't find any gap that intersects the current, so we add it to the list
                _gaps.Add(gap);
                // Keeps the list in PipeGap's default order after each insertion.
                _gaps.Sort();
            }
        }

        /// <summary>
        /// vect points from the lower endpoint to the higher one, or from Start to End when both
        /// have the same height. The double cross product with the far endpoint's Direction gives a
        /// vector perpendicular to Direction in the plane of vect and Direction. The result is vect
        /// projected onto the plane with that normal.
        /// </summary>
        public Vector3d SetFloorNormal()
        {
            Vector3d vect = XAxis;
            Vector3d floorNormal;
            Vector3d junk;
            if (this.Start.Point.Z < this.End.Point.Z)
            {
                vect = this.Start.Point.GetVectorTo((Point3d)this.End);
                junk = vect.CrossProduct(this.End.Direction);
                floorNormal = junk.CrossProduct(this.End.Direction);
                // When vect is parallel to Direction the cross products vanish, so the normalised
                // vector from GetPerpendicularVector on the pipe direction is used as the normal
                // instead.
                if (floorNormal.IsZeroLength())
                {
                    junk = this.End.Point.GetVectorTo((Point3d)this.Start);
                    junk = junk.GetPerpendicularVector();
                    floorNormal = junk.GetNormal();
                }
            }
            else
            {
                vect = this.End.Point.GetVectorTo((Point3d)this.Start);
                junk = vect.CrossProduct(this.Start.Direction);
                floorNormal = junk.CrossProduct(this.Start.Direction);
                if (floorNormal.IsZeroLength())
                {
                    junk = this.Start.Point.GetVectorTo((Point3d)this.End);
                    junk = junk.GetPerpendicularVector();
                    floorNormal = junk.GetNormal();
                }
            }

            // If the normal is still zero, it is returned as is rather than used as a plane
            // normal.
            if (floorNormal.IsZeroLength())
                return floorNormal;

            return vect.OrthoProjectTo(floorNormal);
        }

        #endregion
    }
}
