/*
 * Builds a connectivity graph of isometric piping components keyed by shared 3D connection points,
 * and tests whether a fitting lies on a pipe or on another fitting. AddToComponentDictionary fills
 * a point-to-components map from each component's connection points, skipping reference-dimension
 * items and duplicate segments. The two graph builders then take one point key at a time from that
 * shared dictionary. They pick or pair the components found there, record relations in the
 * IsoModel through RelateSourceAndTarget, and remove finished keys. Each returns the point the
 * caller should visit next, and disconnected components are reported through the optional logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util
    {
        /// <summary>
        /// Relates one source/target pair found at ptKey, then decides where the walk continues. It
        /// returns ptKey while components remain to be paired there, or after dropping a point
        /// whose pair could not be found. Otherwise it removes the key and returns the far end of
        /// the target, or of the source when that end is not a key.
        /// </summary>
        private static Point3d AddPointComponentsToGraph(
           Dictionary<Point3d, List<IsoComponent>> componentDictionary, IsoModel model, Point3d ptKey, RelationType relationType, ILogger logger)
        {
            // The key must already be in the dictionary, or the indexer throws
            // KeyNotFoundException. The list is the stored entry, so the removals and additions
            // below change the shared dictionary.
            List<IsoComponent> comps = componentDictionary[ptKey];
            // Stays at the default (origin) point if ptKey matches neither end of the target, so
            // the lookup further down then falls back to the source unless the origin is itself a
            // key.
            Point3d connectPoint = new Point3d();

            IsoComponent sourceComp, targetComp;
            sourceComp = null;
            targetComp = null;

            // Get the Source and target isos that have connection dependency with other isos via connection point.
            // Movement of any one iso will result in moving all the connected isos.
            GetSourceAndTarget(comps, model, ref sourceComp, ref targetComp);

            // Validation of disconnected isos.
            if (sourceComp == null || targetComp == null)
            {
                // Distinct logs each component once even when it is listed several times at this
                // point, and only pipe run components are reported.
                foreach (IsoComponent currentComp in comps.Distinct())
                {
                    Component component = currentComp.Model;
                    if (logger != null && currentComp.Model is Autodesk.ZenlaTro.Iso.Data.PipeRunComponent)
                    {                        
                        logger.MessageFormat(LogLevel.Error, Properties.Resources.DisconnectedComponent
                            , component, component.Start, component.End);
                    }
                }
                // Dropping the key stops this point from being processed again; returning ptKey
                // gives the caller no new point to follow.
                componentDictionary.Remove(ptKey);
                return ptKey;
            }

            // Both are passed by ref so the pair can be reordered according to relationType before
            // the relation is recorded at ptKey.
            SwapSourceAndTarget(model, relationType, ref sourceComp, ref targetComp);
            RelateSourceAndTarget(model, relationType, ptKey, sourceComp, targetComp);
            // List.Remove deletes only the first occurrence. The loop below strips further copies
            // in pairs while both are still present, so one extra copy of either can remain.
            comps.Remove(sourceComp);
            comps.Remove(targetComp);

            while (comps.Contains(sourceComp) && comps.Contains(targetComp))
            {
                comps.Remove(sourceComp);
                comps.Remove(targetComp);
            }

            // When other components still wait at this point but neither of the pair is left, one
            // of the pair is put back so the next pass has something to relate them to. An
            // end-connection pipeline is re-added first.
            if (comps.Count > 0 &&
                !comps.Contains(sourceComp) && !comps.Contains(targetComp))
            {
                if (IsEndConnectionPipeline(sourceComp))
                {
                    comps.Add(sourceComp);
                }
                else if (IsEndConnectionPipeline(targetComp))
                {
                    comps.Add(targetComp);
                }
                else
                {
                    int currentCount = comps.Count;

                    if (currentCount == 1)
                    {
                        // With a single leftover that is an MPV body, the spindle of the pair is
                        // re-added; with a leftover spindle, the body is. Example: leftover body,
                        // source body, target spindle, so the target is re-added.
                        if (IsMPVBody(comps[0].Model))
                        {
                            if (IsMPVBody(sourceComp.Model) && IsMPVSpindle(targetComp.Model))
                            {
                                comps.Add(targetComp);
                            }
                            else if (IsMPVBody(targetComp.Model) && IsMPVSpindle(sourceComp.Model))
                            {
                                comps.Add(sourceComp);
                            }
                        }
                        else if (IsMPVSpindle(comps[0].Model))
                        {
                            if (IsMPVBody(sourceComp.Model) && IsMPVSpindle(targetComp.Model))
                            {
                                comps.Add(sourceComp);
                            }
                            else if (IsMPVBody(targetComp.Model) && IsMPVSpindle(sourceComp.Model))
                            {
                                comps.Add(targetComp);
                            }
                        }
                    }

                    // No rule above added anything, so the target goes back, or the source when
                    // the target is an EndConnection.
                    if (comps.Count == currentCount)
                        comps.Add(targetComp.Model is EndConnection ? sourceComp : targetComp);
                }
            }

            // Fewer than two left means nothing more can be paired here. Example: source pipe ends
            // at ptKey and target fitting starts there, so the next point is the fitting's End. If
            // that is not a key, the pipe's Start is used.
            if (comps.Count < 2)
            {
                componentDictionary.Remove(ptKey);
                if (ptKey.IsEqualTo(targetComp.Model.Start))
                    connectPoint = targetComp.Model.End;
                else if (ptKey.IsEqualTo(targetComp.Model.End))
                    connectPoint = targetComp.Model.Start;

                if (!componentDictionary.ContainsKey(connectPoint))
                {
                    if (ptKey.IsEqualTo(sourceComp.Model.Start))
                        connectPoint = sourceComp.Model.End;
                    else if (ptKey.IsEqualTo(sourceComp.Model.End))
                        connectPoint = sourceComp.Model.Start;
                }
            }
            else
            {
                // Keeping ptKey makes the caller process this point again with the remaining
                // components.
                connectPoint = ptKey;
            }
            return connectPoint;
        }

        private static bool IsEndConnectionPipeline(IsoComponent comp)
        {
            // Null-safe check against a fixed class name string.
            return comp != null && comp.Model.ClassName == "END-CONNECTION-PIPELINE";
        }

        /// <summary>
        /// Handles a point where add-on fittings meet. Welds at the point are not related here; the
        /// first weld is only handed to RelateAddOnFitting as the target. Every non-weld component
        /// at the point must be a Fitting, since the cast throws otherwise. The key is always
        /// removed and ptKey returned, so the point is processed once.
        /// </summary>
        private static Point3d AddAddOnComponentsToGraph(
           Dictionary<Point3d, List<IsoComponent>> componentDictionary, IsoModel model, Point3d ptKey, RelationType relationType, ILogger logger)
        {
            List<IsoComponent> comps = componentDictionary[ptKey];

            IsoComponent addOnComp = null;
            var addOnComponents = new List<IsoComponent>();
            var welds = comps.Distinct().Where(a => IsWeld(a.Model)).ToList();
            var targetComp = welds.FirstOrDefault();

            foreach (IsoComponent currentComp in comps.Distinct().Except(welds).ToArray())
            {
                var fitting = (Fitting)currentComp.Model;

                if (fitting.IsAddOn)
                {
                    RelateAddOnFitting(currentComp, model, componentDictionary, targetComp);
                    // An add-on left without any ConnectsTo relation is grouped with the plain
                    // fittings. The first add-on that did get related becomes the hub addOnComp.
                    var relations = model.FindRelations(RelationType.ConnectsTo, currentComp);
                    if (relations.Count() == 0)
                        addOnComponents.Add(currentComp);
                    else if (addOnComp == null)
                        addOnComp = currentComp;
                }
                else
                    addOnComponents.Add(currentComp);
            }

            // With a hub, every grouped component is related to it. Without one, they are chained:
            // for A, B, C the relations are A to B and B to C. A single component is just added to
            // the model, and an empty group does nothing.
            if (addOnComp != null)
            {
                foreach (var comp in addOnComponents)
                {
                    RelateSourceAndTarget(model, relationType, ptKey, comp, addOnComp);
                }
            }
            else
            {

                if (addOnComponents.Count == 1)
                {
                    model.Add(addOnComponents[0]);
                }

                for (int i = 0; i < addOnComponents.Count - 1; i++)
                {
                    RelateSourceAndTarget(model, relationType, ptKey, addOnComponents[i], addOnComponents[i + 1]);
                }

                if (logger != null && logger.IsEnabled(LogLevel.Error))
                {
                    // Takes the add-on fittings among the unrelated group. The flag starts true
                    // only for an empty list, so nothing is logged then. It becomes true and stops
                    // the loop once one fitting has another connection point still waiting in the
                    // dictionary. If none has, every one of them is logged as disconnected.
                    IEnumerable<Fitting> relConn = addOnComponents.Select(isoc => new { isoc, model = isoc.Model as Fitting }).Where(a => a.model != null && a.model.IsAddOn).Select(a => a.model).ToList();
                    List<Fitting> relConnList = relConn.ToList<Fitting>();

                    bool allWithNone = relConnList.Count == 0;

                    foreach (var connection in relConnList)
                    {
                        allWithNone = connection.ConnectionPoints.Any(p => !ptKey.IsEqualTo(p) && componentDictionary.ContainsKey(p));
                        if (allWithNone) break;
                    }

                    if (allWithNone == false)
                    {
                        foreach (var connection in relConnList)
                        {
                            logger.MessageFormat(LogLevel.Error, Properties.Resources.DisconnectedComponent
                               , connection, connection.Start, connection.End);
                        }
                    }

                }
            }

            componentDictionary.Remove(ptKey);
            return ptKey;
        }

        /// <summary>
        /// Registers the component under each connection point of the chosen model type and returns
        /// false if any point rejected it as a duplicate. Null arguments throw
        /// ArgumentNullException, and reference-dimension items are skipped while still reporting
        /// success.
        /// </summary>
        public static bool AddToComponentDictionary(Dictionary<Point3d, List<IsoComponent>> componentDictionary,
                                                IsoComponent isoComponent, ModelType modelType)
        {
            if (componentDictionary == null || isoComponent == null)
            {
                throw new ArgumentNullException();
            }

            if (IsReferenceDimensionStuff(isoComponent.Model))
                return true;


            bool success = true;

            foreach (IsoPoint3d connectionPoint in isoComponent[modelType].ConnectionPoints)
            {
                Point3d point = connectionPoint;

                // The call comes before && success so a failure on one point does not skip adding
                // the remaining points.
                success = AddToComponentDictionary(componentDictionary, point, isoComponent) && success;
            }

            return success;
        }
        /// <summary>
        /// Appends to the list at the point or creates a new one. The component is rejected when
        /// another component there has the same Model start and end in either orientation.
        /// Zero-length components (start equals end) are never rejected this way.
        /// </summary>
        private static bool AddToComponentDictionary(Dictionary<Point3d, List<IsoComponent>> componentDictionary, Point3d point, IsoComponent isoComponent)
        {
            if (componentDictionary == null || isoComponent == null)
            {
                throw new ArgumentNullException();
            }

            if (componentDictionary.ContainsKey(point))
            {
                List<IsoComponent> componentOnPoint = componentDictionary[point];
                Point3d sPoint = isoComponent.Model.Start.Point;
                Point3d ePoint = isoComponent.Model.End.Point;
                var connectedComps = componentOnPoint.Select(isoc => new { isoc, model = isoc.Model })
                          .Where(a => a.isoc != isoComponent).Select(a => new { start = a.model.Start.Point, end = a.model.End.Point });
                // && binds tighter than ||, so this matches a same-direction or reversed-direction
                // copy of the segment.
                if (false == sPoint.IsEqualTo(ePoint) && connectedComps.Any(p => p.start.IsEqualTo(sPoint) && p.end.IsEqualTo(ePoint) || p.start.IsEqualTo(ePoint) && p.end.IsEqualTo(sPoint)))
                {
                    return false;
                }
                componentOnPoint.Add(isoComponent);
            }
            else
            {
                List<IsoComponent> componentOnPoint = new List<IsoComponent>();
                componentOnPoint.Add(isoComponent);
                componentDictionary.Add(point, componentOnPoint);
            }
            return true;

        }
        /// <summary>
        /// Uses the XAxis length as the pipe's extent. The fitting counts as on the pipe when its
        /// center is no farther from the pipe start than that and lies roughly along it. Example:
        /// XAxis of length 10 along X, fitting 4 along X gives true; 12 along X gives false.
        /// </summary>
        public static bool IsFittingConnectedOnPipe(Fitting fitting, Pipe pipe)
        {
            if (fitting == null || pipe == null)
            {
                return false;
            }

            Vector3d pipeVector = pipe.XAxis;

            Vector3d pipeToFittingVector = pipe.Start.Point.GetVectorTo(fitting.CenterPoint);
            return pipeToFittingVector.Length <= pipeVector.Length &&
                IsApproxCodirectionalTo(pipeToFittingVector, pipeVector);
        }
        /// <summary>
        /// True when both centers coincide. For a message fitting, it is also true when its center
        /// lies between the other fitting's start and end: center-to-start is then codirectional
        /// with end-to-center. In that case currentComp's model and representation ends are all
        /// snapped to the other component's center.
        /// </summary>
        private static bool IsAnchorFittingConnectedOnFitting(AnchorFitting fitting, IsoComponent component, IsoComponent currentComp)
        {
            if (fitting == null || component== null || currentComp==null)
            {
                return false;
            }
            var fcomp = (Fitting)component.Model;

            if (fcomp != null)
            {
                if (fcomp.CenterPoint.IsEqualTo(fitting.CenterPoint))
                {
                    return true;
                }
            }

            if (IsMessage(fitting))
            {
                if (fitting.CenterPoint.GetVectorTo(fcomp.Start.Point).IsCodirectionalTo(fcomp.End.Point.GetVectorTo(fitting.CenterPoint)))
                {
                    currentComp.Model.Start.Point = component.Model.CenterPoint;
                    currentComp.Model.End.Point = component.Model.CenterPoint;
                    currentComp.Representation.Start.Point = component.Representation.CenterPoint;
                    currentComp.Representation.End.Point = component.Representation.CenterPoint;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same test as the IsoComponent overload, but only the given Component's start and end are
        /// snapped to the other center.
        /// </summary>
        public static bool IsAnchorFittingConnectedOnFitting(AnchorFitting fitting, Component component, Component currentComp)
        {
            if (fitting == null || component == null || currentComp == null)
            {
                return false;
            }
            var fcomp = (Fitting)component;

            if (fcomp != null)
            {
                if (fcomp.CenterPoint.IsEqualTo(fitting.CenterPoint))
                {
                    return true;
                }
            }

            if (IsMessage(fitting))
            {
                if (fitting.CenterPoint.GetVectorTo(fcomp.Start.Point).IsCodirectionalTo(fcomp.End.Point.GetVectorTo(fitting.CenterPoint)))
                {
                    currentComp.Start.Point = component.CenterPoint;
                    currentComp.End.Point = component.CenterPoint;
                    return true;
                }
            }
            return false;
        }

        // Is fitting connected or overlapped to pipe fitting
        public static bool IsFittingConnectedOnFitting(Fitting fitting, Fitting fcomp)
        {
            if (fitting == null || fcomp == null)
            {
                return false;
            }

            // For a return elbow this is replaced by whichever of the elbow's two centers is
            // nearer the fitting.
            Point3d cPoint = fcomp.CenterPoint;

            if (fcomp.CenterPoint.IsEqualTo(fitting.CenterPoint))
            {
                return true;
            }

            // Offset from fcomp's center to the fitting's center.
            Vector3d fittingToFcompCenter = cPoint.GetVectorTo(fitting.CenterPoint);
    
            // Dynamic connection points are excluded. The fitting is on a leg when its offset is
            // no longer than the leg and roughly along it. Example: center at origin, connection
            // at (0,5,0), fitting at (0,3,0), so true.
            List<IsoPoint3d> connectPoints = fcomp.ConnectionPoints.Except(fcomp.DynamicConnectionPoints).ToList();

            foreach (IsoPoint3d conPoint in connectPoints)
            {
                Vector3d fcompCenterToendPoint = cPoint.GetVectorTo(conPoint);

                if (fittingToFcompCenter.Length <= fcompCenterToendPoint.Length &&
                   IsApproxCodirectionalTo(fittingToFcompCenter, fcompCenterToendPoint))
                {
                    return true;
                }
            }

            // An elbow is treated as two straight legs, start to center and center to end. For a
            // return elbow only the half nearer the fitting is used, with a synthetic end halfway
            // between the two centers. Example: centers at origin and (0,10,0) give vec2 (0,5,0).
            // A fitting nearer the origin gets eEnd (0,5,0).
            if (fcomp is Elbow)
            {
                var sEnd = fcomp.Start;
                var eEnd = fcomp.End;

                if (fcomp is ReturnElbow)
                {
                    var currentElbow = fcomp as ReturnElbow;
                    var vec = currentElbow.Center1.Point - currentElbow.CenterPoint;
                    var vec2 = vec.GetNormal().MultiplyBy(vec.Length / 2);
                    var x = currentElbow.CenterPoint.DistanceTo(fitting.CenterPoint);
                    var y = currentElbow.Center1.Point.DistanceTo(fitting.CenterPoint);

                    if (x < y)
                    {
                        sEnd = fcomp.Start;
                        eEnd = new IsoPoint3d(currentElbow.CenterPoint + vec2);
                        eEnd.Direction = vec2.GetNormal();
                        eEnd.Diameter = fcomp.End.Diameter;
                        cPoint = currentElbow.CenterPoint;
                    }
                    else
                    {
                        sEnd = new IsoPoint3d(currentElbow.Center1.Point - vec2);
                        sEnd.Direction = vec2.GetNormal().Negate();
                        sEnd.Diameter = fcomp.Start.Diameter;
                        eEnd = fcomp.End;
                        cPoint = currentElbow.Center1.Point;
                    }
                }

                Vector3d startToCenter = cPoint - sEnd.Point;
                Vector3d centerToEnd = eEnd.Point - cPoint;

                // Zero-length or parallel legs give no bend to test against.
                if (FuzzyZero(startToCenter.Length) ||
                    FuzzyZero(centerToEnd.Length) ||
                    startToCenter.IsParallelTo(centerToEnd))
                {
                    return false;
                }

                double branch1Diameter = sEnd.Diameter;
                double branch2Diameter = eEnd.Diameter;

                if (FuzzyZero(branch1Diameter) || FuzzyZero(branch2Diameter))
                {
                    return false;
                }

                using (LineSegment3d seg1 = new LineSegment3d(sEnd.Point, cPoint))
                using (LineSegment3d seg2 = new LineSegment3d(cPoint, eEnd.Point))
                {
                    double d1 = seg1.GetDistanceTo(fitting.CenterPoint);
                    double d2 = seg2.GetDistanceTo(fitting.CenterPoint);
                    double branch1Radius = branch1Diameter / 2.0;
                    double branch2Radius = branch2Diameter / 2.0;
                    // Inside when the fitting center is within a leg's radius, boundary included.
                    // Example: diameter 4 gives radius 2, and d1 = 1.5 is inside.
                    bool inCenter = d1 < branch1Radius || FuzzyEqual(d1, branch1Radius) ||
                                    d2 < branch2Radius || FuzzyEqual(d2, branch2Radius);

                    // Outside both legs, the fitting must lie on the line through the elbow center
                    // along the sum of the first two connection directions.
                    if (false == inCenter)
                    {
                        if (fcomp.ConnectionPoints.Count() < 2)
                            return false;
                        startToCenter = fcomp.ConnectionPoints.ElementAt(0).Direction;
                        centerToEnd = fcomp.ConnectionPoints.ElementAt(1).Direction;

                        Vector3d bisectVector = (startToCenter + centerToEnd).GetNormal();

                        using (LineSegment3d bisectSegment = new LineSegment3d(fcomp.CenterPoint, bisectVector))
                        using (LineSegment3d segmentToCenter = new LineSegment3d(fcomp.CenterPoint, fitting.CenterPoint))
                        {
                            if (false == bisectSegment.IsColinearTo(segmentToCenter))
                            {
                                return false;
                            }
                        }
                    }

                    // The nearer leg end is the reference; a tie picks eEnd.
                    Point3d connectPoint = fitting.CenterPoint.DistanceTo(sEnd.Point) <
                                           fitting.CenterPoint.DistanceTo(eEnd.Point) ?
                                           sEnd.Point : eEnd.Point;

                    Vector3d connectPointToCenter = fitting.CenterPoint - connectPoint;

                    if (connectPointToCenter.IsZeroLength())
                    {
                        return true;
                    }
                    Vector3d connectPointToMiddlePoint = cPoint - connectPoint;

                    // A non-negative dot product keeps the fitting on the center side of that end.
                    // Example: end at origin, center (5,0,0), fitting (-1,0,0) gives -5, so false.
                    return connectPointToMiddlePoint.DotProduct(connectPointToCenter) >= 0.0;
                }
            }

            // Non-elbow fittings that matched neither test above are not connected.
            return false;
        }
    }
}
