using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// ReferenceDimension Annotation Scheme
    /// </summary>
    /// 
    [System.Serializable,
    XmlRoot("ReferenceDimensionScheme")]
    public class IsoRefDimensionAnnoScheme : IsoCompAnnoScheme
    {
        /// <summary>
        /// Defined Default Constructor
        /// </summary>
        public IsoRefDimensionAnnoScheme()
        {
            
        }

        /// <summary>
        /// Defined the Constructor
        /// </summary>
        /// <param name="annoScheme"> AnnoScheme </param>
        public IsoRefDimensionAnnoScheme(IsoRefDimensionAnnoScheme annoScheme)
            : base(annoScheme)
        {
            
        }
        
        /// <summary>
        /// Create a copy of this Object
        /// </summary>
        /// <returns>Equal Copy</returns>
        public override IsoAnnoScheme Clone()
        {
            // Returns the derived type, so cloning through the base keeps the reference dimension
            // scheme and its XML root name.
            return new IsoRefDimensionAnnoScheme(this);
        }
    }
}
