using System;
using System.ComponentModel;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Extracted ReturnBend
    /// </summary>
    [Serializable]
    public class ReturnBendComponent : ReturnElbow, IBendComponent
    {
        #region Constructors

        /// <summary>
        /// constructor
        /// </summary>
        public ReturnBendComponent()
        {
        }

        ///<summary>
        /// constructor
        ///</summary>
        ///<param name="obj">The ReturnElbow object.</param>
        public ReturnBendComponent(ReturnElbow obj)
            : base(obj)
        {
        }


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="obj">The ReturnBendComponent object.</param>
        public ReturnBendComponent(ReturnBendComponent obj)
            : base(obj)
        {
            // These three values are not copied by the ReturnElbow constructor, so they are set
            // here.
            PulledPipeId = obj.PulledPipeId ;
            Angle        = obj.Angle        ;
            Radius       = obj.Radius       ;
        }

        #endregion

        #region Public methods

        public override Component Clone()
        {
            return new ReturnBendComponent(this);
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
            // A 180 degree arc gives Radius*PI. Each straight leg beyond Radius is added only when
            // it is longer than 1% of Radius. For example R=10 with legs 15 and 10 gives
            // 31.42+5=36.42.
            get
            {
                // Calculate total cut length
                double total = Radius * Math.PI;

                double length = Start.Point.DistanceTo(Center.Point) - Radius;
                if (length > Radius * 0.01)
                {
                    total += length;
                }

                length = End.Point.DistanceTo(Center1.Point) - Radius;
                if (length > Radius * 0.01)
                {
                    total += length;
                }

                return total;
            }
        }
        #endregion

    }
}
