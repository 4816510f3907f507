/*
 * Holds iso components as vertices and typed relations as edges, and reads and writes itself as
 * XML. WriteXml first asks GetGraph for a copy filtered to RelationsToSerialize. It then writes
 * each vertex with an XmlSerializer for its runtime type, and each edge with its relation type as
 * its id plus, for connections, the two point names. ReadXml reverses this: vertices go into an id
 * map as they are read, edges find their ends through that map, and the result replaces this
 * graph's contents.
 */
using System;
using System.Collections.Generic;
using QuikGraph;
using QuikGraph.Algorithms;
using System.Xml.Serialization ;
using System.Xml;
using System.Globalization;
using System.Xml.Schema ;
using System.Diagnostics.CodeAnalysis;
using QuikGraph.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents a graph that is constructed from component relations.
    /// </summary>
    public class ComponentGraph : BidirectionalGraph<IsoComponent, Relation<IsoComponent>>, IXmlSerializable
    {
        #region Constants

        /// <summary>
        /// XML element names for the graph, each vertex and each edge; the same names are passed to
        /// both reading and writing so a written file reads back.
        /// </summary>
        private const string GraphElementName = "Components";
        private const string VertexElementName = "Component";
        private const string EdgeElementName = "Relation";
        /// <summary>
        /// Attribute names that WriteEdge writes and ReadEdge reads for the connection point names
        /// of a Connection edge.
        /// </summary>
        private const string SourcePointName = "SourcePointName";
        private const string TargetPointName = "TargetPointName";

        #endregion

        #region Public Constructors

        /// <summary>
        /// Constructor for ComponentGraph.
        /// </summary>
        public ComponentGraph()
            : base()
        {
            // By default only ConnectsTo edges are written, so other relation kinds are not saved
            // unless this is changed before WriteXml runs.
            this.RelationsToSerialize = RelationType.ConnectsTo;
        }

        /// <summary>
        /// Constructor for ComponentGraph.
        /// </summary>
        /// <param name="obj">The Component grpah object.</param>
        public ComponentGraph(ComponentGraph obj)
        {
            RelationsToSerialize = obj.RelationsToSerialize;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Sets and Gets RelationsToSerialize property value.
        /// </summary>
        [XmlIgnore]
        public RelationType RelationsToSerialize { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Get monodirectional graph.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> GetGraph(RelationType type)
        {
            // None has no flags, so no edge could match it; it is rejected with
            // ArgumentOutOfRangeException.
            if (type == RelationType.None)
            {
                throw new ArgumentOutOfRangeException();
            }
            else if (type == RelationType.All)
            {
                return this.ToBidirectionalGraph();
            }

            bool containsConnectsTo = (type & RelationType.ConnectsTo) != 0;
            bool containsBranchConnectsTo = (type & RelationType.BranchConnectsTo) != 0;

            // Filtering works on a clone so this graph keeps all of its edges and vertices.
            BidirectionalGraph<IsoComponent, Relation<IsoComponent>> subgraph = this.Clone() ;

            // An edge is kept when it shares at least one flag with the requested type; for
            // example, a BranchConnectsTo edge is dropped when type is ConnectsTo alone.
            subgraph.RemoveEdgeIf(delegate(Relation<IsoComponent> edge)
            {
                return (edge.Type & type) == RelationType.None;
            });

            // The isolated vertices are copied into a list first so that removing vertices does
            // not change the sequence being looped over.
            List<IsoComponent> isolated = new List<IsoComponent>(subgraph.IsolatedVertices());
            foreach (IsoComponent vertex in isolated)
            {
                // An isolated vertex stays only if its model is a PipeRunComponent and ConnectsTo
                // was requested, or its model is a Branch and BranchConnectsTo was requested; a
                // vertex with no model is always dropped. For type ConnectsTo, a lone pipe run
                // stays and a lone branch goes.
                if (vertex.Model == null || 
                    (!containsConnectsTo || !(vertex.Model is PipeRunComponent)) &&
                    (!containsBranchConnectsTo || !(vertex.Model is Branch)))
                {
                    subgraph.RemoveVertex(vertex);
                }
            }

            return subgraph;
        }

        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Implement the GetSchema method.
        /// </summary>
        /// <returns>Return null.</returns>
        public XmlSchema GetSchema()
        {
            // No schema is supplied, which IXmlSerializable permits.
            return null;
        }

        /// <summary>
        /// Implement the ReadXml method.
        /// </summary>
        /// <param name="reader"></param>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#"), SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Autodesk.ZenlaTro.Iso.Data.Relation`1..ctor(Autodesk.ZenlaTro.Iso.Data.IsoComponent,Autodesk.ZenlaTro.Iso.Data.IsoComponent,Autodesk.ZenlaTro.Iso.Data.RelationType)")]
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Maps each vertex id to the instance read so far; ReadEdge looks up both ends here,
            // so an edge naming an id not yet read throws KeyNotFoundException.
            Dictionary<long, IsoComponent> vertices = new Dictionary<long, IsoComponent>();

            // Builds a temporary graph whose vertex and edge callbacks share the vertices
            // dictionary.
            ComponentGraph graph = reader.DeserializeFromXml<IsoComponent, Relation<IsoComponent>, ComponentGraph>(
                GraphElementName, VertexElementName, EdgeElementName, string.Empty,
                r => new ComponentGraph(),
                r => ReadVertex(r, vertices),
                r => ReadEdge(r, vertices)
                );

            // Existing contents are discarded only after the whole document has parsed, so a parse
            // exception leaves this graph as it was.
            this.Clear();

            this.AddVertexRange( graph.Vertices );
            this.AddEdgeRange( graph.Edges ) ;

        }

        /// <summary>
        /// Implement the WriteXml method.
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // Only relations selected by RelationsToSerialize, and the vertices GetGraph keeps,
            // are written.
            IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = GetGraph(RelationsToSerialize);

            // The edge identity delegate writes the relation type name, such as ConnectsTo, into
            // the id attribute, which ReadEdge turns back into a RelationType with Enum.Parse.
            graph.SerializeToXml<IsoComponent, Relation<IsoComponent>, IBidirectionalGraph<IsoComponent, Relation<IsoComponent>>>(
                writer,
                /*vertexIdentity*/ v => v.Id.ToString(CultureInfo.InvariantCulture),
                /*edgeIdentity*/ e => e.Type.ToString(),
                GraphElementName, VertexElementName, EdgeElementName,
                string.Empty,
                null,
                (w, v) => WriteVertex(w, null, v),
                (w, e) => WriteEdge(w, e)
                );
        }

        #endregion

        #region Private methods

        private static IsoComponent ReadVertex(System.Xml.XmlReader reader, Dictionary<long, IsoComponent> vertices)
        {
            // Moves from the Component wrapper element onto the serialized component inside it
            // before deserializing.
            reader.Read() ;
            IsoComponent vertex = (IsoComponent)_vertexSerializer.Deserialize(reader);
            // A later vertex with the same id replaces the earlier one in the map.
            vertices[vertex.Id] = vertex;
            return vertex;
        }

        private static Relation<IsoComponent> ReadEdge(System.Xml.XmlReader reader, Dictionary<long, IsoComponent> vertices)
        {
            string type = reader.GetAttribute("id");
            string sourceId = reader.GetAttribute("source");
            string targetId = reader.GetAttribute("target");
            string sourcePtName = reader.GetAttribute(SourcePointName);
            string targetPtName = reader.GetAttribute(TargetPointName);

            // The id attribute holds the relation type name, and source and target hold vertex ids
            // written in invariant culture.
            RelationType relType = (RelationType)Enum.Parse(typeof(RelationType), type);
            long srcId = long.Parse(sourceId, CultureInfo.InvariantCulture);
            long tgtId = long.Parse(targetId, CultureInfo.InvariantCulture);

            IsoComponent src = vertices[srcId];
            IsoComponent tgt = vertices[tgtId];

            Relation<IsoComponent> edge;
            // Only a ConnectsTo edge carrying both point names becomes a Connection, which also
            // keeps the Connection constructor from throwing on empty names; every other edge
            // becomes a plain Relation.
            if ((relType & RelationType.ConnectsTo) != 0 &&
                !string.IsNullOrEmpty(sourcePtName) && !string.IsNullOrEmpty(targetPtName))
            {
                edge = new Connection<IsoComponent>(src, tgt, sourcePtName, targetPtName, relType);
            }
            else
            {
                edge = new Relation<IsoComponent>(src, tgt, relType);
            }

            return edge;
        }

        private static void WriteVertex(System.Xml.XmlWriter writer, string elementName, object obj)
        {
            XmlRootAttribute root = null;
            if (!string.IsNullOrEmpty(elementName))
            {
                root = new XmlRootAttribute();
                root.ElementName = elementName;
            }

            // Suppress the inclusion of the XML namespaces
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace stops the serializer from writing xmlns
            // attributes on each vertex.
            namespaces.Add(string.Empty, string.Empty);

            // The serializer is looked up by runtime type because it differs per vertex. WriteXml
            // passes null, so the root name is never overridden and the runtime's cached serializer is used.
            XmlSerializer serializer = root == null ? new XmlSerializer(obj.GetType()) : new XmlSerializer(obj.GetType(), root);
            serializer.Serialize(writer, obj, namespaces);
        }

        private static void WriteEdge(System.Xml.XmlWriter writer, Relation<IsoComponent> relation)
        {
            // Plain relations get no extra attributes, so they read back as plain Relation edges.
            Connection<IsoComponent> connection = relation as Connection<IsoComponent>;
            if (connection != null)
            {
                writer.WriteAttributeString(SourcePointName, connection.SourcePointName);
                writer.WriteAttributeString(TargetPointName, connection.TargetPointName);
            }
        }

        #endregion

        /// <summary>
        /// Reading uses this single serializer for the IsoComponent type, while WriteVertex creates
        /// a serializer for each vertex's runtime type.
        /// </summary>
        readonly static XmlSerializer _vertexSerializer = new XmlSerializer(typeof(IsoComponent));

    }
}
