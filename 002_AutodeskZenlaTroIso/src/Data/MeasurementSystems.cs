/*
 * Groups one metric-or-not setting per measured quantity, which can be read by property or through
 * an indexer keyed by MeasurementType. The copy constructor copies each MeasurementInfo by value,
 * since it is a struct.
 */
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class MeasurementSystems
	{
		#region Section : public/properties

		public MeasurementInfo Coordinates { get; set; }

		public MeasurementInfo Size { get; set; }

		public MeasurementInfo BoltDiameter { get; set; }

		public MeasurementInfo BoltLength { get; set; }

		public MeasurementInfo Weight { get; set; }
		#endregion

		#region Section : constructor

		public MeasurementSystems() { }

		public MeasurementSystems(MeasurementSystems obj)
		{
			Coordinates = obj.Coordinates;
			Size = obj.Size;
			BoltDiameter = obj.BoltDiameter;
			BoltLength = obj.BoltLength;
			Weight = obj.Weight;
		}

		#endregion

		public MeasurementInfo this[MeasurementType type]
		{
			get
			{
				MeasurementInfo info;

				switch (type)
				{
					case MeasurementType.Size:
						info = Size;
						break;
					case MeasurementType.BoltDiameter:
						info = BoltDiameter;
						break;
					case MeasurementType.BoltLength:
						info = BoltLength;
						break;
					case MeasurementType.Weight:
						info = Weight;
						break;
					// Any MeasurementType not listed falls back to the Coordinates setting.
					default:
					case MeasurementType.Coordinates:
						info = Coordinates;
						break;
				}

				return info;
			}
		}
	}

	public struct MeasurementInfo
	{
		#region Section : public/properties

		/// <summary>
		/// Serialized as an XML attribute rather than a child element.
		/// </summary>
		[XmlAttribute]
		public bool IsMetric { get; set; }
		#endregion

		#region Constructor

		/// <summary>
		/// Chaining to this() zero-initializes the struct before the auto-property is assigned.
		/// </summary>
		public MeasurementInfo(bool isMetric)
			: this()
		{
			IsMetric = isMetric;
		}
		#endregion
	}
}
