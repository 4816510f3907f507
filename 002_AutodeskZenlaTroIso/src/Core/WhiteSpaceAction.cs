/*
 * One undoable step of the white-space search moves a randomly chosen movable annotation, or its
 * whole group, to a different one of its precomputed placements. Execute builds a fresh state from
 * the previous one's WSM and scores and saves those scores. It then moves the annotation, flips
 * the placements' Current flags and recalculates severity for the move. Undo moves the annotation
 * back, writes the penalty entries returned by that recalculation into PenaltyCacheSingleton and
 * restores the saved scores. Undo reads the fields set by the last Execute, so each Undo belongs
 * to the Execute just before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using System.Runtime.CompilerServices;
using Search.Framework;

namespace Autodesk.ZenlaTro.Iso.Core
{
    class WhiteSpaceAction : UndoableAction<WhiteSpaceState>
    {
        private PlacementInfo m_oldPlacement;
        private PlacementInfo m_newPlacement;
        /// <summary>
        /// The components moved together: a single annotation, or every grouping annotation on the
        /// same annotated component.
        /// </summary>
        private List<IsoComponent> m_annotation;

        private WhiteSpaceState m_state;
        private double m_oldPriority;
        private double m_oldPenalty;
        private int m_oldForbiddenIssueCount;

        private PenaltyCache m_old_affected_entries;

        protected override WhiteSpaceState ExecuteOverride(WhiteSpaceState from)
        {
            m_state = new WhiteSpaceState(from.WSM);
            m_state.Priority = from.Priority;
            m_state.Penalty = from.Penalty;
            m_state.ForbiddenIssueCount = from.ForbiddenIssueCount;
            // Null means no movable annotation exists; the copied state is then returned without
            // any move.
            m_annotation = RandomSelectAnnotation();
            if (m_annotation != null)
            {
                // The lowest CompId stands for the whole group, and MoveAnnotation picks its first
                // component by the same ordering.
                IsoComponent base_comp = m_annotation.OrderBy(c => c.Representation.CompId).FirstOrDefault();
                long id = base_comp.Representation.CompId;
                m_oldPlacement = GetCurrentPlacement(id);
                m_newPlacement = RandomSelectPlacement(id);
                
                // Null when the annotation has fewer than two placements; then nothing moves, and
                // Undo also does nothing because it tests the same field.
                if (m_newPlacement != null)
                {
                    m_oldPriority = m_state.Priority;
                    m_oldPenalty = m_state.Penalty;
                    m_oldForbiddenIssueCount = m_state.ForbiddenIssueCount;

                    MoveAnnotation(m_newPlacement, m_oldPlacement);
                    m_old_affected_entries = m_state.CalculateSeverity(id, m_newPlacement);
                }
            }

            return m_state;
        }

        protected override WhiteSpaceState UndoOverride()
        {
            if (m_newPlacement != null)
            {
                // Arguments are swapped so the old placement becomes Current again.
                MoveAnnotation(m_oldPlacement, m_newPlacement);

                foreach (var kv in m_old_affected_entries)
                {
                    IntersectEvaluateResults idata = kv.Value;
                    PenaltyCacheSingleton.Instance.Add(kv.Key, idata);
                }
                m_state.Priority = m_oldPriority;
                m_state.Penalty = m_oldPenalty;
                m_state.ForbiddenIssueCount = m_oldForbiddenIssueCount;
            }
            return m_state;
        }
        private List<IsoComponent> RandomSelectAnnotation()
        {
            IsoModel model = m_state.WSM.Model;

            // Contains all the annotations obatined from the components on the model
            var list = GetMovableAnnotations();

            // The sequence is deferred, so Count and ElementAt each rerun the filters of
            // GetMovableAnnotations.
            if (list.Count() == 0)
            {
                return null;
            }
            // Uniform pick: with 5 movable annotations, Next(5) yields an index from 0 to 4.
            int index = RandomSingleton.Instance.Next(list.Count());
            IsoComponent selected_annotation = list.ElementAt(index);
            // For a grouping annotation, this first finds the component it annotates, then every
            // annotation on that component whose scheme groups, so the whole group moves together.
            if (IsGroupAnnotation(selected_annotation))
            {
                var anno_list = model.FindRelated(RelationType.Annotates, selected_annotation);
                return model.FindRelated(RelationType.Annotates, anno_list.FirstOrDefault()).Where(c =>
                                        {
                                            Annotation anno = c.Representation as Annotation;
                                            return (anno.Scheme != null) && anno.Scheme.Grouping;
                                        }).ToList();
            }
            else
            {
                var single = new List<IsoComponent>();
                single.Add(selected_annotation);
                return single;
            }
        }

        private IEnumerable<IsoComponent> GetMovableAnnotations()
        {
            IsoModel model = m_state.WSM.Model;
            var anno_comps = model.Components.Where(c => c.Representation is Annotation);
            // Annotation blocks whose block name contains "Slope" are never moved.
            var extAnno = anno_comps.Where(c => { AnnotationBlock anno = c.Representation as AnnotationBlock; if (anno != null && anno.BlockName.Contains("Slope")) { return true; } return false; });
            anno_comps = anno_comps.Except(extAnno);
            // Annotations with no entry in PossiblePlacements4Annotation are left out, so any
            // selected one has placements to look up.
            var noPossiblePlacements = anno_comps.Where(c => !m_state.WSM.PossiblePlacements4Annotation.ContainsKey(c.Representation.CompId));
            anno_comps = anno_comps.Except(noPossiblePlacements);
            return anno_comps;
        }

        private void MoveAnnotation(PlacementInfo to, PlacementInfo from)
        {
            IsoComponent isoAnnoComp = m_annotation.OrderBy(c => c.Representation.CompId).FirstOrDefault();
            IsoComponent baseComp = null;

            // The group path is taken for several components, or for a lone component whose scheme
            // groups; baseComp is filled by the helpers but not read here.
            if ((m_annotation.Count() > 1) || IsGroupAnnotation(isoAnnoComp))
            {
                MoveGroupAnnoInModel(m_annotation, m_state, to, ref baseComp);
            }
            else
            {
                MoveAnnoInModel(isoAnnoComp, m_state, to, ref baseComp);
            }

            // The flags flip only after the move, so GetCurrentPlacement finds the new placement
            // on the next Execute.
            from.Current = false;
            to.Current = true;
        }

        private PlacementInfo GetCurrentPlacement(long compId)
        {
            // Returns the first placement marked Current, or null if none is.
            IEnumerable<PlacementInfo> placements = m_state.WSM.PossiblePlacements4Annotation[compId];
            var curr = placements.Where(c => c.Current);
            return curr.FirstOrDefault();
        }

        private PlacementInfo RandomSelectPlacement(long compId)
        {
            IEnumerable<PlacementInfo> placements = m_state.WSM.PossiblePlacements4Annotation[compId];
            // With fewer than two placements there is nothing else to move to.
            if (placements.Count() < 2)
            {
                return null;
            }
            var curr = placements.Where(c => c.Current);
            // The current placement is excluded; e.g. 4 placements with one Current leaves 3, and
            // Next(3) picks an index from 0 to 2. If none is Current, all remain candidates.
            placements = placements.Except(curr);
            int index = RandomSingleton.Instance.Next(placements.Count());
            PlacementInfo to_placement = placements.ElementAt(index);
            return to_placement;
        }

        private static void MoveGroupAnnoInModel(List<IsoComponent> annoComps, WhiteSpaceState state, PlacementInfo placement, ref IsoComponent baseComp)
        {
            // Leader style and base component come from the list's first component. The base point
            // starts at the annotated component's center and, for a pipe, moves to the point at
            // the placement's PositionParamOnPipe along the Start-to-End segment.
            IsoComponent isoAnnoComp = annoComps.FirstOrDefault();
            Annotation anno = isoAnnoComp.Representation as Annotation;
            // Cache the annotation data (along with the existing offset calculations
            List<Annotation> annotations = annoComps.Select(c => (c.Representation as Annotation)).ToList();

            // set immediate values for the annotation.
            IsoAnnotationConfig config = isoAnnoComp.Config.Annotations;
            IsoAnnoLeaderStyle leaderStyle = config.GetAnnotationLeaderStyle(anno.Scheme);
            baseComp = state.WSM.Model.FindRelated(RelationType.Annotates, isoAnnoComp).FirstOrDefault();
            Point3d isoAnnoBasePoint = (baseComp.Representation as PipeRunComponent).CenterPoint;
            Pipe pipe = baseComp.Representation as Pipe;
            if (pipe != null)
            {
                LineSegment3d seg = new LineSegment3d(pipe.Start, pipe.End);
                isoAnnoBasePoint = seg.EvaluatePoint(placement.PositionParamOnPipe);
            }

            // The WSM computes the positions of all group members together, using the group
            // alignment and the minimum leader length.
            state.WSM.GetAdjustedGroupAnnotationData(annotations, baseComp, isoAnnoBasePoint, placement, leaderStyle, config.GroupAlignment, config.MinLeaderLength);
        }

        /// <summary>
        /// Moves an annotation in the model
        /// </summary>
        /// <param name="isoAnnoComp">the annotation's iso component</param>
        private static void MoveAnnoInModel(IsoComponent isoAnnoComp, WhiteSpaceState state, PlacementInfo placement, ref IsoComponent baseComp)
        {
            Annotation anno = isoAnnoComp.Representation as Annotation;

            // set immediate values for the annotation.
            IsoAnnotationConfig config = isoAnnoComp.Config.Annotations;
            IsoAnnoLeaderStyle leaderStyle = config.GetAnnotationLeaderStyle(anno.Scheme);
            baseComp = state.WSM.Model.FindRelated(RelationType.Annotates, isoAnnoComp).FirstOrDefault();
            // Breaker annotations that have vertices anchor at their first vertex instead of at
            // the component's center point.
            bool IsBreakerAnno = anno.Scheme is IsoPropBreakerAnnoScheme;
            Point3d isoAnnoBasePoint = (baseComp.Representation as PipeRunComponent).CenterPoint;
            if (IsBreakerAnno && anno.Vertices.Count > 0)
            {
                isoAnnoBasePoint = anno.Vertices[0];
            }

            IsoSkewConfig skew = state.WSM.Controller.Config.Settings.Skew;
            double maxSlopeAngle = skew.MaxSlopeAngle;
            double minSlopeRatio = skew.MinSlopeRatio;
            Branch branch = Util.GetBranch(state.WSM.Model, baseComp);
            // Without a branch the annotation is treated as not on a slope; otherwise the skew
            // settings' maximum angle and minimum ratio decide.
            bool isSlope = (branch != null) ? Util.IsSlope(branch, maxSlopeAngle, minSlopeRatio) : false;
            state.WSM.GetAdjustedAnnotation(anno, baseComp, isoAnnoBasePoint, placement, leaderStyle, IsBreakerAnno, isSlope, config.MinLeaderLength);
        }

        private static bool IsGroupAnnotation(IsoComponent comp)
        {
            // A null component, a non-annotation representation or a missing scheme all count as
            // not grouped.
            if (comp == null) { return false; }
            bool grouping = false;
            Annotation anno = comp.Representation as Annotation;
            if (anno != null && (anno.Scheme != null))
            {
                grouping = anno.Scheme.Grouping;             
            }
            return grouping;
        }
    }
}
