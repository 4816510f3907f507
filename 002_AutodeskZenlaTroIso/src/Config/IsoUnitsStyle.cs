using System;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
	public class IsoUnitsStyle
	{
        /// <summary>
        /// Returns the name of the units style.
        /// </summary>
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies the units format type
        /// </summary>
        [XmlAttribute]
        public UnitFormat UnitFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies the precision
        /// </summary>
        [XmlAttribute]
        public Precision Precision
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the prefix of the style if any.
        /// </summary>
        [XmlAttribute]
        public string Prefix
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the suffix of the style if any.
        /// </summary>
        [XmlAttribute]
        public string Suffix
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the scale value of the style if any.
        /// </summary>
        [XmlAttribute]
        public double Scale
        {
            get;
            set;
        }

		/// <summary>
		/// Decimal separator for this style
		/// </summary>
        [XmlAttribute]
        public string Decimal
        {
            get;
            set;
        }

		/// <summary>
		/// Resets format, precision, scale and separator for one system. Name, Prefix and Suffix
		/// stay as they are.
		/// </summary>
		public void Init(bool isMetric)
        {
            if (isMetric)
            {
                UnitFormat = UnitFormat.Decimal;
                Precision = Precision.Precision1;
            }
            else
            {
                UnitFormat = UnitFormat.Architectural;
                Precision = Precision.Precision5;
            }
            Scale = 1;
			Decimal = ".";
		}


		public void SetDimensionStyleFromIsoUnitsStyle(DimStyleTableRecord dtr)
		{
			if (dtr == null)
			{
				throw new ArgumentNullException();
			}
			// The stored code is one above the UnitFormat value; for example, a UnitFormat of 1
			// writes 2.
			dtr.Dimlunit = (int)UnitFormat + 1;
			dtr.Dimdec = (int)Precision;
			// With a prefix, the "<>" value placeholder sits between prefix and suffix, so "L="
			// and "mm" give "L=<>mm". Without a prefix, only the suffix is written.
			dtr.Dimpost = Prefix + (string.IsNullOrEmpty(Prefix) ? string.Empty : "<>") + Suffix;
			dtr.Dimlfac = Scale;
			dtr.Dimfrac = 2;
			// Only the first character of Decimal is used. A null or empty value falls back to
			// '.'.
			dtr.Dimdsep = string.IsNullOrEmpty(Decimal) ? '.' : Decimal[0];
		}

		/// <summary>
		/// Member-wise copy into a new style.
		/// </summary>
		public IsoUnitsStyle Clone()
		{
			var cln = new IsoUnitsStyle();
			cln.Name = Name;
			cln.Precision = Precision;
			cln.Prefix = Prefix;
			cln.Scale = Scale;
			cln.Suffix = Suffix;
			cln.UnitFormat = UnitFormat;
			cln.Decimal = Decimal;
			return cln;
		}

		/// <summary>
		/// Copies every field from style onto this instance. A null style leaves this instance
		/// unchanged.
		/// </summary>
		public void RestoreStyle(IsoUnitsStyle style)
		{
			if (style == null)
			{
				return;
			}
			Name = style.Name;
			Precision = style.Precision;
			Prefix = style.Prefix;
			Scale = style.Scale;
			Suffix = style.Suffix;
			UnitFormat = style.UnitFormat;
			Decimal = style.Decimal;
		}
	}
}
