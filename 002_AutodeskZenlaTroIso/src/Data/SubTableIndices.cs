/*
 * A value type holding four integer indices, each written as an XML attribute. Clone builds a
 * fresh value through SetIndices; since this is a struct, plain assignment copies it too.
 */
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public struct SubTableIndices
    {
        [XmlAttribute]
        public int First;

        [XmlAttribute]
        public int Last;

        [XmlAttribute]
        public int StartRow;

        [XmlAttribute]
        public int EndRow;

        /// <summary>
        /// Sets all four fields in one call.
        /// </summary>
        public void SetIndices(int first, int last, int startRow, int endRow)
        {
            First = first;
            Last = last;
            StartRow = startRow;
            EndRow = endRow;
        }

        public SubTableIndices Clone()
        {
            SubTableIndices value;
            value = new SubTableIndices();
            value.SetIndices(First, Last, StartRow, EndRow);
            return value;
        }
    }
}
