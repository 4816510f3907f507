/*
 * Builds reference dimensions into the isometric model's relation graph and later cuts and
 * restores the ones that close a loop. AddReferenceDimensionToGraph is the driver: for each chain
 * of dimension pieces it adds ReferenceDimension and ConnectsTo relations, then uses
 * FindComponentOnPoint and RelateRefDimWithDrawing to attach the chain to pipe components at its
 * points. Attachment points not already on a component are added to the DynamicConnectionPoints of
 * both the component's Model and Representation, named from ReferenceDimensionComponent's shared
 * counter. BreakLoopOfRefDim fills a caller-owned backup list, and RestoreRemovedRefDim reconnects
 * the components in that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using AcGeo = Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso
{
    // Partial Class: Util.cs
    public static partial class Util
    {
        /****This region is created for implementation of Reference Dimension****/
        #region Reference Dimension


        private static Tuple<AcGeo.Point3d, bool, bool> GetRefDimDummyPipePoint(IsoModel model, ReferenceDimensionComponent refDimComp, 
                        AcGeo.Point3d endPt1, AcGeo.Point3d endPt2)
        {
            // Item1 is the chosen end point, Item2 whether that end lies along the pipe at
            // PointOnLine, Item3 whether the line from that end to PointOnRef runs in the
            // dimension's own direction.
            var retPoint = new Tuple<AcGeo.Point3d, bool, bool>(endPt1, false, false);

            var pointOnLine = refDimComp.PointOnLine;
            var pointOnRef = refDimComp.PointOnRef;

            // The pipe components touching PointOnLine; Distinct is applied because
            // FindComponentsOnPoint can return the same component more than once.
            var pipeComps = FindComponentsOnPoint(model, pointOnLine)
                .Select(c => c.Model)
                .OfType<PipeRunComponent>()
                .Distinct()
                .ToList();

            var line1 = new AcGeo.LineSegment3d(pointOnLine, endPt1);
            var line2 = new AcGeo.LineSegment3d(pointOnLine, endPt2);

            // A component lies on a candidate line when any segment from its center to one of its
            // connection points overlaps that line, so this tests whether an end point heads along
            // the pipe rather than away from it.
            Func<PipeRunComponent, AcGeo.LinearEntity3d, bool> onSameLine = (comp, line) =>
            {
                return comp.ConnectionPoints.Any(c =>
                {
                    using (var p = new AcGeo.LineSegment3d(comp.CenterPoint, c.Point))
                    {
                        if (p.Overlap(line) != null)
                            return true;
                    }

                    return false;
                });
            };

            var isOnLine1 = pipeComps.Any(c => onSameLine(c, line1));
            var isOnLine2 = pipeComps.Any(c => onSameLine(c, line2));

            var refLine1 = new AcGeo.LineSegment3d(endPt1, pointOnRef);
            var refLine2 = new AcGeo.LineSegment3d(endPt2, pointOnRef);

            // SameDirection compares each end-to-reference line with the dimension's direction;
            // false marks the end whose reference line points the opposite way.
            var refLine1IsPositiveDirction = refDimComp.SameDirection(refLine1.Direction);
            var refLine2IsPositiveDirction = refDimComp.SameDirection(refLine2.Direction);

            // Both ends run along the pipe, so no end point is picked: Origin is returned and the
            // choice is recorded on the component instead.
            if (isOnLine1 && isOnLine2)
            {
                var dummyComp1 = FindComponentOnPoint(model, refDimComp.ClassName, endPt1);
                var dummyComp2 = FindComponentOnPoint(model, refDimComp.ClassName, endPt2);

                // IsOnLine1 is set only when a component of the dimension's class sits on both end
                // points; otherwise IsOnLine2 is set.
                if(dummyComp1 != null &&
                   dummyComp2 != null)
                    refDimComp.IsOnLine1 = true;
                else
                    refDimComp.IsOnLine2 = true;   

                // In this case Item2 and Item3 carry the two direction flags, not an on-line flag
                // and a direction flag.
                retPoint = new Tuple<AcGeo.Point3d, bool, bool>
                            (AcGeo.Point3d.Origin, refLine1IsPositiveDirction, refLine2IsPositiveDirction);
            }
            else if (!isOnLine1 && 
                     !refLine1IsPositiveDirction)
            {
                retPoint = new Tuple<AcGeo.Point3d, bool, bool>(endPt1, isOnLine1 ,refLine1IsPositiveDirction);
            }
            else if (!isOnLine2 &&
                     !refLine2IsPositiveDirction)
            {
                retPoint = new Tuple<AcGeo.Point3d, bool, bool>(endPt2, isOnLine2, refLine2IsPositiveDirction);
            }
            else if (!isOnLine1)
            {
                retPoint = new Tuple<AcGeo.Point3d, bool, bool>(endPt1, isOnLine1, refLine1IsPositiveDirction);
            }
            else if (!isOnLine2)
            {
                retPoint = new Tuple<AcGeo.Point3d, bool, bool>(endPt2, isOnLine2, refLine2IsPositiveDirction);
            }
            else if (!refLine1IsPositiveDirction)
            {
                retPoint = new Tuple<AcGeo.Point3d, bool, bool>(endPt1, isOnLine1, refLine1IsPositiveDirction);
            }
            else if (!refLine2IsPositiveDirction)
            {
                retPoint = new Tuple<AcGeo.Point3d, bool, bool>(endPt2, isOnLine2, refLine2IsPositiveDirction);
            }

            // The four segments built above are released here, on the one return path.
            line1.Dispose();
            line2.Dispose();
            refLine1.Dispose();
            refLine2.Dispose();

            return retPoint;
        }

        /// <summary>
        /// Returns false for a null model or when a chain's first dimension piece lacks a
        /// ReferenceDimensionComponent Model or Representation; that return stops all later chains,
        /// and relations already added stay in the model.
        /// </summary>
        public static bool AddReferenceDimensionToGraph(IsoModel model, List<IsoComponent> refDimComps)
        {
            if (model == null)
                return false;

            // Called once per call, before RelateRefDimWithDrawing reads GetCount to name new
            // dynamic points.
            ReferenceDimensionComponent.CleanCount();

            foreach (var refDimComp in refDimComps)
            {
                var results = CreateReferenceDimensionStuff(model, refDimComp);
                foreach (var result in results)
                {
                    //first ReferenceDimensionComponent of the list
                    var refIsoComp = result.Where(c => c.Model is ReferenceDimensionComponent).FirstOrDefault();

                    if (refIsoComp != null)
                    {
                        var refComp = refIsoComp.Model as ReferenceDimensionComponent;
                        // Both the Model and the Representation are needed, since flags below are
                        // written to each.
                        if (refComp == null)
                            return false;

                        var refRep = refIsoComp.Representation as ReferenceDimensionComponent;
                        if (refRep == null)
                            return false;

                        //Related with RelationType=ReferenceDimension
                        //This is for Navigation tree
                        result.ForEach(c => 
                        {
                            // Every other piece gets a ReferenceDimension relation from the
                            // dimension piece and inherits its Config and AlternativeConfig when
                            // it has none.
                            if (c != refIsoComp)
                            {
                                model.Relate(RelationType.ReferenceDimension, refIsoComp, c);
                                if (c.Config == null)
                                {
                                    c.Config = refIsoComp.Config;
                                    c.AlternativeConfig = refIsoComp.AlternativeConfig;
                                }
                            }
                        });


                        //Related with RelationType=ConnectsTo
                        for (int i = 0; i < result.Count - 1; i++)
                        {
                            var fromComp = result[i];
                            var toComp = result[i + 1];

                            // Consecutive pieces are chained end to start; when the next piece's
                            // start is elsewhere it is taken as reversed and its End name is used
                            // instead.
                            if (fromComp.Model.End.Point == toComp.Model.Start.Point)
                                model.Relate(RelationType.ConnectsTo, fromComp, toComp, fromComp.Model.End.Name, toComp.Model.Start.Name);
                            else
                                model.Relate(RelationType.ConnectsTo, fromComp, toComp, fromComp.Model.End.Name, toComp.Model.End.Name);
                        }

                        var pointOnLine = refComp.PointOnLine.Point;
                        
                        // IsOnLine1 is the flag GetRefDimDummyPipePoint sets when both ends lie
                        // along the pipe; the dimension is then marked undimensioned on Model and
                        // Representation.
                        if (refComp.IsOnLine1)
                        {
                            refComp.IsUnDimensioned   = true;
                            refRep.IsUnDimensioned    = true;

                            // With more than two pieces, the start points of the first two are
                            // attached separately to the original-class components found there.
                            if (result.Count() > 2)
                            {
                                var p1 = result.ElementAt(0).Model.Start.Point;
                                var p2 = result.ElementAt(1).Model.Start.Point;

                                var comp1 = FindComponentOnPoint(model, refComp.OrigClassName, p1);
                                if (comp1 != null)
                                    RelateRefDimWithDrawing(model, result, p1, comp1);

                                var comp2 = FindComponentOnPoint(model, refComp.OrigClassName, p2);
                                if (comp2 != null)
                                    RelateRefDimWithDrawing(model, result, p2, comp2);
                            }
                        }
                        else
                        {
                            var findComp = FindComponentOnPoint(model, refComp.OrigClassName, pointOnLine);
                            // With no component at PointOnLine this chain is skipped, including
                            // the reference-point step below.
                            if (findComp == null)
                                continue;

                            RelateRefDimWithDrawing(model, result, pointOnLine, findComp);
                        }

                        //Relate with RefDimension Point
                        if (!refComp.IsOnSamePipeLine)
                        {
                            // When the reference point is on a different pipe run, a component
                            // found there marks the dimension as on the same line number and is
                            // tied with a loop relation.
                            var pointOnRef = refComp.PointOnRef.Point;
                            var refComp2 = FindComponentOnPoint(model, refComp.OrigClassName, pointOnRef);
                            if (refComp2 != null)
                            {
                                refComp.IsOnSameLineNumber = true;
                                refRep.IsOnSameLineNumber = true;

                                RelateRefDimWithDrawing(model, result, pointOnRef, refComp2, true);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Attaches the chain to fromComp at fromPoint, preferring a dimension piece that touches
        /// fromPoint and falling back to any touching piece.
        /// </summary>
        private static void RelateRefDimWithDrawing(IsoModel model, List<IsoComponent> dims, 
                                                    AcGeo.Point3d fromPoint, IsoComponent fromComp, bool isLoop = false)
        {
            var listComps = dims.Where(c => c.Model.Start.Point == fromPoint || c.Model.End.Point == fromPoint );
            var refIsoComp = listComps.Where(c=>c.Model is ReferenceDimensionComponent).FirstOrDefault();
            if (refIsoComp == null)
                refIsoComp = listComps.FirstOrDefault();


            var toComp = fromComp.Model;
            var refRep = fromComp.Representation;

            //Validate already exist
            var refPoint = new IsoPoint3d(fromPoint.ToArray());

            var points = toComp.ConnectionPoints.Where(c => c.Point == fromPoint);

            // An existing connection point at fromPoint is used directly; the relation is then
            // always ConnectsTo, even when isLoop is true, and no dynamic point is added.
            if (points.Count() > 0)
            {
                model.Relate(RelationType.ConnectsTo, refIsoComp, fromComp,
                             refIsoComp.Model.Start.Name, points.FirstOrDefault().Name);
                return;
            }


            // New dynamic points get the prefix plus the next counter value so each has its own
            // name; an equal point already present is reused instead.
            if (!toComp.DynamicConnectionPoints.Contains(refPoint))
            {
                refPoint.Name = string.Format("{0}{1}", ReferenceDimensionComponent.REFERENCE_PREFIX, ReferenceDimensionComponent.GetCount());
                toComp.DynamicConnectionPoints.Add(refPoint);

                // When Model and Representation start at different points, the point is mapped
                // through AlignCoordinateSystem from the Model's frame (start, X, Y, normal) to
                // the Representation's frame, so both record the same position in their own space.
                if (toComp.Start.Point != refRep.Start.Point)
                {
                    var transformMatrix = AcGeo.Matrix3d.AlignCoordinateSystem(toComp.Start.Point, toComp.XAxis, toComp.YAxis, toComp.NormalVector,
                                                                               refRep.Start.Point, refRep.XAxis, refRep.YAxis, refRep.NormalVector);

                    refRep.DynamicConnectionPoints.Add(refPoint.TransformBy(transformMatrix));
                }
                else
                {
                    refRep.DynamicConnectionPoints.Add(refPoint);
                }
            }
            else
            {
                // The stored instance carries the name given when it was first added, which the
                // relation below needs.
                refPoint = toComp.DynamicConnectionPoints.FirstOrDefault(c => c == refPoint);
            }


            // isLoop selects ReferenceDimensionLoop instead of ConnectsTo, which BreakLoopOfRefDim
            // and RestoreRemovedRefDim handle separately.
            if (!isLoop)
                model.Relate(RelationType.ConnectsTo, refIsoComp, fromComp,
                                             refIsoComp.Model.Start.Name, refPoint.Name);
            else
                model.Relate(RelationType.ReferenceDimensionLoop, refIsoComp, fromComp,
                                             refIsoComp.Model.Start.Name, refPoint.Name);
        }

        /// <summary>
        /// Builds a dimension pipe piece named by class name, with ends S1 and S2 of
        /// ReferenceDimensionComponent.ENDTYPE.
        /// </summary>
        private static ReferenceDimensionPipe CreateRefDimDummyPipe(string name, AcGeo.Point3d startPt, 
                                                                    AcGeo.Point3d endPt, bool isShowExt = false)
        {
            var pipe = new ReferenceDimensionPipe();
            pipe.ClassName = name;

            pipe.Start = new IsoPoint3d($"{StaticPoints.S1}", startPt, 0, ReferenceDimensionComponent.ENDTYPE, new AcGeo.Vector3d());
            pipe.End   = new IsoPoint3d($"{StaticPoints.S2}", endPt, 0, ReferenceDimensionComponent.ENDTYPE, new AcGeo.Vector3d());

            var centerPt = pipe.CenterPoint;

            // Each end's direction points from the center toward that end; if the center coincides
            // with the end, the vector from the other end is used. For (0,0,0) to (10,0,0) with
            // the center between them, Start gets (-1,0,0) and End gets (1,0,0).
            var vector = centerPt.GetVectorTo(pipe.Start.Point);
            vector = vector.IsZeroLength() ? pipe.End.Point.GetVectorTo(pipe.Start) : vector;
            pipe.Start.Direction = vector.GetNormal();

            vector = centerPt.GetVectorTo(pipe.End.Point);
            vector = vector.IsZeroLength() ? pipe.Start.Point.GetVectorTo(pipe.End) : vector;
            pipe.End.Direction = vector.GetNormal();

            pipe.IsShowExtensionLine = isShowExt;

            return pipe;
        }

        /// <summary>
        /// Returns the pipe component at pt, skipping continuations and dimension pieces; name is a
        /// class name to pass over rather than one to find.
        /// </summary>
        private static IsoComponent FindComponentOnPoint(IsoModel model, string name, AcGeo.Point3d pt)
        {
            IsoComponent retHit = null;

            var graph = model.GetGraph(RelationType.ConnectsTo);

            // Components with more dynamic connection points are tried first.
            var pcomps = graph.Vertices.Where(v => v.Model is PipeRunComponent).OrderByDescending(c=>c.Model.DynamicConnectionPoints.Count);

            foreach (var comp in pcomps)
            {
                var pcomp = comp.Model as PipeRunComponent;
                if (pcomp.Continuation || IsReferenceDimensionStuff(comp.Model))
                    continue;

                // Zero-length components match only on a connection point; longer ones match when
                // pt lies approximately on one of their segments.
                if (FuzzyZero(pcomp.Length) &&
                    pcomp.GetConnectionPoints().Contains(pt, new Point3dComparer()))
                {
                    retHit = comp;
                }
                else
                {
                    var lines = GetComponentSegments(pcomp);
                    if (lines.Any(c => IsApproxOn(c, pt)))
                    {
                        retHit = comp;
                    }
                    foreach (var line in lines)
                    {
                        line.Dispose();
                    }
                }

                if (retHit != null && IsReferenceDimensionStuff(retHit.Model))
                    retHit = null;

                // A hit with a different class name that is an olet or has length ends the search.
                // A hit with class name equal to name, or a zero-length non-olet hit, is kept but
                // scanning goes on and a later hit replaces it.
                if (retHit !=null &&
                    (retHit.Model.ClassName != name))
                {
                    if (IsOlet(retHit.Model))
                        break;
                    else if(!FuzzyZero(retHit.Model.Length))
                        break;
                }
            }

            return retHit;
        }

        /// <summary>
        /// Removes dimensions whose pieces are all connected to drawing components, so the graph
        /// holds no cycle through them; removed ones go to backupRefDims, which must not be null
        /// when one is found.
        /// </summary>
        public static void BreakLoopOfRefDim(IsoModel model, List<IsoComponent> backupRefDims)
        {
            if (model == null)
                return;

            // ToArray takes a snapshot because components are removed inside the loop.
            var refDims = model.Components.Where(c => c.Representation is ReferenceDimensionComponent).ToArray();
            foreach(var refDim in refDims)
            {
                var relatedDims = model.FindRelated(RelationType.ReferenceDimension, refDim);
                if(relatedDims.Count() >= 2)
                {
                    // A loop needs at least two related pieces, each with a ConnectsTo neighbour
                    // that is not a dimension piece.
                    var isLoop = relatedDims.All(c => { return model.FindRelated(RelationType.ConnectsTo, c).Count(p => !IsReferenceDimensionStuff(p.Model)) > 0; });
                    if(isLoop)
                    {
                        var firstRefDim = relatedDims.First();
                        // Only the first piece's link between a dimension piece and a drawing
                        // component is cut; when no such link exists the dimension is left in
                        // place.
                        var relation = model.FindRelations(RelationType.ConnectsTo, firstRefDim)
                                            .FirstOrDefault(o => IsReferenceDimensionStuff(o.Source.Model) != IsReferenceDimensionStuff(o.Target.Model));
                        if(relation != null)
                        {
                            model.RemoveRelation(relation);
                            model.Remove(refDim);

                            backupRefDims.Add(refDim);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reconnects each backed-up dimension to the first model, in the given order, with a
        /// component at its PointOnLine whose Representation is not an EndConnection; the list is
        /// not cleared here.
        /// </summary>
        public static void RestoreRemovedRefDim(IEnumerable<IsoModel> models, List<IsoComponent> backupRefDims)
        {
            foreach (var refDim in backupRefDims)
            { 
                var refComp = refDim.Model as ReferenceDimensionComponent;
                if(refComp != null)
                {
                    foreach (var model in models)
                    {
                        var findComp = FindComponentOnPoint(model, REFERENCE_DIMENSION, refComp.PointOnLine);
                        if (findComp != null && findComp.Representation.ClassName != typeof(EndConnection).Name)
                        {
                            // This ConnectsTo relation is added without point names.
                            model.Relate(RelationType.ConnectsTo, refDim, findComp);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects pipe components at pt, using the same hit test as FindComponentOnPoint but with
        /// no skipping and no early stop.
        /// </summary>
        private static List<IsoComponent> FindComponentsOnPoint(IsoModel model, AcGeo.Point3d pt)
        {
            List<IsoComponent> retHit = new List<IsoComponent>();
            IsoComponent hit = null;

            var graph = model.GetGraph(RelationType.ConnectsTo);

            var pcomps = graph.Vertices.Where(v => v.Model is PipeRunComponent).OrderByDescending(c => c.Model.DynamicConnectionPoints.Count);

            foreach (var comp in pcomps)
            {
                var pcomp = comp.Model as PipeRunComponent;

                if (FuzzyZero(pcomp.Length) &&
                    pcomp.GetConnectionPoints().Contains(pt, new Point3dComparer()))
                {
                    hit = comp;
                }
                else
                {
                    var lines = GetComponentSegments(pcomp);
                    if (lines.Any(c => IsApproxOn(c, pt)))
                    {
                        hit = comp;
                    }
                    foreach (var line in lines)
                    {
                        line.Dispose();
                    }
                }

                // hit keeps its last value between iterations, so later components can add the
                // same component again when it is an olet or has length.
                if (hit != null)
                {
                    if ((IsOlet(hit.Model) || !FuzzyZero(hit.Model.Length)))
                    {
                        retHit.Add(hit);
                    }
                }
            }

            return retHit;
        }

        #endregion
        /**************************************************************************/        
    }
}
