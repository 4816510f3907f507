using System.IO;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.PnP3dEquipment
{
	public partial class EquipmentType
	{
		/// <summary>
		/// Create an instance of this class from an xml stream reader; the counterpart of ToXmlStreamWriter.
		/// </summary>
		public static EquipmentType FromXmlStreamReader(StreamReader reader)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(EquipmentType));
			}
			return (EquipmentType)s_serializer.Deserialize(reader);
		}
	}
}
