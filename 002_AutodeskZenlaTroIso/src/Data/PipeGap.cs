using System;
using Autodesk.AutoCAD.Geometry;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents a pipe gap in which a minor pipe line intersects a major pipeline
    /// </summary>
    public class PipeGap : IComparable<PipeGap>
    {
        /// <summary>
        /// another intersected pipe, all properties are copied from Pipe
        /// </summary>
        public Pipe Another;
        /// <summary>
        /// Intersected Point
        /// </summary>
        public Point3d IntersectPoint;

        /// <summary>
        /// The measurement along the pipe at which the gap should start.
        /// </summary>
        [XmlAttribute]
        public double StartOffset;
        /// <summary>
        /// The lateral size of the gap.
        /// </summary>
        [XmlAttribute]
        public double Length;

        /// <summary>
        /// Initializes a new instance of the PipeGap class.
        /// </summary>
        public PipeGap()
        {
        }

        /// <summary>
        /// Initializes a new instance of the PipeGap class.
        /// </summary>
        public PipeGap(double startOffset, double length)
        {
            // A zero start offset is allowed, but a zero length is not.
            if (startOffset < 0)
            {
                throw new ArgumentOutOfRangeException("startOffset", startOffset,
                                                      "Gap start offset must be greather than or equal to 0.");
            }
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("length", length, "Gap length must be greather than 0.");
            }

            this.StartOffset = startOffset;
            this.Length = length;
        }

        /// <summary>
        /// Initializes a new instance of the PipeGap class based on an existing instance.
        /// </summary>
        /// <param name="pipegap">PipeGap to create a copy of.</param>
        public PipeGap(PipeGap pipegap)
        {
            // Another and IntersectPoint are not copied.
            this.StartOffset = pipegap.StartOffset;
            this.Length = pipegap.Length;
        }

        public int CompareTo(PipeGap other)
        {
            // Gaps sort only by start offset; gaps with equal offsets but different lengths
            // compare as 0.
            return StartOffset.CompareTo(other.StartOffset);
        }

        public override bool Equals(object obj)
        {
            PipeGap pipeGap = obj as PipeGap;

            if (pipeGap == null) return false;

            return StartOffset == pipeGap.StartOffset && Length == pipeGap.Length;
        }

        public override int GetHashCode()
        {
            // The hash comes from the formatted text, so gaps that are Equal hash alike as long as
            // the resource format shows both values.
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return string.Format(Properties.Resources.ToStringPipeGap, StartOffset, Length);
        }
    }
}
