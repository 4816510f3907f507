/*
 * String-keyed dictionary that serializes to XML as a sequence of Item elements carrying the key
 * in a Key attribute and the value inside, written by one XmlSerializer per TValue built in the
 * static constructor.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Xml.Schema;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class NameObjectDictionary<TValue> : Dictionary<string, TValue>, IXmlSerializable
	{
		private const string ITEM = "Item";
		private const string KEY = "Key";

		private static XmlSerializer _valueSerializer;

		static NameObjectDictionary()
		{
			_valueSerializer = new XmlSerializer(typeof(TValue));
		}

		#region Section : public/methods

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Adds to any existing entries rather than clearing them. An empty element is stepped past
		/// and nothing is read. The loop expects each child to be an Item element, and
		/// MoveToContent skips whitespace before the next test.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			bool wasEmpty = reader.IsEmptyElement;
			reader.Read();

			if (wasEmpty)
				return;

			while (reader.NodeType != XmlNodeType.EndElement)
			{
				// The Key attribute is read before ReadStartElement leaves the element; a duplicate
				// key makes Add throw.
				string key = reader.GetAttribute(KEY);
				reader.ReadStartElement(ITEM);
				TValue value = (TValue)_valueSerializer.Deserialize(reader);
				Add(key, value);
				reader.ReadEndElement();

				reader.MoveToContent();
			}

			reader.ReadEndElement();
		}

		/// <summary>
		/// Writes only the Item children, because the caller's serializer writes the enclosing
		/// element.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			foreach (string key in this.Keys)
			{
				writer.WriteStartElement(ITEM);

				writer.WriteAttributeString(KEY, key);

				TValue value = this[key];
				_valueSerializer.Serialize(writer, value);

				writer.WriteEndElement();
			}
		}
		#endregion
	}
}
