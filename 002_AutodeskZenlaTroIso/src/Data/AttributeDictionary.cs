/*
 * Stores string pairs where one key may hold several values, and round-trips them through
 * XmlSerializer as a flat list of Item elements whose Key and Value attributes carry each pair.
 * WriteXml emits one Item per stored value, and ReadXml adds them back in document order, so a
 * repeated key regains all its values.
 */
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{

    public class AttributeDictionary : NameValueCollection, IXmlSerializable
    {
        const string ITEM = "Item";
        const string KEY = "Key";
        const string VALUE = "Value";
        #region Constructor
        public AttributeDictionary()
            : base()
        {
        }

        public AttributeDictionary(NameValueCollection obj)
            : base(obj)
        {
        }

        public AttributeDictionary(AttributeDictionary obj)
            : base(obj)
        {
        }
        #endregion

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Read the values in the dictionary from an XML node
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            // A self-closing element holds no pairs; Read moves past it so the caller's reader
            // stays aligned.
            if (reader.IsEmptyElement) { reader.Read(); return; }
            // When no Item child exists, the reader is left on the end tag, which ReadEndElement
            // consumes.
            if (!reader.ReadToDescendant(ITEM)) { reader.ReadEndElement(); return; }
            while (reader.IsStartElement(ITEM))
            {
                string key = reader.GetAttribute(KEY);
                string value = reader.GetAttribute(VALUE);
                this.Add(key, value);
                // Each Item is expected to be empty, as WriteXml writes it, so one Read reaches
                // the next sibling.
                reader.Read();
            }
            reader.ReadEndElement();
        }

	    public void WriteXml(XmlWriter writer)
	    {
		    for (int i = 0; i < this.AllKeys.Length; i++)
		    {
                string key = this.AllKeys[i];
                string[] values = this.GetValues(i);
                // A key with no values is still written once with an empty Value, so it reads back
                // as an empty string rather than null.
                if (values == null)
				    values = new[] {string.Empty};

			    foreach (string value in values)
			    {
				    writer.WriteStartElement(ITEM);
				    writer.WriteAttributeString(KEY, key);
				    writer.WriteAttributeString(VALUE, value);
				    writer.WriteEndElement();
			    }
		    }
	    }
    }
}
