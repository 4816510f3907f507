using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util
    {
        private static void GetSourceAndTarget(List<IsoComponent> componentList, IsoModel model, ref IsoComponent source, ref IsoComponent target)
        {
            // Set source to an already added IsoComponent
            foreach (var c in componentList)
            {
                if (model.Contains(c))
                {
                    source = c;
                    break;
                }
            }

            // EndConnection parts are tried next, so that a pipeline with no part yet in the model
            // starts from its end connection.
            if (source == null)
            {// try endconnection first
                foreach (var c in componentList)
                {
                    if(c.Model is EndConnection)
                    {
                        source = c;
                        break;
                    }
                }
            }

            // Otherwise pick the first IsoComponent
            if (source == null)
            {
                source = componentList.First();
            }
            // For an end-connection pipeline, continuation parts are searched first; if none of
            // them can be a target, the other parts are tried and source and target are then
            // exchanged, so the part already chosen becomes the target.
            if (IsEndConnectionPipeline(source))
            {
                //pipeline start with endconnection first, then the other pipe part,then a end connection at the end of pipe
                var comps = componentList.Where(c => BasicIsoModelSplitter.IsContinuationComponent(c.Model));
                GetSourceAndTarget(ref source, ref target, comps);
                if (target == null)
                {// try the other pipe component
                    GetSourceAndTarget(ref source, ref target, componentList.Except(comps));
                    if (target != null)
                    {//reverse
                        var temp = target;
                        target = source;
                        source = temp;
                        return;
                    }
                }
            }
            else
            {
                // Candidates are limited to parts of the same continuation kind as the source,
                // plus end-connection pipelines. Because OrderBy is stable, EndConnection parts go
                // last for a non-continuation source and first for a continuation source.
                bool isContinuation = source != null && BasicIsoModelSplitter.IsContinuationComponent(source.Model);
                IEnumerable<IsoComponent> comps = componentList.Where(
                    c => BasicIsoModelSplitter.IsContinuationComponent(c.Model) == isContinuation || IsEndConnectionPipeline(c));
                if (!isContinuation)
                {
                    comps = comps.OrderBy(c => c.Model is EndConnection);
                }
                else
                {
                    comps = comps.OrderByDescending(c => c.Model is EndConnection);
                }
                GetSourceAndTarget(ref source, ref target, comps);
            }
        }

        public static bool IsMPVSubComponent(Component comp)
        {
            if (comp != null && comp is MultiPortValveSubComponent)
            {
                return true;
            }
            return false;
        }
        public static bool IsMPVBody(Component comp)
        {
            return IsMPVSubComponent(comp) && ((MultiPortValveSubComponent)comp).IsBody;
        }
        public static bool IsMPVSpindle(Component comp)
        {
            return IsMPVSubComponent(comp) && ((MultiPortValveSubComponent)comp).IsSpindle;

        }

        public static int GetMPVParentId(Component comp)
        {
            if (IsMPVSubComponent(comp))
            {
                return ((MultiPortValveSubComponent)comp).ParentMPVID;
            }
            return -1;
        }

        /// <summary>
        /// Return skewed multi-port valve id list for the components in a loop
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static List<int> GetSkewedMPVIdsOnLoop(IsoModel model)
        {
            List<int> mpvIds = new List<int>();
            HashSet<IsoComponent> comps = null;
            bool isInLoop = SplitterBase.FindComponentsInLoops(model, out comps, false);
            if (isInLoop && comps != null)
            {
                foreach (var c in comps)
                {
                    if (IsMPVSubComponent(c.Model) && IsSkewed(c.Model))
                    {
                        int id = GetMPVParentId(c.Model);
                        if (id > -1 && !mpvIds.Contains(id))
                        {
                            mpvIds.Add(id);
                        }
                    }
                }
            }
            return mpvIds;
        }

        /// <summary>
        /// Set the actuator coordinates for skewed mpv on loop
        /// </summary>
        /// <param name="model"></param>
        /// <param name="type">Rep or Model type</param>
        public static void SetSkewMPVActuatorCoord(IsoModel model, ModelType type)
        {
            //Ref: PRJ -5024 Skewed MPVs component graphs incorrectly formed
            var mpvComps = model.Components.Where(c => IsMPVSubComponent(c[type]));
            // Count() enumerates the Where query; the query itself is never null, so the null test
            // only guards the type.
            if (mpvComps == null || mpvComps.Count() == 0)
            {
                return;
            }
            //Group by mpv id
            var groupMPV= mpvComps.GroupBy(c => GetMPVParentId(c[type]));
            if (groupMPV == null || groupMPV.Count() == 0)
            {
                return;
            }
            foreach (var mpv in groupMPV)
            {
                var spindles = mpv.Where(c => IsMPVSpindle(c[type]));
                // Only the first spindle's Model is tested for skew, even when type selects the
                // representation; every spindle of the valve is assumed to share that state.
                if (spindles != null && spindles.Count() > 0 && IsSkewed(spindles.ElementAt(0).Model))
                {
                    //actuator
                    var actuator = mpv.Where(c => (c[type] is Fitting) && ((Fitting)c[type]).SpindleDirection != null);
                    // The coordinate system is written only when exactly one fitting of the valve
                    // has a spindle direction; zero or several actuators leave the attribute
                    // untouched.
                    if (actuator != null && actuator.Count() == 1)
                    {
                        IsoComponent actComp = actuator.ElementAt(0);
                        Vector3d actVec = new Vector3d();
                        Point3d coordOrigin = new Point3d();
                        IsoComponent spindleComp = null;
                        // The spindle end that touches the actuator (start or end, compared
                        // exactly) becomes the origin, and the vector runs from the spindle's far
                        // end to that origin. For example, a spindle from (0,0,0) to (0,0,5) whose
                        // end meets the actuator gives origin (0,0,5) and actVec (0,0,5).
                        foreach (var spindle in spindles)
                        {
                            if (spindle[type].Start.Point == actComp[type].Start.Point)
                            {
                                coordOrigin = spindle[type].Start.Point;
                                spindleComp = spindle;
                                actVec = coordOrigin - spindle[type].End.Point;
                                break;
                            }
                            else if (spindle[type].Start.Point == actComp[type].End.Point)
                            {
                                coordOrigin = spindle[type].Start.Point;
                                spindleComp = spindle;
                                actVec = coordOrigin - spindle[type].End.Point;
                                break;
                            }
                            else if (spindle[type].End.Point == actComp[type].Start.Point)
                            {
                                coordOrigin = spindle[type].End.Point;
                                spindleComp = spindle;
                                actVec = coordOrigin - spindle[type].Start.Point;
                                break;
                            }
                            else if (spindle[type].End.Point == actComp[type].End.Point)
                            {
                                coordOrigin = spindle[type].End.Point;
                                spindleComp = spindle;
                                actVec = coordOrigin - spindle[type].Start.Point;
                                break;
                            }
                        }
                        if (spindleComp != null)
                        {
                            // x points along the spindle toward the actuator, y is perpendicular
                            // to both x and the actuator's XAxis, and z = x × y completes a
                            // right-handed frame. If XAxis is parallel to x, the cross product is
                            // zero and y cannot be normalised.
                            Vector3d xvec = actVec.GetNormal();
                            Vector3d yvec = xvec.CrossProduct(actComp[type].XAxis).GetNormal();
                            Vector3d zvec = xvec.CrossProduct(yvec);
                            // The stored layout is origin|z|x|y, with each part formatted in the
                            // invariant culture so the decimal separator is always '.'.
                            string s = coordOrigin.ToString(CultureInfo.InvariantCulture) + "|" + zvec.ToString(CultureInfo.InvariantCulture) + "|" + xvec.ToString(CultureInfo.InvariantCulture) + "|" + yvec.ToString(CultureInfo.InvariantCulture);
                            // The existing entry is overwritten rather than added a second time,
                            // so running this again replaces the value.
                            if (actComp[type].Attributes.AllKeys.Contains("MPVACTUATORCOORD"))
                            {
                                actComp[type].Attributes["MPVACTUATORCOORD"] = s;
                            }
                            else
                            {
                                actComp[type].Attributes.Add("MPVACTUATORCOORD", s);
                            }
                        }
                    }
                }
            }
        }

        private static void GetSourceAndTarget(ref IsoComponent source, ref IsoComponent target, IEnumerable<IsoComponent> comps)
        {
            // Pick the first Component that is a Gasket if source is a Bolt
            bool prefersGasket = source != null && IsGasket(source.Model);
            // Pick the first Component that is a Bolt if source is a Gasket
            bool prefersBolt = source != null && IsBolt(source.Model);
            // Store first component meeting the best criteria
            // or any other component if no criteria are met
            IsoComponent best_target = null;

            foreach (var comp in comps)
            {
                if (comp != source)
                {
                    // For a reinforcement pad, the candidate is the first part whose ends both lie
                    // off the pad's centre point. If that part is the source, the pad wins at
                    // once; otherwise the pad is kept only as the fallback when nothing better
                    // turns up.
                    if (IsReinforcementPad(comp.Model))
                    { //use the comp that is connected to others
                        var target1 = comps.FirstOrDefault(n => !n.Model.Start.Point.IsEqualTo(comp.Model.CenterPoint) && !n.Model.End.Point.IsEqualTo(comp.Model.CenterPoint));
                        if (source == target1)
                        {
                            best_target = comp;
                            break;
                        }
                        else
                        {
                            if (best_target == null)
                            {
                                best_target = comp;
                            }
                        }
                    }
                    // The preference flags run opposite to their names: a gasket source takes a
                    // bolt, and a bolt source takes a flange. Either match ends the search.
                    if (prefersGasket && IsBolt(comp.Model))
                    {
                        best_target = comp;
                        break;
                    }
                    if (prefersBolt && IsFlange(comp.Model))
                    {
                        best_target = comp;
                        break;
                    }
                    // A weld does not end the loop, so a later weld, or the valve body-spindle
                    // pair, can still replace it.
                    if (IsWeld(comp.Model))
                    {
                        best_target = comp;
                    }
                    //Ref: PRJ-8000 Incorrect Components relation
                    else if ((IsMPVBody(source.Model) && IsMPVSpindle(comp.Model)) ||
                        (IsMPVBody(comp.Model) && IsMPVSpindle(source.Model)))
                    {
                        best_target = comp;
                        break;
                    }
                }
            }

            if (best_target != null)
            {
                // For a gasket whose best match is a weld, the first flange among the candidates
                // takes its place. Without this, weld–gasket relations are formed.
                if (prefersGasket && IsWeld(best_target.Model))
                {
                    // This is a special case where we need to preferr a flange over a weld if the source is a gasket and the 
                    // other component is a weld.  For some reason we get relations between welds and gaskets without this.
                    var flangeComponents = comps.Where(c => c.Model is Flange);
                    if (flangeComponents != null && flangeComponents.Count() > 0)
                    {
                        best_target = flangeComponents.First();
                    }
                }
                target = best_target;
            }
            else
            {
                // Fallback on arbitrary selection.
                foreach (var comp in comps)
                {
                    // The loop does not break, so the last matching candidate wins. A point
                    // component becomes the target only while no target has been set yet.
                    if (comp != source)
                    {
                        if (source != null && comp.Model.DynamicConnectionPoints.Count > 0)
                        {
                            var pts = source.Model.ConnectionPoints.Select(pt => pt.Point);

                            if (comp.Model.DynamicConnectionPoints.Select(pt => pt.Point).Intersect(pts, Point3dComparer.Default).Count() > 0)
                            {
                                target = comp;
                            }
                        }

                        // some non continuation components don't have dynamic connection points!
                        if (target == null && IsPointComponent(comp.Model))
                        {
                            target = comp;
                        }
                    }
                }
            }

            // Need the following safe guard for PipingComponent(CONTINUATION) since 
            // Russian side does not use DynamicPoints.
            if (source == null || target == null)
            {
                // This is the final fallback. The first candidate that differs from the other end
                // fills whichever of source or target is still null. It can still leave target
                // null when every candidate equals the source.
                foreach (var comp in comps)
                {
                    if (source == null && comp != target)
                    {
                        source = comp;
                    }
                    else if (target == null && comp != source)
                    {
                        target = comp;
                    }
                }
            }
        }

        private static void SwapSourceAndTarget(IsoModel model, RelationType relationType, ref IsoComponent source, ref IsoComponent target)
        {
            int sourceSourceConnections = 0;
            if (model.Contains(source))
            {
                sourceSourceConnections = model.ToRelations(relationType, source).Count();
            }
            int targetTargetConnections = 0;
            if (model.Contains(target))
            {
                targetTargetConnections = model.FromRelations(relationType, target).Count();
            }

            // A part that already has exactly one incoming relation is turned so that the flow
            // continues from it; three-port fittings are exempt because they take more relations.
            if ((!(source.Model is ThreePortFitting) && sourceSourceConnections == 1) ||
                (!(target.Model is ThreePortFitting) && targetTargetConnections == 1))
            {
                Swap(ref source, ref target);
            }
        }

        /// <summary>
        /// Swaps the start and end points of the specified ISOComponent. 
        /// Updates the start/end borders and items(ConnectsTo and Branches) in the specified model.
        /// </summary>
        /// <param name="isoc"></param>
        /// <param name="model"></param>
        ///Ref: PRJ-5155 Skewed mpv end connection type.
        public static void SwapStartEndPoints(IsoComponent isoc, IsoModel model)
        {
            if (isoc == null)
            {
                throw new ArgumentNullException();
            }

            // Both the representation and the model are swapped, so their start and end stay in
            // step; stored connection point names are then renamed to match.
            isoc.Representation.SwapStartEndPoints();
            isoc.Model.SwapStartEndPoints();
            if (model != null)
            {
                UpdateConnectionsAndBranches(isoc, model);
            }
        }

        /// <summary>
        /// Updates the endTypes of all the connections and branches that related to the specified component.
        /// </summary>
        /// <param name="isoc"></param>
        /// <param name="model"></param>
        public static void UpdateConnectionsAndBranches(IsoComponent isoc, IsoModel model)
        {
            if (isoc == null || model == null)
            {
                throw new ArgumentNullException();
            }

            var connections = model.FindRelations(RelationType.ConnectsTo, isoc).OfType<Connection<IsoComponent>>();
            foreach (var connection in connections)
            {
                if (connection.Source == isoc)
                {
                    // Point names are compared ignoring case. Each connection renames only the end
                    // that belongs to isoc.
                    if (string.Compare(connection.SourcePointName, isoc.Model.Start.Name, true) == 0)
                    {
                        connection.SourcePointName = isoc.Model.End.Name;
                    }
                    else if (string.Compare(connection.SourcePointName, isoc.Model.End.Name, true) == 0)
                    {
                        connection.SourcePointName = isoc.Model.Start.Name;
                    }
                }
                else
                {
                    if (string.Compare(connection.TargetPointName, isoc.Model.Start.Name, true) == 0)
                    {
                        connection.TargetPointName = isoc.Model.End.Name;
                    }
                    else if (string.Compare(connection.TargetPointName, isoc.Model.End.Name, true) == 0)
                    {
                        connection.TargetPointName = isoc.Model.Start.Name;
                    }
                }
            }

            foreach (var comp in model.FindRelated(RelationType.Branches, isoc))
            {
                ((Branch)comp.Model).RefreshEndTypes();
                ((Branch)comp.Representation).RefreshEndTypes();
            }
        }

        /// <summary>
        /// Gets the first point in collection of component's points of which equal to the specified <paramref name="point"/>
        /// and to wish the specified component not related in the specified model.
        /// </summary>
        /// <param name="point">The point is to be determined for containment in component's points collection</param>
        /// <param name="component">The component that should have point with same geometry as specified in <paramref name="point"/></param>
        /// <param name="model">IsoModel object in which the specified point could be unrelated</param>
        /// <param name="sourcePoint">If the method returns true, represents the first IsoPoint3d of the component that
        /// consists of specified point, otherwise unchangeable.</param>
        /// <returns>True if point is unrelated to the specified component in model; otherwise false.</returns>
        private static bool GetUnrelatedPointOrDefault(Point3d point, IsoComponent component, IsoModel model, ref IsoPoint3d sourcePoint)
        {
            var sourcePoints = component.Model.ConnectionPoints.Where(p => Point3dComparer.Default.Equals(p, point));

            if (sourcePoints.Count() == 0)
            {
                return false;
            }

            sourcePoint = sourcePoints.First();

            // When several connection points share this position, the first one not yet used as a
            // SourcePointName in this component's connections is chosen. If all are used, the
            // first one is kept.
            if (sourcePoints.Count() > 1)
            {
                var conns = model.FindConnections(component).Select<Connection<IsoComponent>, string>(c => c.SourcePointName).ToList();
                var points = sourcePoints.Where(p => !conns.Contains(p.Name));
                if (points.Count() > 0)
                {
                    sourcePoint = points.First();
                }
            }

            return true;
        }

        /// <summary>
        /// Establishes a relation between source and target components if 
        /// said components exhibit an unrelated connection on the specified point.
        /// Otherwise establish relation only.
        /// </summary>
        /// <param name="model">The model to modify</param>
        /// <param name="relationType">The type of relationship desired</param>
        /// <param name="ptKey">The point to base the relationship on</param>
        /// <param name="source">The start of the relationship</param>
        /// <param name="target">The end of the relationship</param>
        private static void RelateSourceAndTarget(IsoModel model, RelationType relationType, Point3d ptKey, IsoComponent source, IsoComponent target)
        {
            IsoPoint3d sourcePoint = new IsoPoint3d();
            IsoPoint3d targetPoint = new IsoPoint3d();

            // No relation is made unless both parts have a connection point at ptKey.
            if (!GetUnrelatedPointOrDefault(ptKey, source, model, ref sourcePoint) ||
                !GetUnrelatedPointOrDefault(ptKey, target, model, ref targetPoint))
            {
                return;
            }

            // PRJ-7652/E3DCS-5181 skewed connected components.
            // This happens in E3D when the branch hits side of a skewed pipe.
            // In that case it is possible that we treat such component as a source
            // and this code attempts to return the correct IsoPoint3d attached to the 
            // center line of the branch.  We should not overwrite the actual 
            // ConnectsTo point by a center line point in skew cases.
            var vectorToSource = sourcePoint.Point.GetVectorTo(source.Model.CenterPoint);
            var vectorToTarget = targetPoint.Point.GetVectorTo(target.Model.CenterPoint);
            // When both parts' centres lie in the same direction from the shared point, one of
            // them touches the other from the side. The dynamic point at ptKey is then used on the
            // source first, or else on the target, in place of the centre-line point.
            if (!vectorToSource.IsZeroLength() && !vectorToTarget.IsZeroLength() &&
                IsApproxCodirectionalTo(vectorToSource, vectorToTarget))
            {
                if (source.Model.DynamicConnectionPoints.Any(p => Point3dComparer.Default.Equals(p, ptKey)))
                {
                    sourcePoint = source.Model.DynamicConnectionPoints.First(p => Point3dComparer.Default.Equals(p, ptKey));
                }
                else if (target.Model.DynamicConnectionPoints.Any(p => Point3dComparer.Default.Equals(p, ptKey)))
                {
                    targetPoint = target.Model.DynamicConnectionPoints.First(p => Point3dComparer.Default.Equals(p, ptKey));
                }
            }
            model.Relate(relationType, source, target, sourcePoint.Name, targetPoint.Name);
        }

        /// <summary>
        /// Adds additional pipingcomponent objects to the graph (already contained in given model).
        /// 
        /// When not true, gets the new point key of the By connection component attached to the currently connected component.
        /// </summary>
        /// <param name="componentDictionary"></param>
        /// <param name="model"></param>
        /// <param name="ptKey"></param>
        /// <param name="relationType"></param>
        /// <param name="logger"></param>
        private static void AddComponentsToComponentGraph(Dictionary<Point3d, List<IsoComponent>> componentDictionary, IsoModel model, Point3d ptKey, RelationType relationType, ILogger logger = null)
        {
            if (!componentDictionary.ContainsKey(ptKey))
            {
                return;
            }

            List<IsoComponent> componentList = componentDictionary[ptKey];

            if (componentList.Count == 0)
            {
                return;
            }

            Point3d newPtKey = new Point3d();

            // One part here means a straight run. A list in which every part is a fitting that
            // appears more than once means add-on parts sharing the point. Any other list is
            // handled as a point component.
            if (componentList.Count == 1)
            {
                newPtKey = AddLinearComponentsToGraph(componentDictionary, model, ptKey, relationType, logger);
            }
            else if (componentList.All(isoc => isoc.Model is Fitting && componentList.Count(c => c == isoc) > 1))
            {
                newPtKey = AddAddOnComponentsToGraph(componentDictionary, model, ptKey, relationType, logger);
            }
            else if (componentList.Count >= 2)
            {
                newPtKey = AddPointComponentsToGraph(componentDictionary, model, ptKey, relationType, logger);
            }

            // The walk recurses from the returned point. An empty or already removed key ends it.
            // The logger is not passed on, so deeper steps log nothing.
            AddComponentsToComponentGraph(componentDictionary, model, newPtKey, relationType);
        }

        /// <summary>
        /// Adds the next linear piping component to the current graph (from componentDictionary).
        /// </summary>
        /// <param name="componentDictionary"></param>
        /// <param name="model"></param>
        /// <param name="ptKey"></param>
        /// <param name="relationType"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        private static Point3d AddLinearComponentsToGraph(Dictionary<Point3d, List<IsoComponent>> componentDictionary, IsoModel model, Point3d ptKey, RelationType relationType, ILogger logger)
        {
            IsoComponent nextComp = componentDictionary[ptKey].First();
            model.Add(nextComp);

            // Remove the already used piping component from the collection so that it isn't used again
            componentDictionary.Remove(ptKey);

            Point3d newPtKey = new Point3d();

            // If ptKey is neither end, newPtKey stays at the origin, and the walk continues only
            // if the origin happens to be a key in the dictionary.
            if (ptKey.IsEqualTo(nextComp.Model.Start))
            {
                newPtKey = nextComp.Model.End;
            }
            else if (ptKey.IsEqualTo(nextComp.Model.End))
            {
                newPtKey = nextComp.Model.Start;
            }

            return newPtKey;
        }
    }
}
