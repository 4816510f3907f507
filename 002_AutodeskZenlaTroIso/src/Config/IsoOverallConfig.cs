/*
 * Builds one combined configuration from two inputs. The IsoConfig base is built from the first
 * input and then overlaid with the second, while whichever input implements the fitting-to-fitting
 * or vent-and-drain interface is kept as a delegate for it. The explicit interface members only
 * forward get and set calls, so their state lives in those delegate objects. Merge and the copy
 * constructor keep the base part and both delegates in step.
 */
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
namespace Autodesk.ZenlaTro.Iso.Config
{
    //
    // Contains all configuration settings
    //
    public class IsoOverallConfig : IsoConfig, IIsoFittingToFittingConfig, IIsoVentAndDrainConfig
    {
        /// <summary>
        /// These fields hold the input objects by reference, so setters called through the
        /// interfaces change config1 and config2 themselves.
        /// </summary>
        IIsoFittingToFittingConfig _impFittingToFittingConfig;
        IIsoVentAndDrainConfig _impVentAndDrainConfig;

        /// <summary>
        /// Initializes a new instance of the IsoOverallConfig class
        /// </summary>
        public IsoOverallConfig(IIsoConfig config1, IIsoConfig config2)
            : base(config1)
        {
            // Example: if config1 implements only IIsoVentAndDrainConfig and config2 implements
            // only IIsoFittingToFittingConfig, the cast fails here and the else-less branch takes
            // vent-and-drain from config1 and fitting-to-fitting from config2. If config1
            // implements fitting-to-fitting, vent-and-drain is always taken from config2.
            _impFittingToFittingConfig = config1 as IIsoFittingToFittingConfig;
            if (_impFittingToFittingConfig == null)
            {
                _impVentAndDrainConfig = config1 as IIsoVentAndDrainConfig;
                _impFittingToFittingConfig = config2 as IIsoFittingToFittingConfig;
            }
            else
            {
                _impVentAndDrainConfig = config2 as IIsoVentAndDrainConfig;
            }
            // Calls the base Merge rather than the override, so only the IsoConfig part is
            // overlaid with config2 here, and neither delegate is merged.
            base.Merge(config2);
        }

        /// <summary>
        /// Each delegate is cloned, so the copy does not share fitting or vent-and-drain state with
        /// obj.
        /// </summary>
        public IsoOverallConfig(IsoOverallConfig obj)
            : base(obj)
        {
            _impFittingToFittingConfig = (IIsoFittingToFittingConfig)obj._impFittingToFittingConfig.Clone();
            _impVentAndDrainConfig = (IIsoVentAndDrainConfig)obj._impVentAndDrainConfig.Clone();
        }

        public override IsoConfig Clone()
        {
            return new IsoOverallConfig(this);
        }

        /// <summary>
        /// Overlays the base settings first. Then each delegate is merged only when the overlay
        /// implements its interface, so an overlay that is only an IIsoConfig leaves both delegates
        /// unchanged.
        /// </summary>
        public override void Merge(IIsoConfig overlay)
        {
            base.Merge(overlay);
            var cfg2 = overlay as IIsoFittingToFittingConfig;
            if (cfg2 != null)
            {
                _impFittingToFittingConfig.Merge(cfg2);
            }
            var cfg3 = overlay as IIsoVentAndDrainConfig;
            if (cfg3 != null)
            {
                _impVentAndDrainConfig.Merge(cfg3);
            }
            
        }


        #region IIsoFittingToFittingConfig members

        /// <summary>
        /// Explicit implementations are reached only through an interface-typed reference, and each
        /// one only forwards to the matching delegate.
        /// </summary>
        bool IIsoFittingToFittingConfig.ElbowTeeMakeupDimensionEnabled
        {
            get { return _impFittingToFittingConfig.ElbowTeeMakeupDimensionEnabled; }
            set { _impFittingToFittingConfig.ElbowTeeMakeupDimensionEnabled = value; }
        }

        FilterAttribute IIsoFittingToFittingConfig.StartsWith
        {
            get { return _impFittingToFittingConfig.StartsWith; }
            set { _impFittingToFittingConfig.StartsWith = value; }
        }

        FilterAttribute IIsoFittingToFittingConfig.EndsWith
        {
            get { return _impFittingToFittingConfig.EndsWith; }
            set { _impFittingToFittingConfig.EndsWith = value; }
        }

        FilterAttribute IIsoFittingToFittingConfig.ContainsOnly
        {
            get { return _impFittingToFittingConfig.ContainsOnly; }
            set { _impFittingToFittingConfig.ContainsOnly = value; }
        }
        #endregion IIsoFittingToFittingConfig members

        #region IIsoVentAndDrainConfig members

        int IIsoVentAndDrainConfig.MaxComponentCount
        {
            get { return _impVentAndDrainConfig.MaxComponentCount; }
            set { _impVentAndDrainConfig.MaxComponentCount = value; }
        }

        int IIsoVentAndDrainConfig.MaxPipeCount
        {
            get { return _impVentAndDrainConfig.MaxPipeCount; }
            set { _impVentAndDrainConfig.MaxPipeCount = value; }
        }

        FilterAttribute IIsoVentAndDrainConfig.StartsWith
        {
            get { return _impVentAndDrainConfig.StartsWith; }
            set { _impVentAndDrainConfig.StartsWith = value; }
        }

        FilterAttribute IIsoVentAndDrainConfig.EndsWith
        {
            get { return _impVentAndDrainConfig.EndsWith; }
            set { _impVentAndDrainConfig.EndsWith = value; }
        }

        FilterAttribute IIsoVentAndDrainConfig.DoesNotContain
        {
            get { return _impVentAndDrainConfig.DoesNotContain; }
            set { _impVentAndDrainConfig.DoesNotContain = value; }
        }

        FilterAttribute IIsoVentAndDrainConfig.Contains
        {
            get { return _impVentAndDrainConfig.Contains; }
            set { _impVentAndDrainConfig.Contains = value; }
        }

        #endregion IIsoVentAndDrainConfig members

    }
}
