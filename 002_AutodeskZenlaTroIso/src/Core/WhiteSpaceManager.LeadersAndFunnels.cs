/*
 * Helpers for leader placement against the white-space grid held in _wsm. They adjust leader-style
 * flags and choose angular funnels, which are pairs of angles in radians. They pull base points
 * and leader positions onto the nearest outline crossings, sample curves into points, pick the
 * attach point on an annotation outline, and test or register annotation footprints. Most
 * projection work uses a Plane through the origin normal to Model.ViewDirection, and view
 * coordinates go through _viewXform. WSAnnotationData3D carries the points that
 * AdjustBasePointForFittingIntersections rewrites and that CreateLeader then turns into annotation
 * vertices and 2D leader vertices.
 */
namespace Autodesk.ZenlaTro.Iso.Core
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.ZenlaTro.Iso.Config;
    using Autodesk.ZenlaTro.Iso.Core.Service;
    using Autodesk.ZenlaTro.Iso.Data;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class WhiteSpaceManager : ControlledService
    {
        /// <summary>
        /// Switches the style to centre connection when the break is special or the scheme is a
        /// line scheme. Otherwise the style is left exactly as it came in; nothing is reset.
        /// </summary>
        private static void ChangeLeaderConnectionPosition(Annotation annotation, bool bIsSpecBreak, IsoAnnoLeaderStyle leaderStyle)
        {
            if (bIsSpecBreak
                || (annotation.Scheme != null && annotation.Scheme is IsoLineAnnoScheme))
            {
                leaderStyle.LeaderConnectionPoint = LeaderConnectionPoint.AnnotationCenter;
            }
        }

        /// <summary>
        /// Clears landing on both the style and the annotation, so the two stay in agreement. This
        /// happens for a special break, or for a block annotation whose geometry has any curve
        /// count other than four. A four-curve block that is not a special break keeps its landing
        /// setting.
        /// </summary>
        private static void DisableLanding(Annotation annotation, bool bIsSpecBreak, AnnotationGeometry annogeom, IsoAnnoLeaderStyle leaderStyle)
        {
            if (((annotation is AnnotationBlock) && annogeom.Curves.Count != 4) || bIsSpecBreak)
            {
                leaderStyle.LandingEnabled = false;
                annotation.LandingEnabled = false;
            }
        }

        /// <summary>
        /// Casts 36 rays from pt, 10 degrees apart, starting at startAngle. Each ray's intersection
        /// weight is stored, and each ray is scored together with its 3 neighbours on each side, a
        /// 70-degree window. The single funnel returned spans ±45° around the direction opposite
        /// the best window. Because the comparison is strict and max starts at 0, ties keep the
        /// earliest sector. When every score is 0, maxSector stays 4: that gives 40°+180° = 220°, a
        /// funnel of 175°..265°.
        /// </summary>
        public List<Pair<double>> FindOpenConnectionPreferedFunnels(Point2d pt, double startAngle, AnnotationGeometry annogeom)
        {
            // The step sets both the ray count (360/10 = 36) and, together with the window of 3
            // below, the angular span being scored.
            int sectorAngle = 10;
            // The ray runs ten times GetDiagonal(1) along +X from pt and is then rotated about pt
            // to startAngle.
            var farPoint = new Point2d(pt.X + annogeom.GetDiagonal(1) * 10, pt.Y);
            farPoint = farPoint.TransformBy(Matrix2d.Rotation(startAngle, pt));

            var rotationStepAt10 = Matrix2d.Rotation(sectorAngle * Math.PI / 180, pt);

            int max = 0;
            int maxSector = 4;
            var weights = new List<Pair<int>>();
            for (int iDir = 0; iDir < 360 / sectorAngle; iDir++)
            {
                // After this loop, weights[k] holds the result for the ray at startAngle + 10k
                // degrees.
                weights.Add(_wsm.CheckIntersections(pt, farPoint));
                farPoint = farPoint.TransformBy(rotationStepAt10);
            }

            for (int iSector = 0; iSector < weights.Count; iSector++)
            {
                var area = AreaIntersections(weights, iSector, 3);
                if (area > max)
                {
                    maxSector = iSector;
                    max = area;
                }
            }

            // Adding π points away from the busiest window. The angle comes from the sector index
            // alone, so for maxSector 9 it is 90°+180° = 270°, and the funnel is 225°..315°.
            var maxSectorDirection = sectorAngle * Math.PI / 180 * maxSector + Math.PI;
            var prefedFunnels = new List<Pair<double>>();
            prefedFunnels.Add(Pair.Create(maxSectorDirection - Math.PI / 4, maxSectorDirection + Math.PI / 4));
            return prefedFunnels;
        }

        /// <summary>
        /// Sums First of the given sector plus nSectors entries on each side, wrapping at both
        /// ends. For 36 entries, sector 0 and nSectors 3, the indices are 0, 1, 35, 2, 34, 3, 33.
        /// The backward wrap adds Count only once, so nSectors must stay below Count. Second of
        /// each pair is ignored.
        /// </summary>
        private static int AreaIntersections(List<Pair<int>> dirweight, int sector, int nSectors)
        {
            int area = dirweight[sector].First;
            for (int i = 0; i < nSectors; i++)
            {
                var adjacentSector = dirweight[(sector + i + 1) % dirweight.Count];
                area += adjacentSector.First;
                var symmetricSector = sector - i - 1;
                if (symmetricSector < 0)
                {
                    symmetricSector = dirweight.Count + symmetricSector;
                }
                adjacentSector = dirweight[symmetricSector];
                area += adjacentSector.First;
            }
            return area;
        }

        private void AdjustBasePointForFittingIntersections(ref WSAnnotationData3D annData3D, IsoComponent baseComponent)
        {
            // Continues only for Fitting representations or a null representation; any other
            // representation leaves annData3D unchanged.
            if (baseComponent.Representation is Fitting == false && baseComponent.Representation != null)
            {
                return;
            }

            var entities = _factory3d.AsEntities(baseComponent[ModelType.Representation]);
            if (entities == null || entities.Count() == 0)
            {
                return;
            }

            var viewPlane = new Plane(Point3d.Origin, Model.ViewDirection);

            var actualBasePoint = annData3D.basePoint;
            var actualLeaderPosition = annData3D.leaderPosition;
            // With an alternate base point, basePoint acts as the middle leader vertex. The
            // searched segment then runs from originalBasePoint to basePoint, and the hit rewrites
            // originalBasePoint instead.
            if (annData3D.bAlternatedBasePointUsed)
            {
                actualLeaderPosition = actualBasePoint;
                actualBasePoint = annData3D.originalBasePoint;
            }

            var basePoint2d = actualBasePoint.Convert2d(viewPlane);
            var leaderPosition2d = actualLeaderPosition.Convert2d(viewPlane);

            // A zero-length segment gives no direction to search along. Only viewPlane exists at
            // this point, so it is the only thing disposed.
            if ((basePoint2d.GetDistanceTo(leaderPosition2d)).FuzzyZero())
            {
                viewPlane.Dispose();
                return;
            }

            // The segment is flattened to z = 0 so that it lies in the same plane as the projected
            // outlines built below.
            var geomSeg = new Autodesk.AutoCAD.DatabaseServices.Line(new Point3d(basePoint2d.X, basePoint2d.Y, 0), new Point3d(leaderPosition2d.X, leaderPosition2d.Y, 0));

            Entity entity;

            // The closest hit is measured from the leader position. The result is therefore the
            // crossing met first when walking from the leader end back toward the base point.
            double closerInterDist = double.MaxValue;
            Point2d closerInter = Point2d.Origin;

            bool bHasIntersections = false;
            for (int i = 0; i < entities.Count(); i++)
            {
                entity = entities.ElementAt(i).Entity;
                DBObjectCollection entset = new DBObjectCollection();
                entset = new DBObjectCollection();
                // Explodable entities are tested piece by piece and the source entity is disposed.
                // Other entities are tested whole through the same collection.
                if (Util.IsEntityExplodable(entity))
                {
                    entity.Explode(entset);
                    entity.Dispose();
                }
                else
                {
                    entset.Add(entity);
                }

                foreach (DBObject dbo in entset)
                {
                    var ent = dbo as Entity;
                    var crv = dbo as Curve;
                    Curve crvU = null;

                    // Curves are sampled at unit parameter steps by GetCurvePoints, projected, and
                    // rebuilt as a flat polyline that keeps the curve's closed flag. Arcs are
                    // therefore approximated by chords.
                    if (crv != null)
                    {
                        var nonuni = new Point3dCollection();
                        WhiteSpaceManager.GetCurvePoints(crv, nonuni);
                        var points = new Point3dCollection();
                        foreach (Point3d pt3 in nonuni)
                        {
                            var p2d = pt3.Convert2d(viewPlane);
                            points.Add(new Point3d(p2d.X, p2d.Y, 0));
                        }
                        crvU = new Polyline3d(Poly3dType.SimplePoly, points, crv.Closed);
                        points.Dispose();
                        nonuni.Dispose();
                    }
                    else if (ent != null)
                    {
                        // Non-curve entities are stood in for by a rectangle spanned by the
                        // projections of their extents' min and max corners only.
                        var extents = ent.GeometricExtents;
                        var min = extents.MinPoint.Convert2d(viewPlane);
                        var max = extents.MaxPoint.Convert2d(viewPlane);
                        var points = new Point3dCollection();
                        points.Add(new Point3d(min.X, min.Y, 0));
                        points.Add(new Point3d(max.X, min.Y, 0));
                        points.Add(new Point3d(max.X, max.Y, 0));
                        points.Add(new Point3d(min.X, max.Y, 0));
                        crvU = new Polyline3d(Poly3dType.SimplePoly, points, true);
                        points.Dispose();
                    }
                    else
                    {
                        continue;
                    }

                    var intersections = new Point3dCollection();
                    // OnBothOperands keeps only points that lie on both the outline and the
                    // segment, not on their extensions.
                    crvU.IntersectWith(geomSeg, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                    foreach (Point3d i2p in intersections)
                    {
                        var i2p2d = new Point2d(i2p.X, i2p.Y);
                        var dist = i2p2d.GetDistanceTo(leaderPosition2d);
                        if (dist < closerInterDist)
                        {
                            closerInterDist = dist;
                            closerInter = i2p2d;
                            bHasIntersections = true;
                        }
                    }

                    intersections.Dispose();
                    crvU.Dispose();
                }
                DisposeObjectCollection(entset);
            }

            // The parameter found on the projected segment is evaluated on the 3D segment between
            // the same end points. The new point therefore stays on the original 3D leader line.
            if (bHasIntersections)
            {
                var geomSeg2d = new LineSegment2d(basePoint2d, leaderPosition2d);
                var param = geomSeg2d.GetParameterOf(closerInter);
                geomSeg2d.Dispose();

                var geomSeg3d = new LineSegment3d(actualBasePoint, actualLeaderPosition);
                if (annData3D.bAlternatedBasePointUsed)
                {
                    annData3D.originalBasePoint = geomSeg3d.EvaluatePoint(param);

                    // If the moved original point lands on basePoint, the alternate point adds
                    // nothing. Clearing the flag makes CreateLeader emit two vertices instead of
                    // three.
                    if (annData3D.basePoint.DistanceTo(annData3D.originalBasePoint).FuzzyZero())
                    {
                        annData3D.bAlternatedBasePointUsed = false;
                    }
                }
                else
                {
                    annData3D.basePoint = geomSeg3d.EvaluatePoint(param);
                }

                geomSeg3d.Dispose();
            }
            viewPlane.Dispose();
            geomSeg.Dispose();
        }

        /// <summary>
        /// Moves the leader position to where the segment from basePoint to leaderPosition crosses
        /// the annotation outline. The outline is pt3dcoll offset by annotationPosition, with Z
        /// dropped and closed through (i + 1) % n. The first crossing in edge order wins, which is
        /// not necessarily the nearest. An empty collection, or no crossing, returns the leader
        /// position unchanged. Zero-length edges are skipped.
        /// </summary>
        private static Point2d UpdateLeaderPosition(WSAnnotationData2D annData, Point3dCollection pt3dcoll)
        {
            var leaderPosition = annData.leaderPosition;
            var basePointPosition = annData.basePoint;
            var anoPos = annData.annotationPosition;
            if (basePointPosition.GetVectorTo(leaderPosition).IsZeroLength())
                return leaderPosition;

            var seg2D = new LineSegment2d(basePointPosition, leaderPosition);

            int n = pt3dcoll.Count;
            Point2d[] intersections = null;

            for (int i = 0; i < n; i++)
            {
                Point3d pt3A = pt3dcoll[i];
                Point3d pt3B = pt3dcoll[(i + 1) % n];
                var pt2A = new Point2d(pt3A.X + anoPos.X, pt3A.Y + anoPos.Y);
                var pt2B = new Point2d(pt3B.X + anoPos.X, pt3B.Y + anoPos.Y);
                if (!pt2A.GetVectorTo(pt2B).IsZeroLength())
                {
                    var curSeg2D = new LineSegment2d(pt2A, pt2B);
                    intersections = curSeg2D.IntersectWith(seg2D);
                    curSeg2D.Dispose();
                    if (intersections != null && intersections.Length > 0)
                    {
                        leaderPosition = intersections[0];
                        break;
                    }
                }
            }
            if (seg2D != null) seg2D.Dispose();

            return leaderPosition;
        }
        
        /// <summary>
        /// Appends points at StartParam, StartParam + interval and so on, and always ends with the
        /// exact end point. For params 0..2.5 with interval 1, that gives 0, 1, 2, 2.5. A zero
        /// parameter range adds only the start point. interval must be positive, or the loop never
        /// reaches the end.
        /// </summary>
        internal static void GetCurvePoints(Curve crv, Point3dCollection curvePts, double interval = 1)
        {
            if (crv == null || curvePts == null)
            {
                return;
            }

            if (crv.StartParam == crv.EndParam)
            {
                curvePts.Add(crv.StartPoint);
                return;
            }

            var currentParam = crv.StartParam;
            bool bEndPointIncluded = false;
            while (!bEndPointIncluded)
            {
                // A parameter within fuzz of the end is snapped to it, so 2.0000001 versus an end
                // of 2 does not add a near-duplicate point.
                if (currentParam > crv.EndParam || (currentParam - crv.EndParam).FuzzyZero())
                {
                    currentParam = crv.EndParam;
                    bEndPointIncluded = true;
                }

                var point = crv.GetPointAtParameter(currentParam);
                curvePts.Add(point);
                currentParam += interval;
            }
        }

        /// <summary>
        /// Returns the attach point on the outline curves for the style's connection mode. Corner
        /// and middle modes take the point nearest basePoint in view 2D. Centre mode takes the
        /// point nearest basePoint for circles and nearest inPoint for other curves. Both out
        /// values are changed only in corner mode; otherwise they stay inPoint and false.
        /// </summary>
        private Point3d GetClosestPointToAnnotation(List<Curve> curves, Point3d inPoint, Point3d basePoint, IsoAnnoLeaderStyle leaderStyle, bool bIsText, out bool bIsLowerRightPos, out Point3d closestPtToInLeaderPt)
        {
            var closestPtInterpolated = inPoint;

            closestPtToInLeaderPt = inPoint;

            bIsLowerRightPos = false;

            if (curves == null)
            {
                throw new ArgumentNullException();
            }

            // The minimum is shared across all curves, so the result is the best point over every
            // curve, not per curve.
            double minDist = double.MaxValue;
            double minPerpendicularDist = double.MaxValue;

            try
            {
                using (Plane viewPlane = new Plane(Point3d.Origin, Model.ViewDirection))
                {
                    Point2d temp = basePoint.Convert2d(viewPlane);
                    Point2d temp2 = inPoint.Convert2d(viewPlane);
                    Point2d closestPtToInLeaderPt2d = inPoint.Convert2d(viewPlane);

                    bool upperLeft = false;
                    foreach (Curve curve in curves)
                    {
                        // Corner mode tracks two things per sampled point: the point nearest
                        // basePoint, which becomes the result, and the point nearest inPoint,
                        // which feeds the leader end.
                        if (leaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCorner)
                        {
                            var curvePoints = new Point3dCollection();
                            GetCurvePoints(curve, curvePts: curvePoints);
                            int vertexIdx = 0;

                            double upperLeftSide = 0, upperRightSide = 0;
                            foreach (Point3d pt in curvePoints)
                            {
                                Point2d curvePoint = pt.Convert2d(viewPlane);
                                double distOfPointAndBasePoint = temp.GetDistanceTo(curvePoint);
                                double distOfInPointAndPoint = temp2.GetDistanceTo(curvePoint);

                                // Sample indices 1 and 3 are compared below to choose the side.
                                // With a four-vertex rectangle these are opposite corners.
                                if (vertexIdx == 1)
                                {
                                    upperRightSide = distOfInPointAndPoint;
                                }

                                if (vertexIdx == 3)
                                {
                                    upperLeftSide = distOfInPointAndPoint;
                                }

                                if (distOfPointAndBasePoint < minDist)
                                {
                                    closestPtInterpolated = pt;
                                    minDist = distOfPointAndBasePoint;
                                }

                                if (distOfInPointAndPoint < minPerpendicularDist)
                                {
                                    closestPtToInLeaderPt2d = curvePoint;
                                    minPerpendicularDist = distOfInPointAndPoint;
                                }
                                vertexIdx++;
                            }
                            curvePoints.Dispose();
                            // upperLeft holds when sample 3 is no farther from inPoint than sample
                            // 1, and ties count as upperLeft. With fewer than four samples both
                            // distances stay 0, so upperLeft is true.
                            upperLeft = upperLeftSide > upperRightSide ? false : true;
                            // The offset is 0.04, or 0.04 × 25 = 1.0 in metric units. It is
                            // negated for upperLeft and forced to 0 unless this is text with a
                            // leader usage other than AsNeeded.
                            double oneInchLength = 0.04;
                            if (Model.Units.Coordinates.IsMetric)
                            {
                                oneInchLength *= 25.0;
                            }
                            
                            if (upperLeft)
                            {
                                oneInchLength = -oneInchLength;
                            }

                            if (!bIsText ||
                                leaderStyle.LeaderUsage == LeaderUsage.AsNeeded)
                            {
                                oneInchLength = 0.0;
                            }

                            // For text or landing, X comes from inPoint's projection, so the
                            // leader end keeps inPoint's horizontal position. Otherwise X comes
                            // from the nearest sampled point. Y is always the nearest point's Y
                            // plus the offset, and Z is inPoint's own Z.
                            if (bIsText || leaderStyle.LandingEnabled)
                            {
                                closestPtToInLeaderPt = new Point3d(temp2.X, closestPtToInLeaderPt2d.Y + oneInchLength, closestPtToInLeaderPt.Z);
                            }
                            else
                            {
                                closestPtToInLeaderPt = new Point3d(closestPtToInLeaderPt2d.X, closestPtToInLeaderPt2d.Y + oneInchLength, closestPtToInLeaderPt.Z);
                            }
                           
                            // The point was assembled in view coordinates, so the inverse of
                            // _viewXform maps it back to model space.
                            closestPtToInLeaderPt = closestPtToInLeaderPt.TransformBy(_viewXform.Inverse());
                            // The lower-right flag is simply the opposite of upperLeft.
                            bIsLowerRightPos = upperLeft ? false : true;
                        }
                        else if (leaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationMiddle
                            && !leaderStyle.LandingEnabled)
                        {
                            // Get the closer point in the middle of the four points.
                            var curvePoints = new Point3dCollection();
                            // Scores midpoints of consecutive samples against basePoint. The loop
                            // ends at numPoints - 2, so the modulo never wraps and the
                            // last-to-first edge is not scored.
                            GetCurvePoints(curve, curvePoints);


                            int numPoints = curvePoints.Count;
                            for (int i = 0; i < numPoints - 1; i++)
                            {
                                Point3d curvePointStart = curvePoints[i];
                                Point3d curvePointEnd = curvePoints[(i + 1) % numPoints];
                                Point3d curvePointMiddle = (curvePointStart + (curvePointEnd.GetAsVector())) / 2;

                                Point2d curvePoint2d = curvePointMiddle.Convert2d(viewPlane);
                                double distOfPointAndBasePoint = temp.GetDistanceTo(curvePoint2d);
                                if (distOfPointAndBasePoint < minDist)
                                {
                                    closestPtInterpolated = curvePointMiddle;
                                    minDist = distOfPointAndBasePoint;
                                }
                            }
                            curvePoints.Dispose();
                        }
                        else if (leaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCenter)
                        {
                            // Circles are sampled every 0.2 of parameter. Distances are taken in
                            // 3D from basePoint rather than projected, and the continue only ends
                            // this curve's turn.
                            if (curve is Circle)
                            {
                                var curvePoints = new Point3dCollection();
                                GetCurvePoints(curve, curvePoints, 0.2);


                                foreach (Point3d curvePt in curvePoints)
                                {
                                    double distOfPointAndBasePoint = basePoint.DistanceTo(curvePt);
                                    if (distOfPointAndBasePoint < minDist)
                                    {
                                        minDist = distOfPointAndBasePoint;
                                        closestPtInterpolated = curvePt;
                                    }
                                }
                                continue;
                            }
                            else
                            {
                                // Other curves use their closest point along the view direction.
                                // This step is skipped when the view direction is zero.
                                if (!Model.ViewDirection.IsZeroLength())
                                {
                                    var curvePt = curve.GetClosestPointTo(inPoint, Model.ViewDirection, false);
                                    var distOfPointAndBasePoint = inPoint.DistanceTo(curvePt);
                                    if (distOfPointAndBasePoint < minDist)
                                    {
                                        closestPtInterpolated = curvePt;
                                        minDist = distOfPointAndBasePoint;
                                    }
                                }
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and the result falls back to inPoint. The
                // out values keep whatever had been set before the failure.
                _log.Message(LogLevel.Debug, $"WhitSpaceManager.GetClosestPointToAnnotation(...): {ex.Message}");
                closestPtInterpolated = inPoint;
            }

            return closestPtInterpolated;
        }

        /// <summary>
        /// Builds the rectangle from origin X and Y only; Z is ignored.
        /// </summary>
        public bool IsSpaceAvailable(Point3d origin, double width, double height)
        {
            var rect = new Rectangle2D(origin.X, origin.Y, width, height);
            return _wsm.IsSpaceAvailable(rect);
        }

        /// <summary>
        /// Evaluates the annotation's geometry at point and shifts its outline back by
        /// Displacement. It then asks _wsm about that outline at point mapped by _viewXform. With
        /// no outline the answer is false. These steps mirror AddAnnotationToWhiteSpace, so a check
        /// here matches the footprint that would be added.
        /// </summary>
        public bool IsSpaceAvailable(Annotation anno, Point3d point)
        {
            if (anno == null)
            {
                throw new ArgumentNullException();
            }

            bool bResult = false;
            using (AnnotationGeometry annogeom = EvaluateAnnotation(anno, point))
            {
                if (annogeom.Pt3dColl != null)
                {
                    using (Point3dCollection tmpPts = new Point3dCollection())
                    {
                        foreach (Point3d pt in annogeom.Pt3dColl)
                        {
                            tmpPts.Add(pt - annogeom.Displacement);
                        }

                        Point3d Pt3DAnno = point.TransformBy(_viewXform);
                        bResult = _wsm.IsSpaceAvailable(tmpPts, Pt3DAnno, 0);
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Registers the same footprint that IsSpaceAvailable tests, tagged as an annotation cell
        /// for target and anno. If there is no outline, nothing is added and no error is raised.
        /// </summary>
        public void AddAnnotationToWhiteSpace(Component target, Annotation anno, Point3d point)
        {
            if (anno == null)
            {
                throw new ArgumentNullException();
            }

            using (AnnotationGeometry annogeom = EvaluateAnnotation(anno, point))
            {
                if (annogeom.Pt3dColl == null)
                {
                    return;
                }
                using (Point3dCollection tmpPts = new Point3dCollection())
                {
                    foreach (Point3d pt in annogeom.Pt3dColl)
                    {
                        tmpPts.Add(pt - annogeom.Displacement);
                    }

                    Point3d Pt3DAnno = point.TransformBy(_viewXform);
                    _wsm.AddEntity(Pt3DAnno, tmpPts, new SingleAnnotationGridCell(target, anno, WSGridComponentType.Annotation));
                }
            }
        }

        /// <summary>
        /// Replaces the annotation's vertices with originalBasePoint (only when the alternate flag
        /// is set), then basePoint, then leaderPosition. It mirrors them into the placement's 2D
        /// leader vertices through _viewXform, dropping Z. It uses whatever points annData3D holds
        /// at call time. If the leader is hidden, the existing vertices are left untouched.
        /// </summary>
        private void CreateLeader(Annotation anno, WSAnnotationData3D annData3D, PlacementInfo placementInfo)
        {
            if (anno == null)
            {
                throw new ArgumentNullException();
            }

            if (!annData3D.bShowLeader)
            {
                return;
            }

            anno.LeaderTailDirection = annData3D.leaderTailDirection;
            anno.Vertices.Clear();

            if (annData3D.bAlternatedBasePointUsed)
            {
                anno.Vertices.Add(new IsoPoint3d(annData3D.originalBasePoint));
            }

            anno.Vertices.Add(new IsoPoint3d(annData3D.basePoint));
            anno.Vertices.Add(new IsoPoint3d(annData3D.leaderPosition));

            placementInfo.AnnotationData2D.LeaderVertices.Clear();
            foreach (var vert in anno.Vertices)
            {
                var pt = vert.Point.TransformBy(_viewXform);
                placementInfo.AnnotationData2D.LeaderVertices.Add(new Point2d(pt.X, pt.Y));
            }
        }

        /// <summary>
        /// Returns whether the Z of dir × extensionLine is positive. Both vectors are flattened to
        /// view XY, and the extension line is the branch ribbon's last one. For dir (1,0) and an
        /// extension line along (0,1), Z = 1 gives true. Degenerate branches default to true. At
        /// least one extension line is required.
        /// </summary>
        private bool IsAtTheLeft(Branch branch, Vector3d dir)
        {
            if (branch == null || branch.RibbonPlane == null || branch.RibbonPlane.YAxis.IsZeroLength())
            {
                return true;
            }

            var tempLast = branch.RibbonPlane.ExtensionLines.Last().EndPoint.TransformBy(_viewXform);
            var tempFirst = branch.RibbonPlane.ExtensionLines.Last().StartPoint.TransformBy(_viewXform);

            var vecYAxis = new Point3d(tempLast.X, tempLast.Y, 0.0) - new Point3d(tempFirst.X, tempFirst.Y, 0.0);

            var vecDir = new Vector3d(dir.X, dir.Y, 0.0);

            var crossProduct = vecDir.CrossProduct(vecYAxis);

            return crossProduct.Z > 0.0;
        }

        /// <summary>
        /// Angles are multiples of π/12 (15°): 165°→15° and 195°→345°. The side only changes which
        /// pair comes first.
        /// </summary>
        public static List<Pair<double>> GetOppositeFunnels(bool bAtTheLeft)
        {
            var funnels = new List<Pair<double>>();
            if (bAtTheLeft)
            {
                funnels.Add(Pair.Create((11.0 / 12) * Math.PI, (1.0 / 12) * Math.PI));
                funnels.Add(Pair.Create((13.0 / 12) * Math.PI, (23.0 / 12) * Math.PI));
            }
            else
            {
                funnels.Add(Pair.Create((13.0 / 12) * Math.PI, (23.0 / 12) * Math.PI));
                funnels.Add(Pair.Create((11.0 / 12) * Math.PI, (1.0 / 12) * Math.PI));
            }
            return funnels;
        }

        /// <summary>
        /// Without UseAngle, each funnel collapses to a single angle, 90° or 270°, ordered by side.
        /// With UseAngle, the wider opposite funnels are returned instead.
        /// </summary>
        public static List<Pair<double>> GetPipeLineFunnels(bool bAtTheLeft, IsoAnnoLeaderStyle leaderStyle)
        {
            List<Pair<double>> funnels = null;
            if (!leaderStyle.UseAngle)
            {
                funnels = new List<Pair<double>>();
                if (bAtTheLeft)
                {
                    funnels.Add(Pair.Create(Math.PI / 2, Math.PI / 2));
                    funnels.Add(Pair.Create((3.0 / 2.0) * Math.PI, (3.0 / 2.0) * Math.PI));
                }
                else
                {
                    funnels.Add(Pair.Create((3.0 / 2.0) * Math.PI, (3.0 / 2.0) * Math.PI));
                    funnels.Add(Pair.Create(Math.PI / 2, Math.PI / 2));
                }
            }
            else
            {
                funnels = GetOppositeFunnels(bAtTheLeft);
            }
            return funnels;
        }

        /// <summary>
        /// Finds the smallest distance from any outline vertex to the line returned by
        /// WSRep.ExtendLine, then the distance from the vertices' centroid to that line. It returns
        /// |centroid − min| plus the bumper (non-text only), times ScaleFactor, rounded. Example:
        /// min 2, centroid 3, bumper 0.5, scale 10 gives 15. The outline must not be empty.
        /// </summary>
        public int GetAnnotationDistanceToLine(AnnotationGeometry annogeom, LineSegment2d line2dInVS, bool bIsText)
        {
            var dist = 100000000000.0;
            var point = new Point2d();
            foreach (Point3d vert in annogeom.Pt3dColl)
            {
                var pt2d = new Point2d(vert.X, vert.Y);
                var extLine = WSRep.ExtendLine(line2dInVS.StartPoint, line2dInVS.EndPoint, 100);
                var d = extLine.GetDistanceTo(pt2d);
                point = new Point2d(point.X + vert.X, point.Y + vert.Y);

                if (d < dist)
                {
                    dist = d;
                }
            }

            point = point / annogeom.Pt3dColl.Count;

            var minDist = Math.Abs(WSRep.ExtendLine(line2dInVS.StartPoint, line2dInVS.EndPoint, 100).GetDistanceTo(point) - dist);

            var metric = (minDist + (bIsText ? 0 : _bumperDistance)) * _wsm.ScaleFactor;
            return (int)Math.Round(metric);
        }

        /// <summary>
        /// Appends the component and its 2D data without checking for an existing entry, so
        /// repeated calls store duplicates.
        /// </summary>
        private void RecordAnnotationPlacement(IsoComponent baseComponent, WSAnnotationData2D annData)
        {
            m_annodata.Add(new Tuple<IsoComponent, WSAnnotationData2D>(baseComponent, annData));
        }
    }
}
