using System.Xml.Serialization;
using SBinStorage = System.Collections.Generic.IDictionary<string, object>;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class ThreePortFlange : ThreePortFitting, IFlange
    {
        /// <summary>
        /// Represents the end point name to flange
        /// </summary>
        public string FlangedPointName { get; set; }

        /// <summary>
        /// Initializes a new instance of the ThreePortFlange class.
        /// </summary>
        public ThreePortFlange()
            : base()
        {
        }
        /// <summary>
        /// Copy constructor ThreePortFlange
        /// </summary>
        /// <param name="obj"></param>
        public ThreePortFlange(ThreePortFlange obj)
            : base(obj)
        {
            this.FlangedPointName = obj.FlangedPointName;
        }

        /// <summary>
        /// Assoicate with swap start end points
        /// </summary>
        public override void SwapStartEndPoints()
        {
            base.SwapStartEndPoints();

            // The flanged name is remapped to the opposite end after the swap, which keeps it tied
            // to the same port. A name matching neither end is left unchanged.
            if (string.Compare(Start.Name, FlangedPointName, true) == 0)
            {
                this.FlangedPointName = End.Name;
            }
            else if (string.Compare(End.Name, FlangedPointName, true) == 0)
            {
                this.FlangedPointName = Start.Name;
            }
        }

        #region override methods of Component
        /// <summary>
        /// Create a cope of ThreePortFlange
        /// </summary>
        /// <returns></returns>
        public override Component Clone()
        {
            return new ThreePortFlange(this);
        }
        #endregion
    }
}
