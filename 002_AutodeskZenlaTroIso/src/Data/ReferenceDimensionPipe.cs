/*
 * A Pipe subclass for reference dimension pipes that adds only a flag saying whether an extension
 * line is shown; new instances turn it off and copies carry it over.
 */
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [System.Serializable]
    public class ReferenceDimensionPipe : Pipe
    {
        public ReferenceDimensionPipe()
        {
            this.IsShowExtensionLine = false;

            // The class name is stored as a fixed string.
            this.OrigClassName = "ReferenceDimensionPipe";
        }

        public ReferenceDimensionPipe(ReferenceDimensionPipe rhs)
            : base(rhs)
        {
            this.IsShowExtensionLine = rhs.IsShowExtensionLine;
        }

        public bool IsShowExtensionLine
        {
            get;
            set;
        }

        public override Component Clone()
        {
            return new ReferenceDimensionPipe(this);
        }
    }
}
