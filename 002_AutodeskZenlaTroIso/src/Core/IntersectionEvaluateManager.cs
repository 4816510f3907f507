using System.Collections.Generic;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Singleton for IntersectionEvaluateManager.
    /// Holds a single instance of biEvaluateManager that can be configured
    /// outside PnIDModules. This class is thread safe.
    /// </summary>
    public sealed class IntersectionEvaluateSingleton
    {
        private IntersectionEvaluateManager m_manager;

        /// <summary>
        /// Singelton Constructor
        /// </summary>
        private IntersectionEvaluateSingleton()
        {
            m_manager = new IntersectionEvaluateManager();
        }

        /// <summary>
        /// The explicit static constructor makes the instance be created on first access of Nested
        /// and not earlier.
        /// </summary>
        private class Nested
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested()
            {
            }

            private Nested()
            {
            }

            internal static readonly IntersectionEvaluateSingleton instance = new IntersectionEvaluateSingleton();
        }

        public static IntersectionEvaluateManager Manager
        {
            get
            {
                return Nested.instance.m_manager;
            }
        }
    }

    /// <summary>
    /// Intersection evaluate results
    /// </summary>
    public sealed class IntersectEvaluateResults
    {
        public IntersectEvaluateResults()
        {
            Penalty = 0;
            Contributors = new HashSet<long>();
            ForbiddenIssueCount = 0;
        }

        /// <summary>
        /// Penalty amount for the evaluation
        /// </summary>
        public double Penalty { get; set; }
        /// <summary>
        /// A collection of conflicting annotation ids that contributed to the penalty
        /// </summary>
        public HashSet<long> Contributors { get; set; }
        /// <summary>
        /// The count of the times a forbidden rule was encountered
        /// </summary>
        public int ForbiddenIssueCount { get; set; }
    }

    /// <summary>
    /// Evaluates the intersection penalty of an annotation by running the body,
    /// leader and bumper rule sets over the grid cells the annotation occupies.
    /// </summary>
    public sealed class IntersectionEvaluateManager
    {
        private List<IIntersectionEvaluateRule> m_body_rules = new List<IIntersectionEvaluateRule>();
        private List<IIntersectionEvaluateRule> m_leader_rules = new List<IIntersectionEvaluateRule>();
        private List<IIntersectionEvaluateRule> m_bumper_rules = new List<IIntersectionEvaluateRule>();

        public IntersectionEvaluateManager()
        {
            // The no-component, exclusive, bumper and skew rule instances are shared by the body
            // and leader rule sets, so any state they hold is seen by both.
            AnnotationNoComponentCellIntersectionEvaluateRule no_comment_rule = new AnnotationNoComponentCellIntersectionEvaluateRule();
            AnnotationExclusiveCellIntersectionEvaluateRule exclusive_rule = new AnnotationExclusiveCellIntersectionEvaluateRule();
            AnnotationWithBumperEvaluateRule bumper_rule = new AnnotationWithBumperEvaluateRule();
            AnnotationSkewEvaluateRule skew_rule = new AnnotationSkewEvaluateRule();
            m_body_rules.Add(no_comment_rule);
            m_body_rules.Add(exclusive_rule);
            m_body_rules.Add(new AnnotationBodyPipeComponentEvaluateRule());
            m_body_rules.Add(new AnnotationBodyBodyEvaluateRule());
            m_body_rules.Add(new AnnotationBodyLeaderEvaluateRule());
            m_body_rules.Add(new AnnotationBodyDimEvaluateRule());
            m_body_rules.Add(new AnnotationBodyDimExtensionEvaluateRule());
            m_body_rules.Add(bumper_rule);
            m_body_rules.Add(skew_rule);

            m_leader_rules.Add(no_comment_rule);
            m_leader_rules.Add(exclusive_rule);
            m_leader_rules.Add(new AnnotationLeaderPipeComponentEvaluateRule());
            m_leader_rules.Add(new AnnotationLeaderBodyEvaluateRule());
            m_leader_rules.Add(new AnnotationLeaderLeaderEvaluateRule());
            m_leader_rules.Add(new AnnotationLeaderDimEvaluateRule());
            m_leader_rules.Add(new AnnotationLeaderDimExtensionEvaluateRule());
            m_leader_rules.Add(bumper_rule);
            m_leader_rules.Add(skew_rule);

            m_bumper_rules.Add(new AnnotationBumperEvaluateRule());
            m_bumper_rules.Add(new AnnotationBumperWithBodyEvaluateRule());
            m_bumper_rules.Add(new AnnotationBumperWithLeaderEvaluateRule());
        }

        /// <summary>
        /// Scores one annotation placement: body cells, leader cells and bumper cells are each run
        /// through their own rule set, and the three penalties are summed. A higher penalty means
        /// more collision.
        /// </summary>
        public IntersectEvaluateResults Evaluate(WSRep ws_rep, long annoCompId, WSAnnotationData2D annoData2d)
        {
            //1. get the cell list for the annotation body box (x and width)
            List<GridCells> bodyCellList = ws_rep.GetCellsListOnPolygonArea(annoData2d.wsAnnoData.annotationPosition, annoData2d.PointsinWS, true);

            //2. get the cell list for the annotation leader components (-y)
            List<GridCells> leaderCellList = ws_rep.SpaceGrid.GetLeaderCrossedCellsForAnnotation(annoCompId);

            //3. get the cell list for annotation bumper (y & height)
            List<GridCells> bumperCellList = ws_rep.SpaceGrid.GetBumperCellsForAnnotation(annoCompId);

            IntersectEvaluateResults results = new IntersectEvaluateResults();

            double body_penalty = RunRules(m_body_rules, annoCompId, bodyCellList, results);
            double leader_penalty = RunRules(m_leader_rules, annoCompId, leaderCellList, results);
            double bumper_penalty = RunRules(m_bumper_rules, annoCompId, bumperCellList, results);
            // For example, body 2.5, leader 1.0 and bumper 0 give a Penalty of 3.5.
            results.Penalty = body_penalty + leader_penalty + bumper_penalty;

            return results;
        }

        /// <summary>
        /// Every rule is applied to every cell of every cell group, so a cell that appears in
        /// several groups is counted more than once.
        /// </summary>
        private static double RunRules(List<IIntersectionEvaluateRule> rules, long annoCompId,
            List<GridCells> cellsList, IntersectEvaluateResults results)
        {
            double penalty_count = 0;

            foreach (GridCells cells in cellsList)
            {
                foreach (GridCell cell in cells)
                {
                    /**
                     * Apply all the rules in the list
                     */
                    foreach (IIntersectionEvaluateRule rule in rules)
                    {
                        double value = rule.Evaluate(annoCompId, cell);
                        long id = cell.EffectiveId;
                        // Only positive scores record a contributor. The annotation itself and
                        // cells whose EffectiveId is -1 are excluded, and the HashSet keeps each
                        // id once.
                        if (value > 0 && id != annoCompId && id != -1)
                        {
                            if (results.Contributors != null)
                                results.Contributors.Add(cell.EffectiveId);
                        }
                        // Counted for each rule and cell, so a single forbidden rule hit in three
                        // cells adds 3.
                        if (value > 0 && rule.IsForbidden())
                        {
                            results.ForbiddenIssueCount++;
                        }
                        // Zero and negative values are still added, so a rule can lower the total
                        // penalty.
                        penalty_count += value;
                    }
                }
            }

            return penalty_count;
        }

    }
}
