/*
 * Lays out dimensions in the white-space map of an isometric drawing. InitializeDimensions first
 * settles reference dimensions and orders the dimension components, then adds each dimension's
 * lines and arrows as fixed obstacles. It snapshots that state and repeatedly places every
 * dimension's text against a fresh copy, until the data cache reports no further solution to try.
 * Text placement falls back through several steps: the default position, pseudo-zone searches, a
 * best-position search, a fixed offset for reference dimensions, and finally a radial scan around
 * the original text position. Every accepted position is written back to the component in model
 * space through the inverse of the view transform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Data;
using Dimension = Autodesk.ZenlaTro.Iso.Data.Dimension;
using System.Drawing;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public partial class WhiteSpaceManager : Service.ControlledService
    {
        /// <summary>
        /// When true, DimTextPlacementSearch skips every search and keeps each dimension's default
        /// text position. The value is copied into the data cache before the passes run.
        /// </summary>
        private bool _useShallowDimensionInit = false;
        public bool UseShallowDimensionInit
        {
            get { return _useShallowDimensionInit; }
            set { _useShallowDimensionInit = value; }
        }

        const double IMPERIALSCALE = 30.0;

        /// <summary>
        /// InitializeDimensions picks the 2D factory when output is flattened, and this 3D one
        /// otherwise.
        /// </summary>
        IEntityFactoryService _factory3d = null;
        IEntityFactoryService _factory2d = null;

        /// <summary>
        /// The white-space map that placed entities are added to. InitializeDimensions replaces it
        /// with a clone of the fixed-obstacle snapshot on each solution attempt.
        /// </summary>
        WSRep _wsm = null;
        Matrix3d _viewXform;
        Database _db = null;
        /// <summary>
        /// These four values are the canvas rectangle that TryNewDimTextPosition checks candidates
        /// against. For example, with start X 0 and width 100, a candidate at X 105 is rejected
        /// before the dimension is touched.
        /// </summary>
        double _canvasXStart = 0.0;
        double _canvasYStart = 0.0;
        double _canvasWidth = 0.0;
        double _canvasHeight = 0.0;
        /// <summary>
        /// Only its smaller side is used, to cap the radial search radius in
        /// FindBestDimensionTextPosition.
        /// </summary>
        Rectangle _canvasDrawArea;
        double _bumperDistance = 0.0;
        Dictionary<IsoComponent, List<Point3dCollection>> _pipeRunCompExtents;
        int m_combinedSeverity = 0;
        int m_numberOfAnnotations = 0;
        int m_numberOfAnnotationsNotPlaced = 0;
        int m_dimLinesSeverity = 0;
        int m_numberOfDims = 0;

        public void InitializeDimensions(IsoModel isomodel)
        {
            using (WSDimTxtDataCache dataCache = new WSDimTxtDataCache(this.Controller.Config.Settings.LayoutOptimization.AnnotationOptimization))
            {
                // reference dimensions are in effect bare dimensions but have to be in their place, Hence process them first.
                //
                foreach (var dimComp in isomodel.Components.Where(delegate(IsoComponent c) { return c.Representation is ReferenceDimensionPipe; }))
                {
                    // Reference dimensions are relocated before anything else, so that the overlap
                    // checks and the sorting below see their final positions.
                    Util.RelocateReferenceDimensions(isomodel, dimComp);
                }
                var referecneDims = isomodel.Components.Where(c => c.Representation is Dimension && Util.IsReferenceDimensionStuff(c.Representation));
                foreach (var dimComp in referecneDims)
                {
                    Util.CheckReferenceDimensionCompOverlapWithDimensionLine(isomodel, dimComp);
                }
                   
                //
                // Arrange the dimensions data from shortest to longest overall dimension length.
                // This will help us with the dimensions placement that get difficult to plot 
                // that way the shorter ones can be placed and work with them as obstacles for other
                // dimensions.
                //
                List<IsoComponent> dims = isomodel.Components.Where(delegate(IsoComponent c) { return c.Representation is Dimension; })
                    .OrderBy(x => ((Dimension)x.Representation).DimensionLineLength).ToList();

                // Angular dimensions are appended after the sorted linear ones, in their original
                // model order, so they are placed last.
                List<IsoComponent> angDims = isomodel.Components.Where(delegate(IsoComponent c) { return c.Representation is AngDimension;})
                    .ToList();
                dims.AddRange(angDims);

                dataCache.Dims = dims;
                // A flattened output uses the identity transform, so entities stay in the
                // factory's own coordinates rather than being projected by the view.
                dataCache.Factory = Controller.Config.Settings.Output.Flatten ? _factory2d : _factory3d;
                dataCache.ViewXfrom = Controller.Config.Settings.Output.Flatten ? Matrix3d.Identity : _viewXform;
                dataCache.IsMetric = Model.Units.Coordinates.IsMetric;
                dataCache.UseShallowDimensionInit = UseShallowDimensionInit;
                foreach(IsoComponent dim in dataCache.Dims)
                {
                    // The cache is told which dimension is current before each call, because its
                    // per-dimension lookups depend on that id.
                    dataCache.curDimIdBeingProcessed = dim.Id;
                    dataCache.InitWSDimData(dim);
                    AddBareDimensionToDrawing(dim, dataCache);
                }

                // Snapshot taken after all bare dimensions are in, so it holds only fixed
                // obstacles and no dimension text.
                WSRep baseWSRep_placedOnlyFixedObjects = _wsm.Clone() as WSRep;
                 do
                 {
                    // Each attempt restores the snapshot, so text placed in an earlier attempt
                    // does not act as an obstacle in the next one.
                    _wsm = baseWSRep_placedOnlyFixedObjects.Clone() as WSRep;

                      // process each dimension, find the best place to put in the dimension text.
                     //
                     
                     foreach (var dim in dataCache.Dims)
                     {
                         dataCache.curDimIdBeingProcessed = dim.Id;
                         AddDimensionTextToDrawing(dim, dataCache);
                     }
                     
                      LogDimTxtStatistics(dataCache);

                 } while (dataCache.TryNextSolution);

                // These statistics come from the cache after the last attempt, so they describe
                // the final solution only.
                DimLayoutSeverity = dataCache.DimLinesSeverity;
                DimPlaced = dataCache.Dims != null ? dataCache.Dims.Count : 0;
                DimBranchStats = dataCache.BranchDimStats;
                LogDimLineStatistics(dataCache);
            }
        }
        #region Add Dimension to drawing for placement process
        /// <summary>
        /// Used in the first pass to add the bare bone dims that have no problem placing in the white space
        /// including entities other than the dimension and leader entities
        /// </summary>
        private void AddBareDimensionToDrawing(IsoComponent dimComp, WSDimTxtDataCache dataCache)
        {
            // Bare-pass step: it adds the dimension's non-text geometry as obstacles and stores
            // the dimension entities for the text pass.
            if (dimComp == null)
            {
                throw new ArgumentNullException();
            }

            Component dim = dimComp.Representation;
            long dimCompId = dimComp.Id;

            List<DrawingEntity> ents = null;
            IEnumerable<DrawingEntity> drawingEnts = dataCache.Factory.AsEntities(dim);
            
            if (drawingEnts == null || drawingEnts.Count() == 0) return; //should never hit if the code below is correct.

            // Only the real dimension entities are kept for later text placement. Every other
            // entity the factory produced is projected and added to the white space as a fixed
            // obstacle.
            ents = drawingEnts.Where(delegate(DrawingEntity e) { return e.Entity is RotatedDimension || e.Entity is Point3AngularDimension; }).ToList();
            foreach (DrawingEntity e in drawingEnts.Except(ents))
            {
                e.Entity.TransformBy(dataCache.ViewXfrom);
                AddEntityToWhiteSpaceAndDispose(e.Entity,true, new NoComponentGridCell());
            }
            
            // The kept dimension entities are appended to the database so that they can be
            // reopened by ObjectId inside the transaction below.
            AppendEntities(ents, dataCache.ViewXfrom, _db);
            dataCache.Factory.ApplyEntitySettings(dim, ents);

            // The stored list is keyed by component id; AddDimensionTextToDrawing looks it up
            // there in every solution attempt.
            dataCache.DimEntityDictionary.Add(dimCompId, ents);

            if (ents == null) return;

            using (OpenCloseTransaction tr = _db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (DrawingEntity de in ents)
                {
                    Entity dimEnt = tr.GetObject(de.ObjectId, OpenMode.ForWrite) as Entity;

                    if (dimEnt == null) continue;

                    // Records the text position the dimension has before any search, which later
                    // steps read as DefaultTextPosition.
                    dataCache.UpdateDimTxtDefaultPosition(dimEnt);

                    DBobjInfo dbobjInfo = new DBobjInfo();
                    DBObjectCollection coll = null;
                    ExplodeDimensionEntity(dimEnt, ref coll, ref dbobjInfo, dataCache);

                    // If exploding yields no collection or no classification arrays, the method
                    // returns from inside the transaction without committing.
                    if (coll == null || dbobjInfo.compTypeArray == null || dbobjInfo.nonTextEntitiesArray == null) return;

                    // The exploded collection is kept in the cache, so the text pass can reuse it
                    // without exploding the entity again.
                    dataCache.UpdateDefaultCollection(coll);

                    // The non-text pieces of the exploded dimension become obstacles, and any
                    // intersections they produce are recorded against this component.
                    dataCache.AddDimIntersections(Model,
                                                  dimComp, 
                                                  AddDimensionNonTextEntitiesToWhiteSpace(dim,
                                                                                        coll,
                                                                                        dbobjInfo,
                                                                                        dataCache));
                }
                tr.Commit();
            }
        }

        /// <summary>
        ///  Used during the second pass, to add the rest of the dimension's entities, which are the dim text
        ///  second time around we try many options to place the dim line text in the best spot possible 
        /// </summary>
        private void AddDimensionTextToDrawing(IsoComponent dimComp, WSDimTxtDataCache dataCache)
        {
            // Text-pass step: it runs once per dimension in every solution attempt and relies on
            // the bare pass having stored the dimension's entities.
            if (dimComp == null)
            {
                throw new ArgumentNullException();
            }

           Component dim = dimComp.Representation;
           long dimCompId = dimComp.Id;
           List<DrawingEntity> ents = null;
           dataCache.DimEntityDictionary.TryGetValue(dimCompId, out ents); // get the dim entities from Previous run

            if (ents == null) return; //should never hit if the code below is correct.
            using (OpenCloseTransaction tr = _db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (DrawingEntity de in ents)
                {
                    Entity dimEnt = tr.GetObject(de.ObjectId, OpenMode.ForWrite) as Entity;

                    if (dimEnt == null) continue;

                    // The text is moved back to its starting position first, so each attempt
                    // searches from the same origin rather than from the previous attempt's
                    // result.
                    ResetDimTextPosition(dimEnt, dataCache);

                    DBObjectCollection coll=null;

                    DBobjInfo dbobjInfo= new DBobjInfo();
                    // The collection exploded during the bare pass is reused here instead of
                    // exploding the entity again.
                    coll = dataCache.GetDefaultCollection();

                    if (coll == null) return;

                    // Rebuilds the classification arrays in dbobjInfo from the reused collection
                    // before the search reads them.
                    UpdateBaseComponentArrayForDimensions(coll, ref dbobjInfo, dataCache);

                    DimTextPlacementSearch(coll, 
                                           dbobjInfo,
                                           dim,dimEnt, dataCache);
                }
                tr.Commit();
            }
        }

        private void DimTextPlacementSearch(DBObjectCollection coll, DBobjInfo dbobjInfo, Component dim, Entity parentEnt, WSDimTxtDataCache dataCache)
        {
            #region Check/fix Arguments

            if (coll == null)
            {
                throw new ArgumentNullException("coll");
            }
            if (dim == null)
            {
                throw new ArgumentNullException("dim");
            }
            if (parentEnt == null)
            {
                throw new ArgumentNullException("parentEnt");
            }
            #endregion

            Dimension dimension = dim as Dimension;
            // A zero-offset ribbon plane enables the 2D skew pseudo-zone search. Components that
            // are not of type Dimension (angular ones) never use it.
            bool zeroOffset = (dimension != null) ? dimension.RibbonPlane.bZeroOffset : false;
            bool isReferencedDimension = dimension != null && dimension.IsReferenceDimension;
            // Text extents and the dimension-line midpoint must be in the cache before any
            // placement strategy runs, because all of them read those values.
            CollectDimensionInfo(coll
                                 , dim
                                 , parentEnt, dataCache);

            if (dataCache.UseShallowDimensionInit)
            {
                UseDefaultDimTxtPosition(coll               // coll
                                         , dim               // iso component
                                         , parentEnt         // dim ent
                                         , dataCache);

            }
            else
            {
                // For zero-offset dimensions, a successful skew search ends placement here and
                // skips the other strategies.
                if (zeroOffset && PseudoZoneSearchFor2DSkewDimTxt(dim, parentEnt, dataCache))
                {
                    return;
                }

                if (!TryFindBestDimensionTextPosition(dim, parentEnt, dataCache))
                {
                    if (isReferencedDimension)
                    {
                        // When the best-position search fails, a reference dimension does not get
                        // a radial scan. Its text goes to the dimension-line midpoint, moved
                        // MagicNumberInImperial(.125) along the extension-line angle, and is then
                        // converted back to model space.
                        double dimextensionLineAngle = dimension.GetExtensionlineAngle(_viewXform);
                        Point3d pm = dataCache.GetCurDimLineMidPoint();
                        LineSegment3d line = new LineSegment3d(pm,
                            new Vector3d(MagicNumberInImperial(.125) * Math.Cos(dimextensionLineAngle), MagicNumberInImperial(.125) * Math.Sin(dimextensionLineAngle), 0));
                        dimension.TextPosition = line.EndPoint.TransformBy(_viewXform.Inverse());
                        dimension.TextPositionOverride = true;
                        return;
                    }
                    // Last fallback for non-reference dimensions: a radial scan around the current
                    // text position.
                    FindBestDimensionTextPosition(dim, parentEnt, dataCache);
                }
            }
        }
        /// <summary>
        /// Get relevant info about this dimension
        /// </summary>
         private void CollectDimensionInfo(DBObjectCollection coll
                                          ,Component dim
                                          ,Entity parentEnt
                                          ,WSDimTxtDataCache dataCache)
         {
             if (coll == null) return;

            // Get extents for the text and store them in the data cache

             Point3dCollection textBounds = null;
            #region text extents

             // Each MText in the exploded collection updates the cached text size and bounds, so
             // with several MTexts the last one's bounds are the ones stored.
             foreach (DBObject myCol in coll)
             {
                 if (myCol is MText)
                 {
                     MText mt;

                     mt = myCol as MText;

                     textBounds = GetMTextPolygon(mt);
                     dataCache.UpdateCurDimTxtLengthAndHeight(textBounds);
                     dataCache.UpdateCurDimTxtTextBounds(textBounds);
                 }

             }

             // Angular dimensions only need the text extents. The midpoint calculation below
             // applies to rotated dimensions alone.
             if (dim is AngDimension) return;

             Autodesk.AutoCAD.DatabaseServices.Dimension dimEnt = parentEnt as Autodesk.AutoCAD.DatabaseServices.Dimension;

             if (dimEnt == null) return;

             Dimension dimComp = dim as Dimension;
            
             if (dimComp == null) return;

             double extensionLineAngle = 0.0;
             double dimLineAngle = 0.0;
             if (dimComp != null)
             {
                 dimLineAngle = dimComp.GetDimlineAngle(_viewXform);
                 extensionLineAngle = dimComp.GetExtensionlineAngle(_viewXform);
             }
            #endregion
             // may be incorrect position is the dimansion is too close to pipe run.
             RotatedDimension rd = dimEnt as RotatedDimension;
             LineSegment3d dimLine = new LineSegment3d(rd.XLine1Point, rd.XLine2Point);
             Point3d ptDimMid = dimLine.MidPoint;
             LineSegment3d xLine1 = new LineSegment3d(rd.XLine1Point, rd.DimLinePoint);
             LineSegment3d xLine2 = new LineSegment3d(rd.XLine2Point, rd.DimLinePoint);
             // These are 2D versions of the segments from each extension-line origin to the
             // dimension-line point. They are used only to test which of the two runs along the
             // extension-line direction.
             Line2d xl1InPlane = new Line2d(new Point2d(rd.XLine1Point.X, rd.XLine1Point.Y), new Point2d(rd.DimLinePoint.X, rd.DimLinePoint.Y));
             Line2d xl2InPlane = new Line2d(new Point2d(rd.XLine2Point.X, rd.XLine2Point.Y), new Point2d(rd.DimLinePoint.X, rd.DimLinePoint.Y));
             // The angle is rounded to three decimals and counts as a match within 0.1 radian. For
             // example, with extensionLineAngle 1.5708, a direction of 1.5708 becomes 1.571, which
             // lies inside (1.4708, 1.6708), so xl1Failed is false.
             bool xl1Failed = (double.Parse(xl1InPlane.Direction.Angle.ToString("F3")) > extensionLineAngle - 0.1 && double.Parse(xl1InPlane.Direction.Angle.ToString("F3")) < extensionLineAngle + 0.1) ? false : true;
             // The length is taken from whichever origin-to-point segment the test picked. It is
             // used below as the distance the midpoint is shifted along the extension direction.
             double dimLineLen = xl1Failed ? xLine2.Length : xLine1.Length;
             // The directions are assigned so that one line runs along the extension angle and the
             // other along the dimension-line angle. Their intersection is then the corner where
             // the extension line meets the dimension line.
             xl1InPlane = xl1Failed ? new Line2d(new Point2d(rd.XLine1Point.X, rd.XLine1Point.Y), new Vector2d(Math.Cos(dimLineAngle), Math.Sin(dimLineAngle)))
                                    : new Line2d(new Point2d(rd.XLine1Point.X, rd.XLine1Point.Y), new Vector2d(Math.Cos(extensionLineAngle), Math.Sin(extensionLineAngle)));
             xl2InPlane = xl1Failed ? new Line2d(new Point2d(rd.XLine2Point.X, rd.XLine2Point.Y), new Vector2d(Math.Cos(extensionLineAngle), Math.Sin(extensionLineAngle)))
                                    : new Line2d(new Point2d(rd.XLine2Point.X, rd.XLine2Point.Y), new Vector2d(Math.Cos(dimLineAngle), Math.Sin(dimLineAngle)));
             Point2d[] pts = xl1InPlane.IntersectWith(xl2InPlane);
             Point3d startPoint = xl1Failed ? rd.XLine1Point : rd.XLine2Point;
             // If the two lines do not intersect, ptDimMid stays at the midpoint between the two
             // extension-line origins.
             if(pts != null && pts.Length > 0)
             ptDimMid = new LineSegment3d(new Point3d(pts[0].X, pts[0].Y, 0),startPoint).MidPoint;

             // The midpoint is pushed dimLineLen along the extension-line angle; the segment's end
             // point is taken as the dimension-line midpoint.
             LineSegment3d dimlRoated = new LineSegment3d(ptDimMid, new Vector3d(dimLineLen * Math.Cos(extensionLineAngle), dimLineLen * Math.Sin(extensionLineAngle), 0));
             Point3d midPt = dimlRoated.EndPoint;
             WSDimTxtData curWsDimData = dataCache.GetCurWSDimData();
             if (curWsDimData == null)
                 return;
             curWsDimData.DimLineMidPoint = new Point3d(midPt.X, midPt.Y, midPt.Z);
             // The stored length is the distance between the two extension-line origins, not the
             // shifted segment used above.
             curWsDimData.DimLineLength = dimLine.Length;
             using (LineSegment2d conneter = new LineSegment2d(new Point2d(midPt.X, midPt.Y), new Point2d(rd.DimLinePoint.X, rd.DimLinePoint.Y)))
             {
                 double angleConnecter = conneter.Direction.Angle;
                 while (angleConnecter < 0)
                     angleConnecter += Math.PI;


                 // If the line from the computed midpoint to the dimension-line point is not
                 // parallel to the dimension line (checked in both directions), the calculation is
                 // treated as off. The default text position is used as the midpoint instead.
                 if (!(Util.IsAngleApproxEqualTo(angleConnecter, dimLineAngle) || Util.IsAngleApproxEqualTo(angleConnecter, dimLineAngle + Math.PI) || Util.IsAngleApproxEqualTo(angleConnecter, dimLineAngle - Math.PI)))
                 {
                     curWsDimData.DimLineMidPoint = curWsDimData.DefaultTextPosition;
                 }
             }
             dimlRoated.Dispose();
             xLine1.Dispose();
             xLine2.Dispose();
             dimLine.Dispose();
         }
         /// <summary>
         /// Use the default text position the placement search takes too long
         /// </summary>
         /// <param name="coll">The dim's dim-text entities</param>
         /// <param name="dim">dim iso component</param>
         /// <param name="parentEnt">the underlying dim entity</param>
         private void UseDefaultDimTxtPosition(DBObjectCollection coll
                                              , Component dim
                                              , Entity parentEnt
                                              ,WSDimTxtDataCache dataCache)
         {
             Autodesk.AutoCAD.DatabaseServices.Dimension dimEnt = parentEnt as Autodesk.AutoCAD.DatabaseServices.Dimension;
             WSDimTxtData curWsDimData = dataCache.GetCurWSDimData();

             if (dimEnt == null || curWsDimData == null) return;

             // Intersections are recorded along the path from the default text position to the
             // dimension-line midpoint, the same way an accepted search position would record
             // them.
             dataCache.SetCurDimIntersections(_wsm, curWsDimData.DefaultTextPosition, curWsDimData.DimLineMidPoint);
             // Add dim text entities to WSRep and update dataBase with dimText locations            
             AddDimTextEntitiesToWhiteSpace(dim, coll, curWsDimData.TextBounds
                                             , curWsDimData.DbobjInfo.compTypeArray
                                             , curWsDimData.DbobjInfo.nonTextEntitiesArray
                                             , curWsDimData.DbobjInfo.leaderEntitiesArray);

             Dimension dimComp = dim as Dimension;
             AngDimension adimComp = dim as AngDimension;
             if (dimComp != null)
             {
                 // The view-space position is converted back to model space before it is stored,
                 // and the override flag makes the component keep it.
                 dimComp.TextPosition = curWsDimData.DefaultTextPosition.TransformBy(_viewXform.Inverse());
                 dimComp.TextPositionOverride = true;
             }
             else if (adimComp != null)
             {
                 adimComp.TextPosition = curWsDimData.DefaultTextPosition.TransformBy(_viewXform.Inverse());
                 adimComp.TextPositionOverride = true;
                 // Angular components also get Dimtmove set to 1 whenever their text position is
                 // overridden here. TryNewDimTextPosition does the same.
                 adimComp.Dimtmove = 1;
             }

         }
         #endregion
         #region Find the best place to put dim text
        /// <summary>
        /// Moves the dim text to the new position and tests it for overlap. If no overlap is found the dim text
        /// entities are added to the white space and the new position is stored on the iso component.
        /// </summary>
        private bool TryNewDimTextPosition(Component dim, Autodesk.AutoCAD.DatabaseServices.Dimension dimEnt, Point3d oldPos, Point3d newPos, WSDimTxtDataCache dataCache, bool ignoreLeader = false, bool failedInitialPosition = false)
        {
            bool retVal = false;

            // Candidates outside the canvas are rejected before the entity is changed, so in that
            // case its text position is left as it was.
            if (newPos.X < _canvasXStart || newPos.X > _canvasWidth + _canvasXStart || newPos.Y < _canvasYStart || newPos.Y > _canvasHeight + _canvasYStart)
            {
                return retVal;
            }

            dimEnt.TextPosition = newPos;
            // The layout is regenerated so that exploding the entity gives geometry for the new
            // text position.
            dimEnt.GenerateLayout();
            DBObjectCollection coll1 = null;
            ArrayList compTypeArray1 =null;
            BitArray nonTextEntitiesArray1 = null;
            BitArray leaderEntitiesArray1 = null;
            ExplodeDimensionEntity(dimEnt, ref coll1, ref compTypeArray1, ref nonTextEntitiesArray1, ref leaderEntitiesArray1, dataCache);

            if (coll1 == null || compTypeArray1 == null || nonTextEntitiesArray1 == null)
            {
                return retVal;
            }

            Point3dCollection textBounds = null;

            // The candidate is accepted only when the overlap check passes. Only then are the text
            // entities added as obstacles and the position written back to the component.
            if (DoOverlapCheckForTextEntities(coll1, ref textBounds, dataCache, failedInitialPosition))
            {
                dataCache.SetCurDimIntersections(_wsm,oldPos,newPos);
                AddDimTextEntitiesToWhiteSpace(dim, coll1, textBounds, compTypeArray1, nonTextEntitiesArray1, leaderEntitiesArray1);


                Dimension dimComp = dim as Dimension;
                AngDimension adimComp = dim as AngDimension;

                if (dimComp != null)
                {
                    dimComp.TextPosition = newPos.TransformBy(_viewXform.Inverse());
                    dimComp.TextPositionOverride = true;
                }
                else if (adimComp != null)
                {
                    adimComp.TextPosition = newPos.TransformBy(_viewXform.Inverse());
                    adimComp.TextPositionOverride = true;
                    adimComp.Dimtmove = 1;
                }
                retVal = true;
            }

            // clean up the crud.
            DisposeObjectCollection(coll1);

            if (textBounds != null) textBounds.Dispose();
            return retVal;
        }

        /// <summary>
        /// Try a new text placement position and, if it works,
        /// record the dimension intersections for it.
        /// Always returns false.
        /// </summary>
        private bool TryNewDimTextPosition(Autodesk.AutoCAD.DatabaseServices.Dimension dimEnt, Point3d oldPos, Point3d newPos, WSDimTxtDataCache dataCache, bool failedInitialPosition = false)
        {
            // Same probe as the overload above, but an accepted position only records
            // intersections in the cache; the white space and the component are left unchanged.
            if (newPos.X < _canvasXStart || newPos.X > _canvasWidth + _canvasXStart || newPos.Y < _canvasYStart || newPos.Y > _canvasHeight + _canvasYStart)
            {
                return false;
            }
            dimEnt.TextPosition = newPos;
            dimEnt.GenerateLayout();

            DBObjectCollection coll1 = null;
            ArrayList compTypeArray1 = null;
            BitArray nonTextEntitiesArray1 = null;
            BitArray leaderEntitiesArray1 = null;
            ExplodeDimensionEntity(dimEnt, ref coll1, ref compTypeArray1, ref nonTextEntitiesArray1, ref leaderEntitiesArray1,dataCache);
            if (coll1 == null || compTypeArray1 == null || nonTextEntitiesArray1 == null)
            {
                return false;
            }

            Point3dCollection textBounds = null;

            if (DoOverlapCheckForTextEntities(coll1, ref textBounds, dataCache, failedInitialPosition))
            {
                dataCache.SetCurDimIntersections(_wsm, oldPos, newPos);
            }

            // clean up the crud.
            DisposeObjectCollection(coll1);
            if (textBounds != null) textBounds.Dispose();

            return false;
        }
        /// <summary>
        /// Using the a grid based system 
        /// From The center of the dimension line it searches radially for a location to place the dimension text.
        /// </summary>
        private bool FindBestDimensionTextPosition(Component dim, Entity parentEnt , WSDimTxtDataCache dataCache)
        {
            #region Param checks
            if (dim == null)
            {
                throw new ArgumentNullException("dim");
            }
            if (parentEnt == null)
            {
                throw new ArgumentNullException("parentEnt");
            }
            #endregion

            Autodesk.AutoCAD.DatabaseServices.Dimension dimEnt = parentEnt as Autodesk.AutoCAD.DatabaseServices.Dimension;
            if (dimEnt == null)
            {
                return false;
            }

            AngDimension adimComp = dim as AngDimension;

            bool retVal = false;
           // Non-angular dimensions try the pseudo-zone search first and skip the radial scan if
           // it succeeds.
           if ( adimComp==null&& PseudoZoneSearchForDimTxt(dim, parentEnt, dataCache) )
            {
                return true;
            }

            Point3d originalTextPos = dimEnt.TextPosition;

            // The radius step is a quarter of the text height. For example, with Dimtxt 2.5 the
            // rings are 0.625 apart.
            double increment = dimEnt.Dimtxt / 4.0;
            double initialRadius = 0.0;
            double initialAngle = 0.0;
            if (adimComp != null)
            {
                // For angular dimensions, the base direction runs from the arc point to the
                // midpoint of the two line points. The start angle is the angle between that
                // vector and its view-transformed copy.
                Vector3d bline = adimComp.PtArc.GetVectorTo((adimComp.PtLine1 + adimComp.PtLine2.GetAsVector()) / 2);
                initialAngle = bline.GetAngleTo(bline.TransformBy(_viewXform));
            }
            else
            {

                // For other dimensions, the start angle is the direction of the component's Y axis
                // after projection into the view. A Y axis that projects to zero length falls back
                // to 0.
                Vector3d dimYAxis = dim.YAxis.TransformBy(_viewXform);
                Vector2d v = new Vector2d(dimYAxis.X, dimYAxis.Y);
                initialAngle = v.IsZeroLength() ? 0.0 : v.Angle;
            }
            //
            // The search radius is limited to a quarter of the smaller of the two
            // canvas dimensions because a short line will produce a wider set of overlap checks and we don't 
            // want these checks to fail as a result of that.
            //

            double maxRadius = Math.Min(_canvasDrawArea.Width, _canvasDrawArea.Height) / 4.0;

            for (double radius = initialRadius; radius < maxRadius; radius += increment)
            {
                // Each ring is sampled in 10-degree steps across a 120-degree fan centred on the
                // start angle. The first accepted candidate ends the search.
                for (double angle = initialAngle - Math.PI / 3.0; angle < initialAngle + Math.PI / 3.0; angle += Math.PI / 18.0)
                {
                    retVal = TryNewDimTextPosition(dim, dimEnt, originalTextPos, GetNewTextPosition(originalTextPos, radius, angle),dataCache);
                    if (retVal)
                    {
                        return retVal;
                    }
                }

            }
            // The text is put back because a rejected candidate leaves dimEnt at the last position
            // that was tried.
            dimEnt.TextPosition = originalTextPos; //reset to original to avoid it looking worse!

            _log.MessageFormat(LogLevel.Debug, "Failed to find a positon for dimension text, Text pos: {0}", originalTextPos.ToString());

            return retVal;
        }
        #endregion
    }
  }
