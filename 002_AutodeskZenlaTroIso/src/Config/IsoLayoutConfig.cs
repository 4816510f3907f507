using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Configuration of layout algorithms. 
    /// </summary>
    [System.Serializable]
    public class IsoLayoutConfig
    {
        #region ctors

        /// <summary>
        /// Initializes a new instance of the IsoLayoutConfig class
        /// </summary>
        public IsoLayoutConfig()
        {
            // All three sub-configs are created here, so a fresh layout config never returns null
            // for them.
            DimensionOptimization = new IsoDimensionOptimizationConfig();
            AnnotationOptimization = new IsoAnnotationOptimizationConfig();
            SplitOptimization = new IsoSplitOptimizationConfig();
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Gets or sets the config used for dimension optimization algorithm
        /// </summary>
        public IsoDimensionOptimizationConfig DimensionOptimization
        {
            get;
            set;
        }

        /// <summary>
        /// Annotation optimizer settings. Their defaults come from the
        /// IsoAnnotationOptimizationConfig constructor and field initialisers.
        /// </summary>
        public IsoAnnotationOptimizationConfig AnnotationOptimization
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the config used for split optimization algorithm
        /// </summary>
        public IsoSplitOptimizationConfig SplitOptimization
        {
            get;
            set;
        }
        #endregion
    }
}
