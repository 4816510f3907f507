using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Row filter expression of a data list.
    /// </summary>
    public class RowFilter : IFilterDefinition
    {
        [XmlAttribute]
        public string Filter { get; set; }

        public RowFilter()
        {
            Filter = string.Empty;
        }

        public RowFilter(string filter)
        {
            Filter = filter;
        }
    }
}
