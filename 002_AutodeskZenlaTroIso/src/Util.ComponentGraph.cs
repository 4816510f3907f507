/*
 * Checks and builds the component graph of an IsoModel, where each IsoComponent pairs a model
 * component with its representation. Two checks walk the ConnectsTo relations, stop at the first
 * place the model and representation geometry disagree, log it at debug level and return false.
 * Lookups find iso components by their model or representation side. AddComponentsToComponentGraph
 * picks a start point in a point-to-components dictionary and hands it to an overload that takes
 * that point. Annotations are linked to the pipe runs they lie on, and reference dimensions become
 * groups of dummy pipes, with CreatePerpendicularPipes building the L-shaped path for skewed
 * spans.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util
    {
        /// <summary>
        /// Returns true when every ConnectsTo connection has representation source and target
        /// points that both exist and are equal, including when there are no connections at all.
        /// The loop breaks at the first bad pair, so at most one failure is logged per call.
        /// </summary>
        public static bool VerifyComponentConnections(IsoModel model, ILogger log)
        {
            // OfType drops relations that are not Connection<IsoComponent>, so those are never
            // checked.
            var connections = model.FindRelations(RelationType.ConnectsTo)
                                   .OfType<Connection<IsoComponent>>()
                                   .ToArray();
            bool result = true;

            foreach (var edge in connections)
            {
                var sourcept = edge.GetSourcePoint(ModelType.Representation);
                var targetpt = edge.GetTargetPoint(ModelType.Representation);
                // A point with no value fails just as two different points do.
                if (sourcept.HasValue && targetpt.HasValue && sourcept.Value.Point.Equals(targetpt.Value.Point))
                    continue;

                result = false;
                log.Message(LogLevel.Debug, Resources.ComponentConnectionErrorFound);
                log.MessageFormat(LogLevel.Debug,
                    " - Source: {0}: {1}; {2}",
                    edge.Source.Model,
                    edge.Source.Model.Start,
                    edge.Source.Model.End);
                log.MessageFormat(LogLevel.Debug,
                    " - Target: {0}: {1}; {2}",
                    edge.Target.Model,
                    edge.Target.Model.Start,
                    edge.Target.Model.End);
                log.MessageFormat(LogLevel.Debug, "Connection points in representation: {0}; {1}", sourcept, targetpt);
                break;
            }

            return result;
        }

        /// <summary>
        /// Compares each ConnectsTo entry's model axes with its representation axes and returns
        /// false at the first mismatch, logging the component and both vectors. An axis fails when
        /// it is zero in one geometry but not the other, or when a model axis that is neither
        /// sloped nor skewed points another way in the representation.
        /// </summary>
        public static bool VerifyPipeRunDirections(IsoModel model, ILogger log)
        {
            bool result = true;
            var connections = model.Find(RelationType.ConnectsTo);
            foreach (var db in connections)
            {
                var ga = db.Model;
                var gd = db.Representation;
                // Exclusive or: exactly one of the two X axes being zero length is a mismatch;
                // both zero or both nonzero go on to the direction checks.
                if (ga.XAxis.IsZeroLength() ^ gd.XAxis.IsZeroLength())
                {
                    result = false;
                    log.Message(LogLevel.Debug, Resources.PipeRunDirectionErrorFound);
                    log.MessageFormat(LogLevel.Debug, " - on Component {0}: {1}; {2}", db.Model, db.Model.Start, db.Model.End);
                    log.MessageFormat(LogLevel.Debug, "XAxis vectors -- model: {0}; -- representation: {1}", ga.XAxis, gd.XAxis);
                    break;
                }

                if (ga.YAxis.IsZeroLength() ^ gd.YAxis.IsZeroLength())
                {
                    result = false;
                    log.Message(LogLevel.Debug, Resources.PipeRunDirectionErrorFound);
                    log.MessageFormat(LogLevel.Debug, " - on Component {0}: {1}; {2}", db.Model, db.Model.Start, db.Model.End);
                    log.MessageFormat(LogLevel.Debug, "YAxis vectors -- model: {0}; -- representation: {1}", ga.YAxis, gd.YAxis);
                    break;
                }

                // An axis counts as skewed when IsSlope or IsSkewed says so, and a skewed model
                // axis is left out of the codirection check below.
                bool modelxSkewed = false;
                if (IsSlope(ga.XAxis) || IsSkewed(ga.XAxis))
                    modelxSkewed = true;

                bool modelySkewed = false;
                if (IsSlope(ga.YAxis) || IsSkewed(ga.YAxis))
                    modelySkewed = true;

                //if both axes of the model geometry are skewed, we ignore
                if (!modelxSkewed || !modelySkewed)
                {
                    // When only one axis is skewed the other is still compared. A zero model axis
                    // is skipped here because the exclusive-or test above has already matched it
                    // with a zero representation axis.
                    if (!modelxSkewed)
                    {
                        if (!ga.XAxis.IsZeroLength() && !IsApproxCodirectionalTo(ga.XAxis, gd.XAxis))
                        {
                            result = false;
                            log.Message(LogLevel.Debug, Resources.PipeRunDirectionErrorFound);
                            log.MessageFormat(LogLevel.Debug, " - on Component {0}: {1}; {2}", db.Model, db.Model.Start, db.Model.End);
                            log.MessageFormat(LogLevel.Debug, "XAxis vectors -- model: {0}; -- representation: {1}", ga.XAxis, gd.XAxis);
                            break;
                        }
                    }

                    if (!modelySkewed)
                    {
                        if (!ga.YAxis.IsZeroLength() && !IsApproxCodirectionalTo(ga.YAxis, gd.YAxis))
                        {
                            result = false;
                            log.Message(LogLevel.Debug, Resources.PipeRunDirectionErrorFound);
                            log.MessageFormat(LogLevel.Debug, " - on Component {0}: {1}; {2}", db.Model, db.Model.Start, db.Model.End);
                            log.MessageFormat(LogLevel.Debug, "YAxis vectors -- model: {0}; -- representation: {1}", ga.YAxis, gd.YAxis);
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps components whose model is a PipeRunComponent flagged Existing, and returns null
        /// rather than an empty sequence when there are none, so callers must check for null.
        /// </summary>
        public static IEnumerable<IsoComponent> GetExistingComponents(IsoModel model)
        {
            var list = new List<IsoComponent>();
            list.AddRange(model.Components.Where(isocomp => isocomp.Model is PipeRunComponent && ((PipeRunComponent)isocomp.Model).Existing));

            if (list.Count == 0)
                return null;

            return list;
        }

        /// <summary>
        /// Both the model and the representation must match through ==; returns null when no
        /// component has that pair.
        /// </summary>
        public static IsoComponent GetIsoComponent(IsoModel model, Component compGeo, Component compRep)
        {
            if (model == null || compGeo == null || compRep == null)
                throw new ArgumentNullException();

            return model.Components.FirstOrDefault(c => c.Model == compGeo && c.Representation == compRep);
        }

        /// <summary>
        /// Indexes each component by mType, so one method looks a component up from either its
        /// model side or its representation side; returns null when none matches.
        /// </summary>
        public static IsoComponent GetIsoComponent(IsoModel model, Component comp, ModelType mType)
        {
            if (model == null || comp == null)
                throw new ArgumentNullException();

            return model.Components.FirstOrDefault(c => c[mType] == comp);
        }

        /// <summary>
        /// Same as the logging overload, with a null logger.
        /// </summary>
        public static void AddComponentsToComponentGraph(Dictionary<Point3d, List<IsoComponent>> componentDictionary, IsoModel model, RelationType relationType)
        {
            AddComponentsToComponentGraph(componentDictionary, model, relationType, null);
        }

        /// <summary>
        /// Picks a start point among the dictionary keys, hands it to the overload that takes a
        /// point, then calls itself again to pick up pieces not reached from that start. Any
        /// non-empty dictionary yields a start, so the recursion returns only once the dictionary
        /// is empty; the point-taking overload must remove the entries it handles or this never
        /// ends.
        /// </summary>
        public static void AddComponentsToComponentGraph(Dictionary<Point3d, List<IsoComponent>> componentDictionary, IsoModel model, RelationType relationType, ILogger logger)
        {
            if (componentDictionary == null || model == null)
                throw new ArgumentNullException();

            Point3d startingpt = new Point3d();
            bool found = false;
            //first find the dead-end end connection
            foreach (var keypt in componentDictionary.Keys)
            {
                var comps = componentDictionary[keypt];
                // Lazy query over the components at this point whose model is an EndConnection; it
                // is counted only in the four-port test below.
                var tempcomps = comps.Where(isoc => isoc.Model is EndConnection);
                // A point shared by just one component is an open end of the chain and is
                // preferred as the start.
                if (comps.Count == 1)
                {
                    startingpt = keypt;
                    found = true;
                    break;
                }

                // handle the case where one of the flanges of a 4-port-fitting -
                // that does not belong to an EndConnection - is not contained in 
                // the connected list of components until we follow the chain from beginning to end.
                // See TFS item #344255
                if (comps.Count >= 3 && tempcomps.Count() == 2)
                {
                    // Gathers the models that are FourPortFittings implementing IFlange. A point
                    // with three or more components, two of them EndConnections, becomes the start
                    // only if it is neither branch point of any such flange.
                    var flanges = comps.Select(isoc => new
                    {
                        iso = isoc,
                        flange = isoc.Model as FourPortFitting
                    })
                                       .Where(a => a.flange is IFlange)
                                       .Select(a => a.flange);
                    if (!flanges.Any(f => f.Branch1.Equals(keypt) || f.Branch2.Equals(keypt)))
                    {
                        startingpt = keypt;
                        found = true;
                        break;
                    }
                }
            }

            // do we still not have a starting point; just grab the first ConnectionPoint in the collection
            if (!found && componentDictionary.Keys.Count != 0)
            {
                // Fallback when no point qualified, for example a closed loop where every point
                // holds two components; the first key in the dictionary's enumeration order is
                // used.
                startingpt = componentDictionary.Keys.First();
                found = true;
            }

            if (!found)
                return;

            AddComponentsToComponentGraph(componentDictionary,
                                          model,
                                          startingpt,
                                          relationType,
                                          logger);           // now start the relation process

            // have we missed any stray pieces?
            AddComponentsToComponentGraph(componentDictionary, model, relationType, logger);
        }

        /// <summary>
        /// Links each annotation in comps to every pipe run in the ConnectsTo graph it lies on,
        /// adding it to the model with an Annotates relation from the run to the annotation. The
        /// result compares successful additions with the size of the whole comps list, entries that
        /// are not annotations included; an empty comps gives 0 == 0, so true.
        /// </summary>
        public static bool AddRelatedAnnotations(IsoModel model, List<IsoComponent> comps, ModelType mType)
        {
            if (model == null || comps == null)
                throw new ArgumentNullException();

            int addedCount = 0;
            var graph = model.GetGraph(RelationType.ConnectsTo);
            foreach (var annot in comps.Where(c => c[mType] is Annotation))
            {
                var anno = annot[mType] as Annotation;
                var annPoint = (Point3d)anno.Position;
                foreach (var pipeRunComp in graph.Vertices.Where(v => v[mType] is PipeRunComponent))
                {
                    var pipe = pipeRunComp[mType] as PipeRunComponent;
                    bool on = false;

                    // A pipe run of near-zero length matches when the annotation sits on one of
                    // its connection points, compared through Point3dComparer; if it does not, the
                    // segment test below still runs.
                    if (FuzzyZero(pipe.Length) && pipe.GetConnectionPoints().Contains(annPoint, new Point3dComparer()))
                        on = true;
                    else
                    {
                        // break the curve into piecewise linear entities and check each one
                        var segs = GetComponentSegments(pipe);
                        // The run is split into pieces by GetComponentSegments, and the annotation
                        // is on it when it lies approximately on any piece; the pieces are
                        // disposed right after the test.
                        on = segs.Any(l => IsApproxOn(l, annPoint));

                        // clean up 
                        foreach (var seg in segs)
                            seg.Dispose();
                    }

                    // model.Add must succeed before the relation is made, and if AddRelation then
                    // fails the annotation is removed again so it does not stay in the model
                    // without a relation.
                    if (on && model.Add(annot))
                    {
                        var rel = new Relation<IsoComponent>(pipeRunComp, annot, RelationType.Annotates);
                        if (!model.AddRelation(rel))
                        {
                            model.Remove(annot);
                        }
                        else
                        {
                            ++addedCount;
                        }
                    }
                }
            }

            return (addedCount == comps.Count);
        }

        /// <summary>
        /// Create a block stuff for reference dimension
        /// </summary>
        /// <param name="model">The IsoModel</param>
        /// <param name="refdim">The reference dimension component</param>
        /// <returns>Return the groups of dummy pipes together with the reference dimension</returns>
        public static List<List<IsoComponent>> CreateReferenceDimensionStuff(IsoModel model, IsoComponent refdim)
        {
            var list = new List<List<IsoComponent>>();
            // The result holds at most one group. An empty list means nothing was built: a null
            // model, a refdim whose model or representation is not a ReferenceDimensionComponent,
            // or coinciding end points.
            if (model == null)
                return list;

            var refdimGeom = refdim.Model as ReferenceDimensionComponent;
            var refdimRep  = refdim.Representation as ReferenceDimensionComponent;
            if (refdimGeom == null || refdimRep == null)
                return list;
            // Both geometries are reset before their points and flags are read and set below.
            refdimGeom.Reset();
            refdimRep.Reset();

            var retvalue = new List<IsoComponent>();

            // Coinciding PointOnLine and PointOnRef would give a zero-length ruler, so an error is
            // logged and nothing is built.
            if (refdimGeom.PointOnLine.Point == refdimGeom.PointOnRef)
            {
                model.Controller.Log.GetLogger(typeof(ReferenceDimensionComponent)).Message(LogLevel.Error, Resources.ReferenceDimensionHasSameLocation);
                return list;
            }

            // Update PointOnLine based on the TapOverrun
            if (DataService._dictTapConnectionInfo.ContainsKey(model.LineNumber))
            {
                // When tap connection data exists for this line number and the current
                // PointOnLine, PointOnLine is moved to that entry's intersection point before the
                // ruler is measured from it.
                var tapInfo = DataService._dictTapConnectionInfo[model.LineNumber];
                if (tapInfo.ContainsKey(refdimGeom.PointOnLine.Point))
                {
                    refdimGeom.PointOnLine.Point = tapInfo[refdimGeom.PointOnLine.Point]._ptIntersect;
                }
            }

            // Vector from the point on the line to the reference point; in plane mode a skewed
            // vector sends the ruler to CreatePerpendicularPipes ending at PointOnRef.
            var dim = refdimGeom.PointOnLine.Point.GetVectorTo(refdimGeom.PointOnRef.Point);
            // 3D ruler shall be a line parallel with Z axis
            if (refdimGeom.Is3DReferenceDimensions && !refdimGeom.IsSkewed)
            {
                // middlePt is PointOnLine displaced by zCompo. When zCompo has zero length no
                // vertical piece is made and the horizontal piece starts at PointOnLine itself.
                var zCompo = dim.OrthoProjectTo(Vector3d.ZAxis);
                var mt = Matrix3d.Displacement(zCompo);
                var middlePt = refdimGeom.PointOnLine.TransformBy(mt);
                if (!zCompo.IsZeroLength())
                {
                    if (!IsSkewed(zCompo))
                    {
                        // Add Z part pipe only if it is not skewed, if it is skewed, create perpendicular pipes instead
                        var vertPipe = CreateRefDimDummyPipe(refdimGeom.ClassName,
                                                                refdimGeom.PointOnLine.Point,
                                                                middlePt,
                                                                false);
                        vertPipe.IsShowExtensionLine = refdimGeom.SameDirection(vertPipe.XAxis);
                        retvalue.Add(new IsoComponent(vertPipe));
                    }
                    else
                    {
                        // A skewed vertical part is replaced by perpendicular pipes ending at
                        // middlePt.
                        CreatePerpendicularPipes(model, middlePt.Point, refdimGeom, retvalue);
                    }
                }

                // X Y part pipe
                var horizonalPipe = CreateRefDimDummyPipe(refdimGeom.ClassName, middlePt, refdimGeom.PointOnRef.Point, false);
                // The horizontal piece is added in every 3D case, after any vertical or
                // perpendicular pieces.
                horizonalPipe.IsShowExtensionLine = refdimGeom.SameDirection(horizonalPipe.XAxis);
                retvalue.Add(new IsoComponent(horizonalPipe));
            }
            // plane mode
            else if (refdimGeom.Is2DReferenceDimensions && !refdimGeom.IsSkewed && IsSkewed(dim))
            {
                // If two points has skewed, we need to create 2 skewed pipe, should not attempt to create 3 parts
                CreatePerpendicularPipes(model, refdimGeom.PointOnRef.Point, refdimGeom, retvalue);
            }
            else
            {
                // 1. this dummy pipe is used to represent that ruler, now directly connect with PointOnLine and PointOnRef
                var dummyPipe = CreateRefDimDummyPipe(refdimGeom.ClassName,
                                                      refdimGeom.PointOnLine.Point,
                                                      refdimGeom.PointOnRef.Point,
                                                      false);
                dummyPipe.IsShowExtensionLine = refdimGeom.SameDirection(dummyPipe.XAxis);
                // Pipe runs at PointOnLine decide whether the ruler lies along an existing pipe.
                var items = FindComponentsOnPoint(model, refdimGeom.PointOnLine.Point).Select(c => c.Model);
                var runs = items.OfType<PipeRunComponent>()
                                                 .Distinct();
                var comps = new List<PipeRunComponent>(runs);
                if (comps != null && comps.Count() > 0)
                {
                    bool onSamePipeLine = false;
                    using (var refLineSeg = new LineSegment3d(refdimGeom.PointOnLine.Point, refdimGeom.PointOnRef.Point))
                    {
                        // Each run is tested by the segment from its center point to each of its
                        // connection points, zero-length segments skipped, for overlap with the
                        // ruler segment; both segments are disposed after use.
                        onSamePipeLine = comps.Any(p => p.ConnectionPoints.Any(c =>
                        {
                            using (var pRunRef = new LineSegment3d(p.CenterPoint, c.Point))
                            {
                                if (FuzzyZero(pRunRef.Length))
                                    return false;

                                return pRunRef.Overlap(refLineSeg) != null;
                            }
                        }));
                    }

                    // The flag goes on both geometries, and the warning is logged whenever a pipe
                    // run sits at PointOnLine, whether or not an overlap was found.
                    refdimGeom.IsOnSamePipeLine = onSamePipeLine;
                    refdimRep.IsOnSamePipeLine = onSamePipeLine;
                    // warning
                    model.Controller.Log.GetLogger(typeof(ReferenceDimensionComponent)).Message(LogLevel.Warn, Resources.ReferenceDimensionStartEndPointOnSameLine);
                    // An overlap forces the extension line on; otherwise the SameDirection result
                    // stands.
                    dummyPipe.IsShowExtensionLine |= onSamePipeLine;
                }

                retvalue.Add(new IsoComponent(dummyPipe));
            }
            // The reference dimension itself follows its dummy pipes in the group.
            retvalue.Add(refdim);
            list.Add(retvalue);
            return list;
        }

        /// <summary>
        /// Create two perpendicular dummy pipes for a skewed reference dimension.
        /// </summary>
        /// <param name="model">The IsoModel</param>
        /// <param name="xyPt">The end point of the perpendicular pipes</param>
        /// <param name="refdim">The reference dimension component</param>
        /// <param name="refdimstuff">The list the created dummy pipes are added to</param>
        private static void CreatePerpendicularPipes(IsoModel model, Point3d xyPt, ReferenceDimensionComponent refdim, List<IsoComponent> refdimstuff)
        {
            if (model == null || refdim == null)
                return;

            var ptOnLine = refdim.PointOnLine.Point;
            var className = refdim.ClassName;
            var tmpPt1 = Point3d.Origin;
            var tmpPt2 = Point3d.Origin;

            // Two corner points split the span from PointOnLine to xyPt into two axis-parallel
            // legs in the plane of the coordinate both ends share. With PointOnLine (0,0,0) and
            // xyPt (4,3,0), Z matches, so tmpPt1 is (4,0,0) and tmpPt2 is (0,3,0). The tests use
            // exact equality, and when no coordinate matches both corners stay at the origin.
            if (xyPt.Z == ptOnLine.Z)
            {
                tmpPt1 = new Point3d(xyPt.X, ptOnLine.Y, xyPt.Z);
                tmpPt2 = new Point3d(ptOnLine.X, xyPt.Y, xyPt.Z);
            }
            else if (xyPt.X == ptOnLine.X)
            {
                tmpPt1 = new Point3d(xyPt.X, xyPt.Y, ptOnLine.Z);
                tmpPt2 = new Point3d(xyPt.X, ptOnLine.Y, xyPt.Z);
            }
            else if (xyPt.Y == ptOnLine.Y)
            {
                tmpPt1 = new Point3d(xyPt.X, xyPt.Y, ptOnLine.Z);
                tmpPt2 = new Point3d(ptOnLine.X, xyPt.Y, xyPt.Z);
            }

            // The returned triple's first item is used as a point, and the other two as the last
            // argument of CreateRefDimDummyPipe for the legs that end at xyPt.
            var middlePt = GetRefDimDummyPipePoint(model, refdim, tmpPt1, tmpPt2);
            // When IsOnLine1 is set, each corner gets a leg to xyPt and no leg starts at
            // PointOnLine.
            if (refdim.IsOnLine1)
            {
                refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, tmpPt1, xyPt, middlePt.Item2)));
                refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, tmpPt2, xyPt, middlePt.Item3)));
            }
            else if (refdim.IsOnLine2)
            {
                // When IsOnLine2 is set, the first corner with no component of this class name on
                // it carries a two-leg path from PointOnLine, with true passed for the first leg.
                // If both corners already have one, nothing is added.
                var comp = FindComponentOnPoint(model, className, tmpPt1);
                var comp1 = FindComponentOnPoint(model, className, tmpPt2);
                if (comp == null)
                {
                    refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, ptOnLine, tmpPt1, true)));
                    refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, tmpPt1, xyPt, middlePt.Item2)));
                    return;
                }
                else if (comp1 == null)
                {
                    refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, ptOnLine, tmpPt2, true)));
                    refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, tmpPt2, xyPt, middlePt.Item3)));
                    return;
                }
            }
            else
            {
                // Otherwise the path bends at the point from GetRefDimDummyPipePoint rather than
                // at either corner.
                refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, ptOnLine, middlePt.Item1, middlePt.Item2)));
                refdimstuff.Add(new IsoComponent(CreateRefDimDummyPipe(className, middlePt.Item1, xyPt, middlePt.Item3)));
            }
        }
    }
}
