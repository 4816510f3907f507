using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Base class for configuration files that provide a version.
    /// </summary>
    [Serializable]
    public abstract class VersionableFile
    {
        /// <summary>
        /// Gets or sets the version which is stored as an attribute.
        /// </summary>
        /// <value>The version of the configuration file.</value>
        [XmlAttribute]
        public uint Version { get; set; }

        /// <summary>
        /// Initializes a new instance of the VersionableFile class.
        /// </summary>
        protected VersionableFile()
        {
            // Version 2 of the configuration file.
            Version = 2;
        }
    }
}
