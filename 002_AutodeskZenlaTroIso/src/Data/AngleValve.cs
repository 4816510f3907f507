using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using System.Diagnostics.CodeAnalysis;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents a Angle Valve.
    /// </summary>
    public class AngleValve : Fitting
    {
        #region Fields

        /// <summary>
        /// A public field, so it can be reassigned or set to null from outside.
        /// </summary>
        public List<AngleValveBody> ValveBodies;
        #endregion


        #region Constructors
        /// <summary>
        /// Constructor for Angle Valve.
        /// </summary>
        public AngleValve()
        {
            ValveBodies = new List<AngleValveBody>();
        }

        ///<summary>
        /// Constructor.
        ///</summary>
        ///<param name="ValveBodies">Valve Bodies.</param>
        public AngleValve(IEnumerable<AngleValveBody> ValveBodies)
        {
            // Copies the sequence so later changes to the caller's collection do not show up here.
            this.ValveBodies = new List<AngleValveBody>(ValveBodies);
        }
        
        ///<summary>
        /// Constructor.
        ///</summary>
        ///<param name="obj">The angle valve object.</param>
        public AngleValve(AngleValve obj) : base(obj)
        {
            // New list with the same body instances, so the clone shares its body objects with the
            // original.
            this.ValveBodies = new List<AngleValveBody>(obj.ValveBodies);
            this.ValveCenter = obj.ValveCenter;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Implement the Clone method.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override Component Clone()
        {
            return new AngleValve(this);
        }

        #endregion
        #region Public properties

        /// <summary>
        /// Gets Center point.
        /// </summary>
        public override Point3d CenterPoint
        {
            get
            {
                // A ValveCenter at the origin counts as unset, so the base center is used instead.
                if (ValveCenter.GetAsVector().IsZeroLength())
                {
                    return base.CenterPoint;
                }
                return ValveCenter;
            }
        }
        /// <summary>
        /// Gets or sets Valve Center.
        /// </summary>
        public Point3d ValveCenter { get; set; }

        #endregion
    }
}
