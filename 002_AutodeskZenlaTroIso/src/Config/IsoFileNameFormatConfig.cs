/*
 * Extends the name format settings with one flag, UseSpoolNameAsFileName, which is written as an
 * XML attribute and defaults to false.
 */
using System;
using Autodesk.ZenlaTro.Iso.Data;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [Serializable]
    public class IsoFileNameFormatConfig : IsoNameFormatConfig
    {
        #region Attributes

        [XmlAttribute]
        public bool UseSpoolNameAsFileName { get; set; }

        #endregion
    }
}
