using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Class used to calculate best placements for annotations (from Leader Optimization).
    /// </summary>
    public class WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation instance which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public WSPlacementsFinder(Data.Annotation anno, WhiteSpaceManager wsm)
        {
            _anno = anno;
            _wsm = wsm;
        }

        protected WhiteSpaceManager _wsm;
        protected Data.Annotation _anno;

        private const int STACK_COUNT = 6;
        private const double MIN_ANGLE_STEP = 7.5;

        /// <summary>
        /// Calculates best placements for an annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public virtual IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            // The first entry is always the annotation's current position with priority 0 and
            // Current set; the radial search reads it back as placements[0] and may change its
            // priority.
            List<PlacementInfo> placements = new List<PlacementInfo>();

            // Stacked searches and extension leaders get only the current position; no
            // alternatives are generated for them.
            if (wsSearchParams.AnnotationSearchType == WSAnnotationType.Stacked || wsSearchParams.LeaderStyle.LeaderUsage == LeaderUsage.Extension)
            {
                WSAnnotationData2D current = _wsm.FindAnnotationPosition_Stacked(wsSearchParams);
                placements.Add(new PlacementInfo()
                {
                    AnnotationData2D = current,
                    Priority = 0,
                    Current = true
                });
            }
            else
            {
                WSAnnotationData2D current = _wsm.FindAnnotationPosition_Radial(wsSearchParams);
                placements.Add(new PlacementInfo()
                {
                    AnnotationData2D = current,
                    Priority = 0,
                    Current = true
                });

                // Alternatives are searched only when SA search is on and the radial placement
                // actually found a position.
                if (wsSearchParams.UseSASearch && current.bAnnotationPositionSet)
                {
                    // With an input line the candidates slide along the pipe; without one they are
                    // spread on circles around the base point.
                    if (wsSearchParams.Line2d != null)
                    {
                        FindPossiblePlacements(wsSearchParams, placements, current);
                    }
                    else
                    {
                        FindPossiblePlacements_Radial(wsSearchParams, placements, current);
                    }
                }
            }

            return placements;
        }


        /// <summary>
        /// Maps a radius to an angular step that shrinks linearly from 30 degrees at radius 0
        /// towards 0 at max_radius, clamped below at MIN_ANGLE_STEP and returned in radians.
        /// Example: radius 10, max_radius 40 gives 30 - 7.5 = 22.5 degrees; radius 35 gives 3.75,
        /// clamped to 7.5. max_radius of 0 divides by zero and gives an infinite or NaN slope.
        /// </summary>
        static double GetAngleStepSize(int radius, int max_radius)
        {
            double max_angle = 30.0;

            double m = -1.0 * max_angle / max_radius;
            double angle = m * radius + max_angle;

            return Math.PI * Math.Max(angle, MIN_ANGLE_STEP) / 180;
        }

        /// <summary>
        /// Default ring layout: four rings 8 grid units apart starting at the minimum radius, with
        /// priorities 0 to 3, so rings further out score worse.
        /// </summary>
        protected virtual void FindPossiblePlacements_Radial(WSSearchParams wsSearchParams, List<PlacementInfo> placements, WSAnnotationData2D originAnnoData2D)
        {
            // This local shadows the class constant STACK_COUNT of 6.
            int STACK_COUNT = 4;
            int stack_step = 8;

            int minR = _wsm.GetMinRadius(wsSearchParams);
            List<int> radiuses = new List<int>();
            List<double> priorities = new List<double>();
            for (int i = 0; i < STACK_COUNT; i++)
            {
                radiuses.Add(minR + i * stack_step);
                priorities.Add(i);
            }

            FindPossiblePlacements_Radial(wsSearchParams, placements, originAnnoData2D, radiuses, priorities);
        }


        /// <summary>
        /// Walks each ring in turn and adds every in-bounds position as a candidate with that
        /// ring's priority. radiuses and priorities must have the same length and be in ascending
        /// radius order for the bracket test below to hold.
        /// </summary>
        protected void FindPossiblePlacements_Radial(WSSearchParams wsSearchParams, List<PlacementInfo> placements, WSAnnotationData2D originAnnoData2D, List<int> radiuses, List<double> priorities)
        {
            bool fromInput = wsSearchParams.Line2d != null;

            int max_radius = _wsm.GetMaxRadius(fromInput);
            bool to_break = false;

            // Relies on placements already holding the current position first; an empty list makes
            // the next line throw on null.
            PlacementInfo original_first_placement = placements.FirstOrDefault();
            Point2d original_annotation_screen_point = _wsm.GetGridPoint2dFromScreenPoint(original_first_placement.AnnotationData2D.annotationPosition);
            Point2d original_basePoint_screen_point = _wsm.GetGridPoint2dFromScreenPoint(original_first_placement.AnnotationData2D.basePoint);
            // Distance of the current position from its base point in grid units, used to give it
            // a priority between the two rings that bracket it.
            double original_radius = original_basePoint_screen_point.GetDistanceTo(original_annotation_screen_point);

            var layoutDirInVS = new Vector2d(wsSearchParams.LayoutDir.X, wsSearchParams.LayoutDir.Y);
            double angle_from = layoutDirInVS.Angle;
            // One full turn starting at the layout direction; the start angle itself is skipped
            // because the loop begins one step past it.
            double angle_to = angle_from + 2 * Math.PI;

            for (int i = 0; i < radiuses.Count(); i++)
            {
                int radius = radiuses[i];
                double priority = priorities[i];

                double angle_step = GetAngleStepSize(radius, max_radius);
                // A full turn is sampled at the ring's own step, so smaller rings get fewer,
                // wider-spaced candidates.
                for (double angle = angle_from + angle_step; angle < angle_to; angle += angle_step)
                {
                    WSAnnotationData2D annotation2d = _wsm.MoveAnnotation(angle, radius, wsSearchParams, originAnnoData2D);

                    if (!_wsm.IsOutOfBounds(wsSearchParams, annotation2d))
                    {
                        PlacementInfo placementInfo = new PlacementInfo();
                        placementInfo.AnnotationData2D = annotation2d;
                        placementInfo.Priority = priority;

                        placements.Add(placementInfo);
                    }

                    // The last ring has no upper neighbour, so its bracket is open-ended and the
                    // next priority is taken as one more than its own.
                    int next_radius = int.MaxValue;
                    double eval_next_priority = priority + 1;
                    if (i < radiuses.Count() - 1)
                    {
                        next_radius = radiuses[i + 1];
                        eval_next_priority = priorities[i + 1];
                    }

                    // Set only once: the first ring whose bracket holds the original radius wins.
                    // Example: rings 10 and 18 with priorities 0 and 1, original radius 14, gives
                    // the current position priority 0.5. A radius below the first ring leaves its
                    // priority at 0.
                    if (!to_break && original_radius >= radius && original_radius <= next_radius)
                    {
                        // This sits inside the angle loop only so it runs after the ring is known;
                        // to_break keeps later iterations from overwriting it.
                        original_first_placement.Priority = (priority + eval_next_priority)/2.0;

                        to_break = true;
                    }
                }
            }
        }


        /// <summary>
        /// Calculates best placements for RadialAnnotation type annotations(label or value) for given annotationData2d.
        /// </summary>
        /// <param name="placements">List of calculated possible placements.</param>
        /// <param name="originAnnoData2D">Annotation2d placement param.</param>
        protected void FindPossiblePlacements(WSSearchParams wsSearchParams, List<PlacementInfo> placements, WSAnnotationData2D originAnnoData2D)
        {
            int step = 1;

            int initial_step = 5;
            bool penalize_if_not_parallel = true;
            // For stacked schemes on a pipe that is not horizontal, the non-parallel penalty is
            // switched off.
            if (_anno.Scheme != null && _anno.Scheme.Alignment == Alignment.Stacked)
            {
                Vector2d iso_dir = wsSearchParams.Line2d.GetLine().Direction;
                if (iso_dir.IsParallelTo(Vector2d.XAxis) == false)
                    penalize_if_not_parallel = false;
            }

            for (int i = 0; i < STACK_COUNT; i++)
            {
                double positionParamOnPipe;
                WSAnnotationData2D annotation2d = _wsm.MovePipeAnnotation(wsSearchParams, originAnnoData2D, step, initial_step, penalize_if_not_parallel, out positionParamOnPipe);

                // The sign flips every iteration so the offsets go +5, -5, +10, -10, +15, -15.
                step = step * (-1);

                if (!_wsm.IsOutOfBounds(wsSearchParams, annotation2d))
                    placements.Add(new PlacementInfo() { AnnotationData2D = annotation2d, Priority = initial_step / 5, PositionParamOnPipe = positionParamOnPipe });


                // The offset grows only after both sides at the current offset have been tried.
                if (step > 0)
                    initial_step = initial_step + 5;
            }
        }

        /// <summary>
        /// This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams"></param>
        /// <returns></returns>
        public virtual bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Both values are recomputed on every call; the funnel list is then narrowed to one
            // entry for the plan about to run.
            wsFinderParams.funnelScheme = WhiteSpaceManager.GetPipeLineFunnels(wsFinderParams.bAtTheLeft, wsFinderParams.leaderStyle);
            wsFinderParams.weight = _wsm.GetAnnotationDistanceToLine(wsFinderParams.annogeom, wsFinderParams.line2dInVS, wsFinderParams.bIsText);

            //the future Funnel Scheme
            List<Pair<double>> FunnelScheme_tmp = new List<Pair<double>>();
            //Check if the 0 plan failed (the placement couldn't be found)
            if (wsFinderParams.nPlan == 0)
            {
                //we have to start from here
                FunnelScheme_tmp.Add(wsFinderParams.funnelScheme[0]);
            }
            else if (wsFinderParams.nPlan == 1)
            {
                //Save the current annotation data structure (at the first plan - with weighting line2d)
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //Distance Penalty is eliminated because of the LineClose test => there is no need for the second plan
                if (wsFinderParams.currAnnData.bAnnotationPositionSet && (wsFinderParams.currAnnData.failureInfo.SeverityNoDistance == 0))
                {
                    // Plan 0 found a position with no severity apart from distance, so the second
                    // plan cannot improve it.
                    return true;
                }

                //we have to test the second place too - without the distance penalty - maybe there is no overlap, only bad distance
                FunnelScheme_tmp.Add(wsFinderParams.funnelScheme[1]);
            }
            else
            {
                //check if there is a better solution
                if (!wsFinderParams.finalAnnData.bAnnotationPositionSet || (wsFinderParams.currAnnData.bAnnotationPositionSet && wsFinderParams.finalAnnData.nSeverity > wsFinderParams.currAnnData.nSeverity))
                {
                    // A later result replaces the stored one only if nothing was stored or it has
                    // strictly lower severity; ties keep the earlier result.
                    wsFinderParams.finalAnnData = wsFinderParams.currAnnData;
                }

                return true;
            }

            wsFinderParams.funnelScheme = FunnelScheme_tmp;

            return false;
        }
    }

    /// <summary>
    /// Handles calculations of possible placements for Open Connection type annotations.
    /// </summary>
    public class EndConnectPlacementsFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public EndConnectPlacementsFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Open connections use three rings 8 units apart, priorities 0 to 2.
        /// </summary>
        protected override void FindPossiblePlacements_Radial(WSSearchParams wsSearchParams, List<PlacementInfo> placements, WSAnnotationData2D originAnnoData2D)
        {
            int STACK_COUNT = 3;
            int stack_step = 8;

            int minR = _wsm.GetMinRadius(wsSearchParams);
            List<int> radiuses = new List<int>();
            List<double> priorities = new List<double>();
            for (int i = 0; i < STACK_COUNT; i++)
            {
                radiuses.Add(minR + i * stack_step);
                priorities.Add(i);
            }

            FindPossiblePlacements_Radial(wsSearchParams, placements, originAnnoData2D, radiuses, priorities);
        }

        /// <summary>
        /// Calculates best placements for an Open Connection annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Plan 0 funnels come from the preferred directions around the base point; plan 1
            // tries two fixed funnels; plan 2 either finishes or retries opposite to the direction
            // with diagonal weighting; later plans keep the better result.
            List<Pair<double>> FunnelScheme_tmp = new List<Pair<double>>();

            if (wsFinderParams.nPlan == 0)
            {
                Vector2d iso_dir = new Vector2d(wsFinderParams.LayoutDirInVS.X, wsFinderParams.LayoutDirInVS.Y);
                double angle = iso_dir.Angle;

                FunnelScheme_tmp = _wsm.FindOpenConnectionPreferedFunnels(wsFinderParams.basePoint, angle, wsFinderParams.annogeom);

                // Tells the search to interpret these funnels by angle.
                wsFinderParams.bByAngle = true;
            }
            else if (wsFinderParams.nPlan == 1)
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //check if the line2d was intersected by the annotation geom and if not we take the found geometry
                if (wsFinderParams.currAnnData.bAnnotationPositionSet && (wsFinderParams.currAnnData.failureInfo.SeverityNoDistance == 0))
                {
                    return true;
                }

                FunnelScheme_tmp.Add(Pair.Create<double>(Math.PI, WSRep.ANGLE45_RAD));
                FunnelScheme_tmp.Add(Pair.Create<double>(Math.PI, WSRep.ANGLE315_RAD));
            }
            else if (wsFinderParams.nPlan == 2)
            {
                // A plan-1 result that is missing or more severe than the configured component
                // severity triggers plan 2; otherwise the better of plans 0 and 1 is kept and the
                // search stops.
                if (!wsFinderParams.currAnnData.bAnnotationPositionSet || (wsFinderParams.currAnnData.nSeverity > _wsm.Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.ComponentSeverity))
                {
                    //weighting by the annotation diagonal
                    if (wsFinderParams.currAnnData.bAnnotationPositionSet && (!wsFinderParams.finalAnnData.bAnnotationPositionSet || (wsFinderParams.finalAnnData.nSeverity > wsFinderParams.currAnnData.nSeverity)))
                        wsFinderParams.finalAnnData = wsFinderParams.currAnnData;
                    // Switches weighting away from text distance for the retry.
                    wsFinderParams.bIsText = false;
                    FunnelScheme_tmp = WSRep.FUNNEL_OPOSITETODIRECTION;
                }
                else
                {
                    //there is no need to continue - if the current solution is OK
                    //save the best solution
                    if (!wsFinderParams.finalAnnData.bAnnotationPositionSet || (wsFinderParams.finalAnnData.nSeverity > wsFinderParams.currAnnData.nSeverity))
                    {
                        wsFinderParams.finalAnnData = wsFinderParams.currAnnData;
                    }

                    return true;
                }
            }
            else
            {
                // Whichever branch runs, a missing stored result is replaced by the current one
                // and otherwise the lower severity wins.
                if (!wsFinderParams.finalAnnData.bAnnotationPositionSet)
                {
                    wsFinderParams.finalAnnData = wsFinderParams.currAnnData;
                }
                else if (wsFinderParams.currAnnData.bAnnotationPositionSet && (wsFinderParams.finalAnnData.nSeverity > wsFinderParams.currAnnData.nSeverity))
                {
                    //save the best solution
                    wsFinderParams.finalAnnData = wsFinderParams.currAnnData;
                }

                return true;
            }

            wsFinderParams.funnelScheme = FunnelScheme_tmp;

            //the weighting line2d is adequately greater
            wsFinderParams.weight = (int)(wsFinderParams.annogeom.GetDiagonal(_wsm.ScaleFactor) * 1.2);

            return false;
        }
    }

    /// <summary>
    /// Handles calculations of possible placements for PropertiesBreaker(properties break symbol) type annotations.
    /// </summary>
    public class PropBreakerPlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public PropBreakerPlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for Properties Breaker type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Single plan: weight is 1.5 times the scaled height, truncated; plan 1 just takes
            // whatever plan 0 produced.
            if (wsFinderParams.nPlan == 0)
            {
                wsFinderParams.weight = (int)(wsFinderParams.annogeom.GetHeight(_wsm.ScaleFactor) * 1.5);
            }
            else
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //there is no need for other plans
                return true;
            }

            return false;
        }

    }

    /// <summary>
    /// Handles calculations for Group type annotations
    /// </summary>
    public class GroupPlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public GroupPlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for an Group type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            if (wsFinderParams.nPlan == 0)
            {
                // Single plan using opposite funnels; weight is the scaled diagonal plus the
                // bumper distance, truncated.
                wsFinderParams.funnelScheme = WhiteSpaceManager.GetOppositeFunnels(wsFinderParams.bAtTheLeft);

                //the weighting line2d is adequately greater
                wsFinderParams.weight = (int)(wsFinderParams.annogeom.GetDiagonal(_wsm.ScaleFactor) + _wsm.BumperDistance);
            }
            else
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //there is no need for other plans
                return true;
            }

            return false;
        }

    }

    /// <summary>
    /// Handles calculations for Evaluation type annotations
    /// </summary>
    public class EvaluationPlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public EvaluationPlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for an Evaluation type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Uses the base plan sequence unchanged.
            return base.PrepareParams(ref wsFinderParams);
        }
    }

    /// <summary>
    /// Handles calculations for Component type annotations
    /// </summary>
    public class ComponentPlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public ComponentPlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for a Component type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Uses the base plan sequence unchanged.
            return base.PrepareParams(ref wsFinderParams);
        }
    }

    /// <summary>
    /// Handles calculations for PropertyChange type annotations
    /// </summary>
    public class PropChangePlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public PropChangePlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for an PropertyChange type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Single plan with weight 1.5 times the scaled height, truncated; for example height 7
            // gives 10.
            if (wsFinderParams.nPlan == 0)
            {
                //the weighting line2d is adequately greater
                wsFinderParams.weight = (int)(wsFinderParams.annogeom.GetHeight(_wsm.ScaleFactor) * 1.5);
            }
            else
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //there is no need for other plans
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Handles calculations for PropertyLimit type annotations
    /// </summary>
    public class PropLimitPlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public PropLimitPlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for an PropertyLimit type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Single plan with weight 1.5 times the scaled height, truncated.
            if (wsFinderParams.nPlan == 0)
            {
                //the weighting line2d is adequately greater
                wsFinderParams.weight = (int)(wsFinderParams.annogeom.GetHeight(_wsm.ScaleFactor) * 1.5);
            }
            else
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //there is no need for other plans
                return true;
            }

            return false;
        }

    }

    /// <summary>
    /// Handles calculations for Map type annotations
    /// </summary>
    public class MapPlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public MapPlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for a Map type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Uses the base plan sequence unchanged.
        /// </summary>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            return base.PrepareParams(ref wsFinderParams);
        }
    }

    /// <summary>
    /// Handles calculations for LINE type annotations
    /// </summary>
    public class LinePlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public LinePlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for an LINE type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Without an input line, no funnel scheme is set here and weight is half the scaled
            // height plus the bumper distance.
            if (wsFinderParams.nPlan == 0)
            {
                //IT IS POSSIBLE THAT THE ANNOTATION DOES NOT HAVE ANY LINE INPUT
                //if there is an input
                if (wsFinderParams.line2dInVS != null)
                {
                    //prepare funnels for the first plan
                    wsFinderParams.funnelScheme = WhiteSpaceManager.GetPipeLineFunnels(wsFinderParams.bAtTheLeft, wsFinderParams.leaderStyle);

                    //prepare weighting
                    wsFinderParams.weight = _wsm.GetAnnotationDistanceToLine(wsFinderParams.annogeom, wsFinderParams.line2dInVS, wsFinderParams.bIsText);
                }
                else
                {
                    //this is when the LINE type annotation has no input geometry
                    wsFinderParams.weight = (int)(wsFinderParams.annogeom.GetHeight(_wsm.ScaleFactor) / 2.0 + _wsm.BumperDistance);
                }
            }
            else if (wsFinderParams.nPlan == 1)
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //check if the placement was OK and we can break
                if (wsFinderParams.finalAnnData.bAnnotationPositionSet || (wsFinderParams.positioning == Positioning.LineCentered))
                {
                    //means to break (this annotation has only 2 plans)
                    return true;
                }

                wsFinderParams.positioning = Positioning.Anywhere;
            }
            else
            {
                // Whatever plan 1 produced becomes final, found or not.
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //there is no need for other plans
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Handles calculations for OtherNotLine type annotations (soil, purpose, package tag)
    /// </summary>
    public class OtherNotLineAnnotationPlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public OtherNotLineAnnotationPlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Five rings only 2 units apart, a tighter spread than the other types, priorities 0 to 4.
        /// </summary>
        protected override void FindPossiblePlacements_Radial(WSSearchParams wsSearchParams, List<PlacementInfo> placements, WSAnnotationData2D originAnnoData2D)
        {
            int STACK_COUNT = 5;
            int stack_step = 2;

            int minR = _wsm.GetMinRadius(wsSearchParams);
            List<int> radiuses = new List<int>();
            List<double> priorities = new List<double>();
            for (int i = 0; i < STACK_COUNT; i++)
            {
                radiuses.Add(minR + i * stack_step);
                priorities.Add(i);
            }

            FindPossiblePlacements_Radial(wsSearchParams, placements, originAnnoData2D, radiuses, priorities);
        }

        /// <summary>
        /// Calculates best placements for an OtherNotLine type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            // Plain text that is not a note is weighted by half the diagonal, truncated;
            // everything else by the rounded diagonal.
            if (wsFinderParams.nPlan <= 0)
            {
                //weighting line2d...for the possible placement progress
                if (wsFinderParams.bIsText && !wsFinderParams.bNote)
                {
                    wsFinderParams.weight = (int)(wsFinderParams.annogeom.GetDiagonal(_wsm.ScaleFactor) * 0.5);
                }
                else
                {
                    wsFinderParams.weight = (int)Math.Round(wsFinderParams.annogeom.GetDiagonal(_wsm.ScaleFactor));
                }

                wsFinderParams.funnelScheme = WhiteSpaceManager.GetOppositeFunnels(wsFinderParams.bAtTheLeft);
            }
            else
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //there is no need for other plans
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Handles calculations for NULL scheme type annotations.
    /// </summary>
    public class NULLSchemePlacementFinder : WSPlacementsFinder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="anno">Annotation which best placements are calculated.</param>
        /// <param name="wsm">White space manager instance.</param>
        public NULLSchemePlacementFinder(Data.Annotation anno, WhiteSpaceManager wsm)
            : base(anno, wsm)
        { }


        /// <summary>
        /// Calculates best placements for an NULL type annotation.
        /// </summary>
        /// <param name="wsSearchParams">WSSearchParams object with calculated fields.</param>
        /// <returns>Placement for possible annotation placements.</returns>
        public override IEnumerable<PlacementInfo> Execute(WSSearchParams wsSearchParams)
        {
            return base.Execute(wsSearchParams);
        }

        /// <summary>
        /// Preparation phase of placement finding. This method initializes all needed params.
        /// </summary>
        /// <param name="wsFinderParams">White space finder params(this structure contains all needed variables).</param>
        /// <returns>If true means that there is no need to continue finding placements and use the final placement annotation.</returns>
        public override bool PrepareParams(ref WSPlacementFinderParams wsFinderParams)
        {
            //the weighting line2d is as tall as the annotation diagonal * 0.5
            wsFinderParams.funnelScheme = WhiteSpaceManager.GetOppositeFunnels(wsFinderParams.bAtTheLeft);
            // Rounding happens before halving and truncation: a diagonal of 21.6 rounds to 22 and
            // gives 11; 20.6 rounds to 21 and gives 10. This runs on every call, including the
            // final one.
            wsFinderParams.weight = (int)(Math.Round(wsFinderParams.annogeom.GetDiagonal(_wsm.ScaleFactor)) * 0.5);

            // Plan 0 runs; any later call takes the current result and stops.
            if (wsFinderParams.nPlan >= 1)
            {
                wsFinderParams.finalAnnData = wsFinderParams.currAnnData;

                //there is no need for other plans
                return true;
            }

            return false;
        }
    }
}
