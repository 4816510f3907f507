// Stands in for the QuikGraph.Serialization package, which the package registry does not serve:
// XML writing and reading of a graph as one graph element holding vertex and edge elements.
using System;
using System.Xml;

namespace QuikGraph.Serialization
{
    public static class SerializationExtensions
    {
        /// <summary>
        /// Writes &lt;graph&gt;&lt;vertex id=".."/&gt;..&lt;edge id=".." source=".." target=".."/&gt;..&lt;/graph&gt;;
        /// the callbacks add attributes or content to the element just started.
        /// </summary>
        public static void SerializeToXml<TVertex, TEdge, TGraph>(this TGraph graph, XmlWriter writer,
            VertexIdentity<TVertex> vertexIdentity, EdgeIdentity<TVertex, TEdge> edgeIdentity,
            string graphElementName, string vertexElementName, string edgeElementName, string namespaceUri,
            Action<XmlWriter, TGraph> writeGraphAttributes, Action<XmlWriter, TVertex> writeVertexAttributes,
            Action<XmlWriter, TEdge> writeEdgeAttributes)
            where TEdge : IEdge<TVertex>
            where TGraph : IVertexAndEdgeListGraph<TVertex, TEdge>
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            writer.WriteStartElement(graphElementName, namespaceUri);
            writeGraphAttributes?.Invoke(writer, graph);
            foreach (TVertex vertex in graph.Vertices)
            {
                writer.WriteStartElement(vertexElementName, namespaceUri);
                writer.WriteAttributeString("id", vertexIdentity(vertex));
                writeVertexAttributes?.Invoke(writer, vertex);
                writer.WriteEndElement();
            }
            foreach (TEdge edge in graph.Edges)
            {
                writer.WriteStartElement(edgeElementName, namespaceUri);
                writer.WriteAttributeString("id", edgeIdentity(edge));
                writer.WriteAttributeString("source", vertexIdentity(edge.Source));
                writer.WriteAttributeString("target", vertexIdentity(edge.Target));
                writeEdgeAttributes?.Invoke(writer, edge);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Finds the graph element (the current element or the next one of that name), builds the
        /// graph with graphFactory and adds a vertex or an edge for each child element of that name,
        /// in document order. Each factory sees a reader on its element that ends with it. The reader
        /// is left after the graph element.
        /// </summary>
        public static TGraph DeserializeFromXml<TVertex, TEdge, TGraph>(this XmlReader reader,
            string graphElementName, string vertexElementName, string edgeElementName, string namespaceUri,
            Func<XmlReader, TGraph> graphFactory, Func<XmlReader, TVertex> vertexFactory, Func<XmlReader, TEdge> edgeFactory)
            where TGraph : class, IMutableVertexAndEdgeSet<TVertex, TEdge>
            where TEdge : IEdge<TVertex>
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            reader.MoveToContent();
            if (!IsElement(reader, graphElementName, namespaceUri) && !reader.ReadToFollowing(graphElementName, namespaceUri))
                throw new XmlException("Graph element '" + graphElementName + "' not found.");

            TGraph graph = graphFactory(reader);

            using (XmlReader content = reader.ReadSubtree())
            {
                content.Read();
                int childDepth = content.Depth + 1;
                while (content.Read())
                {
                    if (content.Depth != childDepth) continue;
                    if (IsElement(content, vertexElementName, namespaceUri))
                    {
                        using (XmlReader item = content.ReadSubtree())
                        {
                            item.Read();
                            graph.AddVertex(vertexFactory(item));
                        }
                    }
                    else if (IsElement(content, edgeElementName, namespaceUri))
                    {
                        using (XmlReader item = content.ReadSubtree())
                        {
                            item.Read();
                            graph.AddEdge(edgeFactory(item));
                        }
                    }
                }
            }
            // ReadSubtree leaves the reader on the graph's end tag (or on the empty graph element).
            reader.Read();
            return graph;
        }

        private static bool IsElement(XmlReader reader, string localName, string namespaceUri)
        {
            return reader.NodeType == XmlNodeType.Element && reader.LocalName == localName
                && reader.NamespaceURI == (namespaceUri ?? string.Empty);
        }
    }
}
