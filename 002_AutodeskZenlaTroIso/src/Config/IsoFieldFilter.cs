using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using System.Collections.ObjectModel;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Extends a named filter with a template and the list of field names it covers.
    /// </summary>
    public class IsoFieldFilter:IsoFilter
    {
        #region Attributes

        /// <summary>
        /// Gets/sets the template corresponding this filter...
        /// </summary>
        [XmlAttribute()]
        public string Template 
        { get; set; }
        
        #endregion

        /// <summary>
        /// Initializes a new instance of the IsoFieldFilter class
        /// </summary>
        public IsoFieldFilter()
        {
            // Fields starts as an empty collection, so callers can add to it without a null check.
            Fields = new Collection<string>();       
        
        }

        /// <summary>
        /// Gets/sets the collection of field names included in this filter... 
        /// </summary>
        [XmlAttribute()]
        public Collection<string> Fields { get; set; }
    }
}
