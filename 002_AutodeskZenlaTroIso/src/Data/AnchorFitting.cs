using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents an Anchor Fitting.
    /// This fitting has all properties of a normal fitting, but its SymbolName property is a fake one. We just want to skip
    /// serializing it
    /// </summary>
    public class AnchorFitting : Fitting
    {
        /// <summary>
        /// The getter always returns an empty string, so the serialized attribute is always empty.
        /// The setter still stores the value in the base class.
        /// </summary>
        [XmlAttribute]   
        public override string SymbolName
        {
            get
            {
                return string.Empty;
            }
            set
            {
                base.SymbolName = value;
            }
        }

        #region Constructors

        public AnchorFitting()
        {
        }

        public AnchorFitting(AnchorFitting obj)
            : base(obj)
        {
        }

        #endregion

        #region Public methods
        
        public override Component Clone()
        {
            return new AnchorFitting(this);
        }

        #endregion

    }
}
