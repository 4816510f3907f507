/*
 * Groups the components of a piping isometric model into spools, units of connected components
 * that are kept together. IdentifySpools runs the pipeline. It orders the components by walking
 * the connection graph, cuts over-long pipes, builds the exclusion list, then orders the
 * components again. It then fills spools greedily, and when a spool breaks its rule it falls back
 * to a preferred split point. Several clean-up and verification passes follow before the spools
 * are numbered and named. The per-call state (exclusions, the lone-pipe flag, delayed messages) is
 * reset or rebuilt inside IdentifySpools, while the two static connector dictionaries are shared
 * by every instance. SplitSpools turns the identified spools into separate models.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.DataObjects;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Properties;
using QuikGraph;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// The class is not partial, so members used here but not declared here (_log, _compTable,
    /// Controller, GetDataTable, DoesEndTypeMatch, IsDynamicBranch, ExceptSplitPoints,
    /// GetPreferredSplitPointsByFilter) come from SplitterBase or its bases.
    /// </summary>
    public class SpoolSplitter : SplitterBase
    {
        /// <summary>
        /// Components kept out of every spool. GetExclusionList rebuilds this list on each
        /// IdentifySpools call. PrepareComponentList, GetBranch, WalkThroughComponentGraph,
        /// VerifySpools and the final IdentifyMaxPipeLengthAsSpools flag all read it.
        /// </summary>
        private IEnumerable<IsoComponent> _exclusions;

        /// <summary>
        /// True when, in OnSize mode, the user's maximum pipe length is zero or larger than the
        /// largest size limit. While it is set, a spool that breaks the size limits is still
        /// accepted if it is a lone pipe (see VerifyPipeLength).
        /// </summary>
        private bool _specialMaxPipeLength;

        /// <summary>
        /// Error messages keyed by pipe component. They are held back until spool names are
        /// assigned, so that LogDelayedErrorMessages can format them with the spool number.
        /// </summary>
        private Dictionary<IsoComponent, string> _delayedErrLogMsgs;

        /// <summary>
        /// Gates the max-pipe-length warning in SplitLongPipes and the over-weight error in
        /// VerifyWeight.
        /// </summary>
        public bool LogMessages { get; set; }

        /// <summary>
        /// A new instance starts with the lone-pipe flag off and no delayed messages. _exclusions
        /// stays null until GetExclusionList runs.
        /// </summary>
        public SpoolSplitter(Autodesk.ZenlaTro.Iso.Core.Controller controller) : base(controller)
        {
            _specialMaxPipeLength = false;
            _delayedErrLogMsgs = new Dictionary<IsoComponent, string>();
        }


        /// <summary>
        /// Rebuilds the two static dictionaries keyed by pipe Id. The start dictionary gets any
        /// Connector found at the pipe's start point. The end dictionary gets the Connector at the
        /// end point only when that connector's other side is not a pipe, or is a pipe attached
        /// through one of its dynamic connection points. Returns without touching the dictionaries
        /// when either argument is null.
        /// </summary>
        private void CachePipeConnectorToDic(IsoModel model, List<IsoComponent> compList)
        {
            if (model == null || compList == null)
                return;

            if (PipeConnectorStartDic.Count > 0)
            {
                PipeConnectorStartDic.Clear();
            }

            if (PipeConnectorEndDic.Count > 0)
            {
                PipeConnectorEndDic.Clear();
            }

            // Only pipe components are examined, and each later lookup is by the pipe's own start
            // and end point names.
            var complist_pipes = compList.Where(c => c.Model is Pipe).ToList();

            foreach (var isoPipe in complist_pipes)
            {
                var pipe = isoPipe.Model as Pipe;
                if (pipe == null)
                    continue;

                // connAll is a lazy query over this pipe's connections whose target is a
                // Connector. Both FirstOrDefault calls below evaluate it again.
                var connAll = model.FindConnections(isoPipe).Where(c => c.Target.Model is Connector);

                // Get connect information for Start Point
                var conn = connAll.FirstOrDefault(c => c.SourcePointName == pipe.Start.Name);
                // When two pipes share an Id, the first one recorded keeps the entry.
                if (conn != null && !PipeConnectorStartDic.ContainsKey(isoPipe.Id))
                {
                    var conntor = conn.Target.Model as Connector;
                    if (conntor != null)
                    {
                        PipeConnectorStartDic.Add(isoPipe.Id, conntor);
                    }
                }

                // Get connect information for End Point
                conn = connAll.FirstOrDefault(c => c.SourcePointName == pipe.End.Name);

                if (conn != null)
                {
                    var conntor = conn.Target.Model as Connector;
                    if (conntor != null)
                    {
                        // Looks at the connector's own connections to find what lies beyond it.
                        var conns = model.FindConnections(conn.Target);
                        // Takes the first connection from the connector whose target is not this
                        // pipe. Any further connections are ignored.
                        var connOtherSide = conns.FirstOrDefault(c => c.Target != isoPipe); // only one connect except the pipe

                        if (connOtherSide != null)
                        {
                            var model_otherSide = connOtherSide.Target.Model;
                            // The end connector is cached when the far side is a non-pipe
                            // component. When the far side is a pipe, it is cached only if the
                            // connector meets that pipe at a dynamic connection point.
                            if (!(model_otherSide is Pipe) || model_otherSide.DynamicConnectionPoints.Any(p => p.Name == connOtherSide.TargetPointName))
                            {
                                if (!PipeConnectorEndDic.ContainsKey(isoPipe.Id))
                                {
                                    PipeConnectorEndDic.Add(isoPipe.Id, conntor);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills _exclusions in this order: filter matches, then end connections and blind flanges,
        /// then welds, then existing components. Throws ArgumentNullException when the model or
        /// config is null.
        /// </summary>
        void GetExclusionList(IsoModel model, SpoolSplitConfig config)
        {
            if (model == null || config == null)
                throw new ArgumentNullException();

            var exclusions = new List<IsoComponent>();

            // In OnPropertyChange mode the user's exclusion filter is ignored. End connections,
            // blind flanges, welds and existing components are still excluded.
            if (!string.IsNullOrEmpty(config.Exclusions.Filter) && config.SpoolSplitMethod != SpoolSplitMethod.OnPropertyChange)
            {
                exclusions.AddRange(model.FilterComponents(config.Exclusions));
            }

            foreach (var isocomp in model.Components)
            {
                if (Util.IsEndConnection(isocomp.Model))
                {
                    exclusions.Add(isocomp);
                }
                else if (Util.IsBlindFlange(isocomp.Model))
                {
                    exclusions.Add(isocomp);
                }
                else if (Util.IsWeld(isocomp.Model) && exclusions.Where(c => c.Model.GetConnectionPoints().Contains(isocomp.Model.Start.Point, Point3dComparer.Default)).Count() == 2)
                {
                    exclusions.Add(isocomp);
                }
            }

            var existing_comps = Util.GetExistingComponents(model);
            if (existing_comps != null)
            {
                // Existing components are appended only if not already present, so none of them is
                // listed twice.
                exclusions.AddRange(existing_comps.Where(comp => !exclusions.Contains(comp)));
            }
            _exclusions = exclusions;
        }

        /// <summary>
        /// Cuts a pipe into pieces of maxLength, measured from point toward the far end, until what
        /// remains is no longer than maxLength. Example: a 25-long pipe with maxLength 10, cut from
        /// its start, gives splits at 10 and 20, leaving pieces 10, 10 and 5. Returns false as soon
        /// as a split cannot be made. Pieces cut before that failure stay in the model.
        /// </summary>
        static bool SplitLongPipe(IsoModel model, IsoComponent isopipe, Point3d point, double maxLength)
        {
            var fromPoint = point;
            // The loop reads the length of whatever isopipe currently refers to. The fuzzy check
            // stops a piece that is within tolerance of maxLength from being cut again.
            while (isopipe.Model.Length > maxLength && !Util.FuzzyEqual(isopipe.Model.Length, maxLength))
            {
                var geopipe = isopipe.Model;
                // The walk direction runs from fromPoint toward the opposite end. fromPoint is
                // compared exactly with the start point, so any other value makes the start point
                // the target.
                var toPoint = geopipe.Start.Point == fromPoint ? geopipe.End.Point : geopipe.Start.Point;

                var vector = fromPoint.GetVectorTo(toPoint);
                vector = vector.GetNormal();
                // The cut point lies maxLength along the unit vector from fromPoint.
                var splitpoint = fromPoint.Add(vector.MultiplyBy(maxLength));
                var connconf = model.Controller.Config.Settings.Split.Spool.Connector;
                var splitcomp = BasicIsoModelSplitter.SplitAtTheMiddleOfPipe(model, isopipe, splitpoint, ModelType.Geometric, connconf);
                if (splitcomp == null)
                {
                    return false;
                }

                // If the piece still referenced as the original pipe is now exactly maxLength, the
                // leftover is the new component, so the loop continues on that. Otherwise isopipe
                // already refers to the leftover.
                if (Util.FuzzyEqual(geopipe.Length, maxLength))
                {
                    isopipe = splitcomp;
                }
                fromPoint = splitpoint;
            }
            return true;
        }

        /// <summary>
        /// Cuts every eligible pipe in the ordered list that is longer than the effective maximum.
        /// It always returns true, and failed cuts are only logged. A maximum of zero means no
        /// cutting in every mode. In OnSize mode it also decides whether lone long pipes may exceed
        /// the size limits.
        /// </summary>
        private bool SplitLongPipes(IsoModel model, List<IsoComponent> compList, IsoSplitConfig config)
        {
            double maxPipeLength = config.Spool.MaxPipeLength;

            if (config.Spool.SpoolSplitMethod == SpoolSplitMethod.OnSize)
            {
                if (Util.FuzzyZero(maxPipeLength))
                {
                    _specialMaxPipeLength = true; // maximum pipe length not specified by user then when the spool is too long due to bends, the pipe will be cut
                    return true;
                }
                // The smaller of MaxPipeLength and the largest size limit is used only to detect a
                // MaxPipeLength larger than the largest limit. Example: MaxPipeLength 12 with
                // limits {3, 2, 10} gives 10, which differs from 12, so the warning is logged, the
                // flag is set and cutting still uses 12.
                maxPipeLength = Math.Min(maxPipeLength, config.Spool.SizeLimits.Max());
                if (!Util.FuzzyEqual(maxPipeLength, config.Spool.MaxPipeLength))
                {
                    if (LogMessages)
                        _log.Message(LogLevel.Warn, Resources.SpoolMaxPipeLengthTooLongWarning);
                    _specialMaxPipeLength = true;
                    maxPipeLength = config.Spool.MaxPipeLength;
                }
            }
            else
            {
                if (Util.FuzzyZero(maxPipeLength))
                    return true;
            }

            for (int i = 0; i < compList.Count; i++)
            {
                var component = compList[i];
                // Skipped: non-pipes, pipes already at or under the maximum, existing pipes,
                // FixedPipe components and reference-dimension components.
                if (!(component.Model is Pipe) || Util.FuzzyEqual(component.Model.Length, maxPipeLength) || component.Model.Length <= maxPipeLength || ((Pipe)component.Model).Existing || component.Model is FixedPipe || Util.IsReferenceDimensionStuff(component.Model))
                    continue;

                var isSource = false;
                var isTarget = false;
                IsoComponent connectedComponent = null;
                IsoComponent connectedComponentTarget = null;
                // Scans backward through the ordered list for the nearest earlier component with a
                // relation to this pipe in either direction.
                for (int j = 1; j <= i; j++) //search the source connect point
                {
                    connectedComponent = compList[i - j];
                    if (model.FindRelations(component, connectedComponent).Count() != 0 || model.FindRelations(connectedComponent, component).Count() != 0)
                    {
                        isSource = true;
                        break;
                    }
                }
                if (!isSource)
                    connectedComponent = null;

                // The backward neighbour is stashed so that a forward neighbour, when one exists,
                // takes priority over it.
                connectedComponentTarget = connectedComponent;
                // Scans forward for the nearest later component related to this pipe.
                for (int j = 1; j + i < compList.Count; j++) //search the dest connect point
                {
                    connectedComponent = compList[i + j];
                    if (model.FindRelations(component, connectedComponent).Count() != 0 || model.FindRelations(connectedComponent, component).Count() != 0)
                    {
                        isTarget = true;
                        break;
                    }
                }
                if (!isTarget)
                    connectedComponent = null;

                if (connectedComponent == null)
                    connectedComponent = connectedComponentTarget;

                // By default the cutting starts from the pipe's start point.
                Point3d splitPoint = (Point3d)component.Model.Start;
                if (connectedComponent != null)
                {
                    var fpoint = Util.FindConnectionPoint(model, component, connectedComponent, ModelType.Geometric);
                    // When the pipe's connection point to the chosen neighbour cannot be found,
                    // the pipe is left uncut.
                    if (fpoint == null || !fpoint.HasValue)
                        continue;
                    // With a neighbour on only one side, the cutting starts from the end away from
                    // that connection, so the short remainder ends up at the connected end. With
                    // neighbours on both sides it starts from the start point.
                    if (isSource != isTarget)
                        splitPoint = (fpoint.Value.IsEqualTo(splitPoint) ? (Point3d)component.Model.End : splitPoint);
                }

                if (!SplitLongPipe(model, component, splitPoint, maxPipeLength))
                {
                    _log.MessageFormat(LogLevel.Error, Resources.SplitLongPipeError, component.Model.Length);
                }
            }
            return true;
        }

        /// <summary>
        /// Lone-pipe rule. It applies only to spools whose components, ignoring welds and olets,
        /// are a single pipe, and returns false for any other spool. The pipe passes when it is no
        /// longer than MaxPipeLength within tolerance, or always when MaxPipeLength is zero.
        /// </summary>
        private bool VerifyPipeLength(SpoolSplitConfig spoolConfig, Spool spool, bool saveErrMsgs)
        {
            var comps = spool.Components.Where(comp => !Util.IsWeld(comp.Model) && !Util.IsOlet(comp.Model));
            if (comps.Count() == 1 && comps.First().Model is Pipe)
            {
                if (Util.FuzzyZero(spoolConfig.MaxPipeLength))
                    return true;
                var isoPipe = comps.First();
                var pipe = (Pipe)isoPipe.Model;
                // With saveErrMsgs set, a pipe longer than the largest size limit queues a
                // SpoolSizeExceeded message. The entry for a pipe is overwritten, not added twice.
                if (saveErrMsgs && pipe.Length > spoolConfig.SizeLimits.Max() && !Util.FuzzyEqual(pipe.Length, spoolConfig.SizeLimits.Max()))
                {
                    if (_delayedErrLogMsgs.ContainsKey(isoPipe))
                        _delayedErrLogMsgs[isoPipe] = Resources.SpoolSizeExceeded;
                    else
                        _delayedErrLogMsgs.Add(isoPipe, Resources.SpoolSizeExceeded);
                }
                return pipe.Length < spoolConfig.MaxPipeLength || Util.FuzzyEqual(pipe.Length, spoolConfig.MaxPipeLength);
            }
            return false;
        }

        /// <summary>
        /// Checks the spool against the configured split method after a component has been added.
        /// OnWeight uses VerifyWeight. OnSize accepts a spool outside the size limits only through
        /// the lone-pipe rule when _specialMaxPipeLength is set. OnPropertyChange compares the last
        /// two components. Every other case passes.
        /// </summary>
        private bool VerifySpoolOnCriteria(IsoModel model, SpoolSplitConfig spoolConfig, Spool spool)
        {
            if (spoolConfig.SpoolSplitMethod == SpoolSplitMethod.OnWeight)
            {
                if (!VerifyWeight(spoolConfig, spool))
                    return false;
            }
            else if (spoolConfig.SpoolSplitMethod == SpoolSplitMethod.OnSize)
            {
                // Passing true here queues the size-exceeded message for lone pipes seen while the
                // spools are being built.
                if (!spool.WithinSizeLimit(spoolConfig.SizeLimits))
                    return _specialMaxPipeLength && VerifyPipeLength(spoolConfig, spool, true);
            }
            else if (spoolConfig.SpoolSplitMethod == SpoolSplitMethod.OnPropertyChange)
            {
                if (!string.IsNullOrEmpty(spoolConfig.PropertyChange) && !spool.Empty)
                {
                    var count = spool.Components.Count;
                    // A single component cannot show a property change, so it always passes.
                    if (count == 1)
                        return true;
                    var comp1 = spool[count - 2];
                    var comp2 = spool[count - 1];

                    // IsPropertyChanged takes both components by reference and may replace them.
                    // Its result is used only if both returned components are still in this spool;
                    // otherwise the spool passes.
                    var propertyChanged = Util.IsPropertyChanged(spoolConfig.PropertyChange, ref comp1, ref comp2, model);

                    if (spool.Contains(comp1) && spool.Contains(comp2))
                        return !propertyChanged;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the ordered list of split-point filters that AddComponentsToSpools tries in
        /// priority order. With MinimizeFieldWelds it keeps the user's order but makes sure the
        /// first two default filters are both present, with the first ahead of the second. Every
        /// default filter missing from the list is then appended at the end. Requires
        /// DefaultSplitPoints to hold at least two entries when MinimizeFieldWelds is set.
        /// </summary>
        private static IEnumerable<PreferredSplitPoint> PreparePreferredSplitPoints(IsoSplitConfig config)
        {
            var plist = new List<PreferredSplitPoint>();
            if (config.Spool.MinimizeFieldWelds)
            {
                int start = -1;
                int end = -1;
                var first_filter = config.DefaultSplitPoints[0].Filter;
                var second_filter = config.DefaultSplitPoints[1].Filter;
                for (int i = 0; i < config.SplitPoints.Count(); i++)
                {
                    // Filters are matched case-insensitively. If the same filter appears more than
                    // once, the last index is kept.
                    if (string.Compare(config.SplitPoints[i].Filter, first_filter, true) == 0)
                    {
                        start = i;
                    }
                    else if (string.Compare(config.SplitPoints[i].Filter, second_filter, true) == 0)
                    {
                        end = i;
                    }
                    plist.Add(new PreferredSplitPoint() { Filter = config.SplitPoints[i].Filter});
                }
                if (start != -1 && end != -1)
                {
                    // Example: [X, D2, Y, D1] gives start 3 and end 1. D1 is removed from index 3
                    // and inserted at index 1, giving [X, D1, D2, Y].
                    if (start > end)
                    {
                        var point = plist[start];
                        plist.RemoveAt(start);
                        plist.Insert(end, point);
                    }
                }
                else
                {
                    if (end == -1)
                    {
                        // A missing second default filter goes right after the first one, or at
                        // the front if the first is also missing. Example: [X] becomes [D2, X],
                        // and then [D1, D2, X] below.
                        plist.Insert(start == -1 ? 0 : start + 1, new PreferredSplitPoint() { Filter = second_filter });
                    }
                    if (start == -1)
                    {
                        plist.Insert(0, new PreferredSplitPoint() { Filter = first_filter });
                    }
                }
            }
            else
            {
                foreach (var point in config.SplitPoints)
                {
                    plist.Add(new PreferredSplitPoint() { Filter = point.Filter });
                }
            }
            foreach (var point in config.DefaultSplitPoints)
            {
                if (!plist.Any(p => string.Compare(p.Filter, point.Filter, true) == 0))
                {
                    plist.Add(new PreferredSplitPoint() { Filter = point.Filter });
                }
            }
            return plist;
        }

        /// <summary>
        /// Turns each filter into the model points it selects, after removing points rejected by
        /// ExceptSplitPoints. Filters that yield no points are dropped, and the order of the result
        /// is the split priority.
        /// </summary>
        private static IEnumerable<List<Point3d>> GetPreferredSplitPoints(IsoModel model)
        {
            var config = model.Controller.Config.Settings.Split;
            var spoint = new List<List<Point3d>>();
            var splitPoints = PreparePreferredSplitPoints(config);
            foreach (var point in splitPoints)
            {
                var typelist = GetPreferredSplitPointsByFilter(model, config, point, ModelType.Geometric);
                var temp = ExceptSplitPoints(model, typelist);
                if (temp.Count() != 0)
                {
                    spoint.Add(temp.ToList());
                }
            }
            return spoint;
        }


        /// <summary>
        /// Collects a branch from compList. It starts at isocomp and then takes, in list order,
        /// each later component that connects to the last component taken, skipping nonbranchcomp
        /// and excluded components. Returns null when the list or isocomp is null, or when isocomp
        /// is not in the list. The walk depends on compList being in graph order.
        /// </summary>
        private IEnumerable<IsoComponent> GetBranch(IsoModel model, IEnumerable<IsoComponent> compList, IsoComponent isocomp, IsoComponent nonbranchcomp)
        {
            // It is assumed that the comp List is having the components in sorted order

            if (compList == null || isocomp == null || !compList.Contains(isocomp))
                return null;

            var branch = new List<IsoComponent>();

            bool isBranchStart = false;

            foreach (var comp in compList)
            {
                if (!isBranchStart)
                {
                    if (comp == isocomp)
                    {
                        isBranchStart = true;
                        branch.Add(comp);
                    }
                }
                else
                {
                    // A component is joined only if it connects to the most recently added one, so
                    // the branch grows as a chain.
                    var scomp = branch.Last();

                    IEnumerable<IsoComponent> relcomps = model.FindRelated(RelationType.ConnectsTo, scomp);
                    if (relcomps.Contains(comp) && comp != nonbranchcomp)
                    {
                        if (_exclusions != null && _exclusions.Contains(comp))
                            continue;
                        branch.Add(comp);
                    }
                }
            }
            return branch;
        }

        /// <summary>
        /// Keeps the longest leading part of the branch whose combined bounding box has no side
        /// over one tenth of MaxPipeLength. Example: a MaxPipeLength of 6000 gives a limit of 600,
        /// and the first component that makes the box exceed 600 ends the result, with that
        /// component left out. A MaxPipeLength of zero gives a limit of zero.
        /// </summary>
        private static IEnumerable<IsoComponent> UpdateBranchOnSizeLimit(IEnumerable<IsoComponent> branch, SpoolSplitConfig config)
        {
            var maxsize = config.MaxPipeLength / 10; // 10% of config.MaxPipeLength
            Extents3d extents = new Extents3d();
            var comps = new List<IsoComponent>();
            foreach (var comp in branch)
            {
                extents.AddExtents(Util.GetComponentExtents(comp.Model));
                var size = Util.GetSortedExtentsArray(extents);
                if (size.Max() > maxsize)
                    return comps;
                comps.Add(comp);
            }
            return comps;
        }

        /// <summary>
        /// Fills spools from the ordered list. The main run is taken from the front of the list one
        /// component at a time, and at each step the single-component overload does the add, verify
        /// and split work. After a component is placed, the still-unplaced components connected to
        /// it are added as side branches. Returns null when the input is empty or a main-run step
        /// fails. The open spool is returned through spool, so the caller must add it.
        /// </summary>
        Spools AddComponentsToSpools(IsoModel model, IEnumerable<IsoComponent> complst, SpoolSplitConfig spoolConfig, ref Spool spool)
        {
            // Spools returned by this function may not be verified for their size limits
            if (complst == null || complst.Count() == 0)
                return null;

            // A fresh Spools collection is built, and the preferred split points are worked out
            // once per call.
            var allspools = new Spools();
            var preferredPoints = GetPreferredSplitPoints(model);

            var compList = new List<IsoComponent>(complst);
            IsoComponent isocomp = null;
            do
            {

                isocomp = compList[0];
                // continue in a do-while goes straight to the loop test without removing anything
                // from compList.
                if (spool.Contains(isocomp) || allspools.Contains(isocomp) || allspools.ExcludedComps.Contains(isocomp))
                    continue;

                // The list size before the step shows whether the component was used or put back
                // at the front.
                var listCount = compList.Count;
                // If 'isocomp' is end connection (TAP welds when being existing on their own)
                // then the while loop terminates immediately and 'isocomp' is still the first
                // component which is going to be added to the next spool and so the loop arrives
                // here again and creates more spools from the TAP welds.
                if (!AddComponentsToSpools(model, isocomp, false, compList, spoolConfig, preferredPoints, allspools, ref spool))
                    return null;

                // An empty spool here means the previous spool was just closed, so the loop goes
                // back and retries from the front of the list.
                if (spool.Empty)
                    continue;

                if (compList.Count() == 0)
                    return allspools;

                // If the list did not shrink, nothing was placed, so branch handling is skipped.
                if (listCount <= compList.Count)
                    continue;

                // Candidates are the components connected to the component just placed that have
                // not been placed yet.
                var spCompList = model.FindRelated(RelationType.ConnectsTo, isocomp).Where(comp => { return compList.Contains(comp); })
                    .ToList();
                var branchcs = spCompList.Where(isoc => IsAddOn(isoc) == false).ToList();
                // The first non-add-on candidate that is also the next item in the list is
                // dropped, because the main run will reach it anyway. This happens only while more
                // than one item remains.
                for (int i = 0; i < branchcs.Count; i++)
                {
                    if (compList.Count() > 1 && compList[0] == branchcs[i])
                    {
                        branchcs.RemoveAt(i);
                        break;
                    }
                }
                // Add-on fittings are moved to the front so they are attached before any other
                // branch.
                branchcs.InsertRange(0, spCompList.Where(isoc => IsAddOn(isoc)));
                for (int i = 0; i < branchcs.Count; i++)
                {
                    var comp = branchcs[i];
                    if (spool.Contains(comp) || allspools.Contains(comp) || allspools.ExcludedComps.Contains(comp))
                        continue;

                    var branch = GetBranch(model, compList, comp, isocomp);

                    // Checking if the branch is exceeding the size limits based on max pipe length
                    branch = UpdateBranchOnSizeLimit(branch, spoolConfig);

                    // Some of the branches may not have been processed because branch
                    // ends on an existing component.
                    foreach (var _comp in branch)
                    {
                        // Branch components are added with otherbranch set. The first one that
                        // does not fit stops that branch, and the rest stay in compList for the
                        // main run.
                        if (!AddComponentsToSpools(model, _comp, true, compList, spoolConfig, preferredPoints, allspools, ref spool))
                            break;
                    }
                }
            }
            while (compList.Count() > 0);
            return allspools;
        }

        /// <summary>
        /// True only for Fitting components that are flagged as add-ons.
        /// </summary>
        private static bool IsAddOn(IsoComponent isoc)
        {
            var fitting = isoc.Model as Fitting;
            if (fitting == null)
                return false;
            return fitting.IsAddOn;
        }

        /// <summary>
        /// Places one component. It is added to the current spool, or to a new spool when it does
        /// not connect to the current one, and is removed from compList. If the spool then breaks
        /// its rule, the component is taken out again and put back at the front of compList. A
        /// split is then made: a new spool under OnPropertyChange, otherwise at the best preferred
        /// split point. Returns false when a branch component does not fit, when the spool is
        /// empty, or when no preferred split point is found.
        /// </summary>
        bool AddComponentsToSpools(IsoModel model, IsoComponent isocomp, bool otherbranch, List<IsoComponent> compList, SpoolSplitConfig spoolConfig, IEnumerable<List<Point3d>> preferredPoints, Spools spools, ref Spool spool)
        {
            // Records the component's open ends and end-connection points, so
            // GetSplitPointsFromSpools does not report them as splits.
            AddToExcludedPointList(model, spools, isocomp);

            if (!IsCompConnectedToSpool(model, isocomp, spool, spoolConfig))
            {
                // Branch components never open a new spool. The caller stops that branch instead.
                if (otherbranch)
                    return false;
                spool = CreateNewSpool(spool, spools);
            }

            spool.Add(isocomp);
            compList.Remove(isocomp);

            // Direction changes are checked only on the main run. Branch components are checked
            // against the split-method criteria only.
            if (otherbranch || VerifyDirectionChanges(model, spoolConfig, spool))
            {
                if (VerifySpoolOnCriteria(model, spoolConfig, spool))
                    return true;
            }

            // Rollback: the component leaves the spool and goes back to the front of compList, so
            // it is tried first in the next spool.
            spool.Remove(isocomp, true);
            compList.Insert(0, isocomp);

            // In OnPropertyChange mode a failure just closes the spool at this point, with no
            // search for a preferred split point.
            if (spoolConfig.SpoolSplitMethod == SpoolSplitMethod.OnPropertyChange)
            {
                if (otherbranch)
                    return false;
                else
                    spool = CreateNewSpool(spool, spools);
                return true;
            }

            if (spool.Empty)
            {
                _log.MessageFormat(LogLevel.Error, Resources.SpoolSplitRuleBrokenError);
                return false;
            }

            IsoComponent lastValidComp = null;
            var done = false;
            var _break = false;

            // Preferred point lists are tried in priority order. Within a list the spool is
            // scanned from its last component backward, and the first component touching a point
            // in that list decides the split; every other list is then skipped.
            foreach (var plist in preferredPoints)
            {
                if (_break)
                    break;

                for (int i = spool.Components.Count - 1; i >= 0 && !_break; i--)
                {
                    var comp = spool[i];
                    var connpts = plist.Where(pt => comp.Model.GetConnectionPoints().Contains(pt));
                    if (connpts.Count() != 0)
                    {
                        lastValidComp = comp;
                        _break = true;
                        // If the matched point is already one of the spool's end points, done
                        // stays false and the split falls right after that component.
                        if (spool.EndPoints.Select(pt => pt.First).Where(pt => connpts.Contains(pt)).Count() != 0)
                        {
                            if (spool.Components.Count != 1 && i == 0)
                            {
                                continue;
                            }
                            done = false;
                            break;
                        }
                        // For a point inside the spool, done tells whether the component across
                        // the point comes earlier in the spool. If it does, the point faces the
                        // start of the spool, so the matched component must also leave. Example:
                        // in spool [A, B, C] with the point on C (i=2) shared with B (j=1), done
                        // is true and C moves out.
                        foreach (var pt in connpts)
                        {
                            var conncomp = Util.OnConnectionPointFindConnectedComponent(model, comp, pt);

                            if (conncomp != null)
                            {
                                if (spool.Components.Contains(conncomp))
                                {
                                    for (int j = 0; j < spool.Components.Count(); j++)
                                    {
                                        if (spool[j] == conncomp)
                                        {
                                            done = j < i;
                                            break;
                                        }
                                    }
                                    break;
                                }
                                else
                                {
                                    done = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (!_break)
            {
                _log.MessageFormat(LogLevel.Error, Resources.SpoolSplitPointsNotFoundError);
                return false;
            }

            // Components after lastValidComp are moved back one by one. Each goes to the front of
            // compList, so their original order is kept.
            while (spool[spool.Components.Count - 1] != lastValidComp)
            {
                compList.Insert(0, spool[spool.Components.Count - 1]);
                spool.RemoveLast(true);
            }

            if (done)
            {
                compList.Insert(0, spool[spool.Components.Count - 1]);
                spool.RemoveLast(true);
            }
            // The trimmed spool is closed and a new, empty one becomes current.
            spool = CreateNewSpool(spool, spools);
            return true;
        }

        /// <summary>
        /// Identifies the spools of a model and returns null on failure. A model already marked as
        /// a spool becomes one spool holding all its components. Otherwise components are ordered,
        /// long pipes are cut, exclusions and connector caches are rebuilt, and the list is ordered
        /// again. Spools are then filled, the post-passes run, the spools are renumbered and named,
        /// and welds at spool ends are cleared. When names are set, the naming offset in the config
        /// grows by the spool count, so later calls continue the numbering.
        /// </summary>
        public Spools IdentifySpools(IsoModel model, IsoSplitConfig config, bool setSpoolNumbers = false)
        {
            var spoolNumberConfig = config.Spool.SpoolNameFormat.SpoolNumber;
            if (model.Spool)
            {
                var sps = new Spools();
                var sp = new Spool(model.SpoolNumber);
                foreach (var _comp in model.Components)
                    sp.Add(_comp);
                sps.Items.Add(sp);
                if (setSpoolNumbers && spoolNumberConfig != null)
                {
                    var spoolName = spoolNumberConfig.Name;
                    if (!string.IsNullOrEmpty(spoolName))
                        AssignSpoolNames(model, sps, spoolName);
                }
                return sps;
            }

            // A model with no PipeRunComponent has nothing to spool.
            if (model.Components.Count(c => c.Model is PipeRunComponent) == 0)
                return null;

            _specialMaxPipeLength = false;
            _delayedErrLogMsgs.Clear();

            // The parsed exclusion filter is written back into the config, so the config is
            // changed by this call.
            config.Spool.Exclusions.Filter = config.ParseFilter(config.Spool.Exclusions.Filter);
            // This first ordering uses whatever _exclusions holds at this point. It is only used
            // to find pipe neighbours while cutting.
            List<IsoComponent> compList = PrepareComponentList(model);


            if (compList != null && compList.Count() != 0)
            {
                if (!SplitLongPipes(model, compList, config))
                {
                    return null;
                }
                GetExclusionList(model, config.Spool);

                CachePipeConnectorToDic(model, compList);
                // The list is ordered again because cutting added pipe pieces and the exclusions
                // are now current for this call.
                compList = PrepareComponentList(model);
            }

            if (compList == null || compList.Count() == 0)
            {
                if (_exclusions == null || _exclusions.Count() == 0)
                {
                    _log.Message(LogLevel.Debug, Resources.SpoolIdentificationFailedError);
                }
                return null;
            }

            // The component table built here is where GetComponentWeight reads weights.
            _compTable = GetDataTable(model);

            var spool = new Spool(1);

            // Spool numbers start at 1, and CreateNewSpool numbers each following spool one past
            // the current count.
            var spools = AddComponentsToSpools(model, compList, config.Spool, ref spool);
            if (spools == null)
            {
                _log.MessageFormat(LogLevel.Error, Resources.SpoolIdentificationFailedError);
                return spools;
            }

            // The last spool is still open after filling, so it is added here if it has anything
            // in it.
            if (spool != null && !spool.Empty)
                spools.Items.Add(spool);

            // Records the count so that spools are renumbered only if a post-pass removed or
            // merged some.
            var loopTill = spools.Items.Count;

            // ExcludedComps is replaced by this call's exclusion list.
            spools.ExcludedComps.Clear();
            if (_exclusions != null && _exclusions.Count() > 0)
                spools.ExcludedComps.AddRange(_exclusions);

            // The order matters. Lone weld spools are folded in first, then overflow merges run,
            // then pulled-pipe groups are gathered, and the size check runs last against the
            // result.
            VerifySpools(model, spools, config.Spool);
            VerifyOverflowSpools(model, spools, config.Spool);
            VerifySpoolsWithContainerComponents(model, spools);
            // When auto spool splitting is on, one oversized spool makes the whole identification
            // fail.
            if (config.Auto.SpoolSplit && !VerifySpoolSizeLimits(model, spools, config.Spool))
            {
                spools.Items.Clear();
                return null;
            }

            if (spools.Items.Count != loopTill)
            {
                for (int i = 0; i < spools.Items.Count; i++)
                {
                    // Renumbering is sequential from 1 in list order.
                    spools.Items[i].SpoolNumber = i + 1;
                }
            }

            if (setSpoolNumbers && spoolNumberConfig != null)
            {
                var spoolName = spoolNumberConfig.Name;
                if (!string.IsNullOrEmpty(spoolName))
                {
                    // Names must be written before LogDelayedErrorMessages runs, because that
                    // method reads each pipe's spool number from the name attribute.
                    AssignSpoolNames(model, spools, spoolName, spoolNumberConfig.Offset);
                    spoolNumberConfig.Offset += spools.Items.Count;
                    LogDelayedErrorMessages(spools, spoolName);
                }
            }

            if (spools == null || compList.Count != spools.CompCount)
            {
                IEnumerable<IsoComponent> addedComps = null;

                // Welds are left out of this debug report because ClearWeldsAtTheEndOfSpools and
                // the lone-weld handling move them around on purpose.
                addedComps = compList.Where(comp =>
                {
                    return !spools.Items.Any(sp => sp.Components.Contains(comp)) && !Util.IsWeld(comp.Model);
                });
                if (addedComps.Count() != 0)
                {
                    _log.Message(LogLevel.Debug, "Some components in the model are missing from the spools, as listed below:");
                    foreach (var comp in addedComps)
                    {
                        _log.Message(LogLevel.Debug, comp);
                    }
                }
            }

            ClearWeldsAtTheEndOfSpools(spools, model);

            if (spools != null)
            {
                // The flag is true when any excluded component is a pipe. GetSplitPointsFromSpools
                // then skips its extra pass that adds the ends of max-length pipes.
                spools.IdentifyMaxPipeLengthAsSpools = _exclusions.Any(comp => comp.Model is Pipe);
                _log.MessageFormat(LogLevel.Debug, "{0} spools have been identified for Model '{1}'.", spools.Items.Count, model.LineNumber);
            }
            return spools;
        }

        /// <summary>
        /// Removes Connector components that sit on a spool end point from each spool. A tap weld
        /// is kept when it connects to exactly two components and both are inside the same spool.
        /// </summary>
        private static void ClearWeldsAtTheEndOfSpools(Spools spools, IsoModel model)
        {
            if (spools == null || spools.Items == null || model == null)
                return;

            foreach (var spool in spools.Items)
            {
                var comps = spool.Components.Where(
                    c =>
                        (c.Model is Connector &&
                        c.Model.ConnectionPoints.Any(cp => spool.EndPoints.Select(ep => ep.First).Contains(cp.Point))))
                        .ToList();

                if (comps.Count == 0)
                    continue;

                foreach (var comp in comps)
                {
                    var relComps = model.FindRelated(RelationType.ConnectsTo, comp);
                    if (Util.IsTapWeld(comp, model) && relComps.Count() == 2)
                    {
                        // The tap weld is removed if either of its two neighbours lies outside
                        // this spool.
                        if (!relComps.Any(c => !spool.Components.Contains(c)))
                        {
                            continue;
                        }
                    }
                    spool.Components.Remove(comp);
                }
            }
        }

        /// <summary>
        /// Writes the generated spool number into the attribute called name on both the model and
        /// the representation of every component. The number passed is SpoolNumber plus offset,
        /// cast to uint. Throws ArgumentNullException on a null model, spools or name.
        /// </summary>
        private static void AssignSpoolNames(IsoModel model, Spools spools, string name, int offset = 0)
        {
            if (model == null || spools == null || name == null)
                throw new ArgumentNullException();

            foreach (var spool in spools.Items)
            {
                var spoolNumber = Util.GenerateSpoolNumber(model, (uint)(spool.SpoolNumber + offset), spool);
                foreach (var comp in spool.Components)
                {
                    comp.Model.Attributes[name] = spoolNumber;
                    comp.Representation.Attributes[name] = spoolNumber;
                }
            }
        }

        /// <summary>
        /// Logs each queued message, formatted with the spool number read from the pipe's name
        /// attribute in the first spool that holds the pipe. A message whose pipe is in no spool,
        /// or lacks the attribute, is not logged. It does nothing when there is no name, no spool
        /// or no queued message.
        /// </summary>
        private void LogDelayedErrorMessages(Spools spools, string name)
        {
            if (spools == null || spools.Items == null)
                throw new ArgumentNullException();

            if (string.IsNullOrEmpty(name) || spools.Items.Count == 0 || _delayedErrLogMsgs.Count == 0)
                return;

            foreach (var pair in _delayedErrLogMsgs)
            {
                var comp = pair.Key;
                foreach (var spool in spools.Items)
                {
                    var isopipe = spool.Components.FirstOrDefault(c => c == comp);
                    if (isopipe != null && isopipe.Model.Attributes.AllKeys.Contains(name))
                    {
                        var spoolnumber = isopipe.Model.Attributes[name].ToString();
                        _log.MessageFormat(LogLevel.Error, pair.Value, spoolnumber);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the spools backward so that removing one does not move the spools still to be
        /// visited. A spool holding only a weld is dissolved. The weld joins the spool of its first
        /// connected component that is neither an end connection nor excluded, and the spool is
        /// removed even when no such spool exists. Every other spool gets a warning for each
        /// non-weld field item in it.
        /// </summary>
        private void VerifySpools(IsoModel model, Spools spools, SpoolSplitConfig config)
        {
            for (int i = spools.Items.Count - 1; i >= 0; i--)
            {
                var spool = spools.Items[i];
                if (spool.Components.Count == 1 && Util.IsWeld(spool[0].Model))
                {
                    var comp = spool[0];
                    var complist = model.FindRelated(RelationType.ConnectsTo, comp);
                    if (complist.Count() != 0)
                    {
                        // The connected components are filtered against _exclusions, which
                        // IdentifySpools has always filled by the time this method runs.
                        complist = complist.Where(comp2 => !Util.IsEndConnection(comp2.Model)).Except(_exclusions);

                        if (complist.Count() != 0)
                        {
                            var conncomp = complist.FirstOrDefault();
                            var spools_w_conncomp = spools.Items.Where(sp => sp.Components.Contains(conncomp));
                            if (spools_w_conncomp.Count() != 0)
                            {
                                spools_w_conncomp.FirstOrDefault().Add(comp);
                            }
                            else
                            {
                                _log.MessageFormat(LogLevel.Debug, "No spool contains '{0}'.", conncomp.Model);
                            }
                        }
                    }
                    else
                    {
                        _log.MessageFormat(LogLevel.Debug, "Invalid connection found for '{0}'.", comp.Model);
                    }
                    spools.Items.Remove(spool);
                    continue;
                }

                var btcComps = spool.Components.Where(comp => !Util.IsWeld(comp.Model) && Util.IsFieldItem(comp, model));
                if (btcComps.Count() == 0) continue;

                foreach (var comp in btcComps)
                    _log.MessageFormat(LogLevel.Warn, Resources.SpoolContainsFieldItem, comp, spool.SpoolNumber);
            }
        }

        /// <summary>
        /// Gathers each pulled pipe, identified by the same PULLEDPIPE-ID attribute, into one
        /// spool. When a group is split across spools, the spool holding most of its components
        /// receives the rest, and the others drop them. Example: a group of 5 with 3 in spool 0 and
        /// 2 in spool 2 ends up entirely in spool 0.
        /// </summary>
        private static void VerifySpoolsWithContainerComponents(IsoModel model, Spools spools)
        {
            Func<IEnumerable<IsoComponent>, IEnumerable<IGrouping<string, IsoComponent>>> spoolGroupByPulledPipeID = (components) =>
                                                                                components.Where(c => !string.IsNullOrEmpty(c.Model.Attributes["PULLEDPIPE-ID"])).GroupBy(c => c.Model.Attributes["PULLEDPIPE-ID"]);

            IEnumerable<IGrouping<string, IsoComponent>> pulledPipGroup = spoolGroupByPulledPipeID(model.Components);

            Dictionary<string, Tuple<int, int>> PulledPipSpoolnum_pulledCompcount = new Dictionary<string, Tuple<int, int>>();

            // Only groups whose count in the spool differs from the model-wide count are recorded.
            // Scanning runs backward and is replaced only on a strictly larger count, so on a tie
            // the highest spool index wins.
            for (int i = spools.Items.Count - 1; i >= 0; i--)
            {
                var spool = spools.Items[i];
                var spoolPulledGroup = spoolGroupByPulledPipeID(spool.Components);

                foreach (var spool_pulledPipe in spoolPulledGroup)
                {
                    var pippe = pulledPipGroup.FirstOrDefault(p => p.Key == spool_pulledPipe.Key);
                    if (pippe != null && pippe.Count() != spool_pulledPipe.Count())
                    {
                        if (!PulledPipSpoolnum_pulledCompcount.Keys.Contains(spool_pulledPipe.Key))
                        {
                            PulledPipSpoolnum_pulledCompcount.Add(spool_pulledPipe.Key, new Tuple<int, int>(i, spool_pulledPipe.Count()));
                        }
                        else if (PulledPipSpoolnum_pulledCompcount[spool_pulledPipe.Key].Item2 < spool_pulledPipe.Count())
                        {
                            PulledPipSpoolnum_pulledCompcount[spool_pulledPipe.Key] = new Tuple<int, int>(i, spool_pulledPipe.Count());
                        }
                    }
                }
            }

            for (int i = spools.Items.Count - 1; i >= 0; i--)
            {
                var spool = spools.Items[i];
                foreach (var pair in PulledPipSpoolnum_pulledCompcount)
                {
                    // The chosen spool gains any group members it is missing. Every other spool
                    // loses the members it holds.
                    if (i == pair.Value.Item1)
                    {
                        foreach (var comp in pulledPipGroup.FirstOrDefault(c=>c.Key == pair.Key))
                        {
                            if (!spool.Components.Contains(comp))
                                spool.Add(comp);
                        }
                        continue;
                    }
                    foreach (var comp in pulledPipGroup.FirstOrDefault(c=>c.Key == pair.Key))
                    {
                        if (spool.Components.Contains(comp))
                        {
                            spool.Remove(comp, false);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Tries to join two spools that meet at their end points. Only components touching a spool
        /// end point are paired, and a field item on either side ends the search for that pair. In
        /// OnPropertyChange mode a pair whose property differs is skipped. The merge fails as soon
        /// as adding spool2's components one by one breaks maxSpoolSize or the direction-change
        /// limit. On success the merged clone takes spool1's place in the list and both originals
        /// are removed.
        /// </summary>
        public static bool MergeSpools(Spool spool1, Spool spool2, Spools spools, SpoolSplitConfig config, IsoModel model, double[] maxSpoolSize)
        {
            if (spool1.Empty || spool2.Empty)
                return false;
            IEnumerable<IsoComponent> complist1 = null;

            IEnumerable<IsoComponent> complist2 = null;
            complist1 = spool1.Components.Where(comp => comp.Model.GetConnectionPoints().Any(pt => spool1.EndPoints.Select(point => point.First).Contains(pt, Point3dComparer.Default)));

            complist2 = spool2.Components.Where(comp => comp.Model.GetConnectionPoints().Any(pt => spool2.EndPoints.Select(point => point.First).Contains(pt, Point3dComparer.Default)));

            var prop = config.SpoolSplitMethod == SpoolSplitMethod.OnPropertyChange;
            foreach (var comp1 in complist1)
            {
                foreach (var comp2 in complist2)
                {
                    if (Util.IsFieldItem(comp2, model))
                        break;
                    if (Util.IsFieldItem(comp1, model))
                        break;

                    var connpoint = Util.FindConnectionPoint(model, comp1, comp2, ModelType.Geometric);
                    if (connpoint != null && connpoint.HasValue)
                    {
                        // Check if spool alteration affects currently split spools in way s.t. prop('comp1') != prop('comp2') -> on both sides of split
                        var _comp1 = comp1;
                        var _comp2 = comp2;
                        if (prop && Util.IsPropertyChanged(config.PropertyChange, ref _comp1, ref _comp2, model))
                        {
                            continue;
                        }

                        // create merge spools
                        var mergedspool = spool1.Clone();
                        foreach (var comp in spool2.Components)
                        {
                            mergedspool.Add(comp);
                            if (!mergedspool.WithinSizeLimit(maxSpoolSize) || !VerifyDirectionChanges(model, config, mergedspool))
                                return false;
                        }

                        // Delete these and insert the merged spool
                        var index = 0;
                        // The position is found by reference. If spool1 is not in the list, the
                        // merged spool is inserted at the end.
                        foreach (var spool in spools.Items)
                        {
                            if (spool1 == spool)
                                break;
                            index++;
                        }
                        spools.Items.Insert(index, mergedspool);

                        spools.Items.Remove(spool1);
                        spools.Items.Remove(spool2);

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adds OverflowLength to the largest size limit, or to the first one when several are
        /// equal. Example: limits {3, 2, 12} with an overflow of 1 give {3, 2, 13}. The array
        /// returned is the copy that config.SizeLimits gives.
        /// </summary>
        private static double[] GetMaxSpoolSizeWithOverflow(SpoolSplitConfig config)
        {
            if (config == null || config.SizeLimits == null)
                throw new ArgumentNullException();

            var sizes = config.SizeLimits;

            int index = 0;
            // longest starts at 0, so the first limit larger than 0 is chosen. If every limit is 0
            // or less, index 0 is used.
            double longest = 0;
            for (int i = 0; i < sizes.Length; i++)
            {
                if (longest < sizes[i])
                {
                    longest = sizes[i];
                    index = i;
                }
            }
            longest += config.OverflowLength;
            sizes[index] = longest;

            return sizes;
        }


        /// <summary>
        /// OnSize only, and only with a non-zero overflow length. Tries to merge every spool with
        /// every later spool using limits enlarged by the overflow. Iteration runs backward, and
        /// after a merge spool1 is read again at index i, because the merged spool was inserted
        /// there. Example: in [S1, S2, S3], merging S2 with S3 gives [S1, M], and the inner loop
        /// then ends.
        /// </summary>
        private static void VerifyOverflowSpools(IsoModel model, Spools spools, SpoolSplitConfig config)
        {
            if (config.SpoolSplitMethod != SpoolSplitMethod.OnSize) return;
            if (Util.FuzzyZero(config.OverflowLength)) return;
            if (spools.Items.Count == 0) return;


            var newsizes = GetMaxSpoolSizeWithOverflow(config);

            for (int i = spools.Items.Count - 1; i >= 0; i--)
            {
                var spool1 = spools.Items[i];

                for (int j = spools.Items.Count - 1; j > i; j--)
                {
                    if (MergeSpools(spool1, spools.Items[j], spools, config, model, newsizes))
                    {
                        spool1 = spools.Items[i];
                    }
                }
            }
        }

        /// <summary>
        /// Final size check for OnSize, with the overflow added. Every spool over the limit fails
        /// the check, unless it is accepted in the lone-pipe case.
        /// </summary>
        private bool VerifySpoolSizeLimits(IsoModel model, Spools spools, SpoolSplitConfig config)
        {
            if (config.SpoolSplitMethod != SpoolSplitMethod.OnSize) return true;

            var newsizes = GetMaxSpoolSizeWithOverflow(config);

            for (int i = 0; i < spools.Items.Count; i++)
            {
                var spool = spools.Items[i];
                // Passing false here means no further delayed messages are queued during this
                // final check.
                if (spool != null && !spool.WithinSizeLimit(newsizes) && !(_specialMaxPipeLength && VerifyPipeLength(config, spool, false)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Depth-first ordering of the components reachable from isocomp. Until secondcomp is
        /// reached, every other neighbour is deferred to otherComps. Reaching secondcomp records
        /// the end type at the shared point and starts the main run. After that, neighbours
        /// accepted by DoesEndTypeMatch are followed at once and the others are deferred.
        /// otherComps is shared across the recursion, and each call empties it at the end.
        /// </summary>
        private void WalkThroughComponentGraph(IsoModel model, List<IsoComponent> compList, List<IsoComponent> otherComps, IsoComponent isocomp, IsoComponent secondcomp, bool locateMainBranch, EndPointType lastEndType)
        {
            var relComps = model.FindRelated(RelationType.ConnectsTo, isocomp);
            foreach (var comp in relComps)
            {
                if (compList.Contains(comp)) continue;

                // Excluded components are matched with the fuzzy comparer and never added.
                if (_exclusions != null && _exclusions.Contains(comp, FuzzyComponentComparer.Default))
                    continue;

                if (!locateMainBranch)
                {
                    if (comp == secondcomp)
                    {
                        locateMainBranch = true;
                        // The end point of secondcomp that meets isocomp sets the end type the
                        // main run follows. This step needs the connection point to be found.
                        var connectionPoint = Util.FindConnectionPoint(model, isocomp, comp, ModelType.Geometric);
                        foreach (var ptPair in comp.Model.GetEndPoints())
                        {
                            if (ptPair.Value == connectionPoint.Value)
                            {
                                lastEndType = ptPair.Key;
                                break;
                            }
                        }

                        compList.Add(comp);

                        WalkThroughComponentGraph(model, compList, otherComps, comp, secondcomp, locateMainBranch, lastEndType);
                    }
                    else
                    {
                        otherComps.Add(comp);
                    }
                    continue;
                }

                if (DoesEndTypeMatch(model, isocomp, comp, ref lastEndType))
                {
                    compList.Add(comp);
                    WalkThroughComponentGraph(model, compList, otherComps, comp, secondcomp, locateMainBranch, lastEndType);
                }
                else
                {
                    // Meeting a three- or four-port fitting that does not match the end type ends
                    // this call at once. The rest of the neighbours and the deferred list are left
                    // for the callers.
                    if (comp.Model is ThreePortFitting || comp.Model is FourPortFitting)
                        return;
                    otherComps.Add(comp);
                }
            }

            // Deferred components are taken one by one from the front and walked only if they are
            // not already listed and not excluded.
            while (otherComps.Count() != 0)
            {
                var isoc1 = otherComps[0];
                otherComps.RemoveAt(0);
                if (!compList.Contains(isoc1))
                {
                    if (_exclusions != null && _exclusions.Contains(isoc1, FuzzyComponentComparer.Default))
                        continue;
                    compList.Add(isoc1);
                    WalkThroughComponentGraph(model, compList, otherComps, isoc1, secondcomp, locateMainBranch, lastEndType);
                }
            }
        }
        /// <summary>
        /// Decides whether isocomp starts a main run, by following single outgoing edges until an
        /// open end, an end connection, a cycle or a multi-port fitting decides it. secondcomp is
        /// set to the first component after isocomp on the walk. Returns false on an orifice
        /// branch, on a dynamic branch, or at an olet end. At a three- or four-port fitting the
        /// result is true only if the walk enters through its start or end point. A
        /// single-component model returns true with secondcomp null.
        /// </summary>
        public static bool IsMainBranch(IsoModel model, IsoComponent isocomp, out IsoComponent secondcomp)
        {
            // It is assumed that the ending component will be an end point
            secondcomp = null;

            if (model.Components.Count() == 1)
                return true;

            var graph = model.GetGraph(RelationType.ConnectsTo);
            IsoComponent smallest = null; // variable to store the current smallest component, used for calculating dynamic connection
            IsoComponent mainbranch = isocomp; // main branch is the one containing atlest one end connection
            var visitedComps = new List<IsoComponent>();
            var orisets = model.OrificeSets;
            while (isocomp != null)
            {
                visitedComps.Add(isocomp);

                if (orisets != null && orisets.Sets != null && orisets.Sets.Count != 0 && orisets.IsOnOrificeBranch(isocomp))
                {
                    return false;
                }

                var comp = isocomp.Model;
                var edges = graph.OutEdges(isocomp);
                // A dead end, or a lone edge to an end connection, means the walk reached the end
                // of a run. That counts as a main branch unless the current component is an olet.
                if (edges == null || edges.Count() == 0 || edges.Count() == 1 && Util.IsEndConnection(edges.FirstOrDefault().Target.Model))
                {
                    if (Util.IsOlet(isocomp.Model))
                        return false;
                    return true;
                }
                if (edges.Count() == 1)
                {
                    var source = edges.First().Source;
                    var target = edges.First().Target;

                    // if the next component is the top connected to this component as a dynamic, return false
                    if (IsDynamicBranch(model, source, target))
                        return false;

                    if (smallest == null)
                    {
                        smallest = isocomp;
                    }
                    else if (!Util.IsOlet(comp) && (comp is ThreePortFitting || comp is FourPortFitting))
                    {
                        // The component before the fitting (smallest) gives the entry point.
                        // Entering through the fitting's start or end is the run, and any other
                        // port is a branch.
                        var cp = Util.FindConnectionPoint(model, smallest, isocomp, ModelType.Geometric);
                        if (!Point3dComparer.Default.Equals(comp.Start.Point, cp.Value) && !Point3dComparer.Default.Equals(comp.End.Point, cp.Value))
                        {
                            return false;
                        }
                        return true;
                    }

                    var next = edges.ElementAt(0).Target;
                    if (secondcomp == null)
                        secondcomp = next;
                    smallest = isocomp;
                    isocomp = next;

                    // Coming back to the start or to any visited component ends the walk with
                    // true.
                    if (isocomp == mainbranch || visitedComps.Contains(isocomp))
                        return true;
                }
                else
                {
                    // With several outgoing edges, the first edge that is not dynamic and leaves
                    // through the start or end point decides true. If no edge does, the result is
                    // false.
                    foreach (var edge in edges)
                    {
                        var source = edge.Source;
                        var target = edge.Target;
                        if (IsDynamicBranch(model, source, target))
                            continue;

                        var cp = Util.FindConnectionPoint(model, source, target, ModelType.Geometric);
                        if (Point3dComparer.Default.Equals(comp.Start.Point, cp.Value) || Point3dComparer.Default.Equals(comp.End.Point, cp.Value))
                        {
                            if (secondcomp == null)
                                secondcomp = target;
                            return true;
                        }
                    }
                    return false;
                }
            }
            secondcomp = null;
            return false;
        }

        /// <summary>
        /// Returns every component that is not an end connection and not excluded, in walk order,
        /// as the original model's objects. It works on a clone, picks a start component, walks it,
        /// removes what was walked from the clone, and repeats until every graph vertex is listed
        /// or was removed up front. Returns null and logs an error when no start component can be
        /// found.
        /// </summary>
        private List<IsoComponent> PrepareComponentList(IsoModel model)
        {
            IsoComponent smallest = null;
            IsoComponent secondsmallest = null;

            var allComplist = new List<IsoComponent>();
            var compList = new List<IsoComponent>();
            var allComps = model.GetGraph(RelationType.ConnectsTo).Vertices;
            // Remove other vertices which are not required from graph
            int count = 0;
            bool found;

            var clone = model.Clone();
            // Maps each Id to its position in the clone's component sequence. That position is
            // later used to index model.Components, so both sequences must list components in the
            // same order.
            Dictionary<long, int> orgModelPos = new Dictionary<long, int>();
            int pos = 0;
            foreach (var comp in clone.Components)
            {
                if (!orgModelPos.ContainsKey(comp.Id))
                {
                    orgModelPos.Add(comp.Id, pos++);
                }
            }

            // pos advances only when nothing is removed, because a removal shifts the next
            // component into the current position.
            for (pos = 0; pos < clone.Components.Count(); )
            {
                var comp1 = clone.Components.ElementAt(pos);
                if (Util.IsEndConnection(comp1.Model))
                {
                    clone.Remove(comp1);
                    count++;
                    continue;
                }

                if (_exclusions != null && _exclusions.Contains(comp1, FuzzyComponentComparer.Default))
                {
                    clone.Remove(comp1);
                    count++;
                    continue;
                }
                pos++;
            }

            // count holds the components removed up front, so the loop ends once those and the
            // listed ones together match the original vertex count.
            while (allComplist.Count + count != allComps.Count())
            {
                smallest = null;
                secondsmallest = null;

                found = false;
                var graph1 = clone.GetGraph(RelationType.ConnectsTo);
                // Roots, meaning vertices with no incoming edge, are preferred as start points.
                // When every vertex has an incoming edge, as in a cycle, all vertices are
                // candidates.
                var roots = graph1.Vertices.Where(v => graph1.InDegree(v) == 0);
                var containers = roots.Count() > 0 ? roots : graph1.Vertices;

                foreach (IsoComponent comp in containers)
                {
                    if (allComplist.Contains(comp, FuzzyComponentComparer.Default)) continue;

                    if (smallest == null)
                        smallest = comp;
                    // The first candidate not yet listed that passes IsMainBranch becomes the
                    // start, and IsMainBranch supplies secondsmallest.
                    if (IsMainBranch(clone, comp, out secondsmallest))
                    {
                        smallest = comp;
                        found = true;
                        break;
                    }
                }

                // Fallback: the first candidate becomes the start, with its first connected
                // component not yet listed as the second component.
                if (!found)
                {
                    if (containers.Count() != 0)
                    {
                        smallest = containers.First();
                        var secondcomps = clone.FindRelated(RelationType.ConnectsTo, smallest);
                        foreach (var comp in secondcomps)
                        {
                            if (!allComplist.Contains(comp, FuzzyComponentComparer.Default))
                            {
                                secondsmallest = comp;
                                break;
                            }
                        }
                    }
                    else
                    {
                        _log.MessageFormat(LogLevel.Error, Resources.SpoolSortCompsError);
                        return null;
                    }
                }
                if (smallest == null)
                {
                    _log.MessageFormat(LogLevel.Error, Resources.SpoolSortCompsError);
                    return null;
                }
                var otherComps = new List<IsoComponent>();

                compList.Clear();
                compList.Add(smallest);
                WalkThroughComponentGraph(clone, compList, otherComps, smallest, secondsmallest, false, EndPointType.Unknown);

                foreach (var comp in compList)
                {
                    // The walked components are translated back to the original model's objects
                    // and removed from the clone, so the next pass starts on what is left.
                    allComplist.Add(model.Components.ElementAt(orgModelPos[comp.Id]));
                    clone.Remove(comp);
                }
            }


            return allComplist;
        }

        /// <summary>
        /// Decides whether isocomp continues the current spool. An empty spool, or one with no end
        /// points, accepts anything. Otherwise the first spool component that shares a connection
        /// point with isocomp decides. They connect unless they have no direct ConnectsTo relation
        /// and both touch a common field weld, a case ignored in OnPropertyChange mode. No shared
        /// point means no connection.
        /// </summary>
        private static bool IsCompConnectedToSpool(IsoModel model, IsoComponent isocomp, Spool spool, SpoolSplitConfig spoolconfig)
        {
            if (spool.Empty || spool.EndPoints.Count == 0)
                return true;

            foreach (var _comp in spool.Components)
            {
                if (isocomp.Model.GetConnectionPoints().Intersect(_comp.Model.GetConnectionPoints()).Any())
                {
                    var relations = model.FindRelations(RelationType.ConnectsTo, isocomp, _comp).OfType<Connection<IsoComponent>>();
                    if (relations.Count() == 0)
                    {
                        var isoc1Rels = model.FindRelated(RelationType.ConnectsTo, isocomp).Where(isoc => Util.IsFieldWeld(isoc, model));
                        var isoc2Rels = model.FindRelated(RelationType.ConnectsTo, _comp).Where(isoc => Util.IsFieldWeld(isoc, model));
                        if (isoc1Rels.Intersect(isoc2Rels).Any() && spoolconfig.SpoolSplitMethod != SpoolSplitMethod.OnPropertyChange)
                            return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the Weight property from _compTable and parses it with invariant culture. Returns
        /// false when the property is missing or cannot be parsed.
        /// </summary>
        private bool GetComponentWeight(IsoComponent isocomp, ref double weight)
        {
            var strweight = string.Empty;
            if (!Util.GetPropertyForComponent(isocomp, _compTable, "Weight", ref strweight))
                return false;
            if (!Util.TryParseInvariant(strweight, out weight))
                return false;
            return true;
        }

        /// <summary>
        /// Sums the component weights. A missing weight counts as 0, and a warning is logged for it
        /// unless the component is a Connector.
        /// </summary>
        private double GetSpoolWeight(Spool spool)
        {
            double spoolWeight = 0d;
            if (spool.Empty)
                return spoolWeight;

            double weight = 0d;
            foreach (IsoComponent component in spool.Components)
            {
                if (!GetComponentWeight(component, ref weight))
                {
                    weight = 0d;
                    if (!(component.Model is Connector))
                    {
                        _log.MessageFormat(LogLevel.Warn, Resources.SpoolCompWeightNotFound, component.Id);
                    }
                }
                spoolWeight += weight;
            }
            return spoolWeight;
        }

        /// <summary>
        /// A spool of one component always passes, since it cannot be split further. If it is over
        /// the limit and LogMessages is set, an error is logged and the controller is flagged. Any
        /// larger spool passes when its total is at most MaxWeight. Example: with a limit of 100,
        /// parts of 60 and 50 total 110 and fail.
        /// </summary>
        private bool VerifyWeight(SpoolSplitConfig spoolConfig, Spool spool)
        {
            var maxWeight = spoolConfig.MaxWeight;
            var totalWeight = GetSpoolWeight(spool);

            if (spool.Components.Count == 1)
            {
                if (LogMessages)
                {
                    if (totalWeight > maxWeight)
                    {
                        Controller.ErrorsEncountered = true;
                        var model = spool.Components.First().Model;
                        _log.MessageFormat(LogLevel.Error, Resources.SpoolCompExceedsMaxWeight,
                                                           maxWeight,
                                                           model.ClassName,
                                                           totalWeight,
                                                           spool.SpoolNumber,
                                                           model.Attributes[IsoAttribute.Size.ToString()],
                                                           model.Attributes[IsoAttribute.Description.ToString()],
                                                           model.Start,
                                                           model.End);
                    }
                }
                return true;
            }
            return totalWeight <= maxWeight;
        }

        /// <summary>
        /// Counts direction changes as elbows whose connections use no dynamic connection point. An
        /// elbow that is also a FourPortFitting counts twice. MaxDirectionChanges 0 means no limit.
        /// Example: with a limit of 2, the third counted elbow returns false at once.
        /// </summary>
        private static bool VerifyDirectionChanges(IsoModel model, SpoolSplitConfig spoolConfig, Spool spool)
        {
            if (spool.Empty || spoolConfig.MaxDirectionChanges == 0) return true;

            int changes = 0;
            bool exists = false;
            foreach (var comp in spool.Components)
            {
                exists = false;
                Component geo_comp = comp.Model;
                if (geo_comp is Elbow)
                {
                    var connectionsonelbow = model.FindConnections(comp);
                    foreach (var conn in connectionsonelbow)
                    {
                        var cp = conn.GetSourcePoint(ModelType.Geometric);
                        if (cp != null && cp.HasValue)
                        {
                            // An elbow attached through a dynamic point on either side is not
                            // counted.
                            if (conn.Source.Model.DynamicConnectionPoints.Contains(cp.Value, IsoPoint3dNameComparer.Default) || conn.Target.Model.DynamicConnectionPoints.Contains(cp.Value, IsoPoint3dNameComparer.Default))
                            {
                                exists = true;
                                break;
                            }
                        }
                    }
                    if (!exists)
                    {
                        //// Handling for port A and port B on FourPortFitting.
                        changes++;

                        if (geo_comp is FourPortFitting)
                            changes++;

                        if (changes > spoolConfig.MaxDirectionChanges)
                            return false;
                    }
                }
            }
            return changes <= spoolConfig.MaxDirectionChanges;
        }

        /// <summary>
        /// Adds the current spool to the list and returns an empty one numbered one past the new
        /// count. Example: after the first spool is added the count is 1, so the next spool is
        /// numbered 2.
        /// </summary>
        private static Spool CreateNewSpool(Spool spool, Spools spools)
        {
            spools.Items.Add(spool);
            return new Spool(spools.Items.Count + 1);
        }

        /// <summary>
        /// Records points that must not be reported as split points. When every connection point of
        /// isocomp has a neighbour, only the start point of its first end-connection neighbour not
        /// already recorded is added. An end connection records its own start point. Otherwise each
        /// connection point of isocomp that no neighbour touches, an open end, is recorded.
        /// </summary>
        private static void AddToExcludedPointList(IsoModel model, Spools spools, IsoComponent isocomp)
        {
            // Assumption: Connection points are located such as {end1, connpt1, connpt2, end2}
            var relcomps = model.FindRelated(RelationType.ConnectsTo, isocomp);

            if (relcomps != null && relcomps.Count() == isocomp.Model.ConnectionPoints.Count<IsoPoint3d>())
            {
                var endcomps = relcomps.Where(comp => Util.IsEndConnection(comp.Model));
                foreach (var comp in endcomps)
                {
                    if (!spools.ExcludedPoints.Contains(comp.Model.Start.Point))
                    {
                        spools.ExcludedPoints.Add(comp.Model.Start.Point);
                        break;
                    }
                }
                return;
            }

            if (Util.IsEndConnection(isocomp.Model) && !spools.ExcludedPoints.Contains(isocomp.Model.Start.Point))
            {
                spools.ExcludedPoints.Add(isocomp.Model.Start.Point);
                return;
            }

            var cps = new List<Point3d>();
            foreach (var comp in relcomps)
            {
                cps.AddRange(comp.Model.GetConnectionPoints());
            }

            foreach (var cp in isocomp.Model.ConnectionPoints)
            {
                if (!cps.Contains(cp.Point) && !spools.ExcludedPoints.Contains(cp.Point))
                    spools.ExcludedPoints.Add(cp.Point);
            }
        }

        /// <summary>
        /// Gathers the spool end points that are not excluded, each geometric point once. Unless
        /// excluded pipes exist, it also adds both ends of pipes cut to MaxPipeLength, or of pipes
        /// longer than the largest size limit when MaxPipeLength is zero. Points on end connections
        /// and at the centres of elbows (not three-port) and olets are then removed. It returns the
        /// matching representation points, or null when nothing was gathered before that removal.
        /// </summary>
        public static IEnumerable<Point3d> GetSplitPointsFromSpools(Spools spools, IsoModel model)
        {
            List<Pair<Point3d>> points = new List<Pair<Point3d>>();

            if (spools != null)
            {
                foreach (var spool in spools.Items)
                {
                    // Each pair holds a geometric point first and its representation point second.
                    // Duplicates are checked on the geometric point.
                    points.AddRange(spool.EndPoints.Where(pt => !points.Select(point => point.First).Contains(pt.First) && !spools.ExcludedPoints.Contains(pt.First)));
                }
            }

            var config = model.Controller.Config.Settings.Split;

            if (spools == null || !spools.IdentifyMaxPipeLengthAsSpools)
            {
                var _comps = model.Components.Where(comp => (comp.Model is Pipe) && (Util.FuzzyZero(config.Spool.MaxPipeLength) ? (comp.Model.Length > config.Spool.SizeLimits.Max()) : Util.FuzzyEqual(comp.Model.Length, config.Spool.MaxPipeLength)));

                foreach (var isoC in _comps)
                {
                    var geopipe = isoC.Model;
                    var annopipe = isoC.Representation;
                    if (!points.Any(pt => pt.First.IsEqualTo(geopipe.Start.Point)))
                        points.Add(Pair.Create(geopipe.Start.Point, annopipe.Start.Point));
                    if (!points.Any(pt => pt.First.IsEqualTo(geopipe.End.Point)))
                        points.Add(Pair.Create(geopipe.End.Point, annopipe.End.Point));
                }
            }

            if (points.Count == 0)
                return null;

            foreach (var comp in model.Components)
            {
                if (Util.IsEndConnection(comp.Model))
                {
                    // Points are matched against the end connection's connection points with the
                    // fuzzy point comparer.
                    var remPts = points.Where(pt => comp.Model.GetConnectionPoints().Contains(pt.First, Point3dComparer.Default));
                    for (int i = 0; i < remPts.Count(); i++)
                    {
                        points.Remove(remPts.ElementAt(i));
                    }
                    continue;
                }

                if ((comp.Model is Elbow && !(comp.Model is ThreePortFitting)) || Util.IsOlet(comp.Model))
                {
                    // Elbow and olet centre points are matched with IsEqualTo, the default
                    // tolerance comparison.
                    var remPts = points.Where(pt => comp.Model.CenterPoint.IsEqualTo(pt.First));
                    for (int i = 0; i < remPts.Count(); i++)
                    {
                        points.Remove(remPts.ElementAt(i));
                    }
                    continue;
                }
            }
            return points.Select(pt => pt.Second);
        }

        /// <summary>
        /// Returns the model unchanged when automatic spool identification is off, or when
        /// identification fails, in which case an error is logged. Otherwise the model is split
        /// along the identified spools.
        /// </summary>
        public IEnumerable<IsoModel> SplitSpools(IsoModel model, IsoSplitConfig config)
        {
            if (!config.Auto.IdentifySpools)
            {
                return new IsoModel[] { model };
            }

            var spools = IdentifySpools(model, config);

            if (spools == null)
            {
                _log.Message(LogLevel.Error, Resources.SpoolDrawingsCreationError);
                return new IsoModel[] { model };
            }

            return BasicIsoModelSplitter.SpoolSplit(model, spools);
        }

        #region Static Members

        /// <summary>
        /// Static, so shared by every splitter instance and overwritten by each IdentifySpools call
        /// through CachePipeConnectorToDic. Both dictionaries are keyed by pipe component Id, one
        /// for the connector at the pipe's start and one for the connector at its end.
        /// </summary>
        public static Dictionary<long, Connector> PipeConnectorStartDic = new Dictionary<long, Connector>();
        public static Dictionary<long, Connector> PipeConnectorEndDic = new Dictionary<long, Connector>();

        #endregion
    }
}
