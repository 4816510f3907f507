using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Core
{
  /// <summary>
  /// whitespace manager module, controls LayoutOptimization functionality
  /// </summary>
  public partial class WhiteSpaceManager : ControlledService
  {
    /// <summary>
    /// Evaluate the annotation on group level  and place it in the view space which will optimize the placement of the multiple components
    /// </summary>
    /// <param name="annotations">annotations of the components in group. alraedy have thier Ids evaluated</param>
    /// <param name="basePtInWS">base point of import representation in Whitespcae geometry</param>
    /// <param name="baseComponent">Component which is used as anchor to group</param>
    /// <param name="inLeaderStyle">Leader style instance</param>
    /// <param name="minLeaderLength">minimum leader length</param>
    /// <param name="alignment">Alignment by which all the annotations in the group are aligned</param>
    /// <param name="LayoutDir">alignment direction</param>
    public void GetGroupAnnotationPosition(Dictionary<IsoComponent, IsoAnnoLeaderStyle> annotations, Point3d basePtInWS, 
                                    IsoComponent baseComponent, IsoAnnoLeaderStyle inLeaderStyle, 
                                    double minLeaderLength, GroupAlignment alignment, Vector3d LayoutDir, bool bUseSASearch = false)
    {
      var annotationSearchType = WSAnnotationType.Automatic;
      if (_wsm == null)
      {
        return;
      }

      var listAnnotations = new List<Annotation>((from entry in annotations where entry.Key.Representation is Annotation select entry.Key.Representation as Annotation));
      AnnotationGeometry annotation = EvaluateAnnotations(listAnnotations, basePtInWS);
      if (annotation == null || annotation.Pt3dColl == null || annotation.Curves == null || annotation.Extents.Count != listAnnotations.Count())
      {
        return;
      }

      IsoAnnoLeaderStyle leaderStyle = inLeaderStyle.Clone();

      Point3d basePtInVS = basePtInWS.TransformBy(_viewXform);
      // The start-to-end vector is normalized only when both it and the layout direction are
      // non-zero; if either is zero, both keep their raw length.
      Vector3d startToEndVecVS = GetStartToEndVecInVS(baseComponent);
      Vector3d layoutDir = GetLayoutDirInVS(LayoutDir, startToEndVecVS); // Transfer Layout direction from PS to VS 
      if (!startToEndVecVS.IsZeroLength() && !layoutDir.IsZeroLength())
      {
        startToEndVecVS = startToEndVecVS.GetNormal();
        layoutDir = layoutDir.GetNormal();
      }
      
      Annotation anno = listAnnotations.FirstOrDefault();

      IsoAnnoScheme scheme = null;
      LineSegment2d line2dInVs = null;
      bool bIsText = false;
      if (listAnnotations.Count == 1)
      {
        bIsText = anno is AnnotationText ? true : false;
        
        // connect pipe BOM to its upper left
        scheme = anno.Scheme;
        if (baseComponent.Representation is Pipe)
        {
          Point3d startInVS = (Point3d)baseComponent.Representation.Start.TransformBy(_viewXform);
          Point3d endInVS = (Point3d)baseComponent.Representation.End.TransformBy(_viewXform);
          line2dInVs = new LineSegment2d(new Point2d(startInVS.X, startInVS.Y), new Point2d(endInVS.X, endInVS.Y));
          if (inLeaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCorner)
          {
            leaderStyle.LeaderConnectionPoint = LeaderConnectionPoint.AnnotationCenter;
          }
        }
        else
        {
          var leadStyle = baseComponent.Config.Annotations.GetAnnotationLeaderStyle(scheme);
          if (leadStyle != null)
          {
            leaderStyle.LeaderConnectionPoint = leadStyle.LeaderConnectionPoint;
          }
        }
      }


      // get the intial query params for the current placement
      Branch branch = Util.GetBranch(Model, baseComponent);
      bool bAtTheLeft = IsAtTheLeft(branch, new Vector3d(layoutDir.X, layoutDir.Y, 0));
      List<Point3dCollection> baseCompExtents = GetAnnoTargetBounds(baseComponent);//in vs

      Vector3d perpendicularVec = GetPerpVecInVS(startToEndVecVS);
      Vector3d extendDirection = GetBasePointExtendDirInVS(baseComponent, perpendicularVec, branch);

      Point2dCollection possibleBasePoints = GetPossibleBasePoints(baseComponent, baseCompExtents, basePtInVS, extendDirection);
      bool bIsSkewAligned = false;

      if (anno.Scheme.Alignment == Alignment.SkewAligned)
      {
        bIsSkewAligned = true;
      }

      Stopwatch sw = new Stopwatch();
      sw.Start();

      WSAnnotationData2D annotationData = new WSAnnotationData2D();
      WSAnnotationData2D annotationFinalData = new WSAnnotationData2D();
      WSPlacementFinderParams placementParams = new WSPlacementFinderParams();          

      int numberOfPlanes = 0;

      WSSearchParams queryParams = new WSSearchParams();
      IEnumerable<PlacementInfo> Test = null;

      WSPlacementsFinder finder = WSPlacementsFinderFactory.GetWSPlacementFinder(anno, this, scheme, line2dInVs);

      // Each pass asks the finder for one more plane. The loop ends only when PrepareParams
      // returns true, so the finder decides when to stop and numberOfPlanes counts the passes
      // made.
      while (true)
      {
        placementParams.annogeom = annotation;
        placementParams.scheme = scheme;
        placementParams.leaderStyle = leaderStyle;
        placementParams.line2dInVS = line2dInVs;
        placementParams.LayoutDirInVS = layoutDir;
        placementParams.bAtTheLeft = bAtTheLeft;
        placementParams.basePoint = possibleBasePoints[0];
        placementParams.nPlan = numberOfPlanes;
        placementParams.currAnnData = annotationData;
        placementParams.finalAnnData = annotationFinalData;
        placementParams.positioning = Positioning.Anywhere;
        placementParams.bIsText = bIsText;
        placementParams.funnelScheme = WSRep.FUNNEL_SMALLESTANGLE;
        // The weight is the annotation diagonal at the current scale plus 10 percent, truncated.
        // For example, a diagonal of 20 gives a weight of 22.
        placementParams.weight = (int)(annotation.GetDiagonal(_wsm.ScaleFactor) * 1.1);
        placementParams.bByAngle = true;

        if (finder.PrepareParams(ref placementParams))
        {
          break;
        }
        annotationFinalData = placementParams.finalAnnData;

      queryParams.StartToEndVec = startToEndVecVS;
      queryParams.PerpendicularVec = perpendicularVec;
      queryParams.AnnoSearchConfig = Controller.Config.Settings.LayoutOptimization.AnnotationOptimization;
      queryParams.LeaderStyle = leaderStyle;
      queryParams.LayoutDir = layoutDir;
      queryParams.ComponentExtent = baseCompExtents;
      queryParams.IsSkewAligned = bIsSkewAligned;
      queryParams.IsNote = false;
      queryParams.AnnotationSearchType = annotationSearchType;
      queryParams.IsTextAnnotation = placementParams.bIsText;
      queryParams.Positioning = placementParams.positioning;
      queryParams.Weight = placementParams.weight;
      queryParams.FunnelScheme = placementParams.funnelScheme;
      queryParams.IsByAngle = placementParams.bByAngle;
      queryParams.Line2d = line2dInVs;
      queryParams.PossibleBasePoints = possibleBasePoints;
      queryParams.AnnotationGeometry = placementParams.annogeom;
      queryParams.UseOriginForCenter = false;

      queryParams.UseSASearch = bUseSASearch;

      Test = finder.Execute(queryParams);

      // The first placement of this pass seeds the current data for the next pass. FirstOrDefault
      // returns null on an empty result, in which case the current data is kept.
      PlacementInfo info = Test.FirstOrDefault();
      if (info != null)
        annotationData = info.AnnotationData2D;

      ++numberOfPlanes;
      }

      // The final data is read back from the params after the loop, because the finder may have
      // written it there during PrepareParams.
      annotationFinalData = placementParams.finalAnnData;
      Annotation Min = Util.GetAnnotationWithMinComponentId(listAnnotations);
        
      // The grid is updated when a position was set or when points in WS exist. The old cell of
      // the lowest-id annotation is removed first, so the group never occupies two cells.
      if (annotationFinalData.bAnnotationPositionSet || annotationFinalData.PointsinWS != null)
      {
        RemoveAnnotationInGrid(Min);
        AddAnnotationInGrid(annotationFinalData, baseComponent.Representation, listAnnotations, true);  // use text annotation's virtual box - 3rd param

        if (bUseSASearch && Test != null)
          AddAnnotationPossiblePlacements(Min, Test);
      }

      sw.Stop();
      RecordAnnotationPlacement(baseComponent, annotationFinalData);
      LogAnnotationPlacement(null, annotationFinalData, sw.Elapsed);

      WSAnnotationData3D finalGroupData = new WSAnnotationData3D();

      finalGroupData.basePoint = basePtInWS;
      // The 2D result takes the Z of the base point in view space, so the inverse view transform
      // returns it to the base point's depth in WS.
      finalGroupData.annotationPosition = new Point3d(annotationFinalData.annotationPosition.X, annotationFinalData.annotationPosition.Y, basePtInVS.Z);
      finalGroupData.annotationPosition = finalGroupData.annotationPosition.TransformBy(_viewXform.Inverse());

      SetPositions(listAnnotations, annotation.Extents.Select(ic => ic), finalGroupData.annotationPosition, alignment);

      // connect pipe BOM to its upper left
      if (((baseComponent.Representation is Pipe) && (annotations.Count == 1)) && line2dInVs != null)
      {
        PointOnCurve2d pt = line2dInVs.GetClosestPointTo(annotationFinalData.basePoint);
        annotationFinalData.basePoint = pt.Point;
      }
      // move points to build leaders
      if (annotationFinalData.bAnnotationPositionSet)
      {
        ProcessLeader(Min, baseComponent, new SizeD(), annotationFinalData, ref finalGroupData, leaderStyle, basePtInWS, basePtInVS,
                      annotation, minLeaderLength, line2dInVs);
      }

      // update the geometry
      CreateLeader(Min, finalGroupData, Test.FirstOrDefault());

      // The annotation geometry and the 2D line are disposed here because they are created in this
      // method and are not kept beyond it.
      if (annotation != null)
      {
        annotation.Dispose();
      }

      if (line2dInVs != null)
      {
        line2dInVs.Dispose();
      }
    }

    /// <summary>
    /// Get the adjusted annotation data based on annotation reposition
    /// </summary>
    /// <param name="placement">Annotation placement</param>
    /// <returns>Adjusted Average annotation location</returns>
    public WSAnnotationData3D GetAdjustedGroupAnnotationData(List<Annotation> annotations,
                                                             IsoComponent baseComponent, Point3d basePtInWS,
                                                             PlacementInfo placement, IsoAnnoLeaderStyle inLeaderStyle,
                                                             GroupAlignment alignment, double minLeaderLength)
    {
      WSAnnotationData2D annotationData = placement.AnnotationData2D;
      WSAnnotationData3D groupData = new WSAnnotationData3D();
      if (_wsm == null)
      {
        return groupData;
      }

      // Begin: Evaluate the current annotation geometry
      annotations.ForEach(c => c.Position.Point = Point3d.Origin);
      AnnotationGeometry annotation = EvaluateAnnotations(annotations, basePtInWS);
      // The method returns empty group data when the evaluated geometry is incomplete, or when it
      // does not hold one extent per annotation, because SetPositions pairs annotations with
      // extents.
      if (annotation == null || annotation.Pt3dColl == null || annotation.Curves == null || annotation.Extents.Count != annotations.Count())
      {
        return groupData;
      }

      // End
      LineSegment2d line2dInVs = null;
      IsoAnnoLeaderStyle leaderStyle = inLeaderStyle.Clone();
      // This mirrors the group placement: a single label on a pipe gets a 2D pipe line, and a
      // Default connection point becomes AnnotationCenter. The change is made on the clone, so the
      // caller's style is left untouched.
      if (annotations.Count == 1 && baseComponent.Representation is Pipe)
      {
        Point3d startInVS = (Point3d)baseComponent.Representation.Start.TransformBy(_viewXform);
        Point3d endInVS = (Point3d)baseComponent.Representation.End.TransformBy(_viewXform);
        line2dInVs = new LineSegment2d(new Point2d(startInVS.X, startInVS.Y), new Point2d(endInVS.X, endInVS.Y));
        if (inLeaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCorner)
        {
          leaderStyle.LeaderConnectionPoint = LeaderConnectionPoint.AnnotationCenter;
        }
      }

      // Transfer BasePoint to VS from WS
      Point3d basePtInVS = basePtInWS.TransformBy(_viewXform);

      // Update the Annotation Position only 
      groupData.basePoint = basePtInWS;
      groupData.annotationPosition = new Point3d(annotationData.annotationPosition.X, annotationData.annotationPosition.Y, basePtInVS.Z);
      groupData.annotationPosition = groupData.annotationPosition.TransformBy(_viewXform.Inverse());

      SetPositions(annotations, annotation.Extents.Select(ic => ic), groupData.annotationPosition, alignment);

      // The old leader vertices are cleared so that ProcessLeader builds the leader again from an
      // empty list.
      annotations.ForEach(c => c.Vertices.Clear());

      // Assuming one annotation per leader
      Annotation Min = Util.GetAnnotationWithMinComponentId(annotations);

      // connect pipe BOM to its upper left
      if (((baseComponent.Representation is Pipe) && (annotations.Count == 1)) && line2dInVs != null)
      {
        PointOnCurve2d pt = line2dInVs.GetClosestPointTo(annotationData.basePoint);
        annotationData.basePoint = pt.Point;
      }

      if (annotationData.bAnnotationPositionSet || annotationData.PointsinWS != null)
      {
        RemoveAnnotationInGrid(Min);
        // Only the lowest-id annotation is registered in the grid, which matches the one
        // annotation per leader assumed above.
        var text = new List<Annotation>();
        text.Add(Min);
        AddAnnotationInGrid(annotationData, baseComponent.Representation, text, true);  // use text annotation's virtual box - 3rd param
      }
      ProcessLeader(Min, baseComponent, new SizeD(), annotationData, ref groupData, leaderStyle, basePtInWS, basePtInVS,
                      annotation, minLeaderLength, line2dInVs);

      // update the geometry
      CreateLeader(Min, groupData, placement);

      if (annotation != null)
      {
        annotation.Dispose();
      }

      if (line2dInVs != null)
      {
        line2dInVs.Dispose();
      }

      return groupData;
    }

    /// <summary>
    /// Get the cached extents of a component
    /// </summary>
    /// <param name="comp">Component</param>
    /// <returns>Cached extents, or an empty list when none are cached</returns>
    private List<Point3dCollection> GetExtents(IsoComponent comp)
    {
      // The cached list itself is returned, so a caller that adds to it changes the cache.
      if (_pipeRunCompExtents.ContainsKey(comp))
      {
        return _pipeRunCompExtents[comp];
      }

      // A missing component gives a fresh empty list and is not added to the cache.
      return new List<Point3dCollection>();
    }

    /// <summary>
    /// Cache the extents of objects which are inserted into AutoCAD drawing
    /// </summary>
    /// <param name="ent">Object which is inserted into AutoCAD</param>
    /// <param name="comp">Component</param>
    /// <returns>Extents of component</returns>
    private Point3dCollection CacheExtentsAndDispose(Entity ent, Component comp)
    {
      IsoComponent isocomp = Util.GetIsoComponent(Model, comp, ModelType.Representation);
      return CacheExtentsAndDispose(ent, isocomp);
    }

    /// <summary>
    /// Cache the extents of objects which are inserted into AutoCAD drawing
    /// </summary>
    /// <param name="ent">Object which is inserted into AutoCAD</param>
    /// <param name="comp">Component</param>
    /// <returns>Extents of component</returns>
    private Point3dCollection CacheExtentsAndDispose(Entity ent, IsoComponent comp)
    {
      Point3dCollection pColl = null;
      GetExtentsOfPipeRunComponent(ent, out pColl, true);
      // Empty extents are not cached, so a component with no geometry never gets a cache entry.
      if (pColl.Count != 0)
      {
        if (!_pipeRunCompExtents.ContainsKey(comp))
        {
          _pipeRunCompExtents.Add(comp, new List<Point3dCollection>());
        }

        // The points are copied into a new collection, so the cache does not share the collection
        // that is returned to the caller.
        Point3dCollection tempPts = new Point3dCollection();

        foreach (Point3d pt in pColl)
        {
          tempPts.Add(pt);
        }

        _pipeRunCompExtents[comp].Add(tempPts);
      }

      return pColl;
    }

    /// <summary>
    /// Get the target bounds of the whitespace bounds
    /// </summary>
    /// <param name="comp">Base inline component</param>
    /// <returns>Extents of the base component in view space</returns>
    private List<Point3dCollection> GetAnnoTargetBounds(IsoComponent comp)
    {
      if (comp == null)
      {
        return new List<Point3dCollection>();
      }

      // For an end connection, the bounds also include the inline neighbours, so the label avoids
      // the fittings that the connector joins.
      if (Util.IsEndConnection(comp.Representation))
      {
        //connector
        List<IsoComponent> inLines = Util.GetNeibours(Model, comp, 
                                                                    (Component a) => Util.IsEndConnection(a), (Component a) => !Util.IsEndConnection(a)).ToList();
        List<Point3dCollection> boundary = new List<Point3dCollection>();
        boundary.AddRange(GetExtents(comp));
        foreach (IsoComponent inline in inLines)
        {
          boundary.AddRange(GetExtents(inline));
        }
        return boundary;
      }

      return GetExtents(comp);
    }

    /// <summary>
    /// Get the base point where the annotation is positioned for the given component
    /// </summary>
    /// <param name="baseComponent">Component</param>
    /// <param name="baseCompBoundary">Component Boundary</param>
    /// <param name="basePtInVS">Default base point</param>
    /// <param name="extendDirection">direction in which annotation can extend</param>
    /// <returns>Base point where annoatation should be placed in WS</returns>
    private static Point2dCollection GetPossibleBasePoints(IsoComponent baseComponent, List<Point3dCollection> baseCompBoundary,
                                                   Point3d basePtInVS, Vector3d extendDirection)
    {
      Point2d basePt = new Point2d(basePtInVS.X, basePtInVS.Y);
      Point2dCollection possiblePoints = new Point2dCollection();
      possiblePoints.Add(basePt);
      // End connections get only the default base point.
      if (Util.IsEndConnection(baseComponent.Representation))
      {
        return possiblePoints;
      }

      SizeD extents = new SizeD(baseComponent.Representation.Length, baseComponent.Representation.Height);

      Point2d startPt = basePt;
      Point2d endPt = basePt;

      // Midpoints of the edge from corner 0 to 1 and of the edge from corner 2 to 3 give the start
      // and end candidates. This applies only when the first boundary has exactly four corners.
      if (baseCompBoundary.Count > 0 && baseCompBoundary[0].Count == 4)
      {
        Point3dCollection bbox = baseCompBoundary[0];
        Point2d bboxStartPt1 = new Point2d(bbox[0].X, bbox[0].Y);
        Point2d bboxStartPt2 = new Point2d(bbox[1].X, bbox[1].Y);
        startPt = (bboxStartPt1 + bboxStartPt2.GetAsVector()) / 2;

        Point2d bboxEndPt1 = new Point2d(bbox[2].X, bbox[2].Y);
        Point2d bboxEndPt2 = new Point2d(bbox[3].X, bbox[3].Y);
        endPt = (bboxEndPt1 + bboxEndPt2.GetAsVector()) / 2;

        // This is just a quick method to measure bbox on the basis that
        // the bbox *SHOULD ALWAYS* be found in firstindex, 2nd, 3rd and
        // 4th index for computing bbox distance. This could be wrong incase
        // the bbox is not getting computed is same order
        extents.width = bboxStartPt1.GetDistanceTo(bboxStartPt2);
        // Height is measured from corner 2 to corner 1, which are adjacent corners in a four-point
        // box.
        extents.height = bboxEndPt1.GetDistanceTo(bboxStartPt2);
      }

      // For a thin component, welds keep only the default point. Point-like components add offsets
      // at a factor of 1.0. Other thin components replace the default with the start and end
      // midpoints.
      if (Util.IsThinComp(extents))
      {
        if (Util.IsWeld(baseComponent.Representation))
        {
          return possiblePoints;
        }

        if (Util.IsPointComp(extents))
        {
          possiblePoints.AddRange(Util.GetPossibleBasePoints(basePtInVS, extendDirection, 1.0));
        }
        else
        {
          possiblePoints.Clear();
          possiblePoints.Add(startPt);
          possiblePoints.Add(endPt);
        }
      }
      else
      {
        // Components that are not thin add offset candidates at a factor of 0.5 around the base
        // point, along the extend direction.
        possiblePoints.AddRange(Util.GetPossibleBasePoints(basePtInVS, extendDirection, 0.5));
      }

      return possiblePoints;
    }
  }
}
