/*
 * Three-port fitting marked as a reducer; it adds no state of its own, and Clone builds a copy
 * through the ThreePortFitting copy constructor.
 */
namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents a ReducerTeed.
    /// </summary>
    public class ReducerTeed : ThreePortFitting, IReducer
    {
        #region Constructors

        public ReducerTeed()
        {
        }

        public ReducerTeed(ReducerTeed obj)
            : base(obj)
        {
        }

        #endregion

        #region Public methods

        public override Component Clone()
        {
            return new ReducerTeed(this);
        }

        #endregion
    }
}
