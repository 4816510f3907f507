using System.Collections.Generic;
using System.ComponentModel;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents a MultiPortValve.
    /// </summary>
    public class MultiPortValve : Fitting
    {
        /// <summary>
        /// Counts instances made with the parameterless constructor only. The other constructors do
        /// not increment it, and the count is shared across all instances.
        /// </summary>
        public static int ID = 0;
        #region Public Constructors

        /// <summary>
        /// Constructor for MultiPortValve.
        /// </summary>
        public MultiPortValve(): base()
        {
            SubComponents = new List<MultiPortValveSubComponent>();
            ++ID;
        }

        /// <summary>
        /// Constructor for MultiPortValve.
        /// </summary>
        /// <param name="MPVSubComponents">The subcomponent of MultiPortValve.</param>
        public MultiPortValve(IEnumerable<MultiPortValveSubComponent> MPVSubComponents) : base()
        {
            // Copies the given sequence. This path does not increment ID.
            SubComponents = new List<MultiPortValveSubComponent>(MPVSubComponents);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="obj">The MultiPortValve object.</param>
        public MultiPortValve(MultiPortValve obj)
            : base(obj)
        {
            // New list with the same subcomponent instances, so the clone shares them with the
            // original.
            SubComponents = new List<MultiPortValveSubComponent>(obj.SubComponents);
        }

        #endregion

        #region Fields

        public List<MultiPortValveSubComponent> SubComponents;

        #endregion

        #region Public methods

        /// <summary>
        /// Implement the Clone method.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override Component Clone()
        {
            return new MultiPortValve(this);
        }

        #endregion
    }
}
