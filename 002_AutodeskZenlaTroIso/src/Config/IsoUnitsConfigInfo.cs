/*
 * Pairs an imperial and a metric unit string with a Rounded flag, and the bool indexer picks one
 * of them: true gives Metric and false gives Imperial. Both constructors throw
 * ArgumentNullException on a null or empty string, checking metric first. The parameterless struct
 * default skips that check and leaves both strings null.
 */
using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
	public struct IsoUnitsConfigInfo
	{
        [XmlAttribute]
        public string Imperial
        {
            get;
            set;
        }
        
        [XmlAttribute]
        public string Metric
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool Rounded
        {
            get;
            set;
        }

        public IsoUnitsConfigInfo(string imperial, string metric, bool rounded = false)
            : this()
        {
            if (string.IsNullOrEmpty(metric))
            {
                throw new ArgumentNullException("metric");
            }
            if (string.IsNullOrEmpty(imperial))
            {
                throw new ArgumentNullException("imperial");
            }
            Imperial = imperial;
            Metric = metric;
            Rounded = rounded;
        }
        
        public IsoUnitsConfigInfo(IsoUnitsConfigInfo src)
            : this()
        {
			if (string.IsNullOrEmpty(src.Metric))
			{
				throw new ArgumentNullException("metric");
			}
			if (string.IsNullOrEmpty(src.Imperial))
			{
				throw new ArgumentNullException("imperial");
			}
			Imperial = src.Imperial;
			Metric = src.Metric;
			Rounded = src.Rounded;
        }

		public string this[bool isMetric]
		{
			get { return isMetric ? Metric : Imperial; }
		}
	}
}
