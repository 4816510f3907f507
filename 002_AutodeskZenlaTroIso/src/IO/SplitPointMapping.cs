/*
 * Defines XmlSerializer shapes for two documents: an IsoSplitPoint root with an ID attribute and
 * LineNumber elements listing SplitPoint coordinates per PipeLineReference, and an IsoStartPoint
 * root listing StartPoint coordinates the same way.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.IO
{
	[XmlRoot("IsoSplitPoint")]
	public class SplitPointMap
	{
		[XmlElement("LineNumber")]
		public List<LineNumber> lineNumbers;

		[XmlAttribute("ID")]
		public string ID;
	}

    [XmlRoot("IsoStartPoint")]
    public class StartPointMap
    {
        /// <summary>
        /// Uses the same LineNumber element name as SplitPointMap, but its children are StartPoint
        /// elements.
        /// </summary>
        [XmlElement("LineNumber")]
        public List<LineNumberForStartPoint> lineNumbers;
    }

	public class LineNumber
	{
		[XmlAttribute("PipeLineReference")]
		public string PipeLineReference;

		[XmlElement("SplitPoint")]
		public List<Point> splitPoints;
	}

    public class LineNumberForStartPoint
    {
        [XmlAttribute("PipeLineReference")]
        public string PipeLineReference;

        [XmlElement("StartPoint")]
        public List<Point> startPoints;
    }

    public class Point
    {
        /// <summary>
        /// With no name given, the attributes are named X, Y and Z after the fields.
        /// </summary>
        [XmlAttribute]
        public double X;

        [XmlAttribute]
        public double Y;

        [XmlAttribute]
        public double Z;
    }
}
