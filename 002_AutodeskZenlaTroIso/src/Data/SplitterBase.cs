/*
 * Finds, filters and scores candidate points where an isometric piping model can be split, working
 * on the graph of ConnectsTo relations between components. Candidate points come either from spool
 * boundaries or from preferred split-point filters taken by level, with user filters ahead of
 * defaults. Points that must not be cut are then removed: olet centres, orifice set ends,
 * reference dimension points, and joints inside multi-port valves, angle valves and pulled pipes.
 * A candidate, or a group of candidates, is scored by removing the graph edge at each point,
 * flood-filling both sides with an undirected depth-first search, and comparing the bounding-box
 * diagonals of the two sides; per-side minimum component counts can fail or downgrade the score.
 * Loop detection uses the same remove-and-count test on each edge, the removed edges are put back
 * afterwards, and weld connectors are rewritten from the split configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml.XPath;

using QuikGraph;
using QuikGraph.Algorithms;
using QuikGraph.Algorithms.ShortestPath;
using QuikGraph.Algorithms.Search;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Data
{
	/// <summary>
	/// The public methods are static and take the model or graph as arguments, so they can be
	/// called without an instance; the constructor only forwards the controller to the base
	/// splitter.
	/// </summary>
	public class SplitterBase : BasicIsoModelSplitter
	{
		#region Protected Properties

		protected DataTable _compTable;
		#endregion

		#region Constructor

		public SplitterBase(Controller controller) : base(controller)
		{
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Looks up the components table by the name of the DataTables.Components enum member, so
		/// the table must have been added to model.Data under exactly that name.
		/// </summary>
		public static DataTable GetDataTable(IsoModel model)
		{
			return model.Data.Tables[DataTables.Components.ToString()];
		}

		public static bool IsDynamicConnection(IsoModel model, IsoComponent isocomp1, IsoComponent isocomp2)
		{
			// Only ConnectsTo relations that are Connection objects are considered; any other
			// relation type between the two components is ignored, and no relation at all means
			// the connection is not dynamic.
			IEnumerable<Connection<IsoComponent>> conns = model.FindRelations(RelationType.ConnectsTo, isocomp1, isocomp2).OfType<Connection<IsoComponent>>();

			if (conns.Count() == 0)
			{
				return false;
			}

			// Only the first connection found is tested, and its source point is read in
			// representation coordinates, matching the representation points it is compared
			// against below.
			Connection<IsoComponent> conn = conns.First();
			IsoPoint3d? sp = conn.GetSourcePoint(ModelType.Representation);
			if (sp == null || !sp.HasValue)
			{
				return false;
			}

			// The connection is dynamic when its source point appears in the dynamic connection
			// points of either component, matched with IsoPoint3dNameComparer rather than by
			// coordinates.
			return isocomp1.Representation.DynamicConnectionPoints.Contains(sp.Value, IsoPoint3dNameComparer.Default) ||
				isocomp2.Representation.DynamicConnectionPoints.Contains(sp.Value, IsoPoint3dNameComparer.Default);
		}

		public static bool IsDynamicBranch(IsoModel model, IsoComponent prevcomp, IsoComponent isocomp)
		{
			if (model == null || isocomp == null || prevcomp == null)
			{
				throw new ArgumentNullException();
			}

			// The graph is fetched only to make sure a ConnectsTo graph exists; the neighbour
			// lookups below go through model.FindRelated.
			IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = model.GetGraph(RelationType.ConnectsTo);
            if (graph == null)
            {
                throw new InvalidOperationException();
            }


            Component comp = isocomp.Model;
			// For a pipe, the test looks one step further away from prevcomp: before is a
			// neighbour of the pipe other than prevcomp, and after is a neighbour of before other
			// than the pipe. The branch is dynamic when the before–after joint is dynamic.
			if (comp is Pipe)
			{
				// 特殊处理支管是类似于管道的动态的，此时支线的前后至少有一个是动态连接的
				IsoComponent before = model.FindRelated(RelationType.ConnectsTo, isocomp).Except(new IsoComponent[] { prevcomp }).FirstOrDefault();
				if (before == null)
				{
					return false;
				}

				// If before has no neighbour other than the pipe, there is no second joint to
				// test, so the pipe is not a dynamic branch.
				IsoComponent after = model.FindRelated(RelationType.ConnectsTo, before).Except(new IsoComponent[] { isocomp }).FirstOrDefault();
				if (after == null)
				{
					return false;
				}

				if (IsDynamicConnection(model, before, after))
				{
					return true;
				}
			}
			else if (Util.IsOlet(comp))
			{
				// 特殊处理olet
				// olet只能后退，不可以前进
				IEnumerable<IsoComponent> befores = model.FindRelated(RelationType.ConnectsTo, isocomp).Except(new IsoComponent[] { prevcomp });

				// An olet whose only neighbour is prevcomp has nowhere further to look, so it is
				// not a dynamic branch.
				if (befores.Count() == 0)
				{
					return false;
				}

				// Unlike the pipe case, every neighbour of the olet except prevcomp is tried, and
				// the first dynamic joint beyond any of them returns true.
				foreach (IsoComponent before in befores)
				{
					IsoComponent after = model.FindRelated(RelationType.ConnectsTo, before).Except(new IsoComponent[] { isocomp }).FirstOrDefault();

					if (after == null)
					{
						continue;
					}

					if (IsDynamicConnection(model, before, after))
					{
						return true;
					}
				}
			}

			// Components that are neither pipes nor olets are never treated as dynamic branches.
			return false;
		}

		/// <summary>
		/// lastEndType carries the end type from the previous step of a walk, and it is updated
		/// only when the match succeeds. Start it at Unknown for the first pair, which then accepts
		/// whatever end meets.
		/// </summary>
		public static bool DoesEndTypeMatch(IsoModel model, IsoComponent isocomp1, IsoComponent isocomp2, ref EndPointType lastEndType)
		{
			foreach (KeyValuePair<EndPointType, Point3d> kvp1 in isocomp1.Model.GetEndPoints())
			{
				foreach (KeyValuePair<EndPointType, Point3d> kvp2 in isocomp2.Model.GetEndPoints())
				{
					// The first coincident pair of end points decides the result, so later
					// coincident pairs are never examined.
					if (Point3dComparer.Default.Equals(kvp1.Value, kvp2.Value))
					{
						/* 当为olet的时候，当后一个组件与“主”管道相连时，后一个组件的端点类型是center（或unknown），
						 * 不可能是end（或start），所以，这里做了特殊处理。
						 */
						if ((kvp1.Key == EndPointType.Start || kvp1.Key == EndPointType.End) &&
							(kvp2.Key == EndPointType.End || kvp2.Key == EndPointType.Start) &&
							(lastEndType == EndPointType.Start || lastEndType == EndPointType.End))
						{
							// An end-to-end joint is accepted only when the walk also arrived
							// through a start or end. The second component's end type is stored,
							// for example End after meeting a pipe at its End.
							lastEndType = kvp2.Key;
							return true;
						}
						else if (lastEndType == EndPointType.Unknown)
						{
							// With no previous end type, any coincident pair is accepted,
							// including Center ends, and its end type becomes the one the next
							// step is checked against.
							lastEndType = kvp2.Key;
							return true;
						}
						// A coincident pair whose types fail both rules rejects the match
						// immediately, even if another pair of ends would have matched.
						return false;
					}
				}
			}

			// No end points coincide; the pair still matches when either component is an olet,
			// otherwise it does not.
			bool bIsOlet1 = Util.IsOlet(isocomp1.Model);
			bool bIsOlet2 = Util.IsOlet(isocomp2.Model);
			if (bIsOlet1 || bIsOlet2)
			{
				/* 不判断olet的endtype，可能有潜在风险 */
				return true;
			}

			return false;
		}

		/// <summary>
		/// Runs in two passes. First, every Connector whose class is FieldFitWeld gets the
		/// configured makeup length in both the geometric and representation models. Second, if the
		/// sheet split point is set to change and has a connector, welds at sheet boundaries are
		/// rewritten from that connector.
		/// </summary>
		public static void ProcessWelds(IsoModel model)
		{
			if (model == null)
			{
				return;
			}

			IsoConfigDefinition cfg = model.Controller.Config.Settings;
			IsoSplitConfig isoSplit = cfg.Split;
			double fFieldWeldAdditionalLength = cfg.Geometry.MakeupLength;

			// The null-conditional yields null when no sheet split point is configured. The guard
			// below stops the second pass before this value is used.
			IsoConnectorConfig replaceConnector = isoSplit.SheetSplitPoint?.Connector;

			// Each weld is cast to Connector for both model types, so every component whose Model
			// is a Connector must also hold a Connector in its geometric and representation slots.
			IEnumerable<IsoComponent> welds = model.Components.Where(c => c.Model is Connector);
			ModelType[] arr = new ModelType[] { ModelType.Geometric, ModelType.Representation };
			foreach (IsoComponent weld in welds)
			{
				foreach (ModelType t in arr)
				{
					Autodesk.ZenlaTro.Iso.Data.Connector conn = (Autodesk.ZenlaTro.Iso.Data.Connector)weld[t];
					if (conn.ClassName == ConnectorType.FieldFitWeld.ToString())
					{
						conn.AdditionalLength = fFieldWeldAdditionalLength;
					}
				}
			}

			// The makeup length from the first pass always applies; only the connector replacement
			// depends on these three settings.
			if (isoSplit.SheetSplitPoint == null || !isoSplit.SheetSplitPoint.Change || isoSplit.SheetSplitPoint.Connector == null)
			{
				return;
			}

			foreach (IsoComponent weld in model.Components)
			{
				if (Util.IsWeld(weld.Representation))
				{
					IEnumerable<IsoComponent> connects = model.FindRelated(RelationType.ConnectsTo, weld).Where(c => !Util.IsEndConnection(c.Representation));
					// A weld with exactly one neighbour that is not an end connection is treated
					// as lying on a sheet split point. Welds between two ordinary components, or
					// with no such neighbour, keep their class.
					if (connects.Count() == 1)
					{
						foreach (ModelType t in arr)
						{
							Connector conn = weld[t] as Connector;
							// A weld that is itself an end connection keeps its own representation
							// class name; any other weld takes the configured connector type name.
							// The symbol name is replaced in both cases.
							conn.ClassName = Util.IsEndConnection(weld.Representation) ? weld.Representation.ClassName : replaceConnector.ConnectorTypeName;
							conn.OrigClassName = conn.ClassName;  //替换时OrigClassName也要一起赋值来源于BUG#93926
							conn.SymbolName = replaceConnector.SymbolName;
                            // 增加对于split类型替换的支持 BUG 97482
                            if (replaceConnector.ConnectionType != null)
                            {
                                // Both ends of the weld get the same connection type, and only
                                // when the configured connector defines one.
                                conn.Start.ConnectionType = conn.End.ConnectionType = replaceConnector.ConnectionType;
                            }
							if (replaceConnector.ConnectorType == ConnectorType.FieldFitWeld)
							{
								conn.AdditionalLength = fFieldWeldAdditionalLength;
							}
							if (replaceConnector.Attributes != null)
							{
								// Each configured key is removed first so the configured values
								// replace any existing ones. Attributes whose keys are not in the
								// configuration are left untouched.
								foreach (string key in replaceConnector.Attributes.AllKeys)
								{
									// 移除以前的属性信息
									conn.Attributes.Remove(key);
								}
								// 添加新的配置中的属性信息
								conn.Attributes.Add(replaceConnector.Attributes);
							}


						}
					}
				}
			}
		}
		/// <summary>
		/// 从默认splitpoints中排除用户定制的filter
		/// </summary>
		/// <param name="isomodel"></param>
		/// <returns></returns>
		public static IEnumerable<PreferredSplitPoint> GetAllPreferredSplitPointFilters(IsoModel isomodel)
		{
			if (isomodel == null)
			{
				throw new ArgumentNullException();
			}

			IsoSplitConfig splitConfig = isomodel.Controller.Config.Settings.Split;

			// The user split points come first, followed by the defaults whose filter text differs
			// from every user filter, compared case-insensitively with the current culture. The
			// level argument of the methods below indexes into this order. The query is deferred,
			// so it reflects the configuration at each enumeration.
			var filters = splitConfig.SplitPoints.Concat(splitConfig.DefaultSplitPoints.Where(dsp =>
				!splitConfig.SplitPoints.Any(filter =>
					string.Compare(filter.Filter, dsp.Filter, StringComparison.CurrentCultureIgnoreCase) == 0)));

			return filters;
		}

		public static IEnumerable<Point3d> GetPotentialSplitPoints(IsoModel isomodel,
			IEnumerable<PreferredSplitPoint> psps, int level, bool spoolBoundaryOnly)
		{
			IsoSplitConfig splitConfig = isomodel.Controller.Config.Settings.Split;

            // Spool-boundary points are used only for level 0 with spoolBoundaryOnly set. Level 0
            // without it falls through to the level-0 preferred filter, like any higher level.
            if (level == 0)
            {
                if (spoolBoundaryOnly)
                {
                    IEnumerable<Point3d> ptsOnSides = IsoModelSplitter.GetSplitPointsOnSpoolBoundaries(isomodel, splitConfig);
                    if (ptsOnSides != null)
                    {
                        IEnumerable<Point3d> ptsFromOrificeSets = GetOrificeSetsEndPoints(isomodel, ModelType.Representation);
                        if (ptsFromOrificeSets != null)
                        {
                            // Points that are also orifice set ends are dropped so an orifice set
                            // is never used as a spool boundary cut. If there are no orifice sets,
                            // the boundary points are returned unchanged.
                            return ptsOnSides.Except(ptsFromOrificeSets);
                        }
                    }
                    return ptsOnSides;
                }
            }
			return GetAllHighLevelPreferredSplitPoints(isomodel, splitConfig, psps, level);
		}

		public static IEnumerable<Point3d> GetAllHighLevelPreferredSplitPoints(IsoModel model,
			IsoSplitConfig splitConfig, IEnumerable<PreferredSplitPoint> psps, int startlevel)
		{
			if (psps == null)
			{
				throw new ArgumentNullException();
			}

			// startlevel indexes psps, so it must lie between 0 and the number of filters minus
			// one.
			if (startlevel < 0 || startlevel >= psps.Count())
			{
				throw new ArgumentOutOfRangeException();
			}

			int level = startlevel;

			IEnumerable<Point3d> pts = GetPreferredSplitPointsByLevel(model, splitConfig, psps, level);
			// Levels are merged from startlevel down to 0. For example, startlevel 2 gives the
			// points of filters 2, 1 and 0, and Union drops repeats by Point3d's default equality.
			while (--level >= 0)
			{
				pts = pts.Union(GetPreferredSplitPointsByLevel(model, splitConfig, psps, level));
			}
			return pts;
		}

		public static IEnumerable<Point3d> GetPreferredSplitPointsByLevel(IsoModel model,
			IsoSplitConfig splitConfig, IEnumerable<PreferredSplitPoint> psps, int level)
		{
			if (psps == null)
			{
				throw new ArgumentNullException();
			}

			if (level < 0 || level >= psps.Count())
			{
				throw new ArgumentOutOfRangeException();
			}

			// Only the representation model is used for preferred points at a level.
			return GetPreferredSplitPointsByFilter(model, splitConfig, psps.ElementAt(level), ModelType.Representation);
		}

		public static List<Point3d> GetPreferredSplitPointsByFilter(IsoModel model, IsoSplitConfig splitConfig,
			PreferredSplitPoint splitPointFilter, ModelType type)
		{
			// The graph is fetched only to make sure a ConnectsTo graph exists before filtering.
			IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = model.GetGraph(RelationType.ConnectsTo);
			if (graph == null)
			{
				throw new ArgumentNullException();
			}

			// The parsed filter is written back onto the passed PreferredSplitPoint, so the
			// caller's object holds the parsed form after this call.
			splitPointFilter.Filter = splitConfig.ParseFilter(splitPointFilter.Filter);

			List<Point3d> pts = new List<Point3d>();
			IEnumerable<IsoComponent> preferredCollection = model.FilterComponents(splitPointFilter);
			if (preferredCollection.Count() == 0)
			{
				return pts;
			}

			List<Point3d> unChangablePts = new List<Point3d>();
			foreach (IsoComponent preferred in preferredCollection)
			{
				IEnumerable<IsoComponent> connectedComps = null;

                // End connections are themselves split objects, so their own connection points are
                // fixed cut positions. These points are later removed from the movable candidates
                // rather than added to them.
                if (Util.IsEndConnection(preferred[type]))
                {
                    // 如果该组件用需要作为split point，那么其端点首先就是split point
                    unChangablePts.AddRange(preferred[type].GetConnectionPoints());
                }
                else
                {
                    if (preferred[type] is IFlange)
                    {
                        // 当所指定的组件是flange的时候，由于estimation认为可以被移动的split point恰恰是一个组件的末尾端点，
                        // 所以必须找出用于连接pipe的那个端点。同时，如果左右两个flange之间直接相连而无其他组件，
                        // 那么其端点依然应该被作为split point添加到候选者中。
                        connectedComps = model.FindRelated(RelationType.ConnectsTo, preferred);

                        // 如果连接到的组件中存在用于连接管子的时候，最好不要选择该flange组件。
                        connectedComps = connectedComps.Where(conn => !(conn[type] is Connector));
                    }
                    else
                    {
                        Point3d crossPt;
                        // An olet picked by the filter contributes only its centre point as a
                        // fixed point; its neighbours are not turned into candidates.
                        if (Util.IsOlet(preferred[type]) && preferred[type].TryGetEndPoint(EndPointType.Center, out crossPt))
                        {
                            unChangablePts.Add(crossPt);
                            continue;
                        }

                        connectedComps = model.FindRelated(RelationType.ConnectsTo, preferred);
                    }

                    if (connectedComps.Count() == 0)
                    {
                        // potential split point cannot be the endpoint of a non-connected pipe
                        continue;
                    }

                    foreach (IsoComponent connComp in connectedComps)
                    {
                        // A neighbouring olet likewise contributes its centre as a fixed point
                        // instead of a candidate joint.
                        if (Util.IsOlet(connComp[type]) && connComp[type].TryGetEndPoint(EndPointType.Center, out Point3d crossPt))
                        {
                            unChangablePts.Add(crossPt);
                            continue;
                        }

                        // The candidate is the first connection point shared by the preferred
                        // component and this neighbour, compared with Point3dComparer, and a point
                        // is added only once.
                        Point3d conn = preferred[type].GetConnectionPoints().Intersect(connComp[type].GetConnectionPoints(), Point3dComparer.Default).FirstOrDefault();

                        if (!pts.Contains(conn, Point3dComparer.Default))
                        {
                            pts.Add(conn);
                        }
                    }
                }
			}

			// 加入只存在于模型特殊对象（Orifice Set）中的端点，避免孔板切在中间
			IEnumerable<Point3d> pts2 = GetOrificeSetsEndPoints(model, type);
			if (pts2 != null)
			{
				unChangablePts.AddRange(pts2);
			}

			// Fixed points are de-duplicated, and then every fixed point is removed from the
			// candidates. The result is the joints next to filtered components that may still be
			// moved.
			unChangablePts = unChangablePts.Distinct().ToList();
			if (unChangablePts.Count == 0)
			{
				return pts;
			}

			List<Point3d> result = new List<Point3d>(pts.Except(unChangablePts));
			return result;
		}

		/// <summary>
		/// Returns the orifice set ends in the coordinates of the requested model type. It returns
		/// null when the model has no orifice sets or the type is neither geometric nor
		/// representation, and callers treat null as no points.
		/// </summary>
		private static IEnumerable<Point3d> GetOrificeSetsEndPoints(IsoModel model, ModelType type)
		{
			OrificeSets oss = model.OrificeSets;
			if (oss != null)
			{
				switch (type)
				{
					case ModelType.Geometric:
						return oss.GeoPoints;
					case ModelType.Representation:
						return oss.RepPoints;
				}
			}
			return null;
		}

		public static IEnumerable<IEnumerable<Point3d>> GetSplitPointsCombinations(IsoModel model,
			int numComb, IEnumerable<Point3d> points)
		{
			// Returns null, not an empty list, when there are fewer points than numComb, for
			// example 3 points with numComb 4.
			if (points == null || points.Count() < numComb)
			{
				return null;
			}

			List<IEnumerable<Point3d>> combs = new List<IEnumerable<Point3d>>();

			// For a single point per group, each point becomes its own one-element group, so 4
			// points give 4 groups.
			if (numComb == 1)
			{
				foreach (Point3d pt in points)
				{
					combs.Add(new Point3d[] { pt });
				}
				return combs;
			}

			// For larger groups, each item produced by Combination is added as cast to
			// IEnumerable<Point3d>; an item that does not cast would be added as null.
			Combination<Point3d> comb = new Combination<Point3d>(points, numComb);

			foreach (var c in comb)
			{

				IEnumerable<Point3d> test = c as IEnumerable<Point3d>;
				combs.Add(test);
			}


			return combs;
		}

		public static bool FindComponentsInLoops(IsoModel model, out HashSet<IsoComponent> compsInLoopSet, bool exceptMPVComps)
		{
			compsInLoopSet = new HashSet<IsoComponent>();

			IEnumerable<Connection<IsoComponent>> loops = FindLoopsInModel(model);
			if (loops == null)
			{
				return false;
			}
			// A component is in a loop when it is the source or target of any loop edge, counted
			// once.
			IEnumerable<IsoComponent> compsInLoop = loops.Select(e => e.Source).Union(loops.Select(e => e.Target)).Distinct();

			foreach (IsoComponent comp in compsInLoop)
			{
				if (exceptMPVComps)
				{
					if (!(comp.Model is MultiPortValveSubComponent))
					{
						compsInLoopSet.Add(comp);
					}
				}
				else
				{
					compsInLoopSet.Add(comp);
				}
			}
			// The set is filled before returning. The result is true when at least one loop edge
			// exists, and false when FindLoopsInModel returned null.
			return loops != null && loops.Count() != 0;
		}

		/// <summary>
		/// Same as the full overload, with components of multi-port valves left out of the loop
		/// set.
		/// </summary>
		public static bool FindComponentsInLoops(IsoModel model, out HashSet<IsoComponent> compsInLoopSet)
		{
			return FindComponentsInLoops(model, out compsInLoopSet, true);
		}

		/// <summary>
		/// Scores cutting the model at several points at once. Every point must sit on a graph
		/// edge, or the zero result is returned. With more than one point and bLoop set, the cut
		/// must split the loop given by compsInLoopSet, and the loop members alone are then used
		/// for the ratio.
		/// </summary>
		public static SplitRatio GetSplitRatioWithCombinedPoints(IsoModel model, IEnumerable<Point3d> sps,
			bool bLoop, HashSet<IsoComponent> compsInLoopSet, int[] minComponents,
			bool skipMinRatio = false)
		{
			SplitRatio result = new SplitRatio(0.0, 0);
			if (model == null || sps == null)
			{
				return result;
			}

			BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = SplitterBase.GetGraph(model);
			if (graph == null)
			{
				return result;
			}

			List<Relation<IsoComponent>> firstComps = new List<Relation<IsoComponent>>();

			foreach (Point3d pt in sps)
			{
				// Each point is mapped to the first edge whose two components both have it as a
				// connection point.
				Relation<IsoComponent> er = FindEdgeOnSplitPoint(graph, pt);
				if (er == null)
				{
					//假设不在topo上，则不列入计算，直接跳过
					return result;
				}
				firstComps.Add(er);
			}

			if (firstComps.Count == 0)
			{
				return result;
			}

			bool bInLoop = false;
			// A single point cannot cut a loop into two parts, so loop handling applies only to
			// two or more points.
			if (firstComps.Count > 1)
			{
				bInLoop = bLoop;
			}

			// All chosen edges are removed together, so both flood fills below see the model cut
			// at every point.
			foreach (Relation<IsoComponent> er in firstComps)
			{
				graph.RemoveEdge(er);
			}

			IEnumerable<IsoComponent>[] comps = new IEnumerable<IsoComponent>[2];
			Relation<IsoComponent> firstComp = firstComps.First();
			// Only the two sides of the first edge are measured; the counts include only pipe-run
			// components with distinct start and end points.
			comps[0] = SplitterBase.GetConnectableComponents(graph, firstComp.Source, true);
			comps[1] = SplitterBase.GetConnectableComponents(graph, firstComp.Target, true);

			// vertexCount is counted on the cut graph, but the vertex set is the same as in the
			// full graph, so it is the total number of non-zero-length pipe-run components.
			int vertexCount = graph.Vertices.Count(v => v.Model is PipeRunComponent && !v.Model.Start.Point.IsEqualTo(v.Model.End.Point));

			if (bInLoop)
			{
				// 如果要求是环型，而且落在环上的话
				if (comps[0].Count() + comps[1].Count() != vertexCount)
				{
					// If the two sides do not cover every counted component, the cut did not split
					// the model into exactly these two parts. The edges are restored before
					// returning zero.
					graph.AddEdgeRange(firstComps);
					return result;
				}

				// 尝试移去组件内部和区域的边
				List<Relation<IsoComponent>> removeEdges = graph.Edges.Where(
					e => ((compsInLoopSet.Contains(e.Source) && !compsInLoopSet.Contains(e.Target)) ||
					(compsInLoopSet.Contains(e.Target) && !compsInLoopSet.Contains(e.Source)))).ToList();

				// Edges that cross the loop boundary, with one end inside compsInLoopSet and one
				// outside, are also removed. The flood fill then stays inside the loop, so each
				// side counts only loop members.
				for (int i = 0; i < removeEdges.Count; i++)
				{
					graph.RemoveEdge(removeEdges.ElementAt(i));
				}

				comps[0] = SplitterBase.GetConnectableComponents(graph, firstComp.Source, true);
				comps[1] = SplitterBase.GetConnectableComponents(graph, firstComp.Target, true);

				// 恢复移除的边
				graph.AddEdgeRange(removeEdges);

				// After the refill, the ratio is measured against the loop's own non-zero-length
				// pipe runs instead of the whole model.
				vertexCount = compsInLoopSet.Count(v => v.Model is PipeRunComponent && !v.Model.Start.Point.IsEqualTo(v.Model.End.Point));
			}

			// 恢复边
			graph.AddEdgeRange(firstComps);

			if (!skipMinRatio)
			{
				int min = Math.Min(comps[0].Count(), comps[1].Count());
				int max = Math.Max(comps[0].Count(), comps[1].Count());
				// A very lopsided cut scores zero. For example, 4 components on one side and 60 on
				// the other is rejected because 60 >= 15 * 4, while 11 against 500 passes because
				// the smaller side exceeds 10.
				if (min <= 10 && max >= 15 * min)
				{
					return result;
				}
			}

			// The graph has all its edges again at this point; comps are lists built before the
			// restore, so they keep the cut sides.
			result = GetRatio(model, graph, comps, vertexCount, firstComps, minComponents, bInLoop);

			return result;

		}

		/// <summary>
		/// Scores cutting the model at the single point sp. When otherSPs is given, points whose
		/// cut fails to separate the model are collected there instead of being scored.
		/// </summary>
		public static SplitRatio GetSplitRatioWithGivenPoint(IsoModel model, Point3d sp,
			List<Point3d> otherSPs, int[] minComponents,
			bool skipMinRatio = false)
		{
			SplitRatio result = new SplitRatio(0.0, 0);
			if (model == null )
			{
				return result;
			}

			BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = SplitterBase.GetGraph(model);
            if (graph == null)
            {
                return result;
            }


            // Only the first edge whose two components both have sp as a connection point is cut.
            Relation<IsoComponent> edge = FindEdgeOnSplitPoint(graph, sp);
			// null means that the iso split point is not connected in the model graph, i.e. not in iso toppology
			if (edge == null)
			{
				return result;
			}

			// The edge is removed only while the two sides are collected and the components are
			// counted, and it is added back before any scoring.
			graph.RemoveEdge(edge);
			IEnumerable<IsoComponent>[] comps = new IEnumerable<IsoComponent>[2];
			comps[0] = SplitterBase.GetConnectableComponents(graph, edge.Source, true);
			comps[1] = SplitterBase.GetConnectableComponents(graph, edge.Target, true);

			int vertexCount = graph.Vertices.Count(v => v.Model is PipeRunComponent && !v.Model.Start.Point.IsEqualTo(v.Model.End.Point));
			graph.AddEdge(edge);

			if (!skipMinRatio)
			{
				int min = Math.Min(comps[0].Count(), comps[1].Count());
				int max = Math.Max(comps[0].Count(), comps[1].Count());

				if (min <= 10 && max >= 15 * min)
				{
					return result;
				}
			}

			int[] partVertexCount = new int[2]
			{
				comps[0].Count() ,comps[1].Count()
			};

			//当支线优化模式下，且另外一段的元素数量大于对面的split point时候，没有切割的必要
			if (otherSPs != null && (partVertexCount[0] + partVertexCount[1]) > vertexCount)
			{
				// Both sides counting more than the total means the cut left the model connected,
				// as on a loop: cutting one edge of a 20-run ring gives 20 + 20 > 20. The point is
				// recorded for the caller and scored zero.
				otherSPs.Add(sp);
				return result;
			}

			result = GetRatio(model, graph, comps, vertexCount, new Relation<IsoComponent>[] { edge }, minComponents, false);

			return result;

		}

		/// <summary>
		/// The value is the ratio of the bounding-box diagonals of the two sides, from 0 to 1, with
		/// 1 for equal extents. The priority is lowered by the downgrade level from validation.
		/// </summary>
		private static SplitRatio GetRatio(IsoModel model, IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph,
			IEnumerable<IsoComponent>[] comps, int vertexCount, IEnumerable<Relation<IsoComponent>> edges,
			int[] minComponents, bool loop)
		{
			SplitRatio result = new SplitRatio(0.0, 0);
			if (model == null || graph == null || comps == null || edges == null || minComponents == null)
			{
				throw new ArgumentNullException();
			}

			// Exactly two sides and three minimum counts are required; anything else scores zero
			// instead of throwing.
			if (comps.Count() != 2 || minComponents.Count() != 3)
			{
				return result;
			}

			int[] partVertexCount = new int[2]
			{
				comps[0].Count() ,comps[1].Count()
			};

			//假设切割的部分元素超过了所有的vertex个数的话，不是正确的分割
			if (partVertexCount[0] + partVertexCount[1] > vertexCount)
			{
				// Sides that overlap mean the removed edges did not separate the components, so
				// the split is not valid.
				return result;
			}

			SplitPointResult supplementaryResult = ValidateSplitPoints(model, graph, comps, edges, minComponents);
			if (supplementaryResult == SplitPointResult.Fail)
			{
				return result;
			}
			else
			{
				//假设存在允许属性替换的情况（暂列1,2,3），考虑到在续猜priority中的体现，需要转换为负数
				if (supplementaryResult >= SplitPointResult.Downgrade1 && supplementaryResult <= SplitPointResult.Downgrade3)
				{
					// The downgrade value is subtracted from the priority. For example, Downgrade2
					// lowers it by 2, so cuts that needed a looser rule rank below cuts that
					// passed outright.
					result.Priority -= (int)supplementaryResult;
				}
			}

			double[] extents = new double[2];

			// Each side's extent is the length of the diagonal of the union of its components'
			// representation extents. An empty side has extent 0.
			for (int i = 0; i < extents.Count(); i++)
			{
				if (partVertexCount[i] == 0)
				{
					extents[i] = 0.0;
					continue;
				}

				Autodesk.AutoCAD.DatabaseServices.Extents3d minXYZ = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
				foreach (IsoComponent comp in comps[i])
				{
					minXYZ.AddExtents(Util.GetComponentExtents(comp.Representation));
				}

				Point3d maxPt = minXYZ.MaxPoint;
				Point3d minPt = minXYZ.MinPoint;
				Vector3d temp = maxPt - minPt;
				extents[i] = temp.Length;

			}

			if (extents[0] != 0.0 && extents[1] != 0.0)
			{
				// The ratio stays 0 when either side has no extent. For example, diagonals of 10
				// and 40 give 10 / 40 = 0.25.
				result.Value = Math.Min(extents[0], extents[1]) / Math.Max(extents[0], extents[1]);
			}

			return result;
		}

		/// <summary>
		/// minComponents holds three thresholds, used when a side has more than one pipe, exactly
		/// one pipe, or no pipe. Flanges and gaskets are not counted, either as pipes or as
		/// components.
		/// </summary>
		public static bool IsComplexEnough(IEnumerable<IsoComponent> comps, int[] minComponents, double dScale)
		{
			bool bComplexEnough = false;
			if (comps == null)
			{
				throw new ArgumentNullException();
			}

			if (minComponents.Count() != 3)
			{
				return bComplexEnough;
			}

			IEnumerable<IsoComponent> temp = comps.Where(c => !Util.IsFlange(c.Model) && !Util.IsGasket(c.Model));
			//动态计算加上flnage后负荷最小组件个数要求
			int iPipeCount = temp.Count(c => c.Model is Pipe);
			int iMinComponent;
			// For example, with thresholds {8, 5, 3}, one pipe and dScale 1.2, the side needs more
			// than 5 * 1.2 = 6 counted components.
			if (iPipeCount > 1)
			{
				iMinComponent = minComponents[0];
			}
			else if (iPipeCount == 1)
			{
				iMinComponent = minComponents[1];
			}
			else
			{
				iMinComponent = minComponents[2];
			}

			// A threshold of 0 means the side is never complex enough, whatever its size.
			if (iMinComponent != 0 && temp.Count() > iMinComponent * dScale)
			{
				bComplexEnough = true;
			}

			return bComplexEnough;

		}

		/// <summary>
		/// Uses the same threshold choice as IsComplexEnough, but adds a fixed margin instead of
		/// scaling: 3 below dScale 1.5, 6 from 1.5 up. For example, {8, 5, 3} with two pipes and
		/// dScale 2 needs more than 14 counted components.
		/// </summary>
		public static bool IsBigLoopBranch(IEnumerable<IsoComponent> comps, int[] minComponents, double dScale)
		{
			bool bIsBigLoopBranch = false;
			if (comps == null)
			{
				throw new ArgumentNullException();
			}

			if (minComponents.Count() != 3)
			{
				return bIsBigLoopBranch;
			}

			IEnumerable<IsoComponent> temp = comps.Where(c => !Util.IsFlange(c.Model) && !Util.IsGasket(c.Model));
			//动态计算加上flnage后负荷最小组件个数要求
			int iPipeCount = temp.Count(c => c.Model is Pipe);
			int iMinComponent;
			if (iPipeCount > 1)
			{
				iMinComponent = minComponents[0];
			}
			else if (iPipeCount == 1)
			{
				iMinComponent = minComponents[1];
			}
			else
			{
				iMinComponent = minComponents[2];
			}

			// A threshold of 0 disables the test, so such a branch is never big.
			if (iMinComponent != 0)
			{
				if (dScale < 1.5)
				{
					iMinComponent += 3;
				}
				else
				{
					iMinComponent += 6;
				}

				if (temp.Count() > iMinComponent)
				{
					bIsBigLoopBranch = true;
				}
			}

			return bIsBigLoopBranch;
		}

		/// <summary>
		/// Returns Fail, Pass or a downgrade level. Downgrade1 and Downgrade2 record that a side of
		/// a single cut had one or no pipe. Downgrade3 means a cut falls on a skewed branch.
		/// </summary>
		private static SplitPointResult ValidateSplitPoints(IsoModel model, IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph,
			IEnumerable<IsoComponent>[] comps, IEnumerable<Relation<IsoComponent>> edges,
			int[] minComponents)
		{
			if (model == null || graph == null || comps == null || edges == null || minComponents == null)
			{
				return SplitPointResult.Fail;
			}

			if (comps.Count() != 2 || minComponents.Count() != 3)
			{
				return SplitPointResult.Fail;
			}

			SplitPointResult result = SplitPointResult.Pass;

			// Minimum counts are checked only for a single-edge cut. The result is raised to the
			// highest downgrade any side needed, and a side below its threshold fails at once
			// unless the threshold is 0.
			if (edges.Count() == 1)
			{
				foreach (IEnumerable<IsoComponent> comp in comps)
				{
					int iPipeCount = comp.Count(c => c.Model is Pipe);
					int iMinComponent;
					if (iPipeCount > 1)
					{
						iMinComponent = minComponents[0];
					}
					else if (iPipeCount == 1)
					{
						// 允许downgrade1
						iMinComponent = minComponents[1];
						if (result < SplitPointResult.Downgrade1)
						{
							result = SplitPointResult.Downgrade1;
						}
					}
					else
					{
						//允许downgrade2
						iMinComponent = minComponents[2];
						if (result < SplitPointResult.Downgrade2)
						{
							result = SplitPointResult.Downgrade2;
						}
					}

					// comp holds only non-zero-length pipe-run components as collected by
					// GetConnectableComponents, so flanges and other fittings do not count toward
					// the minimum.
					if (iMinComponent != 0 && comp.Count() < iMinComponent)
					{
						return SplitPointResult.Fail;
					}
				}
			}

			// Branch components are gathered once for all edges. The point tolerance comes from
			// the skew settings, so small offsets still count as lying on a branch.
			List<IsoComponent> branches = new List<IsoComponent>(model.Find(RelationType.BranchConnectsTo));
			Tolerance tor = new Tolerance(Tolerance.Global.EqualVector, model.Controller.Config.Settings.Skew.SkewToleranceEqualPoint);

			foreach (Relation<IsoComponent> edge in edges)
			{
				// The cut point is taken in geometric coordinates, matching the geometric start
				// and end of the branch line; edges without a shared point are skipped.
				Point3d? pt = Util.FindConnectionPoint(model, edge.Source, edge.Target, ModelType.Geometric);
				if (pt == null || pt.HasValue == false)
				{
					continue;
				}

				// check if split point is on a branch
				foreach (IsoComponent branch in branches)
				{
					Branch bnComp = branch.Model as Branch;

					using (LineSegment3d line = new LineSegment3d((Point3d)bnComp.Start, (Point3d)bnComp.End))
					{
						// A cut on a branch whose direction Util.IsSkewed reports returns
						// Downgrade3 at once, replacing any earlier result.
						if (line.IsOn(pt.Value, tor))
						{
							Vector3d dirVec = line.EndPoint - line.StartPoint;
							// BUG 98090
							// 当支线的斜度超过Skew规格书定义的阈值后，禁止做在线切割
							if (Util.IsSkewed(dirVec))
							{
								return SplitPointResult.Downgrade3;
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// True when any component's representation connection points contain the point under
		/// Point3dComparer; a null graph contains nothing.
		/// </summary>
		public static bool PointInGraph(BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph, Point3d point)
		{
			if (graph == null)
			{
				return false;
			}

			return graph.Vertices.Any(comp => comp.Representation.GetConnectionPoints().Contains(point, Point3dComparer.Default));
		}

		/// <summary>
		/// Returns null when the model's ConnectsTo graph is not a BidirectionalGraph, because of
		/// the as cast. Callers that remove and re-add edges rely on this concrete type.
		/// </summary>
		public static BidirectionalGraph<IsoComponent, Relation<IsoComponent>> GetGraph(IsoModel model)
		{
			if (model == null)
			{
				throw new ArgumentNullException();
			}

			return model.GetGraph(RelationType.ConnectsTo) as BidirectionalGraph<IsoComponent, Relation<IsoComponent>>;
		}

		/// <summary>
		/// An edge matches only when both its components have sp among their representation
		/// connection points. When several edges share the point, which one is returned depends on
		/// the graph's edge order.
		/// </summary>
		public static Relation<IsoComponent> FindEdgeOnSplitPoint(BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph, Point3d sp)
		{
			IEnumerable<Relation<IsoComponent>> edges = graph.Edges.Where(edge =>
				edge.Source.Representation.GetConnectionPoints().Contains(sp, Point3dComparer.Default) &&
				edge.Target.Representation.GetConnectionPoints().Contains(sp, Point3dComparer.Default));

			if (edges.Count() == 0)
			{
				return null;
			}
			return edges.FirstOrDefault();
		}

		/// <summary>
		/// Returns true when each model has at least one pipe-run component that is not existing
		/// and is neither a weld nor an end connection. The walk stops at the first model without
		/// one and returns false, and an empty sequence counts as true.
		/// </summary>
		public static bool VerifyModelsAfterSplit(IEnumerable<IsoModel> isomodels)
		{
			if (isomodels == null)
			{
				throw new ArgumentNullException();
			}
			if (isomodels.Count() == 0)
			{
				return true;
			}

			int i = 0;
			bool bIsoHasPipeRun = true;
			// i advances only when the current model qualifies, so a model without a qualifying
			// component ends the loop with bIsoHasPipeRun still true.
			while (i < isomodels.Count())
			{
				IsoModel temp = isomodels.ElementAt(i);
				bIsoHasPipeRun = true;
				foreach (IsoComponent c in temp.Components)
				{
					PipeRunComponent comp = c.Model as PipeRunComponent;
					if (comp != null && !comp.Existing)
					{
						if (Util.IsWeld(comp) || Util.IsEndConnection(comp))
						{
							continue;
						}
						bIsoHasPipeRun = false;
						++i;
						break;
					}
				}
				if (bIsoHasPipeRun)
				{
					break;
				}
			}
			return !bIsoHasPipeRun;
		}

		/// <summary>
		/// The search ignores edge direction, so a cut edge separates components on both of its
		/// sides.
		/// </summary>
		public static IEnumerable<IsoComponent> GetConnectableComponents(IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph,
			IsoComponent isosource, bool non0LengthPipeRunOnly = false)
		{
			if (graph == null || isosource == null)
			{
				throw new ArgumentNullException();
			}

			UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>> dfs = CreateUndirectedDFSAlgorithm(graph);
			dfs.Compute(isosource);

			List<IsoComponent> foundVertices = new List<IsoComponent>();

			foreach (IsoComponent v in graph.Vertices)
			{
				// Vertices the search never reached stay White; any other colour means connected
				// to isosource, including isosource itself.
				if (dfs.VerticesColors[v] != GraphColor.White)
				{
					if (non0LengthPipeRunOnly)  // 仅针对存在有0长度管子的情况！否则会影响到正常的功能！尤其是 BUG 68292 、BUG 76452！
					{
						Component comp = v.Model;
						if (comp is PipeRunComponent && !(comp.Start.Point.IsEqualTo(comp.End.Point)))
						{
							foundVertices.Add(v);
						}
					}
					else
					{
						foundVertices.Add(v);
					}
				}
			}

			return foundVertices;
		}

		/// <summary>
		/// Returns loop edges of the model's ConnectsTo graph, or null when the model or graph is
		/// missing or no loop is found.
		/// </summary>
		public static IEnumerable<Connection<IsoComponent>> FindLoopsInModel(IsoModel model)
		{
			if (model == null)
			{
				return null;
			}

			BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = SplitterBase.GetGraph(model);

			return FindLoopsInModel(graph);
		}

		public static IEnumerable<Connection<IsoComponent>> FindLoopsInModel(BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph)
		{
			if (graph == null || graph.Edges == null)
			{
				return null;
			}

			// The total counts only pipe-run components with distinct start and end points;
			// IsFullySplit compares the two-sided counts against this total.
			int vertexCount = graph.Vertices.Count(v => v.Model is PipeRunComponent && !v.Model.Start.Point.IsEqualTo(v.Model.End.Point));

			List<Connection<IsoComponent>> edges = new List<Connection<IsoComponent>>();
			// 这里这么写可能不是很安全，因为原始的edge集合受到了影响。
			List<Relation<IsoComponent>> allEdges = graph.Edges.ToList();
			foreach (Relation<IsoComponent> er in allEdges)
			{
				// An edge whose removal does not fully split the graph is taken as part of a loop.
				// Only edges that are Connection objects are returned.
				if (!SplitterBase.IsFullySplit(graph, er, vertexCount))
				{
					if (er is Connection<IsoComponent>)
					{
						edges.Add(er as Connection<IsoComponent>);
					}
				}
			}
			if (edges.Count != 0)
			{
				return edges.Distinct();
			}
			return null;
		}

		/// <summary>
		/// Removes the edge, counts the components reachable from each of its ends, then puts the
		/// edge back. The edge fully splits the graph when the two counts sum to at most
		/// vertexCount; a larger sum means both ends still reach shared components.
		/// </summary>
		public static bool IsFullySplit(BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph, Relation<IsoComponent> edge, int vertexCount)
		{
			if (graph == null || edge == null)
			{
				throw new ArgumentNullException();
			}

			graph.RemoveEdge(edge);

			int sourceCount = SplitterBase.CountVertexNumberNondirectionalConnectToComponent(graph, edge.Source);
			int targetCount = SplitterBase.CountVertexNumberNondirectionalConnectToComponent(graph, edge.Target);

			graph.AddEdge(edge);

			return (sourceCount + targetCount) <= vertexCount;
		}

		/// <summary>
		/// Collects each loop connection's source point in the requested coordinates, skipping
		/// missing points and repeats. Returns null when there are no loops.
		/// </summary>
		public static IEnumerable<Point3d> GetPointsInLoops(IsoModel model, ModelType type)
		{
			IEnumerable<Connection<IsoComponent>> conns = SplitterBase.FindLoopsInModel(model);
			if (conns == null)
			{
				return null;
			}

			List<Point3d> connPoints = new List<Point3d>();
			foreach (Connection<IsoComponent> conn in conns)
			{
				IsoPoint3d? connPoint = conn.GetSourcePoint(type);
				if (connPoint != null && connPoint.HasValue && !connPoints.Contains((Point3d)connPoint.Value))
				{
					connPoints.Add((Point3d)connPoint.Value);
				}
			}
			return connPoints;
		}

		/// <summary>
		/// Joints where two angle valve bodies meet directly are excluded so an angle valve is
		/// never split between its bodies.
		/// </summary>
		private static IEnumerable<Point3d> GetExceptSplitPointsFromAngleValve(IsoModel model)
		{
			List<Point3d> Points = new List<Point3d>();
			IEnumerable<IsoComponent> IsoAVBs = model.Components.Where(IsoAVB => IsoAVB.Representation is AngleValveBody);
			foreach (IsoComponent IsoAVB in IsoAVBs)
			{
				IsoComponent connectedAVB = model.FindRelated(RelationType.ConnectsTo, IsoAVB).Where(Comp => Comp.Representation is AngleValveBody).FirstOrDefault();
				if (connectedAVB != null)
				{
					Point3d ConnectionPoint = connectedAVB.Representation.ConnectionPoints.Intersect(IsoAVB.Representation.ConnectionPoints).FirstOrDefault().Point;
					if (!Points.Contains(ConnectionPoint))
					{
						Points.Add(ConnectionPoint);
					}
				}
			}
			return Points;
		}

		/// <summary>
		/// Only multi-port valve parts with at least one directly connected part are processed.
		/// Their joints to other parts, and to connectors that also touch another part, are
		/// excluded.
		/// </summary>
		private static IEnumerable<Point3d> GetExceptSplitPointsFromMPV(IsoModel model)
		{
			List<Point3d> Points = new List<Point3d>();
			foreach (IsoComponent IsoMPV in model.Components.Where(IsoMPV => IsoMPV.Representation is MultiPortValveSubComponent))
			{
				IEnumerable<IsoComponent> connectedMPVs = model.FindRelated(RelationType.ConnectsTo, IsoMPV);
				if (connectedMPVs.Where(Comp => Comp.Representation is MultiPortValveSubComponent).FirstOrDefault() != null)
				{
					foreach (IsoComponent connectedMPV in connectedMPVs)
					{
						if (connectedMPV.Representation is MultiPortValveSubComponent)
						{
							Point3d ConnectionPoint = connectedMPV.Representation.ConnectionPoints.Intersect(IsoMPV.Representation.ConnectionPoints).FirstOrDefault().Point;
							if (!Points.Contains(ConnectionPoint))
							{
								Points.Add(ConnectionPoint);
							}
						}
						else if (connectedMPV.Representation is Connector)
						{
							// The connector must lead to a second valve part other than IsoMPV.
							// The point taken is where the connector meets IsoMPV.
							IsoComponent connectedMPV_Valve = model.FindRelated(RelationType.ConnectsTo, connectedMPV).Where(c => c.Representation is MultiPortValveSubComponent && c != IsoMPV).FirstOrDefault();
							if (connectedMPV_Valve != null)
							{
								Point3d ConnectionPoint = connectedMPV.Representation.ConnectionPoints.Intersect(IsoMPV.Representation.ConnectionPoints).FirstOrDefault().Point;
								if (!Points.Contains(ConnectionPoint))
								{
									Points.Add(ConnectionPoint);
								}
							}
						}
					}
				}
			}
			return Points;
		}

		/// <summary>
		/// For each bend, the joints to pipes with the same pulled pipe id are excluded, so a
		/// pulled pipe and its bends stay on one sheet.
		/// </summary>
		private static IEnumerable<Point3d> GetExceptSplitPointsFromPulledPipe(IsoModel model)
		{
			List<Point3d> Points = new List<Point3d>();
			foreach (IsoComponent IsoBend in model.Components.Where(IsoBend => IsoBend.Model is IBendComponent))
			{
				string strPulledPipeId = (IsoBend.Model as IBendComponent).PulledPipeId;
				foreach (IsoComponent IsoPipe in model.Components.Where(IsoPipe => IsoPipe.Model is PipeComponent && (IsoPipe.Model as PipeComponent).PulledPipeId == strPulledPipeId))
				{
					Point3d ConnectionPoint = (Point3d)IsoBend.Representation.ConnectionPoints.Intersect(IsoPipe.Representation.ConnectionPoints).FirstOrDefault();
					if (!Points.Contains(ConnectionPoint))
					{
						Points.Add(ConnectionPoint);
					}
				}
			}
			return Points;
		}

		/// <summary>
		/// Collects dynamic connection points whose names contain the reference prefix, taken from
		/// every component that is not itself reference dimension material.
		/// </summary>
		private static IEnumerable<Point3d> GetExceptSplitPointsFromRefDim(IsoModel model)
		{
			IEnumerable<IsoComponent> connectedDims = model.Components.Where(c => !Util.IsReferenceDimensionStuff(c.Model));
			IEnumerable<Point3d> suspectedSplitPoints = connectedDims.SelectMany(c => c.Representation.DynamicConnectionPoints).Where(c => c.Name.Contains(ReferenceDimensionComponent.REFERENCE_PREFIX)).Select(c => c.Point).Distinct();
			return suspectedSplitPoints;
		}

		public static IEnumerable<Point3d> ExceptSplitPoints(IsoModel model, IEnumerable<Point3d> pts)
		{
			if (model == null || pts == null)
			{
				throw new ArgumentNullException();
			}

			if (pts.Count() == 0)
			{
				return pts;
			}
			IEnumerable<Point3d> DimPts = GetExceptSplitPointsFromRefDim(model);
			IEnumerable<Point3d> MPVPts = GetExceptSplitPointsFromMPV(model);
			IEnumerable<Point3d> AVBPts = GetExceptSplitPointsFromAngleValve(model);
			IEnumerable<Point3d> PPPts = GetExceptSplitPointsFromPulledPipe(model);

			// Empty input is returned as it is. Otherwise the points of all four sources are
			// removed by Point3d's default equality.
			return pts.Except(DimPts).Except(MPVPts).Except(AVBPts).Except(PPPts);
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// The numeric values matter. Downgrade levels are compared with &lt; and range checks, and
		/// are subtracted directly from the split priority.
		/// </summary>
		enum SplitPointResult
		{
			Fail = -1,
			Pass = 0,
			Downgrade1 = 1,
			Downgrade2 = 2,
			Downgrade3 = 3,
		}

		#endregion
	}
}
