/*
 * Gathers placement statistics, writes placement logs and runs the simulated annealing search that
 * lays out annotations; most geometric queries are passed straight to _wsm. Each
 * LogAnnotationPlacement call adds to running totals (combined severity, placed and not placed
 * counts, elapsed time), which LogFinalStatistics then reports. GenerateBranchStatistics groups
 * the failure info held in m_annodata by pipe branch. GenerateAnnotationLayout clears the penalty
 * cache, builds the initial state from this manager and returns the model held by the search's
 * final state. LogAnnotationPlacementHeader uses the same column widths as the per-annotation
 * lines, so it belongs before them in the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using Search.Framework;
using QuikGraph.Algorithms;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// WhiteSpaceManager,
    /// Optimizes the annotation layout by finding the most
    /// optimal position of text and leader position in order
    /// to reduce intersections while reducing size of leaders.
    /// </summary>
    public partial class WhiteSpaceManager : ControlledService
    {
        /// <summary>
        /// Groups every entry of m_annodata under the branch found for its component and adds that
        /// entry's failure info to the branch's WSBranchStats; entries for which Util.GetBranch
        /// returns null are skipped. The list comes back with the highest CombinedSeverity first.
        /// </summary>
        public List<WSBranchStats> GenerateBranchStatistics()
        {
            Dictionary<Tuple<Point3d, Point3d>, WSBranchStats> branchAnnoPlacementResult = new Dictionary<Tuple<Point3d, Point3d>, WSBranchStats>();

            foreach (var result in m_annodata)
            {
                var branch = Util.GetBranch(this.Model, result.Item1);

                if (branch != null)
                {
                    WSBranchStats stats = null;
                    // Branches with the same start and end points share one entry, so two results
                    // on the same branch add into a single WSBranchStats.
                    var key = new Tuple<Point3d, Point3d>(branch.Start, branch.End);
                    if (!branchAnnoPlacementResult.TryGetValue(key, out stats))
                    {
                        stats = new WSBranchStats(branch.Start, branch.End);
                    }

                    stats.Add(result.Item2.failureInfo);
                    // The write-back is what stores a newly created stats object; for one that
                    // already exists it puts back the same reference.
                    branchAnnoPlacementResult[key] = stats;
                }
            }

            var lst = branchAnnoPlacementResult.Values.ToList();
            // The comparator subtracts a from b, which sorts in descending order: severities 5 and
            // 9 come out as 9, then 5.
            lst.Sort((a, b) => { return b.CombinedSeverity - a.CombinedSeverity; });

            return lst;
        }
        /// <summary>
        /// Returns the text content for a text annotation, "Block" for any other non-null
        /// annotation and "Group" when annotation is null, cut to at most 20 characters (a 25
        /// character content keeps its first 20).
        /// </summary>
        static string GetAnnoContentForLogging(Annotation annotation)
        {
            AnnotationText annoText = annotation as AnnotationText;

            string content = string.Empty;
            if (annoText != null)
            {
                content = annoText.Content;
            }
            else if (annotation != null)
            {
                content = "Block";
            }
            else
            {
                content = "Group";
            }
            content = content.Substring(0, Math.Min(20, content.Length));
            return content;
        }
        /// <summary>
        /// Joins repeat copies of s, with the builder's capacity set up front; a repeat of 0 gives
        /// an empty string.
        /// </summary>
        static string Repeat(string s, int repeat)
        {
            var ret = new StringBuilder(repeat * s.Length);
            for (int i = 0; i < repeat; ++i)
            {
                ret.Append(s);
            }
            return ret.ToString();
        }
        /// <summary>
        /// A placed annotation adds its own nSeverity to CombinedSeverity, while one that was not
        /// placed adds the configured NotPlacedSeverity penalty instead. Counters and m_elapsed
        /// carry over from call to call, so every logged figure is a running total.
        /// </summary>
        void LogAnnotationPlacement(Annotation annotation, WSAnnotationData2D finalAnnData, TimeSpan elapsed)
        {
            if (finalAnnData.bAnnotationPositionSet)
            {
                this.CombinedSeverity += finalAnnData.nSeverity;
                this.AnnotationsPlaced++;
            }
            else
            {
                this.CombinedSeverity += Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.NotPlacedSeverity;
                this.AnnotationsNotPlaced++;
            }
            m_elapsed += elapsed;
            // LogDetails 3 or more logs every annotation, 1 or 2 logs only the annotations that
            // were not placed, and 0 logs nothing.
            if (Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.LogDetails >= 3 ||
              (Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.LogDetails >= 1 && !finalAnnData.bAnnotationPositionSet))
            {
                var content = GetAnnoContentForLogging(annotation);
                var status = string.Empty;

                if (finalAnnData.bAnnotationPositionSet)
                {
                    // The leading number counts every annotation handled so far, this one
                    // included; for example the third call prints 3.
                    status = string.Format("{0,-2} SET", this.AnnotationsPlaced + this.AnnotationsNotPlaced);
                }
                else
                {
                    status = string.Format("{0,-2} NOT SET", this.AnnotationsPlaced + this.AnnotationsNotPlaced);
                }
                // The first six column widths match the template in LogAnnotationPlacementHeader.
                // The rest shows the annotation position, the leader position, an ABP or BP marker
                // for the alternate or normal base point, the base point itself and the failure
                // info. Mean severity is the combined severity divided by the number placed so
                // far.
                var message = string.Format("{0,-10};{1,-20};{2,-20};{3,-17};{4,-18};{5,-18}AP:({6,7:0.000},{7,7:0.000});LP({8,7:0.000},{9,7:0.000}),{10,3}({11,7:0.000},{12,7:0.000});{13};",
                    status, annotation != null ? annotation.GetType().Name : "GroupedAnnotations", content.Substring(0, Math.Min(20, content.Length)), CombinedSeverity, (double)CombinedSeverity / (double)AnnotationsPlaced, this.m_elapsed,
                                                                  finalAnnData.annotationPosition.X, finalAnnData.annotationPosition.Y,
                                                                  finalAnnData.leaderPosition.X, finalAnnData.leaderPosition.Y,
                                                                  finalAnnData.bAlternatedBasePointUsed ? "ABP" : " BP",
                                                                  finalAnnData.basePoint.X, finalAnnData.basePoint.Y,
                                                                  finalAnnData.failureInfo != null ? finalAnnData.failureInfo.ToString() : string.Empty);

                _log.Message(LogLevel.Info, message);
            }
        }
        /// <summary>
        /// Writes the header only at LogDetails 3 or more, the level at which every placement line
        /// is written.
        /// </summary>
        public void LogAnnotationPlacementHeader()
        {
            if (Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.LogDetails >= 3)
            {
                var template = "{0,-10};{1,-20};{2,-20};{3,-17};{4,-18};{5,-18}{6,-80}";
                var line = "-";
                var header = string.Format(template, "Status", "Type", "Content", "Combined Severity", "Mean Severity", "Elapsed Time", "Details");
                _log.Message(LogLevel.Info, header);
                // The second line underlines each column with dashes. The first column gets 7
                // dashes, and the template pads it to width 10.
                header = string.Format(template, Repeat(line, 7), Repeat(line, 20), Repeat(line, 20), Repeat(line, 17), Repeat(line, 18), Repeat(line, 18), Repeat(line, 80));
                _log.Message(LogLevel.Info, header);
            }
        }
        /// <summary>
        /// Writes a summary at LogDetails 2 or more. The time shown is the ts passed by the caller,
        /// not the accumulated m_elapsed.
        /// </summary>
        public void LogFinalStatistics(TimeSpan ts)
        {
            if (Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.LogDetails >= 2)
            {
                _log.Message(LogLevel.Debug, string.Format("======================================================================"));
                _log.Message(LogLevel.Debug, string.Format("Annotation placement statistics "));
                _log.Message(LogLevel.Debug, string.Format(" {0} annotation(s) placed in {1}", AnnotationsPlaced, ts.ToString()));
                if (AnnotationsNotPlaced > 0)
                {
                    _log.Message(LogLevel.Debug, string.Format(" {0} annotation(s) not placed", AnnotationsNotPlaced));
                }
                _log.Message(LogLevel.Debug, string.Format("Total severity: {0}; Mean severity: {1}", CombinedSeverity, (double)CombinedSeverity / (double)AnnotationsPlaced));
                _log.Message(LogLevel.Debug, string.Format("======================================================================"));
            }
        }
        /// <summary>
        /// Total combined severity of the distance from either the
        /// optimal placement or remote (or invalid) intersections from optimal.
        /// </summary>
        public int CombinedSeverity 
        {
            get { return m_combinedSeverity; }
            internal set { m_combinedSeverity = value; }
        }
        /// <summary>
        /// Number of annotations for which a valid position was found.
        /// </summary>
        public int AnnotationsPlaced 
        {
            get { return m_numberOfAnnotations; }
            internal set { m_numberOfAnnotations = value; }
        }
        /// <summary>
        /// Number of annotations for which a valid position was not found.
        /// </summary>
        public int AnnotationsNotPlaced
        {
            get { return m_numberOfAnnotationsNotPlaced; }
            internal set { m_numberOfAnnotationsNotPlaced = value; }
        }
        /// <summary>
        /// Severity of the dimension line layout, held in m_dimLinesSeverity; only code in this
        /// assembly can set it.
        /// </summary>
        public int DimLayoutSeverity
        {
            get { return m_dimLinesSeverity; }
            internal set { m_dimLinesSeverity = value; }
        }
        public int DimPlaced
        {
            get { return m_numberOfDims; }
            internal set { m_numberOfDims = value; }
        }
        /// <summary>
        /// Per-branch statistics for dimensions, set from inside the assembly.
        /// </summary>
        public List<WSBranchStats> DimBranchStats
        {
            get { return m_branchdimstats; }
            internal set { m_branchdimstats = value; }
        }
        /// <summary>
        /// Runs the annealing search over WhiteSpaceState and returns the model reached by its
        /// final action.
        /// </summary>
        public IsoModel GenerateAnnotationLayout()
        {
            // Clears the penalties cached by any earlier run so they are not reused for this
            // model.
            PenaltyCacheSingleton.Instance.Clear();

            WhiteSpaceState initialState = new WhiteSpaceState(this);
            // The initial severity is worked out before the search, so the log can compare it with
            // the final severity.
            initialState.CalculateSeverity();

            _log.Message(LogLevel.Debug, string.Format("Model: {0} - Initial severity: {1}", Model.FileName.Trim(), initialState.Severity));

            int m_iterations            = Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.Iterations;
            int m_intialTemperature     = Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.InitialTemperature;
            double m_lambda             = Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.Lambda;
            bool m_stopEarly            = Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.StopEarlyEnabled;
            int m_stopEarlyThreshold    = Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.StopEarlyThreshold;

            // The scheduler's cooling is set by the configured iteration count, initial
            // temperature and lambda.
            WhiteSpaceScheduler scheduler                   = new WhiteSpaceScheduler(m_iterations, m_intialTemperature, m_lambda);
            SimulatedAnnealingSearch<WhiteSpaceState> search = new SimulatedAnnealingSearch<WhiteSpaceState>(scheduler, RandomSingleton.Instance);
            WhiteSpaceSuccessorsIteratorFactory suc         = new WhiteSpaceSuccessorsIteratorFactory();
            WhiteSpaceStepCost stepCost                     = new WhiteSpaceStepCost();
            WhiteSpaceGoalTest goal                         = new WhiteSpaceGoalTest();
            // When StopEarlyEnabled is set, the stopper can end the search before all iterations
            // have run, as decided by StopEarlyThreshold.
            WhiteSpaceStopper stopper                       = new WhiteSpaceStopper(search, m_stopEarly, m_stopEarlyThreshold);
            Problem<WhiteSpaceState> problem                = new Problem<WhiteSpaceState>(initialState, suc, stepCost, goal);

            search.OnAccept += OnAccept;
            search.OnReject += OnReject;

            // Execute yields a sequence and only its last element is used. If that element is not
            // a WhiteSpaceAction, failure is logged and the model is returned without change.
            var pcurrentState = search.Execute(problem, stopper).Last() as WhiteSpaceAction;
            if (pcurrentState == null)
            {
                _log.Message(LogLevel.Debug, string.Format("SA optimization failed."));
                return this.Model;
            }
            // The target state of the final action holds its own WSM, and the model returned is
            // taken from that WSM.
            WhiteSpaceState currentState = pcurrentState.To;
            _log.Message(LogLevel.Debug, string.Format("Model: {0} - Final severity: {1} - Iterations: {2} - Duration: {3}", Model.FileName.Trim(), currentState.Severity,
                search.Instrumentation.Visited, search.Instrumentation.ElapsedTime));

            return currentState.WSM.Model;
        }

        void OnAccept(object sender, SearchEventArgs<WhiteSpaceState> e)
        {
            var search = (SimulatedAnnealingSearch<WhiteSpaceState>)sender;
            var currentState = e.State;
            var name = string.Format("{0}_{1}(p)_{2}(s)_{3}_Accept.bmp", search.Instrumentation.Visited, currentState.Penalty, currentState.Severity, Model.FileName.Trim());
        }
        void OnReject(object sender, SearchEventArgs<WhiteSpaceState> e)
        {
            var search = (SimulatedAnnealingSearch<WhiteSpaceState>)sender;
            var currentState = e.State;
            var name = string.Format("{0}_{1}(p)_{2}(s)_{3}_Reject.bmp", search.Instrumentation.Visited, currentState.Penalty, currentState.Severity, Model.FileName.Trim());
        }

        /// <summary>
        /// Candidate placements for each annotation, keyed by its CompId.
        /// </summary>
        public Dictionary<long, IEnumerable<PlacementInfo>> PossiblePlacements4Annotation { get { return _possiblePlacements; } }

        /// <summary>
        /// A null annotation is ignored. A CompId seen before has its placements replaced, so the
        /// last call for a component wins.
        /// </summary>
        private void AddAnnotationPossiblePlacements(Annotation annotation, IEnumerable<PlacementInfo> placements)
        {
            if (annotation == null)
            {
                return;
            }
            var compId = annotation.CompId;
            if (_possiblePlacements.ContainsKey(compId))
            {
                _possiblePlacements[compId] = placements;
            }
            else
            {
                _possiblePlacements.Add(compId, placements);
            }
        }

        /// <summary>
        /// Passes _wsm, the component id and the candidate placement to the shared intersection
        /// evaluator and returns what it reports.
        /// </summary>
        public IntersectEvaluateResults CalcPenaltyForAnnotation(long annoCompId, WSAnnotationData2D annoData2d)
        {
            return IntersectionEvaluateSingleton.Manager.Evaluate(_wsm, annoCompId, annoData2d);
        }

        /// <summary>
        /// Adds up the Priority of the first placement marked Current for each annotation;
        /// annotations with no current placement add nothing. For example, current priorities 2 and
        /// 3 give 5.
        /// </summary>
        public double GetPriorityOfWholeSpace()
        {
            double result = 0.0;
            foreach (var annotationPlacements in this.PossiblePlacements4Annotation)
            {
                var mark = annotationPlacements.Value.Where(c => c.Current).FirstOrDefault();
                if (mark != null)
                {
                    result += mark.Priority;
                }
            }
            return result;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only when DEBUG
        /// is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void WriteWhiteSpaceToBitmap(string filename)
        {
        }

        #region application log implementation
        /// <summary>
        /// Calls are compiled only in DEBUG builds; the message is logged at Debug level.
        /// </summary>
        [Conditional("DEBUG")]
        public void DebugLogMessage(string msg)
        {
            _log.Message(LogLevel.Debug, (object)msg);
        }
        #endregion
        /// <summary>
        /// This method and the forwarders below pass their arguments to _wsm unchanged and return
        /// its result.
        /// </summary>
        public WSAnnotationData2D FindAnnotationPosition_Radial(WSSearchParams wsSearchParams)
        {
            return _wsm.FindAnnotationPosition_Radial(wsSearchParams);
        }

        public WSAnnotationData2D FindAnnotationPosition_Stacked(WSSearchParams wsSearchParams)
        {
            return _wsm.FindAnnotationPosition_Stacked(wsSearchParams);
        }
        public WSAnnotationData2D MoveAnnotation(double angle, double radius, WSSearchParams wsSearchParams, WSAnnotationData2D originAnnoData2D)
        {
            return _wsm.MoveAnnotation(angle, radius, wsSearchParams, originAnnoData2D);
        }
        public bool IsOutOfBounds(WSSearchParams wsSearchParams, WSAnnotationData2D originAnnoData2D)
        {
            return _wsm.IsOutOfBounds(wsSearchParams, originAnnoData2D);
        }
        /// <summary>
        /// newParam is passed back exactly as _wsm.MovePipeAnnotation sets it.
        /// </summary>
        public WSAnnotationData2D MovePipeAnnotation(WSSearchParams wsSearchParams, WSAnnotationData2D originAnnoData2D, int traversalDirection, int traversalCount, bool isParalleToPipe, out double newParam)
        {
            return _wsm.MovePipeAnnotation(wsSearchParams, originAnnoData2D, traversalDirection, traversalCount, isParalleToPipe, out newParam);
        }

        /// <summary>
        /// Scale and bumper distance are read live from _wsm on every access.
        /// </summary>
        public double ScaleFactor { get { return _wsm.ScaleFactor; } }
        public double BumperDistance { get { return _wsm.BumperDistance; } }

        public int GetMinRadius(WSSearchParams wsSearchParams)
        {
            return _wsm.GetMinRadius(wsSearchParams);
        }

        /// <summary>
        /// bChangeBasePoint is passed on, so _wsm can give a different maximum radius when the base
        /// point may change.
        /// </summary>
        public int GetMaxRadius(bool bChangeBasePoint)
        {
            return _wsm.GetMaxRadius(bChangeBasePoint);
        }

        public Point2d GetGridPoint2dFromScreenPoint(Point2d scrpt)
        {
            return _wsm.GetGridPoint2dFromScreenPoint(scrpt);
        }
    }
}
