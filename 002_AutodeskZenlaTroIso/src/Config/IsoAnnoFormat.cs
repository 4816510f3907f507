using System;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    // <summary>
    // Configuration for annotation format
    // </summary>
    [Serializable]
    [XmlRoot("Format")]
    public class IsoAnnoFormat
    {

        #region Attributes

        /// <summary>
        /// Gets or sets component for which this annotation format applies
        /// </summary>
        [XmlAttribute()]
        public string Component { get; set; }

        /// <summary>
        /// Gets or sets the format string for displaying annotation text
        /// </summary>
        [XmlAttribute()]
        public string Format { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the AnnoFormat class
        /// </summary>
        public IsoAnnoFormat()
        {
            // The "{0}" default inserts the annotation value unchanged when formatted with
            // string.Format.
            Format = "{0}";
        }

        /// <summary>
        /// Initializes a new instance of the IsoAnnoFormat class based on specified one
        /// </summary>
        /// <param name="obj"></param>
        public IsoAnnoFormat(IsoAnnoFormat obj)
        {
            //verify all arguments passed
            if (obj == null)
                throw new ArgumentNullException();

            // Copies both fields. A null source throws first.
            Format = obj.Format;
            Component = obj.Component;
        }

        /// <summary>
        /// Returns an independent instance through the copy constructor.
        /// </summary>
        public IsoAnnoFormat Clone()
        {
            return new IsoAnnoFormat(this);
        }
    }
}
