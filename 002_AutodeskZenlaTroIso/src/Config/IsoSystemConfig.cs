/*
 * Carries numeric tuning settings read as XML attributes. The constructor's defaults (2, 50, 0.3
 * and 5, 8, 20) remain for any attribute the XML leaves out.
 */
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
	public class IsoSystemConfig
	{
		[XmlAttribute]
		public int InterruptLimit { get; set; }

		[XmlAttribute]
		public int SamplePointsNumberForCurveHatch { get; set; }

		[XmlAttribute]
		public double NoSplitRatio { get; set; }

		[XmlAttribute]
		public int[] MinComponents { get; set; }

		public IsoSystemConfig()
		{
			InterruptLimit = 2;

			SamplePointsNumberForCurveHatch = 50;

			NoSplitRatio = 0.3;

			MinComponents = new int[] { 5, 8, 20 };
		}
	}
}
