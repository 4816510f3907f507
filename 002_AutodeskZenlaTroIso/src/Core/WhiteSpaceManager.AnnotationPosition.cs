/*
 * Decides where an annotation sits next to its component and whether a leader and landing join it.
 * GetAnnotationPosition runs a staged search through a placements finder. GetAdjustedAnnotation
 * instead applies a placement the caller already has. Both evaluate the annotation geometry, clone
 * the leader style, call AdjustAnnotationBasePoint to fix the world-space base point and
 * annotation position, and then call ProcessLeader and CreateLeader before disposing the geometry.
 * Points move between world space and view space through _viewXform and its inverse. Leader and
 * landing segments are registered as 2D view-space entities in the shared _wsm grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Linq.Expressions;

using QuikGraph;
using QuikGraph.Algorithms;
using QuikGraph.Algorithms.ShortestPath;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using Autodesk.ZenlaTro.DataObjects;

using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Core.Service;

namespace Autodesk.ZenlaTro.Iso.Core {
    public partial class WhiteSpaceManager : Autodesk.ZenlaTro.Iso.Core.Service.ControlledService {

        /// <summary>
        /// Processes lead without generating actual lead entity.
        /// </summary>
        /// <param name="annotation">The annotation to be processed</param>
        /// <param name="baseComponent">The basepoint/component</param>
        /// <param name="size">The size required for the lead</param>
        /// <param name="annData">2d annotation data</param>
        /// <param name="annData3D">3d annotation data, outbound param</param>
        /// <param name="leaderStyle">The lead style attached to the annotation</param>
        /// <param name="basePtInWS">The basepoint in work space</param>
        /// <param name="basePtInVS">The basepoint in view space</param>
        private void ProcessLeader(Annotation annotation,
                                    IsoComponent baseComponent,
                                    SizeD size,
                                    WSAnnotationData2D annData,
                                    ref WSAnnotationData3D annData3D,
                                    IsoAnnoLeaderStyle leaderStyle,
                                    Point3d basePtInWS,
                                    Point3d basePtInVS,
                                    AnnotationGeometry annogeom,
                                    double minLeaderLength,
                                    LineSegment2d line2dInVS,
                                    bool bIsSpecBreak = false,
                                    bool bIsText = false,
                                    bool bNote = false) {

            // This is to calculate the leader position and determine if a
            // leader is needed between annotation and its base point.

            if(!annData.bShowLeader) {
                // With no leader, nothing here changes annData3D and no leader or landing segment
                // is added to the grid.
                return;
            }
            // This flag starts true here. Further down it is cleared only when the leader turns
            // out too short.
            annData3D.bShowLeader = annData.bShowLeader;

            // Update leader position if its connection point is specified to be at annotation center.
            if(leaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCenter) {
                // For a center connection, the 2D leader end is recomputed from the annotation's
                // evaluated points before it is lifted into 3D.
                annData.leaderPosition = UpdateLeaderPosition(annData, annogeom.Pt3dColl);
            }

            // The 2D leader position is in view space. It takes the base point's view-space Z, so
            // the inverse view transform puts it at the base point's depth.
            annData3D.leaderPosition = new Point3d(annData.leaderPosition.X,
                annData.leaderPosition.Y, basePtInVS.Z);
            annData3D.leaderPosition = annData3D.leaderPosition.TransformBy(_viewXform.Inverse());

            // For a spec break, the base point set by AdjustAnnotationBasePoint is kept as it is.
            if(!bIsSpecBreak) {
                // Pipes and alternated base points use the base point chosen by the 2D placement;
                // for pipes it was already projected onto the centerline. Other components use the
                // original base point in view space.
                if(annData.bAlternatedBasePointUsed ||
                    (!bIsSpecBreak && baseComponent.Representation is Pipe)) {
                    annData3D.basePoint = new Point3d(annData.basePoint.X,
                                                    annData.basePoint.Y, basePtInVS.Z);
                }
                else {
                    annData3D.basePoint = new Point3d(basePtInVS.X,
                                                        basePtInVS.Y, basePtInVS.Z);
                }

                annData3D.basePoint = annData3D.basePoint.TransformBy(_viewXform.Inverse());
                // The world-space original base point is kept for non-pipe alternated points, and
                // the ribbon-plane check below depends on it. For pipes, originalBasePoint is not
                // set here.
                if(annData.bAlternatedBasePointUsed &&
                    !(baseComponent.Representation is Pipe)) {

                    annData3D.bAlternatedBasePointUsed = true;
                    annData3D.originalBasePoint = basePtInWS;
                }
            }

            // The curves were evaluated at basePtInWS. Displacing them by the offset to the final
            // annotation position moves them to where the annotation now sits, so the
            // closest-point search measures against the placed geometry. The curves are changed in
            // place.
            Matrix3d toVS = Matrix3d.Displacement(annData3D.annotationPosition - basePtInWS);
            foreach(Curve cv in annogeom.Curves) {
                cv.TransformBy(toVS);
            }

            Point3d leadPoint = annData3D.leaderPosition;
            bool isvert = false; ;
            // Returns a point on the placed curves and also reports leadPoint and a vertical flag.
            // Which of the two points becomes the leader end depends on the connection style and
            // the landing settings below.
            Point3d anno_leadPoint = 
                GetClosestPointToAnnotation(annogeom.Curves, annData3D.leaderPosition,
                    annData3D.basePoint, leaderStyle, bIsText, out isvert, out leadPoint);

            // A center connection takes leadPoint, whatever the landing setting.
            if(leaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCenter) {
                annData3D.leaderPosition = leadPoint;

                if(bIsText && leaderStyle.LandingEnabled && isvert && annogeom != null) {
                    //#695155 Change landing only when there is still space between the leader and the text
                    double leadxcoorindword = annogeom.Extents.FirstOrDefault().First;
                    // The landing is rewritten only when the gap between the first extent value
                    // and the last text line's width exceeds the current landing distance.
                    // Example: extent 20, width 12, landing 5 gives a gap of 8 > 5. With a bumper
                    // of 1 the new width is 7, which is then divided by the view ratio.
                    if(leadxcoorindword - annogeom.lastLineTextWidth > leaderStyle.LandingDistance) {
                        Vector3d movedir = Vector3d.XAxis;
                        // The direction is +X unless the annotation lies left of the leader end.
                        // It only feeds the ratio that turns the view width into a landing
                        // distance.
                        if(annData.annotationPosition.X < annData.leaderPosition.X)
                            movedir = -Vector3d.XAxis;
                        double lndwidth = leadxcoorindword - annogeom.lastLineTextWidth - _bumperDistance;
                        double ratio = Util.GetOffsetDistanceRatio(lndwidth, movedir, Model.ViewDirection);
                        // Only the cloned style is changed, so the caller's style keeps its value.
                        // The new distance is copied onto the annotation further down.
                        leaderStyle.LandingDistance = lndwidth / ratio;
                        // SpecialDrawOrder also selects the shorter landing segment when the
                        // landing is registered in the grid.
                        annotation.SpecialDrawOrder = true;
                    }
                }
            }
            else if(!bIsText || !leaderStyle.LandingEnabled) {
                // Without a text landing, the leader ends on the annotation curve point, not on
                // leadPoint.
                annData3D.leaderPosition = anno_leadPoint;
            }
            else {
                annData3D.leaderPosition = leadPoint;
            }
            // A spec break always attaches the leader at the annotation position, overriding every
            // choice above.
            if(bIsSpecBreak) {
                annData3D.leaderPosition = annData3D.annotationPosition;
            }
            double leaderLength = 0.0;

            // The centerline measurement applies only to AsNeeded pipe leaders. line2dInVS is
            // non-null only for pipes that are not spec breaks.
            if(baseComponent.Representation is Pipe &&
                leaderStyle.LeaderUsage == LeaderUsage.AsNeeded && line2dInVS != null) {
                // For Pipe, calculate distance between leader end point and
                // closest end point on pipe centerline.
                PointOnCurve2d pocOnCurve = line2dInVS.GetClosestPointTo(annData.leaderPosition);
                // Measured in 2D view space from the still-2D annData.leaderPosition to its
                // nearest point on the centerline. Example: centerline along X and leader end at
                // (5,3) gives a length of 3.
                leaderLength = pocOnCurve.Point.GetDistanceTo(annData.leaderPosition);
                // For pipes, the caller's minimum length is replaced by the model's offset
                // distance.
                minLeaderLength = Model.Dimensions.OffsetDistance;
            }
            else {
                // For any component other than pipe, calculate leader length in viewspace
                // This is the distance between base point and leader end point.
                Vector3d leaderVector = (annData3D.basePoint - annData3D.leaderPosition);
                // Projecting onto the plane normal to the view direction drops depth, so the
                // length is what shows on the drawing. Example: (3,4,10) viewed along Z becomes
                // (3,4,0), with length 5.
                leaderVector = leaderVector.OrthoProjectTo(Model.ViewDirection);
                leaderLength = leaderVector.Length;
            }

            // Notes and spec breaks always keep their leader. An AsNeeded leader whose length
            // equals the minimum is hidden too.
            if(!bNote && leaderStyle.LeaderUsage == LeaderUsage.AsNeeded &&
                leaderLength <= minLeaderLength && !bIsSpecBreak) {
                // Look for user defined minimum lead length value.
                // Since minimum lead length value is modifiable
                // we cannot use hardcodeded values here.
                annData3D.bShowLeader = false;
            }
            else {
                // Apply leader offset value in the following case.
                if(!Util.FuzzyZero(leaderStyle.Offset)) {
                    // We are using 'Orthographic-Projected-to-View-Direction' base point,
                    // so find vector in this base point and leader position.
                    Point3d basePt = annData3D.basePoint;
                    Point3d leaderPt = annData3D.leaderPosition;

                    // Find the vector from base point to leader end point.
                    Vector3d leaderVec = basePt - leaderPt;

                    // Get the length of the leader vector and set it to
                    // point-of-no-leader-offset-application.
                    double dLength = leaderVec.Length;
                    // The style offset is converted by Util.Get3dOffsetDistance so it accounts for
                    // the leader direction against the view direction.
                    double dOffset = leaderStyle.Offset;

                    // Calculate offset distance taking view direction into account.
                    dOffset = Util.Get3dOffsetDistance(dOffset, leaderVec, Model.ViewDirection);

                    // Normalize the leader vector.
                    leaderVec = leaderVec.GetNormal();

                    // If leader length is more than offser
                    // then reduce offset distance from leader length.
                    if(dLength > dOffset) {
                        // Example: leader 10 and offset 2 put the base point 8 from the leader
                        // end, leaving a 2-unit gap before the component. When the leader is not
                        // longer than the offset, the length is unchanged and the base point stays
                        // where it was.
                        dLength -= dOffset;
                    }

                    // Multiply the leader vector with reduced length and
                    // add it to starting point(annotation position).
                    leaderVec *= dLength;
                    // The point is rebuilt from the leader end, so only the base end moves.
                    basePt = leaderPt + leaderVec;
                    annData3D.basePoint = basePt;
                }

                if(annData3D.bShowLeader) {
                    // Unless the base model is an end connection, the base point is adjusted
                    // against fitting intersections, first of the base component and then of each
                    // neighbour. Util.GetNeibours returns the neighbours, filtered to exclude
                    // extended point components.
                    if(!Util.IsEndConnection(baseComponent.Model)) {
                        AdjustBasePointForFittingIntersections(ref annData3D, baseComponent);

                    foreach(IsoComponent cmp in Util.GetNeibours(Model, baseComponent,
                            a => !Util.IsPointComponentExtended(a),
                            a => !Util.IsPointComponentExtended(a))) {
                        AdjustBasePointForFittingIntersections(ref annData3D, cmp);
                        }
                    }

                    // Adjust base point in case of lateral-text annotation to prevent it from
                    // intersecting with ribbon legs.
                    // Additionally, base point is projected onto elevation-parallel plane
                    // whose normal is pic-along direction of the branch this base component belongs to.
                    Branch branch = Util.GetBranch(Model, baseComponent);
                    // Runs only for a non-pipe alternated base point that has a recorded original
                    // and sits on a branch with a ribbon plane.
                    if(branch != null && branch.RibbonPlane != null &&
                       annData.bAlternatedBasePointUsed &&
                       annData3D.originalBasePoint != Point3d.Origin &&
                       !(baseComponent.Representation is Pipe)) {
                        // Compares how far the base point shifted from its original with the
                        // ribbon's first extension line, both flattened onto the view plane.
                        Vector3d baseVec = annData3D.basePoint - annData3D.originalBasePoint;
                        Vector3d ribPlane = branch.RibbonPlane.ExtensionLines[0].EndPoint -
                                            branch.RibbonPlane.ExtensionLines[0].StartPoint;
                        baseVec = baseVec.OrthoProjectTo(Model.ViewDirection);
                        double angle = baseVec.GetAngleTo(ribPlane.OrthoProjectTo(Model.ViewDirection));

                        // 5π/36 is 25 degrees, so the adjustment runs when the shift lies within
                        // 25 degrees of parallel, in either sense. Example: 170 degrees falls
                        // between 155 and 205 and triggers it; 90 degrees does not. GetAngleTo
                        // yields at most π.
                        if(angle < Math.PI * 5 / 36 ||
                           (angle < Math.PI + Math.PI * 5 / 36 && angle > Math.PI - Math.PI * 5 / 36))
                            AdjustBasePointForDimLineIntersections(ref annData3D, annData);
                    }

                    // The grid works in 2D view space, so both world-space ends are transformed
                    // back with _viewXform and their Z is dropped.
                    Point3d pt1 = annData3D.basePoint.TransformBy(_viewXform);
                    Point3d pt2 = annData3D.leaderPosition.TransformBy(_viewXform);
                    SingleAnnotationGridCell cell = new SingleAnnotationGridCell(baseComponent.Representation, annotation, WSGridComponentType.Leader);
                    // Registers the leader from base point to leader end. The same Leader-typed
                    // cell is reused for the extra segments below.
                    _wsm.AddEntity(new Point2d(pt1.X, pt1.Y), new Point2d(pt2.X, pt2.Y), cell);

                    if(annData3D.bAlternatedBasePointUsed) {
                        // With an alternated base point, the stretch from the original view-space
                        // base point to the shifted one is also occupied.
                        _wsm.AddEntity(new Point2d(basePtInVS.X, basePtInVS.Y), new Point2d(pt1.X, pt1.Y), cell);
                    }

                    // The tail points +X when the annotation lies right of the leader end, and -X
                    // otherwise, including when both have the same X.
                    if(annData.annotationPosition.X > pt2.X)
                        annData3D.leaderTailDirection = Vector3d.XAxis;
                    else
                        annData3D.leaderTailDirection = -Vector3d.XAxis;

                    //#659993 Enable/Disable landing base on whether user has chosen
                    //an opposite dir from leader tail and text.
                    annotation.LandingEnabled = leaderStyle.LandingEnabled;
                    annotation.LandingDistance = leaderStyle.LandingDistance;
                    annotation.LeaderTailDirection = annData3D.leaderTailDirection;
                    // When the annotation is directly above or below the leader end, it has no
                    // side to land on, so landing is turned off.
                    if(Util.FuzzyEqual(annData.annotationPosition.X, pt2.X))
                        annotation.LandingEnabled = false;

                    //INTG000005026038-227793 Move leader should not show landing
                    if(annotation.LandingEnabled && !Util.FuzzyZero(annotation.LandingDistance)) {
                        // Registers the landing in the grid only when it is enabled and has a
                        // nonzero length.
                        Vector2d trailVec = new Vector2d(annData3D.leaderTailDirection.X,
                                                         annData3D.leaderTailDirection.Y).GetNormal();
                        Point2d landPoint = Point2d.Origin;
                        // The landing occupies its distance under special draw order and 1.5 times
                        // it otherwise. Example: distance 4 reserves 4 or 6 units along the tail
                        // from the leader end.
                        if(annotation.SpecialDrawOrder) {
                            landPoint = new Point2d(pt2.X, pt2.Y) +
                                        trailVec * annotation.LandingDistance;
                        }
                        else {
                            landPoint = new Point2d(pt2.X, pt2.Y) +
                                        trailVec * annotation.LandingDistance * 1.5;
                        }

                        _wsm.AddEntity(new Point2d(pt2.X, pt2.Y), landPoint, cell);
                    }
                }
            }
        }

        //#227793 line parallel to the transversal when base point on text
        private void AdjustBasePointForDimLineIntersections(ref WSAnnotationData3D annData3D,
                                                            WSAnnotationData2D annData) {
            // The plane passes through the origin with the view direction as normal, and Convert2d
            // gives in-plane coordinates. The plane is disposed on every exit path.
            Plane plane = new Plane(Point3d.Origin, Model.ViewDirection);
            Point3d basept3d = annData3D.basePoint;
            Point3d leaderpt3d = annData3D.leaderPosition;
            Point3d orgbasept3d = annData3D.originalBasePoint;
            Point2d bpt = basept3d.Convert2d(plane);
            Point2d lpt = leaderpt3d.Convert2d(plane);
            Point2d opt = orgbasept3d.Convert2d(plane);
            // When the original base point and the leader end coincide, there is no direction to
            // rotate toward.
            if(Util.FuzzyZero(opt.GetDistanceTo(lpt))) {
                plane.Dispose();
                return;
            }

            Vector2d v1 = new Vector2d(bpt.X - opt.X, bpt.Y - opt.Y);
            Vector2d v2 = new Vector2d(lpt.X - opt.X, lpt.Y - opt.Y);
            double ang = v1.GetAngleTo(v2);
            // This is twice the signed area of the triangle formed by the original point, base
            // point and leader end. Zero means they are collinear; the sign tells on which side of
            // the original-to-base direction the leader lies.
            double between = opt.X * bpt.Y - bpt.X * opt.Y + bpt.X * lpt.Y - lpt.X * bpt.Y + lpt.X * opt.Y - opt.X * lpt.Y;
            if(Util.FuzzyZero(ang) || Util.FuzzyZero(between)) {
                plane.Dispose();
                return;
            }

            double th = Math.PI / 36;//5
            // The rotation is half the angle, capped at 5 degrees, so the base point turns toward
            // the leader but never past it. Example: 30 degrees gives 5, and 6 degrees gives 3.
            ang = ang > 2 * th ? th : ang / 2;
            // Matrix2d.Rotation turns counterclockwise for positive angles. A negative area means
            // the leader lies clockwise from the base point, so the sign is flipped to still turn
            // toward it.
            if(between < 0)
                ang = -ang;
            bpt = bpt.TransformBy(Matrix2d.Rotation(ang, opt));

            Point3d newbasept3d = bpt.Convert3d(plane) +
                plane.Normal * (basept3d - Point3d.Origin).DotProduct(plane.Normal);
            // Only the in-plane coordinates were rotated. The depth of the current base point
            // along the view direction is kept.
            annData3D.basePoint = newbasept3d;
            plane.Dispose();
        }

        private Vector3d GetStartToEndVecInVS(IsoComponent baseComponent) {
            // The component's own X axis is used first, then the branch X axis, then world X. The
            // result is not normalized here; GetAnnotationPosition normalizes it.
            Vector3d startToEndVec = baseComponent.Representation.XAxis;
            Branch branch = Util.GetBranch(Model, baseComponent);
            if(startToEndVec.IsZeroLength()) {
                if(branch != null)
                    startToEndVec = branch.XAxis;
                else
                    startToEndVec = Vector3d.XAxis;
            }
            return startToEndVec.TransformBy(_viewXform);
        }

        public WSAnnotationData3D GetAnnotationPosition(Annotation annotation,
                                                Point3d basePtInWS,
                                                IsoComponent baseComponent,
                                                IsoAnnoLeaderStyle inLeaderStyle,
                                                double minLeaderLength,
                                                bool bNote,
                                                Positioning positioning,
                                                bool bIsSpecBreak,
                                                Vector3d LayoutDir,
                                                bool bUseSASearch = false) {

            WSAnnotationData3D annData3D = new WSAnnotationData3D();

            // This path returns before any grid or annotation change; annotation.Position is not
            // written.
            if(_wsm == null) {
                // This can happen if WSM creation failed.
                // Assume no grid existence and use arbitrary direction as default 
                // annopos.
                Vector3d defaultDir = Vector3d.XAxis.RotateBy(Math.PI / 4.0, Vector3d.ZAxis);
                annData3D.annotationPosition = basePtInWS + 15.0 * defaultDir;
                annData3D.basePoint = basePtInWS;
                annData3D.bShowLeader = false;

                return annData3D;
            }

            AnnotationGeometry annogeom = EvaluateAnnotation(annotation, basePtInWS);
            // Without geometry, the annotation stays at its base point without a leader. No search
            // runs, the grid is not touched, and the caller's leader style is not cloned.
            if(annogeom == null ||
                annogeom.Pt3dColl.Count == 0 ||
                annogeom.Curves.Count == 0) {

                annData3D.annotationPosition = basePtInWS;
                annData3D.basePoint = basePtInWS;
                annData3D.bShowLeader = false;

                return annData3D;
            }

            // The clone keeps DisableLanding, the connection changes and ProcessLeader's landing
            // rewrite local to this call.
            IsoAnnoLeaderStyle leaderStyle = inLeaderStyle.Clone();

            DisableLanding(annotation, bIsSpecBreak, annogeom, leaderStyle);
            ChangeLeaderConnectionPosition(annotation, bIsSpecBreak, leaderStyle);
            ChangeCutPieceLeaderLineConnectionPosition(baseComponent, bIsSpecBreak, leaderStyle);

            Vector3d startToEndVec = GetStartToEndVecInVS(baseComponent);
            Vector3d LayoutDirInVS = GetLayoutDirInVS(LayoutDir, startToEndVec);

            // Both vectors are normalized only when both are nonzero; otherwise both are left as
            // they are.
            if(!startToEndVec.IsZeroLength() && !LayoutDirInVS.IsZeroLength()) {
                startToEndVec = startToEndVec.GetNormal();
                LayoutDirInVS = LayoutDirInVS.GetNormal();
            }

            // Null unless the base is a pipe that is not a spec break. It is checked for null
            // before disposal below.
            LineSegment2d line2dInVS = GetLineSegmentInVS(baseComponent, bIsSpecBreak);
            bool bIsText = annotation is AnnotationText;
            WSAnnotationData2D currAnnData = new WSAnnotationData2D();
            WSAnnotationData2D finalAnnData = new WSAnnotationData2D();
            currAnnData.Initialize();
            finalAnnData.Initialize();

            Point3d basePointInVS = basePtInWS.TransformBy(_viewXform);
            Vector3d perpvecInVS = GetPerpVecInVS(startToEndVec);
            Branch branch = Util.GetBranch(Model, baseComponent);
            Vector3d baseDirInVS = GetBasePointExtendDirInVS(baseComponent, perpvecInVS, branch);

            bool bAtTheLeft = IsAtTheLeft(branch, new Vector3d(LayoutDirInVS.X, LayoutDirInVS.Y, 0));
            List<Point3dCollection> targetBounds = GetAnnoTargetBounds(baseComponent);
            // Only the first candidate becomes iParams.basePoint, while the search receives the
            // whole collection. The code relies on at least one candidate being returned.
            Point2dCollection possibleBasePoints = GetPossibleBasePoints(baseComponent, targetBounds, basePointInVS, baseDirInVS);

            WSAnnotationType searchType = WSAnnotationType.Automatic;

            Stopwatch selectWordWatch = new Stopwatch();
            selectWordWatch.Start();

            //Select a word
            WSPlacementFinderParams iParams = new WSPlacementFinderParams();

            WSSearchParams searchWordParams = new WSSearchParams();
            IEnumerable<PlacementInfo> state = null;

            WSPlacementsFinder finder = WSPlacementsFinderFactory.GetWSPlacementFinder
                                      (annotation, this, annotation.Scheme, line2dInVS);

            // nPlan counts search stages. Each pass resets every iParams input to the same
            // defaults, and PrepareParams then adapts them for stage nPlan. PrepareParams
            // returning true ends the loop. Otherwise the adapted values are copied into
            // searchWordParams, the search runs, and its first placement becomes currAnnData for
            // the next stage.
            int nPlan = 0;
            while(true) {
                iParams.annogeom = annogeom;
                iParams.scheme = annotation.Scheme;
                iParams.leaderStyle = leaderStyle;
                iParams.line2dInVS = line2dInVS;
                iParams.LayoutDirInVS = LayoutDirInVS;
                iParams.bAtTheLeft = bAtTheLeft;

                iParams.bNote = bNote;
                iParams.basePoint = possibleBasePoints[0];

                iParams.nPlan = nPlan;
                iParams.currAnnData = currAnnData;
                iParams.finalAnnData = finalAnnData;
                iParams.positioning = positioning;
                iParams.bIsText = bIsText;

                iParams.funnelScheme = WSRep.FUNNEL_SMALLESTANGLE;
                iParams.weight = 0;
                iParams.bByAngle = true;

                if(finder.PrepareParams(ref iParams)) {
                    break;
                }
                // Kept after each prepare step, so the value survives into the next pass's
                // iParams.
                finalAnnData = iParams.finalAnnData;

                searchWordParams.StartToEndVec = startToEndVec;
                searchWordParams.PerpendicularVec = perpvecInVS;
                searchWordParams.AnnoSearchConfig = this.Controller.Config.Settings.LayoutOptimization.AnnotationOptimization;
                searchWordParams.LeaderStyle = leaderStyle;
                searchWordParams.LayoutDir = LayoutDirInVS;
                searchWordParams.ComponentExtent = targetBounds;
                searchWordParams.IsSkewAligned = false;
                searchWordParams.IsNote = bNote;
                searchWordParams.AnnotationSearchType = searchType;
                searchWordParams.IsTextAnnotation = iParams.bIsText;
                searchWordParams.Positioning = iParams.positioning;
                searchWordParams.Weight = iParams.weight;
                searchWordParams.FunnelScheme = iParams.funnelScheme;
                searchWordParams.IsByAngle = iParams.bByAngle;
                searchWordParams.Line2d = line2dInVS;
                searchWordParams.PossibleBasePoints = possibleBasePoints;
                searchWordParams.AnnotationGeometry = iParams.annogeom;
                searchWordParams.UseOriginForCenter = bIsSpecBreak;
                searchWordParams.UseSASearch = bUseSASearch;


                // Execute returns the ranked placements. Only the first feeds the next stage and
                // CreateLeader.
                state = finder.Execute(searchWordParams);

                PlacementInfo result1 = state.FirstOrDefault();
                currAnnData = result1.AnnotationData2D;
                nPlan++;
            }

            // After the loop, the final 2D data is whatever the finder left in iParams on the
            // stopping pass.
            finalAnnData = iParams.finalAnnData;
            // The annotation is removed from the grid before it is added again, so it occupies
            // only the cells of its new placement.
            if(finalAnnData.bAnnotationPositionSet || finalAnnData.PointsinWS != null) {
                RemoveAnnotationInGrid(annotation);
                List<Annotation> lst1 = new List<Annotation>();
                lst1.Add(annotation);

                AddAnnotationInGrid(finalAnnData, baseComponent.Representation, lst1, false);

                // All candidate placements are stored only in SA-search mode and only when a
                // search ran.
                if(bUseSASearch && state != null) {
                    AddAnnotationPossiblePlacements(annotation, state);
                }
            }

            // The measured time covers the staged search and the grid update, not the leader work
            // that follows.
            selectWordWatch.Stop();
            RecordAnnotationPlacement(baseComponent, finalAnnData);
            LogAnnotationPlacement(annotation, finalAnnData, selectWordWatch.Elapsed);
            // This must run before ProcessLeader, because it writes the world-space annotation
            // position that ProcessLeader uses to move the curves.
            AdjustAnnotationBasePoint(annotation, ref basePtInWS, baseComponent, bIsSpecBreak,
                    ref annData3D, annogeom, line2dInVS, ref finalAnnData, ref basePointInVS);

            //#234272 When movecomponent and has anchorpos, don't change anno position.
            //Only change leader pos and landing etc.
            if(finalAnnData.bAnnotationPositionSet) {
                // Leader processing runs only when a position was set. Otherwise annData3D keeps
                // the base point and position from the adjustment step.
                ProcessLeader(annotation, baseComponent, new SizeD(), finalAnnData,
                    ref annData3D, leaderStyle, basePtInWS, basePointInVS,
                    annogeom, minLeaderLength, line2dInVS, bIsSpecBreak, bIsText, bNote);
            }
            CreateLeader(annotation, annData3D, state.FirstOrDefault());

            // The geometry and the centerline are disposed after their last use. None of them is
            // part of the returned data.
            if(annogeom != null)
                annogeom.Dispose();

            if(line2dInVS != null)
                line2dInVS.Dispose();

            return annData3D;
        }

        public WSAnnotationData3D GetAdjustedAnnotation(Annotation annotation,
                                                        IsoComponent baseComponent, Point3d basePtInWS,
                                                        PlacementInfo placeInfo,
                                                        IsoAnnoLeaderStyle inLeaderStyle,
                                                        bool bIsSpecBreak,
                                                        bool bNote,
                                                        double minLeaderLength) {

            // The 2D placement comes from the supplied placement instead of a search.
            WSAnnotationData2D finalAnnData = placeInfo.AnnotationData2D;
            WSAnnotationData3D annData3D = new WSAnnotationData3D();
            if(_wsm == null) {
                // This can happen if WSM creation failed.
                // Assume no grid existence and use arbitrary direction as default 
                // annopos.
                Vector3d defaultDir = Vector3d.XAxis.RotateBy(Math.PI / 4.0, Vector3d.ZAxis);
                annData3D.annotationPosition = basePtInWS + 15.0 * defaultDir;
                annData3D.basePoint = basePtInWS;
                annData3D.bShowLeader = false;

                return annData3D;
            }

            // The stored position is reset to the origin before the geometry is evaluated.
            // AdjustAnnotationBasePoint writes the final position further down.
            annotation.Position.Point = Point3d.Origin;

            AnnotationGeometry annogeom = EvaluateAnnotation(annotation, basePtInWS);
            if(annogeom == null ||
                annogeom.Pt3dColl.Count == 0 ||
                annogeom.Curves.Count == 0) {

                annData3D.annotationPosition = basePtInWS;
                annData3D.basePoint = basePtInWS;
                annData3D.bShowLeader = false;

                return annData3D;
            }

            IsoAnnoLeaderStyle leaderStyle = inLeaderStyle.Clone();

            DisableLanding(annotation, bIsSpecBreak, annogeom, leaderStyle);
            ChangeLeaderConnectionPosition(annotation, bIsSpecBreak, leaderStyle);
            ChangeCutPieceLeaderLineConnectionPosition(baseComponent, bIsSpecBreak, leaderStyle);

            LineSegment2d line2dInVS = GetLineSegmentInVS(baseComponent, bIsSpecBreak);

            Point3d basePointInVS = basePtInWS.TransformBy(_viewXform);

            // Record annotation placements for saving and processing
            RecordAnnotationPlacement(baseComponent, finalAnnData);

            // Adjust annotation and base point positions to necessary
            AdjustAnnotationBasePoint(annotation, ref basePtInWS, baseComponent, bIsSpecBreak,
                ref annData3D, annogeom, line2dInVS, ref finalAnnData, ref basePointInVS);

            //#234272 When movecomponent and has anchorpos, don't change anno position.
            //Only change leader pos and landing etc.
            if(finalAnnData.bAnnotationPositionSet || finalAnnData.PointsinWS != null) {

                // Add the new adjusted annotation locations to the grid
                RemoveAnnotationInGrid(annotation);
                List<Annotation> lst1 = new List<Annotation>();
                lst1.Add(annotation);

                AddAnnotationInGrid(finalAnnData, baseComponent.Representation, lst1, false);
            }

            bool bIsText = annotation is AnnotationText;
            // Unlike GetAnnotationPosition, this calls ProcessLeader whatever
            // bAnnotationPositionSet holds.
            ProcessLeader(annotation, baseComponent, new SizeD(), finalAnnData,
                ref annData3D, leaderStyle, basePtInWS, basePointInVS,
                annogeom, minLeaderLength, line2dInVS, bIsSpecBreak, bIsText, bNote);

            // Adjust end annotation in search map
            CreateLeader(annotation, annData3D, placeInfo);

            // Same cleanup as in GetAnnotationPosition: the geometry and centerline are not needed
            // once the leader exists.
            if(annogeom != null)
                annogeom.Dispose();

            if(line2dInVS != null)
                line2dInVS.Dispose();

            return annData3D;
        }


        public void AdjustAnnotationBasePoint(Annotation annotation,
                                              ref Point3d basePtInWS,
                                              IsoComponent baseComponent,
                                              bool bIsSpecBreak,
                                              ref WSAnnotationData3D annData3D,
                                              AnnotationGeometry annogeom,
                                              LineSegment2d line2dInVS,
                                              ref WSAnnotationData2D finalAnnData,
                                              ref Point3d basePtInVS) {

            // Handle 'base point correction' for specific components

            if(!bIsSpecBreak && baseComponent.Representation is Pipe) {
                // Use computed base point for pipes
                annData3D.basePoint = new Point3d(finalAnnData.basePoint.X,
                                                    finalAnnData.basePoint.Y, basePtInVS.Z);

                // Project base point onto centerline to attach leader to it
                PointOnCurve2d pocOnCurve = line2dInVS.GetClosestPointTo(finalAnnData.basePoint);
                // The 2D base point is replaced by its projection on the centerline. Because it is
                // passed by reference, the caller and ProcessLeader both see the projected point.
                finalAnnData.basePoint = pocOnCurve.Point;
                Pipe pipe = baseComponent.Representation as Pipe;
                // The 2D segment and this 3D segment both run from the pipe's start to its end, so
                // the parameter found in view space picks the matching point on the world-space
                // centerline.
                LineSegment3d line = new LineSegment3d((Point3d)pipe.Start, (Point3d)pipe.End);
                annData3D.basePoint = line.EvaluatePoint(pocOnCurve.Parameter);
                line.Dispose();
                pocOnCurve.Dispose();
            }
            else {
                // Other components and spec breaks keep the world-space base point unchanged.
                annData3D.basePoint = basePtInWS;
            }

            // Handle 'annotation position correction'

            annData3D.annotationPosition = new Point3d( finalAnnData.annotationPosition.X,
                                                        finalAnnData.annotationPosition.Y,
                                                        basePtInVS.Z);

            // In case of marquee space overriden, incorporate displacement
            if(!annogeom.Displacement.IsZeroLength()) {
                // The displacement is added in view space, before the inverse transform. A spec
                // break uses the vector MirrorAnnotation returns instead of the geometry's own
                // displacement.
                Vector3d disp = annogeom.Displacement;
                if(bIsSpecBreak) {
                    disp = MirrorAnnotation(annotation, annogeom, basePtInVS,
                        annData3D.annotationPosition, baseComponent, annogeom.Curves);
                }
                annData3D.annotationPosition += disp;
            }

            // The position is converted to world space and stored both in the result and on the
            // annotation itself.
            annData3D.annotationPosition = annData3D.annotationPosition.TransformBy(_viewXform.Inverse());
            annotation.Position.Point = annData3D.annotationPosition;
        }

        private LineSegment2d GetLineSegmentInVS(IsoComponent baseComponent, bool bIsSpecBreak) {
            LineSegment2d line2dInVS = null;
            if(!bIsSpecBreak && baseComponent.Representation is Pipe) {
                // Both ends go to view space and their Z is dropped, so distances measured against
                // this line are as seen on the drawing.
                Point3d start = (Point3d)baseComponent.Representation.Start.TransformBy(_viewXform);
                Point3d end = (Point3d)baseComponent.Representation.End.TransformBy(_viewXform);
                line2dInVS = new LineSegment2d(new Point2d(start.X, start.Y), new Point2d(end.X, end.Y));
            }

            return line2dInVS;
        }

        private Vector3d GetBasePointExtendDirInVS(IsoComponent baseComponent,
                                                   Vector3d perpvecInVS, Branch branch) {
            Vector3d baseDirInVS = perpvecInVS;
            // A nonzero ribbon-plane Y axis is used first, then the component's Y axis. Only when
            // both are zero does the perpendicular vector remain.
            if(branch != null && branch.RibbonPlane != null &&
               !branch.RibbonPlane.YAxis.IsZeroLength()) {
                Vector3d direction = branch.RibbonPlane.YAxis;
                direction = direction.TransformBy(_viewXform);
                baseDirInVS = direction.GetNormal();
            }
            else {
                Vector3d direction = baseComponent.Representation.YAxis;
                if(!direction.IsZeroLength()) {
                    direction = baseComponent.Representation.YAxis;
                    direction = direction.TransformBy(_viewXform);
                    baseDirInVS = direction.GetNormal();
                }
            }

            return baseDirInVS;
        }

        private static Vector3d GetPerpVecInVS(Vector3d startToEndVecInVS) {
            Vector3d perpvecInVS = new Vector3d(startToEndVecInVS.X, startToEndVecInVS.Y, 0);
            // Crossing world Z with the flattened direction turns it 90 degrees counterclockwise
            // in the view plane. Example: (1,0,0) gives (0,1,0). A direction along the view Z
            // leaves a zero vector, so world X is used.
            perpvecInVS = Vector3d.ZAxis.CrossProduct(perpvecInVS);

            if(perpvecInVS.IsZeroLength()) {
                perpvecInVS = Vector3d.XAxis;
            }
            else {
                perpvecInVS = perpvecInVS.GetNormal();
            }
            return perpvecInVS;
        }

        private Vector3d GetLayoutDirInVS(Vector3d LayoutDir,
                                          Vector3d startToEndVecInVS) {
            Vector3d LayoutDirInVS = startToEndVecInVS;
            // A zero layout direction, or one that becomes zero after the transform, falls back to
            // the start-to-end direction.
            if(!LayoutDir.IsZeroLength()) {
                Vector3d ret = LayoutDir.TransformBy(_viewXform);
                if(!ret.IsZeroLength()) {
                    LayoutDirInVS = ret;
                }
            }
            return LayoutDirInVS;
        }

        private static void ChangeCutPieceLeaderLineConnectionPosition(IsoComponent baseComponent,
                                                        bool bIsSpecBreak,
                                                        IsoAnnoLeaderStyle leaderStyle) {
            // Forces a center connection for AsNeeded pipe leaders. Only the cloned style passed
            // in by the callers is changed.
            if(!bIsSpecBreak &&
                baseComponent.Representation is Pipe &&
                leaderStyle.LeaderUsage == LeaderUsage.AsNeeded) {
                leaderStyle.LeaderConnectionPoint = LeaderConnectionPoint.AnnotationCenter;
            }
        }
    }
}
