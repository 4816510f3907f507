/*
 * QuikGraph bidirectional graph of IsoModel nodes linked by typed relations, with a way to extract
 * a subgraph for chosen relation kinds.
 */
using QuikGraph;
using QuikGraph.Algorithms;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class ModelGraph : BidirectionalGraph<IsoModel, ModelRelation<IsoModel>>
	{
		public ModelGraph() : base() { }
		public ModelGraph(ModelGraph obj) : base() { }

		/// <summary>
		/// Clones the graph, drops edges whose Type shares no bit with type, then removes every
		/// vertex left without edges. Nodes only linked by other relation kinds vanish, along with
		/// nodes that had no edges to begin with. None is rejected.
		/// </summary>
		public IBidirectionalGraph<IsoModel, ModelRelation<IsoModel>> GetGraph(ModelRelationType type)
		{
			if (type == ModelRelationType.None)
				throw new System.ArgumentOutOfRangeException();

			if (type == ModelRelationType.All)
				return this.ToBidirectionalGraph();

			BidirectionalGraph<IsoModel, ModelRelation<IsoModel>> graph = this.Clone();


			graph.RemoveEdgeIf(
				edge =>
				{
					return (edge.Type & type) == 0;
				}
			);

			// Isolated vertices are copied to a list first so removal does not alter the sequence
			// being enumerated.
			System.Collections.Generic.List<IsoModel> isolatedVertices =
				new System.Collections.Generic.List<IsoModel>(graph.IsolatedVertices());

			foreach (IsoModel filteredNode in isolatedVertices)
			{
				graph.RemoveVertex(filteredNode);
			}

			return graph;
		}

	}
}
