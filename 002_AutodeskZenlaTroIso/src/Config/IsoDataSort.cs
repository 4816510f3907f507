using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Sort expression of a data list, e.g. "Size DESC, Type"; converts to the string a DataView
    /// sorts by.
    /// </summary>
    public class IsoDataSort
    {
        [XmlText]
        public string Expression { get; set; }

        public IsoDataSort()
        {
            Expression = string.Empty;
        }

        public IsoDataSort(string expression)
        {
            Expression = expression;
        }

        public static explicit operator string(IsoDataSort sort)
        {
            return sort == null ? null : sort.Expression;
        }
    }
}
