using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
	/// <summary>
	/// Maps each measurement type to a units style name per system, and holds the named styles
	/// those names refer to.
	/// </summary>
	public class IsoUnitsConfig
	{
		#region Styles

		private Collection<IsoUnitsStyle> _styles;
		/// <summary>
		/// Getter only, so the serializer adds items into the collection created by the constructor
		/// instead of replacing it.
		/// </summary>
		[XmlArrayItem("Style")]
		public Collection<IsoUnitsStyle> Styles { get { return _styles; } }

		#endregion

		#region Measurements

		#region Measurement properties

		/// <summary>
		/// Описание атрибутов размеров
		/// </summary>
		public IsoUnitsConfigInfo DimensionsStyle { get; set; }

		/// <summary>
		/// Описание атрибутов COORDINATES_STYLE
		/// </summary>
		public IsoUnitsConfigInfo CoordinatesStyle { get; set; }

		/// <summary>
		/// Описание атрибутов SIZE_STYLE
		/// </summary>
		public IsoUnitsConfigInfo SizeStyle { get; set; }

		/// <summary>
		/// Описание атрибутов длин труб
		/// </summary>
		public IsoUnitsConfigInfo PipeLengthStyle { get; set; }

		/// <summary>
		/// Описание атрибутов длин труб
		/// </summary>
		public IsoUnitsConfigInfo PipeLengthAltStyle { get; set; }

		/// <summary>
		/// Описание атрибутов BoltDiameter
		/// </summary>
		public IsoUnitsConfigInfo BoltDiameterStyle { get; set; }

		/// <summary>
		/// Описание атрибутов BoltLength
		/// </summary>
		public IsoUnitsConfigInfo BoltLengthStyle { get; set; }

		/// <summary>
		/// Описание атрибутов  LINEAR_UNITS
		/// </summary>
		public IsoUnitsConfigInfo LinearUnits { get; set; }

		/// <summary>
		/// Описание атрибутов WEIGHT_UNITS
		/// </summary>
		public IsoUnitsConfigInfo WeightUnits { get; set; }

		/// <summary>
		/// Описание атрибутов Ref Dim Ext length style
		/// </summary>
		public IsoUnitsConfigInfo RefDimExtensionStyle { get; set; }

		/// <summary>
		/// The constructor leaves this at its default, so both names start null and the indexer
		/// falls back to DimensionsStyle.
		/// </summary>
		public IsoUnitsConfigInfo PulledPipeLengthCalcStyle { get; set; }

		#endregion

		/// <summary>
		/// Returns the measurement information that corresponds to the passed in measurement type.
		/// </summary>
		/// <param name="type">The measurement type as defined within the MeasurementType enum.</param>
		/// <param name="system">The measurement system.</param>
		/// <returns>The units style name for the measurement type.</returns>
		public string this[MeasurementType type, MeasurementSystems system]
		{
			get
			{
				// Uses the system's own metric flag for this measurement type.
				return this[type, system, system[type].IsMetric];
			}
		}

		public string this[MeasurementType type, MeasurementSystems system, bool isMetric]
		{
			get
			{
				IsoUnitsConfigInfo fields;

				switch (type)
				{
					case MeasurementType.RefDimExt:
						fields = RefDimExtensionStyle;
						break;
					case MeasurementType.Coordinates:
						fields = CoordinatesStyle;
						break;
					case MeasurementType.Size:
						fields = SizeStyle;
						break;
					case MeasurementType.PipeLength:
						fields = PipeLengthStyle;
						break;
					case MeasurementType.PipeLengthAlt:
						fields = PipeLengthAltStyle;
						break;
					case MeasurementType.BoltDiameter:
						fields = BoltDiameterStyle;
						break;
					case MeasurementType.BoltLength:
						fields = BoltLengthStyle;
						break;
					case MeasurementType.Weight:
						fields = WeightUnits;
						break;
					case MeasurementType.PulledPipeLength:
					case MeasurementType.PulledPipeLengthAlt:
						// The pulled pipe style is used only when both of its names are present.
						if ((PulledPipeLengthCalcStyle.Imperial != null) &&
						    (PulledPipeLengthCalcStyle.Metric != null))
							fields = PulledPipeLengthCalcStyle;
						else //use Dimensions style by default
							fields = DimensionsStyle;
						break;
					case MeasurementType.Dimensions:
					// Any type not listed above also resolves to DimensionsStyle.
					default:
						fields = DimensionsStyle;
						break;
				}

				return fields[isMetric];
			}
		}

		/// <summary>
		/// Case-insensitive lookup by name in which the first match wins. Returns null for an empty
		/// name or when nothing matches. isMetric takes no part in the lookup.
		/// </summary>
		public IsoUnitsStyle FindStyle(string styleName, bool isMetric)
		{
			IsoUnitsStyle style = null;
			if (_styles != null && !string.IsNullOrEmpty(styleName))
			{
                style = _styles.FirstOrDefault(st => string.Compare(st.Name, styleName, StringComparison.OrdinalIgnoreCase) == 0);
			}
			return style;
		}
		#endregion Measurements

		public IsoUnitsConfig()
		{
			_styles = new Collection<IsoUnitsStyle>();

			// Every style-name property starts with the same "Imperial"/"Metric" pair until XML
			// overrides it. Each assignment copies the struct, so the properties stay independent.
			var common = new IsoUnitsConfigInfo("Imperial", "Metric");
			DimensionsStyle = common;
			CoordinatesStyle = common;
			SizeStyle = common;
			PipeLengthStyle = common;
			PipeLengthAltStyle = common;
			BoltLengthStyle = common;
			BoltDiameterStyle = common;
			BoltLengthStyle = common;
			RefDimExtensionStyle = common;

			// These are unit labels, not style names: the inch mark with mm, and lb with kg.
			LinearUnits = new IsoUnitsConfigInfo("\"", "mm");
			WeightUnits = new IsoUnitsConfigInfo("lb", "kg");
		}
	}
}
