using System;
using Autodesk.ZenlaTro.Iso.Data;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Can be used for automatically numbering entities. At present, this is used for auto sheet numbering, auto spool/file naming
    /// </summary>
    [Serializable]
    public class IsoAutoNumberingConfig
    {
        #region Attributes

        /// <summary>
        /// Characters,Numbers or Both
        /// </summary>
        [XmlAttribute]
        public AutoLabelOption AutoLabelOption { get; set; }

        /// <summary>
        /// if its numeircal(AutoLabelOption != Character) and NumberOfDigits, then number will be appended with with leading zeros to match desired digit count
        /// </summary>
        [XmlAttribute]
        public uint NumberOfDigits { get; set; }

        /// <summary>
        /// If set, then sheet number will be included in auto generated spool number, sheet number, part number etc
        /// </summary>
        [XmlAttribute]
        public bool AutoIncludeSheetNumber { get; set; }

        /// <summary>
        /// Stored as a string, so it can hold a letter start as well as a number, depending on
        /// AutoLabelOption.
        /// </summary>
        [XmlAttribute]
        public string StartFrom { get; set; }

        #endregion




        #region ctors

        /// <summary>
        /// Initializes a new instance of the IsoAutoNumberingConfig class
        /// </summary>
        public IsoAutoNumberingConfig()
        {
            // With these defaults the numbering is numeric with one digit, starting at "1", for
            // example 1, 2, 3, and the sheet number is not included.
            AutoLabelOption = AutoLabelOption.Number;
            NumberOfDigits = 1;
            StartFrom="1";
            AutoIncludeSheetNumber = false;
        }
        #endregion
    }
}
