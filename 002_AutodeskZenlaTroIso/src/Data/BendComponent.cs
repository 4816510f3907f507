using System;
using System.ComponentModel;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Extracted Bend.
    /// </summary>
    [Serializable]
    public class BendComponent : Elbow, IBendComponent
    {
        #region Public Constructors

        /// <summary>
        /// constructor
        /// </summary>
        public BendComponent()
        {
        }

        ///<summary>
        /// constructor
        ///</summary>
        ///<param name="obj">The Elbow object.</param>
        public BendComponent(Elbow obj) : base(obj)
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        ///<param name="obj">The bend component object.</param>
        public BendComponent(BendComponent obj)
            :base(obj)
        {
            // The Elbow base copy does not cover these three values.
            PulledPipeId = obj.PulledPipeId ;
            Angle        = obj.Angle        ;
            Radius       = obj.Radius       ;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Implement the Clone method.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override Component Clone()
        {
            return new BendComponent(this);
        }

        #endregion

        #region IBendComponent Members

        /// <summary>
        /// Gets or sets PulledPipeId property value.
        /// </summary>
        public string PulledPipeId { get; set; }

        /// <summary>
        /// Gets or sets Angle property value.
        /// </summary>
        public double Angle { get; set; }

        /// <summary>
        /// Gets or sets Radius property value.
        /// </summary>
        public double Radius { get; set; }

        /// <summary>
        /// Gets CutLength property value.
        /// </summary>
        public double CutLength
        {
            get
            {
                // Angle is in degrees. For example, 90 degrees with R=10 gives an arc of 15.71 and
                // tangent length t=10.
                double rad = Angle / 180.0 * Math.PI;
                double total = Radius * rad;

                // At 180 degrees and above, tan(rad/2) is unbounded or changes sign, so only the
                // arc length is returned.
                if (rad < Math.PI)
                {
                    try
                    {
                        double t = Radius * Math.Tan(0.5 * rad);

                        // The tangent length is subtracted from each leg. A leg adds to the total
                        // only when it exceeds 1% of Radius.
                        double length = Start.Point.DistanceTo(Center.Point) - t;
                        if (length > Radius * 0.01)
                        {
                            total += length;
                        }

                        length = End.Point.DistanceTo(Center.Point) - t;
                        if (length > Radius * 0.01)
                        {
                            total += length;
                        }
                    }
                    catch
                    {
                    }
                }

                return total;
            }
        }

        #endregion
    }
}
