using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Class describing each IsoAnnoStyle
    /// Each style corresponds to a unique "Leader Type"
    /// defined in the isoStyle
    /// </summary>
    [Serializable]
    public class IsoAnnoStyle : Core.INamedItem
    {
        #region Public Properties

        /// <summary>
        /// Name of Iso Annotation Style
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Name of the text annotation style
        /// </summary>
        [XmlAttribute]
        public string TextStyle { get; set; }

        /// <summary>
        /// Name of Block to Explode in model
        /// </summary>
        [XmlAttribute]
        public string BlockName { get; set; }

        /// <summary>
        /// Resize Block 
        /// </summary>
        [XmlAttribute]
        public Data.ResizeBlock ResizeBlock { get; set; }

        /// <summary>
        /// Is 'ResizeBlock' element specified
        /// </summary>
        [XmlIgnore]
        public bool ResizeBlockSpecified { get; set; }

        #endregion
        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public IsoAnnoStyle()
        {
            // Only ResizeBlock gets a default here; Name, TextStyle and BlockName stay null until
            // the XML or the caller sets them.
            this.ResizeBlock = Data.ResizeBlock.None;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">Object to copy</param>
        public IsoAnnoStyle(IsoAnnoStyle obj)
        {
            // A null source throws before any field is read.
            if (obj == null)
            {
                throw new ArgumentNullException();
            }
            this.Name = obj.Name;
            this.BlockName = obj.BlockName;
            this.TextStyle = obj.TextStyle;
            this.ResizeBlock = obj.ResizeBlock;
            this.ResizeBlockSpecified = obj.ResizeBlockSpecified;
        }

        /// <summary>
        /// Does a deep copy
        /// </summary>
        /// <returns>IsoAnnotationStyle the clone</returns>
        public virtual IsoAnnoStyle Clone()
        {
            return new IsoAnnoStyle(this);
        }

        #endregion
    }
}
