using System.IO;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    /// <summary>
    /// Holds the iso settings. Init reads them from ConfigFile, lays Overrides over them and applies
    /// the angle tolerances. The Controller inits this service first, so the others can read
    /// Settings in their Init.
    /// </summary>
    public class ConfigService : ControlledService
    {
        public ConfigService(Controller controller)
            : base(controller)
        {
        }

        /// <summary>
        /// Configuration file to read; relative paths resolve against the Controller's working
        /// directory.
        /// </summary>
        public string ConfigFile { get; set; }

        /// <summary>
        /// Overrides (e.g. from the command line) laid over the loaded settings; may be null.
        /// </summary>
        public IsoConfigOverrides Overrides { get; set; }

        public IsoConfigDefinition Settings { get; private set; }

        /// <exception cref="ArgumentNullException">No ConfigFile is given.</exception>
        /// <exception cref="FileLoadException">ConfigFile is missing or cannot be read.</exception>
        public override void Init()
        {
            IsoConfigDefinition settings = Util.DeserializeIsoConfigDefinition(ConfigFile);
            if (settings == null) throw new FileLoadException(Resources.MissingOrCorruptFile, ConfigFile);

            if (Overrides != null) Overrides.OverlayOn(settings);

            Util.SetAngleTolrance(settings);
            Settings = settings;

            base.Init();
        }
    }
}
