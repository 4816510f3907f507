/*
 * Angle valve body fitting, marked as a subcomponent and held in an AngleValve's ValveBodies list;
 * it adds no state, so copying and Clone rely entirely on the Fitting copy constructor.
 */
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents a AngleValveBody.
    /// </summary>
    public class AngleValveBody : Fitting, ISubComponent
    {
        #region Constructors

        /// <summary>
        /// Constructor for AngleValveBody.
        /// </summary>
        public AngleValveBody()
        {
        }


        public AngleValveBody(AngleValveBody obj)
            : base(obj)
        {
        }

        #endregion

        #region Public methods

        public override Component Clone()
        {
            return new AngleValveBody(this);
        }

        #endregion
    }
}
