/*
 * Reverses pipe-graph components whose start and end points face the wrong way, then updates their
 * build data once the ISO model exists. RationalizeStartEndPoints runs per edge, swapping a source
 * or target's start and end points and recording it in the shared static FlippedComponents list.
 * FlipComponents must run afterwards: it consumes that list, updates each entry's connections,
 * toggles FlipY on the affected models and representations, then clears the list for the next
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using QuikGraph;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public static class GraphEvents
    {
        /// <summary>
        /// rationalize start and end points
        /// </summary>
        /// <param name="e"></param>
        public static void RationalizeStartEndPoints(Edge<IsoComponent> e)
        {
            // Only ConnectsTo and BranchConnectsTo relations are rationalized; any other edge,
            // including one that is not a Relation, returns unchanged.
            var relation = e as Relation<IsoComponent>;
            if (relation == null ||
                (relation.Tag != RelationType.ConnectsTo && relation.Tag != RelationType.BranchConnectsTo))
            {
                return;
            }
            var source = e.Source;
            var target = e.Target;

            // The lists are filled before any swap, so the target check below still tests the
            // source's points from before its swap.
            var sourcePoints = new List<Point3d>(source.Model.GetConnectionPoints());
            var targetPoints = new List<Point3d>(target.Model.GetConnectionPoints());

            // The source should end where the target connects, so a target point touching the
            // source's Start means the source is reversed; toggling membership makes a second swap
            // cancel the first.
            if(targetPoints.Any(tp => tp.IsEqualTo(source.Model.Start)))
            {
                Util.SwapStartEndPoints(source, null);
                if (FlippedComponents.Contains(source))
                {
                    FlippedComponents.Remove(source);
                }
                else
                {
                    FlippedComponents.Add(source);
                }
            }
            // Mirror case: a source point touching the target's End means the target is reversed.
            if(sourcePoints.Any(sp => sp.IsEqualTo(target.Model.End)))
            {
                Util.SwapStartEndPoints(target, null);
                if (FlippedComponents.Contains(target))
                {
                    FlippedComponents.Remove(target);
                }
                else
                {
                    FlippedComponents.Add(target);
                }
            }
        }

        /// <summary>
        /// List of FlippedComponents
        /// </summary>
        private static List<IsoComponent> FlippedComponents = new List<IsoComponent>();

        /// <summary>
        /// Components with these class names never have FlipY toggled, though their points are
        /// still swapped.
        /// </summary>
        private static List<string> DontFlippedComponents = new List<string> {"FILTER"};

        /// <summary>
        /// Due to the rationlization of start end end point conflcits. some componnets were fipped.
        /// This method fires when ISO  model is generated and updates all build data for flipped components.
        /// </summary>
        public static void FlipComponents(IsoModel isomodel)
        {
            if (isomodel == null)
            {
                throw new ArgumentNullException();
            }
            foreach (IsoComponent c in FlippedComponents)
            {
                Util.UpdateConnectionsAndBranches(c, isomodel);
                if (c.Model is Pipe)
                {
                    // flip the pipe and all non-pipes connected to it.

                    foreach (Connection<IsoComponent> conn in isomodel.FindRelations(RelationType.ConnectsTo, c).OfType<Connection<IsoComponent>>())
                    {
                        // A flipped pipe is not toggled itself; only neighbours joined at one of
                        // its dynamic connection points are.
                        var ports = c.Model.DynamicConnectionPoints;
                        var point = conn.Source == c ? conn.GetSourcePoint(ModelType.Geometric).Value : conn.GetTargetPoint(ModelType.Geometric).Value;
                        var comp = conn.Source == c ? conn.Target : conn.Source;
                        if (ports.Contains(point))
                        {
                            FlipComponent(comp.Model);
                            FlipComponent(comp.Representation);
                        }
                    }
                }
                else
                {
                    FlipComponent(c.Model);
                    FlipComponent(c.Representation);
                }
            }
            FlippedComponents.Clear();
        }

        private static void FlipComponent(Component component)
        {
            // A null model or representation throws here, stopping the loop before the list is
            // cleared.
            if (component == null)
            {
                throw new ArgumentNullException();
            }
            if (component.Orientable && !DontFlippedComponents.Contains(component.ClassName))
            {
                component.FlipY = !component.FlipY;
            }
        }
    }
}
