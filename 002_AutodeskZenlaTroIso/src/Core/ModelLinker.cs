using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using QuikGraph;
using QuikGraph.Algorithms.ConnectedComponents;
using QuikGraph.Algorithms.Search;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Sort given isometric models into a linked list through topology analysis.
    /// </summary>
    public class ModelLinker : LinkerBase
    {
        /// <summary>
        /// Models in loops of each sub-graph.
        /// </summary>
        private List<LoopUnit> m_loops;

        /// <summary>
        /// Start point model
        /// </summary>
        private IsoModel m_startModel;

        /// <summary>
        /// Models still to be sorted.
        /// </summary>
        private List<IsoModel> m_modelsToBeSorted;

        /// <summary>
        /// Linked models.
        /// </summary>
        private List<IsoModel> m_sortedModels;

        /// <summary>
        /// Maps each pipeline end connection to the model holding it.
        /// </summary>
        private Dictionary<EndConnection, IsoModel> m_PLECMappingDict;

        /// <summary>
        /// Pairs of pipeline end connections connected to each other.
        /// </summary>
        private List<KeyValuePair<EndConnection, EndConnection>> m_PLECPairList;

        /// <summary>
        /// Initialize a new instance of <see cref="ModelLinker"/> class.
        /// </summary>
        /// <param name="models"></param>
        public ModelLinker(List<IsoModel> models, IsoModel startModel) : base(models)
        {
            m_startModel = startModel;
            Initialize();
        }

        /// <summary>
        /// Sort the given isometric models.
        /// </summary>
        /// <returns></returns>
        public List<IsoModel> LinkModels()
        {
            if (Models == null || Models.Count == 0)
            {
                // Null, not an empty list, is returned for no input.
                return null;
            }

            int startIndex = FindStartModelIndex();
            IsoModel startModel = Models[startIndex];

            // Initialize Modelstobesorted
            m_modelsToBeSorted.Clear();
            m_modelsToBeSorted.AddRange(Models);
            m_sortedModels.Clear();
            LinkModels(startModel);

            // If there is any model not linked to current link, skip algorithm result.
            if (m_sortedModels.Count != Models.Count)
            {
                return Models;
            }

            return m_sortedModels;
        }

        /// <summary>
        /// Completes general initialization of the object.
        /// </summary>
        private void Initialize()
        {
            // Order matters. The PLEC pairs and RefComp values must exist before BuildModelGraph
            // relates models through them.
            BuildRelationshipForPipeLineEndConnection();
            InitializeMappingDict();
            BuildModelGraph();
            // These lists are created after BuildModelGraph, so they must not be touched during
            // graph building.
            m_modelsToBeSorted = new List<IsoModel>();
            m_sortedModels = new List<IsoModel>();
        }

        /// <summary>
        /// Checks for pipline end connection and builds a HashSet containing PLECs.
        /// </summary>
        private void BuildRelationshipForPipeLineEndConnection()
        {
            // Find All of PipeLine End Connections in use.
            List<EndConnection> allPLECList = new List<EndConnection>();
            m_PLECMappingDict = new Dictionary<EndConnection, IsoModel>();
            m_PLECPairList = new List<KeyValuePair<EndConnection, EndConnection>>();
            foreach (IsoModel model in Models)
            {
                IEnumerable<EndConnection> connectionsInModel = GetAllEndConnections(model);

                foreach (EndConnection ec in connectionsInModel)
                {
                    if (Util.IsEndConnectionPipe(ec))
                    {
                        allPLECList.Add(ec);
                        // Add throws if the same end connection shows up under two models.
                        m_PLECMappingDict.Add(ec, model);
                    }
                }
            }

            // Build Relationship between PLEC
            foreach (EndConnection ec in allPLECList)
            {
                // Two pipeline end connections are peers when they sit at the same centre point on
                // different components. Only the first match is taken, so a third connection at
                // the same point is ignored.
                EndConnection ecPeer = allPLECList
                    .Where(c => c.CompId != ec.CompId && c.CenterPoint == ec.CenterPoint)
                    .FirstOrDefault();

                // PLEC is connected to each other
                if (ecPeer != null)
                {
                    // The lower CompId gets the pair, so each connected pair is stored once even
                    // though both ends are visited.
                    if (ec.CompId < ecPeer.CompId)
                    {
                        m_PLECPairList.Add(new KeyValuePair<EndConnection, EndConnection>(ec, ecPeer));
                    }
                    IsoModel modelRef = m_PLECMappingDict[ecPeer];
                    IsoComponent ecRefComp = GetRefComponent(ecPeer, modelRef);

                    // Both ends of a pair get RefComp set, each pointing to the pipe or fitting on
                    // its peer's side. LoopUnit later reads RefComp to follow pipeline
                    // connections.
                    ec.RefComp = ecRefComp;
                }
            }
        }

        /// <summary>
        /// Get the only reference component.
        /// </summary>
        /// <param name="ec"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private static IsoComponent GetRefComponent(EndConnection ec, IsoModel model)
        {
            IsoComponent comp = Util.GetIsoComponent(model, ec, ModelType.Geometric);
            IEnumerable<IsoComponent> allRefs = model.FindRelated(RelationType.ConnectsTo, comp)
                .Where(c =>
                (c.Model is Pipe ||
                c.Model is Fitting) &&
                !((PipeRunComponent)c.Model).Existing &&
                !((PipeRunComponent)c.Model).Continuation);
            // More than one qualifying neighbour may exist; only the first is used and the rest
            // are ignored. Null is returned when there is none.
            IsoComponent result = allRefs.FirstOrDefault();
            return result;
        }

        /// <summary>
        /// Find the model that links with start point.
        /// </summary>
        /// <returns></returns>
        private int FindStartModelIndex()
        {
            if (Models == null || Models.Count == 0)
            {
                return -1;
            }

            // User has selected start point model in file tree
            int selectedIndex = Models.IndexOf(m_startModel);
            // An explicitly chosen start model takes priority over detected start points and free
            // ends.
            if (selectedIndex >= 0)
            {
                return selectedIndex;
            }

            // Search for start point model
            if (Util.StartPoints.Count > 0)
            {
                foreach (IsoModel model in Models)
                {
                    if (Util.IsStartPointOnModel(model))
                    {
                        return Models.IndexOf(model);
                    }
                }
            }

            // Detect if there is free pipe end exists
            int index = 0;
            bool findReference = false;
            // Looks for the first model whose non-split end connections are all references to
            // other models and none are ReferenceFrom. Such a model is treated as a chain end.
            for (; index < Models.Count; index++)
            {
                findReference = false;
                IEnumerable<EndConnection> allFRefEndConnections = GetEndConnectionsWithoutSplitMark(Models[index]);

                foreach (EndConnection ec in allFRefEndConnections)
                {
                    if (ec.ReferenceFrom)
                    {
                        findReference = true;
                        break;
                    }
                }
                if (!findReference)
                {
                    break;
                }
            }

            int result;
            // When every model has a ReferenceFrom connection, findReference is still true after
            // the loop and index equals Count. Falling back to 0 keeps the index in range.
            if (!findReference)
            {
                result = index;
            }
            else
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Check if a given model connect with the start model, link ones if connected.
        /// </summary>
        /// <param name="startModel">Start model</param>
        private void LinkModels(IsoModel startModel)
        {
            // Depth Firtst Search from the start model.
            m_sortedModels = SeparateAndLinkSince(startModel);

            // Models in loops should be considered individually in case lost of linkers.
            while (m_modelsToBeSorted.Count > 0)
            {
                // Handles models the first search could not reach. Each pass removes at least the
                // chosen model from m_modelsToBeSorted, so the loop ends.
                IsoModel sinceModel = m_modelsToBeSorted.First();

                List<IsoModel> otherModels = SeparateAndLinkSince(sinceModel);
                foreach (IsoModel model in otherModels)
                {
                    if (!m_sortedModels.Contains(model))
                    {
                        m_sortedModels.Add(model);
                    }
                }
            }
        }

        /// <summary>
        /// DFS algorithm to find connected models with source model.
        /// </summary>
        /// <param name="pioneerModel"></param>
        private List<IsoModel> SeparateAndLinkSince(IsoModel pioneerModel)
        {
            List<IsoModel> loopModels;
            List<IsoModel> result;

            // Pioneer model is in loop
            LoopUnit loop = null;
            // When the model sits in a loop, all of that loop's models are removed from the
            // pending list at once. This way no branch search can pull them out one at a time and
            // break the loop's order.
            if (IsInsideLoop(pioneerModel, out loop))
            {
                // Remove models that are inside the loop.
                foreach (IsoModel model in loop.Models)
                {
                    m_modelsToBeSorted.Remove(model);
                }

                // Link models inside the loop  
                loopModels = LinkModelsConnectWith(pioneerModel, loop);
                result = loopModels;
            }
            else
            {
                m_modelsToBeSorted.Remove(pioneerModel);
                loopModels = LinkModelsConnectWith(pioneerModel);
                result = loopModels;
            }

            return result;
        }

        /// <summary>
        /// Link all models belongs to a certain loop starting with a given pioneer model.
        /// </summary>
        /// <param name="pioneerModel"></param>
        /// <param name="loop"></param>
        /// <returns></returns>
        private List<IsoModel> LinkModelsConnectWith(IsoModel pioneerModel, LoopUnit loop)
        {
            List<IsoModel> result = new List<IsoModel>();

            // Sort all models in the loop.
            List<IsoModel> sortedModelsInLoop = loop.LinkModels(pioneerModel, CompInModelMappingDict);
            result.AddRange(sortedModelsInLoop);

            // If there is any model not in the loop, get these models and link to ones in result etc.
            if (m_modelsToBeSorted.Count > 0)
            {
                // Branch models that lie in other loops are queued after the plain ones, so simple
                // branches are linked first.
                Queue<IsoModel> outOffLoopModels = new Queue<IsoModel>();
                List<IsoModel> modelsInLoop = new List<IsoModel>();
                List<IsoModel> outOffLoopBranches = loop.FindAllOutOffLoopBranches(CompInModelMappingDict);

                foreach (IsoModel model in outOffLoopBranches)
                {
                    // Only models still pending are taken, which stops two loops from pulling each
                    // other in again and again.
                    if (m_modelsToBeSorted.Contains(model))
                    {
                        m_modelsToBeSorted.Remove(model);
                        LoopUnit theLoop = null;
                        if (IsInsideLoop(model, out theLoop))
                        {
                            modelsInLoop.Add(model);
                        }
                        else
                        {
                            outOffLoopModels.Enqueue(model);
                        }
                    }
                }

                foreach (IsoModel model in modelsInLoop)
                {
                    outOffLoopModels.Enqueue(model);
                }

                while (outOffLoopModels.Count > 0)
                {
                    IsoModel branchModel = outOffLoopModels.Dequeue();

                    List<IsoModel> branchModelChain = SeparateAndLinkSince(branchModel);
                    foreach (IsoModel model in branchModelChain)
                    {
                        if (!result.Contains(model))
                        {
                            result.Add(model);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Search models around a pioneer model, sort them and find subsequent models with these ones.
        /// </summary>
        /// <param name="pioneerModel"></param>
        private List<IsoModel> LinkModelsConnectWith(IsoModel pioneerModel)
        {
            List<IsoModel> result = new List<IsoModel>();
            result.Add(pioneerModel);

            if (m_modelsToBeSorted.Count > 0)
            {
                List<IsoModel> modelsConnectTo = new List<IsoModel>();
                List<IsoModel> refModels = new List<IsoModel>();
                List<IsoModel> reffedByModels, plecModels;

                // Get all immediate ref models and put them in result.
                for (int index = 0; index < m_modelsToBeSorted.Count; index++)
                {
                    // Three passes in fixed priority order: models this one references, then
                    // models referencing this one, then pipeline end connection neighbours. Each
                    // match is removed immediately, with the index stepped back, so a model is
                    // claimed by only one pass.
                    if (CheckReference(m_modelsToBeSorted[index], pioneerModel, false))
                    {
                        refModels.Add(m_modelsToBeSorted[index]);
                        m_modelsToBeSorted.RemoveAt(index);
                        index -= 1;
                    }
                }

                // Refed Models
                modelsConnectTo.AddRange(refModels);

                // Get all other models refering to this pioneer model as ref.
                reffedByModels = new List<IsoModel>();
                for (int index = 0; index < m_modelsToBeSorted.Count; index++)
                {
                    if (CheckReference(m_modelsToBeSorted[index], pioneerModel, true))
                    {
                        reffedByModels.Add(m_modelsToBeSorted[index]);
                        m_modelsToBeSorted.RemoveAt(index);
                        index -= 1;
                    }
                }

                // Reffed by Models
                modelsConnectTo.AddRange(reffedByModels);

                // Last option check if there are any PLECs.
                plecModels = new List<IsoModel>();
                for (int index = 0; index < m_modelsToBeSorted.Count; index++)
                {
                    if (CheckEndConditionPipeLine(m_modelsToBeSorted[index], pioneerModel))
                    {
                        plecModels.Add(m_modelsToBeSorted[index]);
                        m_modelsToBeSorted.RemoveAt(index);
                        index -= 1;
                    }
                }

                modelsConnectTo.AddRange(plecModels);

                // Send All models referred to this model (pioneer) individually in case of lost of linkers in still-in-detach-list models.
                for (int index = 0; index < modelsConnectTo.Count; index++)
                {
                    IsoModel model = modelsConnectTo[index];
                    List<IsoModel> sortedModelChain = SeparateAndLinkSince(model);
                    foreach (IsoModel item in sortedModelChain)
                    {
                        if (!result.Contains(item))
                        {
                            result.Add(item);
                        }
                    }
                }
            }

            return result;
        }

        #region Model Graph Handling

        /// <summary>
        /// Gets or sets the model graph.
        /// </summary>
        /// <value>
        /// The model graph.
        /// </value>
        public ModelGraph ModelGraph { get; set; }

        /// <summary>
        /// Find model loops through model graph
        /// </summary>
        private void BuildModelGraph()
        {
            if (Models == null)
            {
                return;
            }

            ModelGraph = new ModelGraph();

            foreach (IsoModel m in Models)
            {
                IEnumerable<EndConnection> endConnections = GetEndConnectionsWithoutSplitMark(m);
                List<IsoComponent> refComps = new List<IsoComponent>();
                refComps.AddRange(endConnections
                    .Select(ec => new { ec, comp = ec.ReferenceFrom ? null : ec.ReferenceToComponent })
                    .Where(a => a.comp != null)
                    .Select(a => a.comp));

                foreach (IsoComponent comp in refComps)
                {
                    // A referenced component that is not among these models is skipped, and a null
                    // value stored in the map is skipped too.
                    IsoModel refModel;
                    if (CompInModelMappingDict.TryGetValue(comp, out refModel) && refModel != null)
                    {
                        Relate(ModelRelationType.ConnectsTo, m, refModel);
                    }
                }
            }

            foreach (KeyValuePair<EndConnection, EndConnection> ecPair in m_PLECPairList)
            {
                IsoModel modelForEC = m_PLECMappingDict[ecPair.Key];
                IsoModel modelForRef = m_PLECMappingDict[ecPair.Value];
                if (modelForEC != null && modelForRef != null)
                {
                    Relate(ModelRelationType.ConnectsTo, modelForEC, modelForRef);
                }
            }

            GetModelLoops();
        }

        /// <summary>
        /// Add or append a relation of iso mode from source model to target.
        /// </summary>
        /// <param name="type">Model relationship type.</param>
        /// <param name="source">Source model.</param>
        /// <param name="target">Target model</param>
        /// <returns></returns>
        private bool Relate(ModelRelationType type, IsoModel source, IsoModel target)
        {
            // Zero and All are combined masks, not a single relation, and are rejected.
            if (type == 0 || type == ModelRelationType.All)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (source == null || target == null)
            {
                throw new ArgumentNullException();
            }

            // Self-connections are dropped, so a model that references its own components adds no
            // edge and cannot form a loop alone.
            if (source == target)
            {
                return false;
            }

            bool result;

            ModelRelation<IsoModel> connection;
            if (ModelGraph.TryGetEdge(source, target, out connection))
            {
                // An existing edge only gains the extra flag, so repeated references between the
                // same two models give one edge.
                connection.Type |= type;
                result = true;
            }
            else
            {
                result = ModelGraph.AddVerticesAndEdge(new ModelConnection<IsoModel>(source, target, type));
            }

            return result;
        }

        /// <summary>
        /// Find all model loops in model graph, split them into several models groups by sub-graph.
        /// </summary>
        private void GetModelLoops()
        {
            m_loops = new List<LoopUnit>();
            if (ModelGraph == null)
            {
                return;
            }

            // Find intact associated loops for each models
            List<List<IsoModel>> allModelLoops = FindLoops();

            // Recollect intact loops to several LoopUnits
            foreach (List<IsoModel> modelLoop in allModelLoops)
            {
                if (modelLoop != null && modelLoop.Count > 0)
                {
                    LoopUnit newLoopUnit = new LoopUnit(modelLoop);
                    m_loops.Add(newLoopUnit);
                }
            }
        }

        /// <summary>
        /// Check whether the given model is in one of the loops.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="theLoop"></param>
        /// <returns></returns>
        private bool IsInsideLoop(IsoModel model, out LoopUnit theLoop)
        {
            foreach (LoopUnit loop in m_loops)
            {
                bool contained = loop.DoesContain(model);
                if (contained)
                {
                    theLoop = loop;
                    return true;
                }
            }

            theLoop = null;
            return false;
        }

        /// <summary>
        /// Find all loops in model graph.
        /// </summary>
        /// <returns></returns>
        private List<List<IsoModel>> FindLoops()
        {
            if (ModelGraph == null)
            {
                return new List<List<IsoModel>>();
            }

            BidirectionalGraph<IsoModel, ModelRelation<IsoModel>> undirectGraph =
                (BidirectionalGraph<IsoModel, ModelRelation<IsoModel>>)ModelGraph.GetGraph(ModelRelationType.ConnectsTo);

            // Get all intact loops.
            IEnumerable<ModelConnection<IsoModel>> allIntactLoops = FindLoops(undirectGraph);
            if (allIntactLoops == null)
            {
                return new List<List<IsoModel>>();
            }

            // Recollect the intact looop as a whole graph.
            BidirectionalGraph<IsoModel, ModelRelation<IsoModel>> graphBasedOnLoops = new BidirectionalGraph<IsoModel, ModelRelation<IsoModel>>();
            graphBasedOnLoops.AddVerticesAndEdgeRange(allIntactLoops);

            // Split the whole graph into sub-graphs without duplicate vertex.
            return GetSeparateLoopsFromGraph(graphBasedOnLoops);
        }

        /// <summary>
        /// Split the given graph to isolated sub-graphs
        /// </summary>
        /// <param name="graph"></param>
        /// <returns></returns>
        private static List<List<IsoModel>> GetSeparateLoopsFromGraph(IBidirectionalGraph<IsoModel, ModelRelation<IsoModel>> graph)
        {
            if (graph == null)
            {
                return new List<List<IsoModel>>();
            }

            // Convert bi-directional graph to un-directional graph avoiding extra vertices.
            UndirectedBidirectionalGraph<IsoModel, ModelRelation<IsoModel>> unDirectedGraph =
                new UndirectedBidirectionalGraph<IsoModel, ModelRelation<IsoModel>>(graph);

            // Analyse Components within model graph
            ConnectedComponentsAlgorithm<IsoModel, ModelRelation<IsoModel>> ccAlgo = new ConnectedComponentsAlgorithm<IsoModel, ModelRelation<IsoModel>>(unDirectedGraph);
            ccAlgo.Compute();

            // Collect sepate sub-graphs out from the whole graph.
            List<List<IsoModel>> result = new List<List<IsoModel>>(ccAlgo.ComponentCount);
            for (int i = 0; i < ccAlgo.ComponentCount; i++)
            {
                List<IsoModel> separateLoop = new List<IsoModel>();
                foreach (KeyValuePair<IsoModel, int> modelId in ccAlgo.Components.Where(c => c.Value == i))
                {
                    separateLoop.Add(modelId.Key);
                }

                if (separateLoop.Count > 0)
                {
                    result.Add(separateLoop);
                }
            }
            return result;
        }

        /// <summary>
        /// Search intact loops by analyzing each edges in the graph.
        /// </summary>
        /// <param name="graph"></param>
        /// <returns></returns>
        private static IEnumerable<ModelConnection<IsoModel>> FindLoops(BidirectionalGraph<IsoModel, ModelRelation<IsoModel>> graph)
        {
            if (graph == null || graph.Edges == null)
            {
                return null;
            }

            int edgeCount = graph.EdgeCount;
            List<ModelConnection<IsoModel>> findintactLoops = new List<ModelConnection<IsoModel>>();

            List<ModelConnection<IsoModel>> allConnections = new List<ModelConnection<IsoModel>>();
            foreach (ModelRelation<IsoModel> item in graph.Edges)
            {
                allConnections.Add(item as ModelConnection<IsoModel>);
            }

            // The edges were copied into allConnections first because IsFullySplit removes and
            // re-adds each edge, which would break enumeration of graph.Edges directly.
            for (int index = 0; index < edgeCount; index++)
            {
                ModelConnection<IsoModel> eachModelConnection = allConnections[index];
                if (!IsFullySplit(graph, eachModelConnection))
                {
                    findintactLoops.Add(eachModelConnection);
                }
            }

            // Null rather than an empty sequence means "no loops"; callers check for null.
            return findintactLoops.Count > 0 ? findintactLoops.Distinct() : null;
        }

        /// <summary>
        /// Create a new un-diractioned depth first search algorithm on the given graph.
        /// </summary>
        /// <param name="graph"></param>
        /// <returns></returns>
        private static UndirectedDepthFirstSearchAlgorithm<IsoModel, ModelRelation<IsoModel>> CreateUndirectedDFSAlgorithm(IBidirectionalGraph<IsoModel, ModelRelation<IsoModel>> graph)
        {
            UndirectedBidirectionalGraph<IsoModel, ModelRelation<IsoModel>> undirectedGraph =
                new UndirectedBidirectionalGraph<IsoModel, ModelRelation<IsoModel>>(graph);

            UndirectedDepthFirstSearchAlgorithm<IsoModel, ModelRelation<IsoModel>>
                dfsAlgo = new UndirectedDepthFirstSearchAlgorithm<IsoModel, ModelRelation<IsoModel>>(undirectedGraph);

            return dfsAlgo;
        }

        /// <summary>
        /// Try to find the number of vertex connect to a given model.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="isosource"></param>
        /// <returns></returns>
        private static int CountVertexNumberNondirectionalConnectToComponent(IBidirectionalGraph<IsoModel, ModelRelation<IsoModel>> graph,
            IsoModel isosource)
        {
            if (graph == null || isosource == null)
            {
                throw new ArgumentNullException();
            }

            UndirectedDepthFirstSearchAlgorithm<IsoModel, ModelRelation<IsoModel>>
                dfsAlgo = CreateUndirectedDFSAlgorithm(graph);
            dfsAlgo.Compute(isosource);

            int count = 0;
            foreach (IsoModel v in graph.Vertices)
            {
                // Any vertex the search reached is no longer White, so it counts, and the source
                // counts too. Vertices in other components stay White.
                if (dfsAlgo.VerticesColors[v] != QuikGraph.GraphColor.White)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Check if a specific graph is fully splited by deleting a specific edge.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="edge"></param>
        /// <returns></returns>
        private static bool IsFullySplit(BidirectionalGraph<IsoModel, ModelRelation<IsoModel>> graph, ModelRelation<IsoModel> edge)
        {
            if (graph == null || edge == null)
            {
                throw new ArgumentNullException();
            }

            // Bridge test: with this edge removed, count the vertices reachable from each end. If
            // the edge was a bridge the two sides are disjoint, so the counts add up to the whole
            // component; the test compares that sum against the vertex count of the edge's own
            // component. Example: in a 4-model chain A-B-C-D, removing B-C gives 2 + 2 = 4, so the
            // edge is not taken as a loop edge. In a triangle the two ends still reach each other,
            // giving 3 + 3 = 6 > 3, so the edge is kept as a loop edge.
            int componentCount = CountVertexNumberNondirectionalConnectToComponent(graph, edge.Source);
            graph.RemoveEdge(edge);
            int vertex2 = CountVertexNumberNondirectionalConnectToComponent(graph, edge.Source);
            int vertex1 = CountVertexNumberNondirectionalConnectToComponent(graph, edge.Target);
            // The graph is changed in place here, so the edge must always be put back before
            // returning, or later edges in the loop would be tested against a damaged graph.
            graph.AddEdge(edge);

            // The sum can only go above componentCount when both ends still reach each other, that
            // is, when the edge lies on a cycle.
            return (vertex1 + vertex2) <= componentCount;
        }
        #endregion

        /// <summary>
        /// Models in pipe loops.
        /// </summary>
        private class LoopUnit : LinkerBase 
        {
            /// <summary>
            /// Models to be sorted in loop
            /// </summary>
            private List<IsoModel> m_modelsToBeSorted;

            /// <summary>
            /// Linked models
            /// </summary>
            private List<IsoModel> m_sortedModels;

            /// <summary>
            /// Models left that belong to branches.
            /// </summary>
            private Queue<IsoModel> m_branchModels;

            /// <summary>
            /// Prime constructor, initialize a new instance of <see cref="LoopUnit"/> class.
            /// </summary>
            /// <param name="modelsInLoop"></param>
            public LoopUnit(List<IsoModel> modelsInLoop) : base(modelsInLoop)
            {
                InitializeMappingDict();
                m_modelsToBeSorted = new List<IsoModel>();
                m_sortedModels = new List<IsoModel>();
                m_branchModels = new Queue<IsoModel>();
            }

            /// <summary>
            /// Link models to get sorted model chain.
            /// </summary>
            /// <param name="startModel"></param>
            public List<IsoModel> LinkModels(IsoModel startModel, Dictionary<IsoComponent, IsoModel> dict)
            {
                IsoModel stopModel = FindStopModel(startModel, dict);

                // Initialisze Modelstobesorted
                m_modelsToBeSorted.Clear();
                m_modelsToBeSorted.AddRange(Models);
                m_sortedModels.Clear();
                LinkModels(startModel, stopModel);

                return m_sortedModels;
            }

            /// <summary>
            /// Search all models out off loop.
            /// </summary>
            /// <returns></returns>
            public List<IsoModel> FindAllOutOffLoopBranches(Dictionary<IsoComponent, IsoModel> dict)
            {
                List<IsoModel> outOffLoopModels = new List<IsoModel>();
                // m_sortedModels is built in the constructor and so is never null here. Until
                // LinkModels has run it is empty, which makes this return no branches.
                List<IsoModel> allModelsInLoop = m_sortedModels == null ? Models : m_sortedModels;

                // Check all available end connections in the loop.
                foreach (IsoModel model in allModelsInLoop)
                {
                    IEnumerable<EndConnection> allEndConnections = GetAllEndConnections(model);

                    foreach (EndConnection ec in allEndConnections)
                    {
                        IsoComponent refComp = null;
                        if (Util.IsEndConnectionWithoutSplitMark(ec))
                        {
                            refComp = ec.ReferenceFrom ? ec.ReferenceFromComponent : ec.ReferenceToComponent;
                        }
                        // Any pipeline end connection should be used as a reference.
                        else if (Util.IsEndConnectionPipe(ec))
                        {
                            refComp = ec.RefComp;
                        }

                        // Collect models that are not included in the loop.
                        if (refComp != null && dict.ContainsKey(refComp))
                        {
                            IsoModel refModel = dict[refComp];
                            // Only references that leave the loop count; a model may be listed
                            // more than once here.
                            if (!Models.Contains(refModel))
                            {
                                outOffLoopModels.Add(refModel);
                            }
                        }
                    }
                }

                return outOffLoopModels;
            }

            /// <summary>
            /// Check if model is a component of current loop.
            /// </summary>
            /// <param name="model"></param>
            /// <returns></returns>
            public bool DoesContain(IsoModel model)
            {
                foreach (IsoModel m in Models)
                {
                    if (m == model)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Static array to hold all end connection types.
            /// </summary>
            private static readonly string[] EndConnectionNames = new string[] {
                "END-POSITION-NULL",
                "END-CONNECTION-EQUIPMENT",
                "END-POSITION-OPEN",
                "END-POSITION-CLOSED",
                "END-POSITION-VENT",
                "END-POSITION-DRAIN"
            };


            /// <summary>
            /// Find a model that hold a referring end connection only.
            /// </summary>
            /// <param name="startModel"></param>
            /// <param name="dict"></param>
            /// <returns></returns>
            private IsoModel FindStopModel(IsoModel startModel, Dictionary<IsoComponent, IsoModel> dict)
            {
                IsoModel result = null;

                // Return a model with external loop ref from loop side.
                foreach (IsoModel model in Models)
                {
                    IEnumerable<EndConnection> allEndConnections = GetAllEndConnections(model);

                    foreach (EndConnection ec in allEndConnections)
                    {
                        IsoComponent refComp = null;
                        if (Util.IsEndConnectionPipe(ec))
                        {
                            refComp = ec.RefComp;
                        }
                        else if(string.IsNullOrEmpty(ec.SymbolName))
                        {
                            refComp = ec.ReferenceFrom ?
                            ec.ReferenceFromComponent : ec.ReferenceToComponent;
                        }
                        if (refComp != null && dict.ContainsKey(refComp))
                        {
                            IsoModel refModel = dict[refComp];
                            // The stop model should be a loop member, other than the start, that
                            // connects outside the loop, so the walk ends where the loop exits.
                            if (!Models.Contains(refModel) && model != startModel)
                            {
                                result = model;
                                return result;
                            }
                        }
                    }
                }


                // Return a model with any non-equip type of end connection.
                foreach (IsoModel model in Models)
                {
                    if (model != startModel)
                    {
                        IEnumerable<EndConnection> allEndConnections = model.Components.Where(c => c.Model is EndConnection)
                            .Select(c => (EndConnection)c.Model);

                        foreach (EndConnection ec in allEndConnections)
                        {
                            // Second choice: any non-start model with one of the listed
                            // end-position class names.
                            if (EndConnectionNames.Contains(ec.ClassName))
                            {
                                result = model;
                                return result;
                            }
                        }
                    }
                }

                // Return a model will not the one posed to link
                if (result == null)
                {
                    // Last resort is the last model in the list that is not the start. With a
                    // one-model loop this stays null, so no stop model limits the walk.
                    foreach (IsoModel model in Models)
                    {
                        if (model != startModel)
                        {
                            result = model;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Utilize DFS algorithm to find all reference chain and loop through them.
            /// </summary>
            /// <param name="startModel"></param>
            /// <remarks>
            /// m_sortedModels is the final result.
            /// </remarks>
            private void LinkModels(IsoModel startModel, IsoModel stopModel)
            {
                if (Models == null || Models.Count == 0)
                {
                    return;
                }

                // Get start point model index.
                IsoModel pioneerModel = startModel;

                // DFS for every model in start point's model reference chain.
                m_sortedModels = LinkModelsConnectWith(pioneerModel, stopModel);

                // Models branched out of current searching scope.
                while (m_branchModels.Count > 0)
                {
                    IsoModel branchModel = m_branchModels.Dequeue();

                    List<IsoModel> branchModelChain = LinkModelsConnectWith(branchModel, stopModel);
                    foreach (IsoModel model in branchModelChain)
                    {
                        if (!m_sortedModels.Contains(model))
                        {
                            m_sortedModels.Add(model);
                        }
                    }
                }

                // Models in loop belongs to other branch.
                if (m_modelsToBeSorted.Count > 0)
                {
                    // Models never reached in the loop are appended at the end in their original
                    // order, so every loop member is returned.
                    foreach (IsoModel model in m_modelsToBeSorted)
                    {
                        if (!m_sortedModels.Contains(model))
                        {
                            m_sortedModels.Add(model);
                        }
                    }
                }

            }

            /// <summary>
            /// With certain pioneer model, Find models referring to or being refered by this model.
            /// </summary>
            /// <param name="pioneerModel"></param>
            /// <param name="stopModel"></param>
            /// <returns></returns>
            private List<IsoModel> LinkModelsConnectWith(IsoModel pioneerModel, IsoModel stopModel)
            {
                List<IsoModel> result = new List<IsoModel>();

                m_modelsToBeSorted.Remove(pioneerModel);
                result.Add(pioneerModel);

                // The walk stops at the stop model, so the loop is traversed one way from start to
                // stop. The rest is covered through the branch queue.
                if (m_modelsToBeSorted.Count <= 0 || pioneerModel == stopModel)
                {
                    return result;
                }

                // Containers
                List<IsoModel> connectedModels = new List<IsoModel>();
                List<IsoModel> refModels = new List<IsoModel>();
                List<IsoModel> reffedByModels, plecModels;

                // Get all immediate ref models and put them in result.
                for (int index = 0; index < m_modelsToBeSorted.Count; index++)
                {
                    if (CheckReference(m_modelsToBeSorted[index], pioneerModel, false))
                    {
                        refModels.Add(m_modelsToBeSorted[index]);
                        m_modelsToBeSorted.RemoveAt(index);
                        index -= 1;
                    }
                }

                // Refed Models
                connectedModels.AddRange(refModels);

                // Get all other models refering to this pioneer model as ref.
                reffedByModels = new List<IsoModel>();
                for (int index = 0; index < m_modelsToBeSorted.Count; index++)
                {
                    if (CheckReference(m_modelsToBeSorted[index], pioneerModel, true))
                    {
                        reffedByModels.Add(m_modelsToBeSorted[index]);
                        m_modelsToBeSorted.RemoveAt(index);
                        index -= 1;
                    }
                }

                // Reffed by Models
                connectedModels.AddRange(reffedByModels);

                // Last option check if there are any PLECs.
                plecModels = new List<IsoModel>();
                for (int index = 0; index < m_modelsToBeSorted.Count; index++)
                {
                    if (CheckEndConditionPipeLine(m_modelsToBeSorted[index], pioneerModel))
                    {
                        plecModels.Add(m_modelsToBeSorted[index]);
                        m_modelsToBeSorted.RemoveAt(index);
                        index -= 1;
                    }
                }

                connectedModels.AddRange(plecModels);

                // Separate out other branches to be processed later.
                if (connectedModels.Count > 0)
                {
                    // Only the first neighbour continues the current chain. The others are queued
                    // and appended after the main chain, which keeps the output mostly linear.
                    for (int index = 1; index < connectedModels.Count; index++)
                    {
                        m_branchModels.Enqueue(connectedModels[index]);
                    }

                    // Do it step by step
                    IsoModel model = connectedModels[0];
                    List<IsoModel> sortedModelChain = LinkModelsConnectWith(model, stopModel);
                    foreach (IsoModel item in sortedModelChain)
                    {
                        if (!result.Contains(item))
                        {
                            result.Add(item);
                        }
                    }
                }

                return result;
            }
        }
    }
}
