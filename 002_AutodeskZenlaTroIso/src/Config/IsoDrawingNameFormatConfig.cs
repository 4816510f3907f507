/*
 * Adds one XML attribute to the name format settings that chooses whether the spool name is used
 * as the drawing name.
 */
using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [Serializable]
    public class IsoDrawingNameFormatConfig : IsoNameFormatConfig
    {
        [XmlAttribute]
        public bool UseSpoolNameAsDrawingName { get; set; }
    }
}
