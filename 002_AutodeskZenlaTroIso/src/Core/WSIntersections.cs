/*
 * Counts how many times a placement crosses each kind of drawing element, with a total, per-field
 * accumulation and a copy.
 */
using System;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class WSIntersections
    {
        public WSIntersections()
        {
            Components = 0;
            Annotations = 0;
            Leaders = 0;
            Mainlines = 0;
            Extlines = 0;
            Bumper = 0;
            OutOfBounds = 0;
        }

        /// <summary>
        /// OutOfBounds is left out of this total, so counts of 2 components, 1 leader and 4 out of
        /// bounds give 3.
        /// </summary>
        public Int32 AggregateCount
        {
            get
            {
                return Components + Annotations + Leaders + Mainlines + Extlines + Bumper;
            }
        }

        /// <summary>
        /// Adds field by field, including OutOfBounds; other must not be null.
        /// </summary>
        public void Add(WSIntersections other)
        {
            this.Components += other.Components;
            this.Annotations += other.Annotations;
            this.Leaders += other.Leaders;
            this.Mainlines += other.Mainlines;
            this.Extlines += other.Extlines;
            this.Bumper += other.Bumper;
            this.OutOfBounds += other.OutOfBounds;
        }

        public Int32 Components { get; set; }
        public Int32 Annotations { get; set; }
        public Int32 Leaders { get; set; }
        public Int32 Mainlines { get; set; }
        public Int32 Extlines { get; set; }
        public Int32 Bumper { get; set; }
        public Int32 OutOfBounds { get; set; }

        /// <summary>
        /// Every field is an integer, so copying each one makes the clone fully independent.
        /// </summary>
        public WSIntersections DeepClone()
        {
            WSIntersections newData = new WSIntersections();
            newData.Components = this.Components;
            newData.Annotations = this.Annotations;
            newData.Leaders = this.Leaders;
            newData.Mainlines = this.Mainlines;
            newData.Extlines = this.Extlines;
            newData.Bumper = this.Bumper;
            newData.OutOfBounds = this.OutOfBounds;
            return newData;
        }
    }
}
