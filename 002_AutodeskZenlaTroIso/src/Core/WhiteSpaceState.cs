using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using Search.Framework;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Represents (white space representation)state of optimization process(search node).
    /// </summary>
    public class WhiteSpaceState : IState
    {
        private WhiteSpaceManager _wsm;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="wsm">WSM instance</param>
        public WhiteSpaceState(WhiteSpaceManager wsm)
        {
            _wsm = wsm;

            Priority = 0;
            Penalty = 0;
            // Score and issue counts start at zero until a severity is calculated.
            ForbiddenIssueCount = 0;
        }


        #region IState Members

        /// <summary>
        /// Gets severity of the state (sum of priority and penalty)
        /// </summary>
        public double Severity
        {
            get { return Priority + Penalty; }
        }

        #endregion


        #region Public Properties

        /// <summary>
        /// Gets the priority of state.
        /// </summary>
        public double Priority { get; set; }

        /// <summary>
        /// Gets the penalty of state.
        /// </summary>
        public double Penalty { get; set; }

        /// <summary>
        /// Counts the issues between 
        /// other annotation and components
        /// </summary>
        public int ForbiddenIssueCount { get; set; }

        /// <summary>
        /// Gets the WSM.
        /// </summary>
        public WhiteSpaceManager WSM
        {
            get { return _wsm; }
        }

        #endregion

        /// <summary>
        /// Calculates severity state.
        /// </summary>
        public void CalculateSeverity()
        {
            CalculatePenalty();
            CalculatePriority();
        }


        /// <summary>
        /// Calculates severity state.
        /// </summary>
        public PenaltyCache CalculateSeverity(long annotationId, PlacementInfo placement)
        {
            PenaltyCache penalty_cache = new PenaltyCache();

            IntersectEvaluateResults results = _wsm.CalcPenaltyForAnnotation(annotationId, placement.AnnotationData2D);

            PenaltyCacheSingleton.Instance.Fill(annotationId, penalty_cache);
            PenaltyCacheSingleton.Instance.FillContributors(annotationId, penalty_cache);

            PenaltyCacheSingleton.Instance.RemoveContributors(annotationId);
            PenaltyCacheSingleton.Instance.Remove(annotationId);
            PenaltyCacheSingleton.Instance.Add(annotationId, results);

            PenaltyCacheSingleton.Instance.FillContributors(annotationId, penalty_cache);

            // The annotation's own fresh entry stays cached; only its contributors are recomputed.
            PenaltyCacheSingleton.Instance.RemoveContributors(annotationId);

            CalculatePenalty();
            CalculatePriority();

            return penalty_cache;
        }


        /// <summary>
        /// Calculates penalty by cross-checking all annotations.
        /// </summary>
        public void CalculatePenalty()
        {
            Penalty = 0;
            ForbiddenIssueCount = 0;

            //on all annotations - all their current placements cross-check
            foreach (KeyValuePair<long, IEnumerable<PlacementInfo>> pair in _wsm.PossiblePlacements4Annotation)
            {
                PlacementInfo placement = pair.Value.Where(p => p.Current).FirstOrDefault();
                if (placement != null)
                {
                    long annotation_id = pair.Key;

                    IntersectEvaluateResults results = null;
                    if (!PenaltyCacheSingleton.Instance.Get(annotation_id, out results))
                    {
                        results = _wsm.CalcPenaltyForAnnotation(annotation_id, placement.AnnotationData2D);

                        PenaltyCacheSingleton.Instance.Add(annotation_id, results);
                    }

                    // A null result counts as no penalty.
                    if (results != null)
                    {
                        Penalty += results.Penalty;
                        ForbiddenIssueCount += results.ForbiddenIssueCount;
                    }
                }
            }
        }

        /// <summary>
        /// Calculates priority in white space representation.
        /// </summary>
        public void CalculatePriority()
        {
            Priority = _wsm.GetPriorityOfWholeSpace();
        }

        #region ICloneable Members/IState Implemented

        /// <summary>
        /// Clones the WhiteSpaceState.
        /// </summary>
        /// <returns>Clone of WhiteSpaceState</returns>
        public object Clone()
        {
            WhiteSpaceState clone = new WhiteSpaceState(WSM.DeepClone(false)); //the clone will be held in the successor

            clone.Penalty = Penalty;
            clone.Priority = Priority;
            clone.ForbiddenIssueCount = ForbiddenIssueCount;

            return clone;
        }


        /// <summary>
        /// Comparison of states is not supported.
        /// </summary>
        public int CompareTo(object obj)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
