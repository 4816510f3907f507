using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using QuikGraph;
using Autodesk.ZenlaTro.Iso.Properties;
using Autodesk.ZenlaTro.Iso.IO;

namespace Autodesk.ZenlaTro.Iso.Data {
    /// <summary>
    /// Splits an iso model into a collection of smaller models.
    /// </summary>
    public class IsoModelSplitter : SplitterBase {

        /// <summary>
        /// Constructor.
        /// 
        /// </summary>
        public IsoModelSplitter(Controller controller) : base(controller) {
        }

        /// <summary>
        /// Splits model into collection of models using model based split method, 
        /// 
        /// </summary>
        /// <param name="model"></param>
        /// <param name="points"></param>
        /// <returns>collection of models</returns>
        public IEnumerable<IsoModel> ModelBasedSplit(IsoModel model, IEnumerable<Point3d> points, ref bool needSplit) {
            // needSplit starts true and is set false on each path that returns the model unsplit
            // for lack of split points.
            needSplit = true;

            _compTable = GetDataTable(model);
            if (_compTable == null) {
                _log.Message(LogLevel.Error, Resources.DataTableNotAvailableError);
                // Without the component table the model is returned unsplit, but needSplit stays
                // true.
                return new IsoModel[] { model };
            }

            var split = model.Controller.Config.Settings.Split;
            // if model break point split, find split point from the defined model break point components
            if(split.Model.ModelSplitMethod == ModelSplitMethod.ModelBreakPoint)
            {
                // no split if no split point is passed in.
                if (points == null || points.Count() == 0) {
                    needSplit = false;
                    _log.Message(LogLevel.Warn, Resources.NoBreakPointIsSpecified);
                    return new IsoModel[] { model };
                }
                var splitPoints = ProcessSplitPoints(model, points);
                if (splitPoints == null || splitPoints.Count() == 0) {
                    needSplit = false;
                    return new IsoModel[] { model };
                }
                // The clone is taken before Split runs, so XMLFileMapUtil.Model holds the model as
                // it was before any splitting.
                XMLFileMapUtil.Model = model.DeepClone();
                IEnumerable<IsoModel> models = Split(model, splitPoints);

                return models;
            }
            
            if (split.Model.ModelSplitMethod == ModelSplitMethod.PropertyChange) {
                // get properties config
                var propConfig = split.Model.Properties;

                // check if change in property method is enabled
                bool propChgAllowed = propConfig != null && !String.IsNullOrEmpty(propConfig.PropertyChange);

                // check if property filter is defined
                bool filterSet = propConfig != null && !String.IsNullOrEmpty(propConfig.Filter);

                // if neither
                if(!propChgAllowed && !filterSet) {
                    needSplit = false;
                    _log.Message(LogLevel.Warn, Resources.NoPropertyIsSpecified);
                    return new IsoModel[] { model };
                }

                var graph = model.GetGraph(RelationType.ConnectsTo);
                List<Point3d> splitPts = new List<Point3d>();
                List<Point3d> propBuildPoints = new List<Point3d>();

                // process components in isomodel that want to be split using the processed filter
                List<IsoComponent> comps = new List<IsoComponent>();
                if(filterSet) {
                    // The filter is replaced in place with its parsed form, so the config object
                    // keeps the parsed filter after this call.
                    propConfig.Filter = split.ParseFilter(propConfig.Filter);
                    var specialComps = model.FilterComponents(propConfig);
                    comps.AddRange(specialComps.Where(c => !comps.Contains(c)));
                }

                // process every connection to see if there is a property change for split points
                foreach(var conn in ((IBidirectionalGraph<IsoComponent, Relation<IsoComponent>>)graph).Edges.OfType<Connection<IsoComponent>>() ) {
                    // Only one endpoint is removed per connection, the source when both are
                    // filtered. A filtered component therefore drops out of the list after its
                    // first connection, and only that first connection's source point becomes a
                    // split point for it.
                    if(comps.Contains(conn.Source) || comps.Contains(conn.Target)) {
                        if(comps.Contains(conn.Source)) {
                            comps.Remove(conn.Source);
                        }
                        else {
                            comps.Remove(conn.Target);
                        }

                        // Only the source point of the connection is used, so each connection
                        // gives at most one split point.
                        IsoPoint3d? srcPt = conn.GetSourcePoint(ModelType.Representation);
                        if(srcPt != null && !splitPts.Contains((Point3d)srcPt.Value))
                            // dont add pt if it was already processed
                            splitPts.Add((Point3d)srcPt.Value);
                    }
                    // gets source pt from connection in model - uses representation
                    if(propChgAllowed && !conn.Source.Representation.IsEndConnection() && !conn.Target.Representation.IsEndConnection()) {
                        IsoComponent src = conn.Source;
                        IsoComponent tgt = conn.Target;
                        // split where the configured property changes between the connected components
                        if(Util.IsPropertyChanged(propConfig.PropertyChange, ref src, ref tgt, model)) {
                            IsoPoint3d? srcPt = conn.GetSourcePoint(ModelType.Representation);
                            if(srcPt != null && !splitPts.Contains((Point3d)srcPt.Value)) {
                                splitPts.Add((Point3d)srcPt.Value);
                                propBuildPoints.Add((Point3d)srcPt.Value);
                                // Earlier split points that lie on a connection point of either
                                // component are dropped here, unless they also came from a
                                // property change. Points taken from filtered components can be
                                // removed this way, but property-change points never are.
                                ValidateSplitPoints(splitPts, (Point3d)srcPt.Value, conn.Source, conn.Target, propBuildPoints);
                            }
                        }
                    }
                }

                if (splitPts.Count != 0) {
                    // process the split point and split it
                    var splitPoints = ProcessSplitPoints(model, splitPts);
                    IEnumerable<IsoModel> models = Split(model, splitPoints);
                    if(models != null) {
                        // A split that yields a single model counts as no split, but that model is
                        // still returned rather than the original.
                        if(models.Count() == 1)
                            needSplit = false;
                        return models;
                    }
                }
                else {
                    needSplit = false;
                    _log.Message(LogLevel.Warn, Resources.NoPropertyChangeFoundInModel);
                }
            }
            // at this point no split was done, return original model
            return new IsoModel[] { model };
        }

        private static void CategorizeSplitPoints(
                IsoModel model,
                BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph,
                IEnumerable<Point3d> pts,
                int vertexCount,
                List<Point3d> goodPoints,
                List<Point3d> badPoints) {
            IsoComponent srcComp;
            IsoComponent tgtComp;
            bool isolatedAlone = false;
            foreach(var point in pts) {
                if(BasicIsoModelSplitter.FindSplitPointInInputGraph(model, point, false, out srcComp, out tgtComp, ref isolatedAlone)) {
                    // If there are isolated components, the model is recreated, since the isolated components are
                    // filtered in the graph. THe vertex count will be messed up due to this. So, the counts
                    // are recalculated.
                    if(isolatedAlone) {
                        // graph and vertexCount are local copies, so the recount only affects the
                        // points checked after this one. isolatedAlone is never reset inside the
                        // loop, so once it is set, every later point also triggers the rebuild and
                        // recount.
                        graph = GetGraph(model);
                        // If the rebuilt graph is null the point is dropped, and it goes into
                        // neither list.
                        if(graph == null)
                            continue;
                        vertexCount = graph.Vertices.Count(v =>
                            // pipe run with same start and end coordinate is excluded
                            v.Model is PipeRunComponent &&
                            !v.Model.Start.Point.IsEqualTo(v.Model.End.Point));
                    }
                    var conns = model.FindRelations(RelationType.ConnectsTo, srcComp, tgtComp).OfType<Connection<IsoComponent>>();
                    // A point with no ConnectsTo relation between the found components goes into
                    // neither list, so it is silently discarded.
                    if(conns != null && conns.Count() != 0) {
                        Connection<IsoComponent> conn = conns.FirstOrDefault();
                        // if the split point is fully splitting the model, then add it to list
                        if(IsFullySplit(graph, conn, vertexCount))
                            goodPoints.Add(point);
                        else
                            badPoints.Add(point);
                    }
                }
            }
        }
        
        private static IEnumerable<Point3d> GetExceptPoints(IEnumerable<Point3d> srcPts, IEnumerable<Point3d> subtractPts) {
            // If either list is empty or null, the source sequence itself is returned rather than
            // a copy.
            if(srcPts != null && subtractPts != null && srcPts.Count() > 0 && subtractPts.Count() > 0) {
                List<Point3d> pt = srcPts.ToList();
                foreach(var point in subtractPts) {
                    // Each subtracted point removes only one matching occurrence.
                    if(pt.Contains(point))
                        pt.Remove(point);
                }
                return pt;
            }
            return srcPts;
        }

        private IEnumerable<Point3d> ProcessSplitPoints(IsoModel model, IEnumerable<Point3d> pts) {
            if(model == null || pts == null)
                throw new ArgumentNullException();

            if(pts.Count() == 0)
                return pts;

            List<Point3d> goodPoints = new List<Point3d>();
            List<Point3d> badPoints = new List<Point3d>();

            var graph = GetGraph(model);
            // Without a graph the input points are returned unchecked.
            if(graph == null)
                return pts;

            // this is the graph vertex count
            // pipe run with same start and end coordinate is excluded
            int vertexCount = graph.Vertices.Count(v => v.Model is PipeRunComponent && !v.Model.Start.Point.IsEqualTo(v.Model.End.Point));
            CategorizeSplitPoints(model, graph, pts, vertexCount, goodPoints, badPoints);

            // all split points are good, return them
            if(badPoints.Count == 0)
                return goodPoints;

            // this is the list of point combination to break the model
            IEnumerable<Point3d> splitPoints = null;
            bool good = false;
            List<IEnumerable<Point3d>> goodAlones = new List<IEnumerable<Point3d>>();
            // try to find combinations of the bad split points
            while(
                (
                    (splitPoints = FindPtsCombinationToFullySplitModel(model, badPoints, ref good)) != null
                )
            ) {
                // if nothing is returned from combination
                if(splitPoints.Count() == 0)
                    break;

                // change the bad split points list
                if(good) // if we come to here it means that we have found the split point set that gives an acceptable ratio
                {
                    goodPoints.AddRange(splitPoints);
                    badPoints = badPoints.Except(splitPoints).ToList();
                    // since some more bad split points have been moved to good - check if we are done
                    if(badPoints.Count == 0)
                        return goodPoints;
                }
                else {
                    goodAlones.Add(splitPoints); // combination of split points that do not give acceptable ratio
                    badPoints = badPoints.Except(splitPoints).ToList();
                    if(badPoints.Count == 0)
                        break;
                }
            }
            // Combinations that split the model fully but below the acceptable ratio go back into
            // the bad list, so the preferred-point pass below can retry them.
            badPoints.AddRange(goodAlones.SelectMany(c => c));

            IEnumerable<Point3d> loopPts = GetPointsInLoops(model, ModelType.Representation);
            // Preferred points are only searched among points inside loops, so a model without
            // loops keeps its leftover bad points as they are.
            if(loopPts == null || loopPts.Count() == 0)
                return goodPoints.Union(badPoints);

            IsoSplitConfig split = model.Controller.Config.Settings.Split;
            var prefSplitPts = GetAllPreferredSplitPointFilters(model);
            if(prefSplitPts == null)
                return goodPoints.Union(badPoints);

            // based on the level of preferred split points, check all points that segregate the model well
            int speclevel = prefSplitPts.Count();
            // splitLevel is 1-based for the bound check, and the level index passed below is
            // splitLevel - 1.
            int splitLevel = 0;
            while(
                badPoints.Count > 0
                && (
                    ++splitLevel <= speclevel
                )
            ) {
                var specPts = GetAllHighLevelPreferredSplitPoints(model, split, prefSplitPts, splitLevel - 1);
                // Only preferred points that lie in a loop and are not already bad points are
                // candidates.
                specPts = GetExceptPoints(specPts.Where(pt => loopPts.Contains(pt)).ToList(), badPoints);
                while(
                    (
                        (splitPoints = FindPtsCombinationToFullySplitModel(model, specPts, badPoints)) != null
                    )
                ) {
                    // if nothing is returned from combination, go to the next level
                    if(splitPoints.Count() == 0)
                        break;

                    // If a rejected combination shares a point with the found set, its points are
                    // merged in and removed from the bad list together with the found set.
                    var good1 = goodAlones.FirstOrDefault(cp => cp.Any(p => splitPoints.Contains(p)));
                    goodPoints.AddRange(good1 == null ? splitPoints : splitPoints.Union(good1));
                    // Merging can add points that are already good, so duplicates are removed.
                    goodPoints = goodPoints.Distinct().ToList();
                    if(good1 != null)
                        badPoints = badPoints.Except(splitPoints).Except(good1).ToList();
                    else
                        badPoints = badPoints.Except(splitPoints).ToList();
                    if(badPoints.Count == 0)
                        return goodPoints;
                }
            }

            if(badPoints.Count != 0)
                _log.Message(LogLevel.Warn, Resources.ModelSplitAdditionalPtsNotFoundWarning);

            // Leftover bad points are still returned together with the good ones, so the split
            // goes ahead with them after the warning.
            return badPoints.Count != 0 ? goodPoints.Union(badPoints) : goodPoints;
        }

        private static IEnumerable<Point3d> FindPtsCombinationToFullySplitModel(IsoModel model, IEnumerable<Point3d> pts, ref bool good) {
            bool stop = false;
            IEnumerable<Point3d> foundPts = null;
            // number of points in a combination starts at 2
            int j = 2;
            good = false;
            while(
                !stop // stop when all point are checked
                && j <= pts.Count() // and number of pts combination is not larger than number of pts
            ) {
                // get point combination
                var ptsCombination = GetSplitPointsCombinations(model, j, pts);
                if(ptsCombination != null) {
                    foundPts = GetPrioritizedSplitPoints(model, ptsCombination, ref good);
                    if(foundPts != null) {
                        stop = true;
                        break;
                    }
                }
                // else search to next
                j++;
            }
            // good reflects only the combination size that produced the result.
            return stop ? foundPts : null;
        }

        private static IEnumerable<Point3d> FindPtsCombinationToFullySplitModel(IsoModel model, IEnumerable<Point3d> pts, IEnumerable<Point3d> badPoints) {
            if(model == null || pts == null || badPoints == null)
                throw new ArgumentNullException();

            // check if any of the lists are empty
            if(pts.Count() == 0 || badPoints.Count() == 0) {
                return null;
            }

            bool stop = false;
            IEnumerable<Point3d> foundPts = null;
            // number of points in a combination starts at 2
            int j = 2;
            bool good = false;
            // try with 2 pts, 3 pts, up to all pts
            // with bad list pts and good list pts
            List<IEnumerable<Point3d>> goodAlones = new List<IEnumerable<Point3d>>();
            while(!stop && j <= (pts.Count() + badPoints.Count())) {
                // take i pts from the bad list and j-i pts from the given points
                for(int i = 1; i < j; i++) {
                    int k = j - i;
                    // a combination cannot hold more points than the passed in set
                    if(i <= badPoints.Count() && k <= pts.Count()) {
                        // get the number i point combination from the bad list
                        var ptsCombination1 = GetSplitPointsCombinations(model, i, badPoints);
                        // get the number k point combination from the given points
                        var ptsCombination2 = GetSplitPointsCombinations(model, k, pts);
                        if(ptsCombination1 != null && ptsCombination2 != null) {
                            var combination = CombinePointCombinations(ptsCombination1, ptsCombination2);
                            // Candidates accumulate across sizes, so each round re-ranks all
                            // smaller combinations together with the new ones.
                            goodAlones.AddRange(combination);
                        }
                    }
                }
                foundPts = GetPrioritizedSplitPoints(model, goodAlones, ref good);
                // if we find the combination, then break!
                if(foundPts != null) {
                    stop = true;
                    break;
                }
                j++;
            }
            // no point combination was found
            return stop ? foundPts : null;
        }
        
        /// <summary>
        /// Cartesian product of the two sets. For example, 2 combinations by 3 combinations gives 6
        /// lists, each holding the points of one from each side. An empty side returns the other
        /// side unchanged.
        /// </summary>
        private static IEnumerable<IEnumerable<Point3d>> CombinePointCombinations(IEnumerable<IEnumerable<Point3d>> pts1, IEnumerable<IEnumerable<Point3d>> pts2) {
            if(pts1 == null || pts2 == null)
                throw new ArgumentNullException();

            if(pts1.Count() == 0)
                return pts2;
            if(pts2.Count() == 0)
                return pts1;

            List<IEnumerable<Point3d>> combination = new List<IEnumerable<Point3d>>();

            foreach(var pt1 in pts1) {
                foreach(var pt2 in pts2) {
                    List<Point3d> comb = new List<Point3d>();
                    comb.AddRange(pt1);
                    comb.AddRange(pt2);
                    combination.Add(comb);
                }
            }

            return combination;
        }

        /// <summary>
        /// Picks the split point combination with the highest priority and split ratio
        /// </summary>
        /// <param name="model"></param>
        /// <param name="points"></param>
        /// <param name="good">tells you whether the split ratio of the found combination is acceptable</param>
        /// <returns></returns>
        private static IEnumerable<Point3d> GetPrioritizedSplitPoints(IsoModel model, IEnumerable<IEnumerable<Point3d>> points, ref bool good) {
            if(model == null || points == null) {
                return null;
            }

            var graph = GetGraph(model);
            if(graph == null)
                return null;

            good = false;
            // max will hold value of max separation ...
            double max = 0;

            int priorityLevel = 0;

            IEnumerable<Point3d> retPoints = null;

            // getting loop split pts
            var preferredComps = new int[3];
            var loopSplitPtsRep = GetPointsInLoops(model, ModelType.Representation);

            // This stays true only when no candidate combination contains a loop point, and it
            // changes how loop components are collected.
            bool noLoopPtXitsInPts = true;
            foreach(var pt in points) {
                var points2 = GetExceptPoints(loopSplitPtsRep, pt);
                if(points2.Count() != loopSplitPtsRep.Count()) {
                    noLoopPtXitsInPts = false;
                    break;
                }
            }
            HashSet<IsoComponent> loopComps;
            bool inLoops = FindComponentsInLoops(model, out loopComps, noLoopPtXitsInPts);

            foreach(var dividers in points) {
                // if one of the points is not on the graph, it causes problems
                if(dividers.All(pt => PointInGraph(graph, pt))) {
                    // get the separability ratio
                    SplitRatio ratio = GetSplitRatioWithCombinedPoints(model, dividers, inLoops, loopComps, preferredComps, true);
                    // A zero ratio means the combination does not split the model, so it never
                    // becomes the result.
                    if(Util.FuzzyEqual(ratio.Value, 0))
                        continue;
                    else if(priorityLevel < ratio.Priority) {
                        max = ratio.Value;
                        priorityLevel = ratio.Priority;
                        retPoints = dividers;
                    }
                    else if(max < ratio.Value) {
                        max = ratio.Value;
                        retPoints = dividers;
                    }
                }
            }

            // good is judged on the winning ratio against the configured NoSplitRatio, so a
            // high-priority winner with a low ratio gives good = false.
            if(max >= model.Controller.Config.Settings.System.NoSplitRatio)
                good = true;

            return retPoints;
        }

        /// <summary>
        /// The list is edited in place. Points are matched with exact Point3d equality, so
        /// coordinates that differ only slightly are not treated as shared.
        /// </summary>
        private static void ValidateSplitPoints(List<Point3d> splitPoints,
            Point3d splitPoint,
            IsoComponent isocomp1,
            IsoComponent isocomp2,
            IEnumerable<Point3d> propSplitPoints) {

            List<Point3d> tempPoints = new List<Point3d>();

            //collect points from isocomponent
            foreach(var pt in splitPoints) {
                foreach(IsoPoint3d pt1 in isocomp1.Representation.ConnectionPoints) {
                    //skip all split points
                    //add shared points to exclusive list
                    if(pt != splitPoint && pt == pt1.Point)
                        tempPoints.Add(pt);
                }
                foreach(IsoPoint3d pt1 in isocomp2.Representation.ConnectionPoints) {
                    if(pt != splitPoint && pt == pt1.Point)
                        tempPoints.Add(pt);
                }
            }

            // Points recorded as property-change points are kept even when they are shared.
            IEnumerable<Point3d> tempSplitPoints = tempPoints.Where(item => !propSplitPoints.Contains(item));
            if(tempSplitPoints.Count() != 0) {
                foreach(var pt in tempSplitPoints) {
                    if(splitPoints.Contains(pt))
                        splitPoints.Remove(pt);
                }
            }
        }

        public static IEnumerable<IsoModel> SplitOnSpoolBoundaries(IsoModel model) {
            if(model == null)
                return null;
            SpoolSplitter splitter = new SpoolSplitter(model.Controller);
            return splitter.SplitSpools(model, model.Controller.Config.Settings.Split);
        }

        public static IEnumerable<IsoModel> SplitOnSpoolBySpoolName(IsoModel model) {
            // Components are grouped by the raw spool-number attribute value, and end connections
            // are left out.
            var SPOOL_NUMBER = IsoAttribute.SpoolNumber.ToString();
            // get the components that have a spool number, excluding end connections, grouped by spool number
            var compsWithSpoolNumber = (from comp in model.Components
                                        where comp.Model.Attributes.AllKeys.Contains(SPOOL_NUMBER)
                                        select comp).Where(c => !c.Model.IsEndConnection()).GroupBy(c => c.Model.Attributes[SPOOL_NUMBER]);
            if(compsWithSpoolNumber.Count() == 0) {
                // A model with no spool numbers cannot be split this way, so this throws instead
                // of returning the model.
                throw new Exception("Spool number is empty.");
            }

            // create a spool object for each spool number group
            Spools spools = new Spools();
            // Count and ElementAt re-run the grouping query on every iteration.
            for(int i = 0; i < compsWithSpoolNumber.Count(); i++) {
                var group = compsWithSpoolNumber.ElementAt(i);
                // if all components in a group are connectors, dont create a spool for them
                if(group.All(c => Util.IsConnector(c.Model)))
                    continue;
                // The group index is used as the spool id, so groups skipped as connector-only
                // leave gaps in the ids.
                Spool spool = new Spool(i);
                foreach(var item in group) {
                    spool.Add(item);
                }
                spools.Items.Add(spool);
            }

            // spools are identified, now zoom based on spool no
            var models = BasicIsoModelSplitter.SpoolSplit(model, spools);
            // Counts the resulting models whose components are not fully connected. Any such model
            // aborts the whole split with an exception.
            var checkGraph = models.Select(c => c.CheckComponentConnections(RelationType.All)).Count(c => !c);
            if(checkGraph > 0) {
                throw new Exception(Resources.SpoolComponentsNotConnected);
            }
            return models;
        }

        #region static methods

        public static IEnumerable<Point3d> GetSplitPointsOnSpoolBoundaries(IsoModel model, IsoSplitConfig config) {
            SpoolSplitter splitter = new SpoolSplitter(model.Controller);
            // When spool identification is off, null is passed in, and the result then depends on
            // how GetSplitPointsFromSpools treats null.
            Spools spools = config.Auto.IdentifySpools ? splitter.IdentifySpools(model, config, false) : null;

            var splitPoints = SpoolSplitter.GetSplitPointsFromSpools(spools, model);

            if(splitPoints == null)
                return null;
            List<Point3d> pts = new List<Point3d>();
            // The points are copied into a new list, so callers get a materialized list.
            pts.AddRange(splitPoints);
            return pts;
        }

        #endregion
    }
}
