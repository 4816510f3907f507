using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    // <summary>
    // Named filter definition
    // </summary>
    [XmlInclude(typeof(IsoFieldFilter))]
    public class IsoFilter : IFilterDefinition
    {

        #region Attributes

        /// <summary>
        /// This is the key the filter is saved under.
        /// </summary>
        [XmlAttribute()]
        public string Name { get; set; }

        /// <summary>
        /// Filter that is used to exclude/include components.
        /// See <see cref="FilterAttribute"/> for details of filter format.
        /// </summary>
        [XmlAttribute("Value")]
        public virtual string Filter { get; set; }
        #endregion
    }
}
