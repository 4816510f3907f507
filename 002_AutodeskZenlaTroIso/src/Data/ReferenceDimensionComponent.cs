using System;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Reference dimension fitting that measures from a point on the pipe line to a reference
    /// point, with an optional fixed compass direction.
    /// </summary>
    [Serializable]
    public class ReferenceDimensionComponent : Fitting
    {
        public static readonly string ENDTYPE = "PL";
        public static readonly string REFERENCE_PREFIX = "R";
        /// <summary>
        /// Shared across all instances and threads; numbering only restarts when CleanCount is
        /// called.
        /// </summary>
        private static int REFERENCE_COUNT = 0;

        public bool IsSkewed;   //代表是否是斜的，只有处于Z平面上的REFERENCE才会存在这种情况
        public IsoPoint3d PointOnLine;      // Initial point used to extend the reference dimensions. Schedule Pipe's start/end.
        public IsoPoint3d PointOnRef;
        public IsoPoint3d RefDirectionStart;// REF dimension direction start  
        public IsoPoint3d RefDirectionEnd;  // REF dimension direction end 
        public string Text;     // Read from schedule pipe text.
        public string Message;
        public string CLText;
        public RFDirection Direction;
        public bool IsUnDimensioned = false;

        /// <summary>
        /// Indicates whether the REF is on Line1 (in the angle dimension case)
        /// </summary>
        public bool IsOnLine1 { set; get; }

        /// <summary>
        /// Indicates whether the REF is on Line2 (in the angle dimension case)
        /// </summary>
        public bool IsOnLine2 { set; get; }

        /// <summary>
        /// In the BOM, REFs are sorted in line sequence. If the line numbers are the same, then they are sorted
        /// in the sequence that they appear in the BOM. This flag indicates that the next REF是和我(此对象)同行号
        /// </summary>
        public bool IsOnSameLineNumber { set; get; }

        /// <summary>
        /// Indicates whether the REF is in the same pipeline as the previous REF. This sometimes is needed because in
        /// the BOM, two REFs are same pipeline means that the second REF may not start from the first REF's end. SO then
        /// the GetPipeSortEndToShow becomes meaningless. There are couple places in the SortComponents function where
        /// this pipeline relationship is needed, but are not preserved when using the GetPipeSortEndToSho function
        /// to re-arrange the connected pipes.
        /// </summary>
        public bool IsOnSamePipeLine { set; get; }

        /// <summary>
        /// True only when the two points differ on all three axes; any shared coordinate makes this
        /// false.
        /// </summary>
        public bool Is3DReferenceDimensions
        {
            get
            {
                return (PointOnLine.Point.X != PointOnRef.Point.X)
                     && (PointOnLine.Point.Y != PointOnRef.Point.Y)
                     && (PointOnLine.Point.Z != PointOnRef.Point.Z);
            }
        }

        /// <summary>
        /// True when exactly two axes differ, e.g. (0,0,0) to (5,3,0) is 2D, while (0,0,0) to
        /// (5,0,0) is neither 2D nor 3D.
        /// </summary>
        public bool Is2DReferenceDimensions
        {
            get
            {
                Point3d pointOnLineTemp = PointOnLine.Point;
                Point3d pointOnRefTemp = PointOnRef.Point;

                return ((pointOnLineTemp.X != pointOnRefTemp.X) && (pointOnLineTemp.Y != pointOnRefTemp.Y) && (pointOnLineTemp.Z == pointOnRefTemp.Z))
                    || ((pointOnLineTemp.X != pointOnRefTemp.X) && (pointOnLineTemp.Y == pointOnRefTemp.Y) && (pointOnLineTemp.Z != pointOnRefTemp.Z))
                    || ((pointOnLineTemp.X == pointOnRefTemp.X) && (pointOnLineTemp.Y != pointOnRefTemp.Y) && (pointOnLineTemp.Z != pointOnRefTemp.Z));
            }
        }

        public enum RFDirection
        {
            NONE, NORTH, SOUTH, EAST, WEST, UP, DOWN, Angled
        };

        public ReferenceDimensionComponent()
        {
        }

        /// <summary>
        /// IsOnSamePipeLine and Reset-cleared flags other than the three listed are not copied, so
        /// a clone starts with IsOnSamePipeLine false.
        /// </summary>
        public ReferenceDimensionComponent(ReferenceDimensionComponent refdim)
            : base(refdim)
        {
            PointOnLine = refdim.PointOnLine;
            PointOnRef = refdim.PointOnRef;
            RefDirectionEnd = refdim.RefDirectionEnd;
            RefDirectionStart = refdim.RefDirectionStart;
            Text = refdim.Text;
            IsSkewed = refdim.IsSkewed;
            IsUnDimensioned = refdim.IsUnDimensioned;
            Direction = refdim.Direction;
            Message = refdim.Message;
            CLText = refdim.CLText;
            LayerName = refdim.LayerName;
            IsOnSameLineNumber = refdim.IsOnSameLineNumber;
            IsOnLine1 = refdim.IsOnLine1;
            IsOnLine2 = refdim.IsOnLine2;
        }

        /// <summary>
        /// Pre-increments, so the first number handed out after CleanCount is 1, not 0.
        /// </summary>
        public static int GetCount()
        {
            REFERENCE_COUNT++;

            return REFERENCE_COUNT;
        }

        public static void CleanCount()
        {
            REFERENCE_COUNT = 0;
        }

        public bool SameDirection(Vector3d vec)
        {
            Vector3d dirVec = GetDirection();

            return Util.IsApproxParallelTo(vec, dirVec);
        }

        /// <summary>
        /// NONE and Angled fall outside the fixed axes: NONE uses the normalised start-to-end
        /// vector, while Angled falls through to the default X axis.
        /// </summary>
        public Vector3d GetDirection()
        {
            Vector3d dirVec = Vector3d.XAxis;

            switch (this.Direction)
            {
                case RFDirection.NONE:
                    // Needs RefDirectionStart and RefDirectionEnd set and distinct, since a
                    // zero-length vector cannot be normalised.
                    dirVec = RefDirectionStart.Point.GetVectorTo(RefDirectionEnd.Point).GetNormal();
                    break;
                case RFDirection.NORTH:
                    dirVec = Vector3d.YAxis;
                    break;
                case RFDirection.SOUTH:
                    dirVec = Vector3d.YAxis.Negate();
                    break;
                case RFDirection.EAST:
                    dirVec = Vector3d.XAxis;
                    break;
                case RFDirection.WEST:
                    dirVec = Vector3d.XAxis.Negate();
                    break;
                case RFDirection.UP:
                    dirVec = Vector3d.ZAxis;
                    break;
                case RFDirection.DOWN:
                    dirVec = Vector3d.ZAxis.Negate();
                    break;
            }

            return dirVec;
        }

        /// <summary>
        /// Clears only the sorting flags; IsOnSamePipeLine is left unchanged.
        /// </summary>
        public void Reset()
        {
            IsOnSameLineNumber = false;
            IsOnLine1 = false;
            IsOnLine2 = false;
        }

        public override Component Clone()
        {
            return new ReferenceDimensionComponent(this);
        }
    }
}
