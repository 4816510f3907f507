namespace Autodesk.ZenlaTro.Iso.Core
{
    #region Using directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.ZenlaTro.Iso.Data;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.ZenlaTro.Iso.Core.Service;
    using Dimension = Autodesk.ZenlaTro.Iso.Data.Dimension;

    #endregion

    /* * * * * * * * * * * * * * * * * * * * * * * *
     * PARTIAL CLASS WhiteSpaceManager             *
     * -TryFindBestDimensionTextPosition           *
     * -LogDimTxtStatistics                        *
     * -LogDimLineStatistics                       *
     * -DoOverlapCheckForTextEntities              *
     * -ExplodeDimensionEntity                     *
     * -DisposeObjectCollection                    *
     * -UpdateBaseComponentArrayForDimensions      *
     * -ResetDimTextPosition                       *
     * -AddBumperSpaceToSides                      *
     * -AddBumperSpaceForDimTxt                    *
     * * * * * * * * * * * * * * * * * * * * * * * */
    public partial class WhiteSpaceManager : ControlledService
    {
        #region Private Methods

        /// <summary>
        /// For 2D components with a skewed dimension, searches for a dimension text position
        /// that's close to the text's current position.
        /// </summary>
        /// <param name="dim">The dimension object</param>
        /// <param name="parentEnt">The dimension entity participating in this search</param>
        /// <param name="dataCache">Objects that represent the dimension text position data</param>
        /// <returns>Whether or not a better position was found</returns>
        bool PseudoZoneSearchFor2DSkewDimTxt(Component dim, Entity parentEnt, WSDimTxtDataCache dataCache)
        {
            Dimension compAsDim = dim as Dimension;
            bool bUseNewCode = compAsDim != null && compAsDim.RibbonPlane.bZeroOffset;
            
            Autodesk.AutoCAD.DatabaseServices.Dimension parentEntAsDim = parentEnt as Autodesk.AutoCAD.DatabaseServices.Dimension;
            // Only zero-offset ribbon planes use this search; the other case goes to
            // PseudoZoneSearchForDimTxt.
            if (!bUseNewCode || parentEntAsDim == null || compAsDim == null)
                return false;

            bool bFoundGoodPosition = false;
            
            int attempts = 10;
            
            double extentHalfLength = compAsDim.DimensionLineLength / 2.0;

            double dimLineAngle = compAsDim.GetDimlineAngle(_viewXform);
            double dimLineFlip = dimLineAngle + Math.PI;
            double ribbonAngle = compAsDim.GetRibbonAngle2D(_viewXform);
            
            // approximate dimension height (+ vertical spacing)
            double dimArrowRadius = MagicNumberInImperial(0.0725);
            // Without current text data the offset uses the bumper distance, so the radius becomes
            // the bumper distance in imperial units.
            dimArrowRadius += dataCache.GetCurWSDimData() == null ? MagicNumberInImperial(_bumperDistance - dimArrowRadius) : dataCache.GetCurWSDimData().DimTextHeight/2.0;

            // The search starts beside the current text position, shifted across along the ribbon
            // angle.
            Point3d newSearchStart = parentEntAsDim.TextPosition + new Vector3d(dimArrowRadius * Math.Cos(ribbonAngle), dimArrowRadius * Math.Sin(ribbonAngle), 0.0);
            double searchProfileRadius = Model.Dimensions.StackingDistance / 10.0;            //sub-matrix search radius (not for the sub-matrix overall but for positions inside each sub-matrix)
            
            Vector3d diagVector = new Vector3d(searchProfileRadius * Math.Cos(ribbonAngle), searchProfileRadius * Math.Sin(ribbonAngle), 0.0);

            // allow dim text's parent graphical component to move individually
            for (int ii = 0; ii < attempts; ++ii)
            {
                // along dimension line
                for (double r = 0; r < extentHalfLength; r += MagicNumberInImperial(0.01))
                {
                    // on either side of dimension line
                    if (TryNewDimTextPosition(dim, parentEntAsDim, newSearchStart, GetNewTextPosition(newSearchStart, r, dimLineAngle), dataCache,
                        false, false))
                    {
                        // The first acceptable position on either side wins, so positions near the
                        // start are preferred.
                        return true;
                    }
                    if (TryNewDimTextPosition(dim, parentEntAsDim, newSearchStart, GetNewTextPosition(newSearchStart, r, dimLineFlip), dataCache,
                        false, false))
                    {
                        return true;
                    }
                }
                // Each attempt moves the whole row one step further out along the ribbon angle,
                // ten rows in all.
                newSearchStart += diagVector;
            }
            return bFoundGoodPosition;
        }

        /// <summary>
        /// Searches for a better position for the dimension text only if the dimension line does not have a zero offset.
        /// 
        /// Rationale:
        /// When a dimension line is offset from the graphical component it dimensions,
        /// the saved position of the dimension line does not change. (see baseline setups)
        /// </summary>
        /// <param name="dim">dimension object that represents dimension line attributes/positionings</param>
        /// <param name="parentEnt"></param>
        /// <param name="dataCache">An object that represents the current dimension text</param>
        /// <returns></returns>
        bool PseudoZoneSearchForDimTxt(Component dim, Entity parentEnt, WSDimTxtDataCache dataCache)
        {
            Dimension compAsDim = dim as Dimension;
            bool bUseNewCode = compAsDim != null && compAsDim.RibbonPlane.bZeroOffset;

            Autodesk.AutoCAD.DatabaseServices.Dimension parentEntAsDim = parentEnt as Autodesk.AutoCAD.DatabaseServices.Dimension;
            // This search runs only when the ribbon plane is not zero offset; the 2D skew search
            // covers the other case.
            if (bUseNewCode || parentEntAsDim == null || compAsDim == null)
                return false;

            double theta = 0.0, theta2 = 0.0, compAngle = 0.0;
            if (compAsDim != null)
            {
                theta = compAsDim.GetDimlineAngle(_viewXform);
                compAngle = compAsDim.GetExtensionlineAngle(_viewXform);
            }
            Point3d extendedLineCenter = dataCache.GetCurDimLineMidPoint();

            // approximate floating point decimal that will represent the incremented distance between sub-matrices
            double searchProfileRadius = Model.Dimensions.StackingDistance / 10.0;

            // calculated along the ribbon angle of the component        
            Vector3d diagVector = new Vector3d(searchProfileRadius * Math.Cos(compAngle), searchProfileRadius * Math.Sin(compAngle), 0.0);

            LineSegment3d firstSearchDirection = new LineSegment3d(extendedLineCenter, new Vector3d(MagicNumberInImperial(1.0/8.0) * Math.Cos(compAngle), MagicNumberInImperial(1.0/8.0) * Math.Sin(compAngle), 0.0));
            // the search space begins at the end of this segment
            Point3d newSearchStart = firstSearchDirection.EndPoint;

            double searchProfileLength = 0.0;
            // When the text is longer than the line the whole text length is searched and the
            // start moves two more steps outward.
            if (dataCache.GetCurDimTxtLength() > dataCache.GetCurDimLineLength())
            {
                searchProfileLength = dataCache.GetCurDimTxtLength();
                // Due to MTEXT baseline processing, this extra needs to be added
                newSearchStart += diagVector * 2.0;
            }
            else
            {
                searchProfileLength = dataCache.GetCurDimLineLength()/2.0;
            }
            // number of sub-matrices
            int attempts = Convert.ToInt32(Math.Ceiling(Model.Dimensions.StackingDistance * 2 / searchProfileRadius));

            // The opposite direction along the dimension line, kept within 0..2pi.
            theta2 = (theta < Math.PI) ? theta + Math.PI : theta - Math.PI;
            // dimension line (not ext lines) angle, shouldn't be skewed greater than the dimension line itself.
            bool bSkipFirst = dataCache.IsSkipDirection(extendedLineCenter, theta) && dataCache.IsDimTxtLongerThanDimLine();
            bool bSkipSecond = dataCache.IsSkipDirection(extendedLineCenter, theta2) && dataCache.IsDimTxtLongerThanDimLine();

            // allow dim text's parent graphical component to move individually
            for (int ii = 0; ii < attempts; ++ii)
            {
                // along dimension line till the dim line's midpoint
                for (double r = 0; r < searchProfileLength; r += MagicNumberInImperial(1.0 / 100.0))
                {
                    // it makes no sense to keep searching beyond the center
                    if (dataCache.HasCandidatePosition() && dataCache.GetCurMinDistance() < newSearchStart.DistanceTo(firstSearchDirection.EndPoint))
                        break;

                    // on either side of dimension line
                    Point3d newPos1 = GetNewTextPosition(newSearchStart, r, theta);
                    Point3d newPos2 = GetNewTextPosition(newSearchStart, r, theta2);
                    // Both candidates farther than the best found so far cannot improve it and are
                    // skipped.
                    if (dataCache.HasCandidatePosition() && dataCache.GetCurMinDistance() < newPos1.DistanceTo(firstSearchDirection.EndPoint) &&
                        dataCache.GetCurMinDistance() < newPos2.DistanceTo(firstSearchDirection.EndPoint))
                    {
                        continue;
                    }
                    if (!bSkipFirst)
                    { 
                        // Here results are not checked; the cache collects candidates and the
                        // closest is applied after the loops.
                        TryNewDimTextPosition(parentEntAsDim, firstSearchDirection.EndPoint, newPos1, dataCache, true);
                    }
                    if (!bSkipSecond)
                    { 
                        TryNewDimTextPosition(parentEntAsDim, firstSearchDirection.EndPoint, newPos2, dataCache, true);
                    }
                }
                newSearchStart += diagVector;
            }
           
            firstSearchDirection.Dispose();

            if (dataCache.HasCandidatePosition())
            {
                Point3d bestPosition = dataCache.GetBestCandidatePosition();             
                // The dimension is regenerated at the best spot so the exploded pieces reflect the
                // new text position.
                parentEntAsDim.TextPosition = bestPosition;
                parentEntAsDim.GenerateLayout();

                DBObjectCollection newColl = null;

                ArrayList compTypeArray = null;
                BitArray nonTextEntitiesArray = null;
                BitArray leaderEntitiesArray = null;
                ExplodeDimensionEntity(parentEntAsDim, ref newColl, ref compTypeArray, ref nonTextEntitiesArray, ref leaderEntitiesArray, dataCache);
                
                // Without exploded pieces the white space cannot be updated, so the search reports
                // failure even with a candidate.
                if (newColl == null || compTypeArray == null || nonTextEntitiesArray == null)
                {
                    return false;
                }

                Point3dCollection textBounds = null;
                DoOverlapCheckForTextEntities(newColl, ref textBounds, dataCache, true);
                AddDimTextEntitiesToWhiteSpace(dim, newColl, textBounds, compTypeArray, nonTextEntitiesArray, leaderEntitiesArray);

                // update dimension text position in dimension object
                compAsDim.TextPosition = bestPosition.TransformBy(_viewXform.Inverse());
                compAsDim.TextPositionOverride = true;
                
                // The exploded pieces are only needed for the white space update and are disposed
                // here.
                DisposeObjectCollection(newColl);
            }
            if (!dataCache.HasCandidatePosition())
                return false;

            return true;
        }

        bool TryFindBestDimensionTextPosition(Component dim, Entity parentEnt, WSDimTxtDataCache dataCache)
        {
            if (dim == null)
                throw new ArgumentNullException("dim");

            if (parentEnt == null)
                throw new ArgumentNullException("parentEnt");

            // Angular dimensions are not searched here and always report no position found.
            AngDimension compAsAngDim = dim as AngDimension;
            if (compAsAngDim != null)
                return false;

            Autodesk.AutoCAD.DatabaseServices.Dimension parentEntAsDim = parentEnt as Autodesk.AutoCAD.DatabaseServices.Dimension;
            if (parentEntAsDim == null)
                return false;

            bool bFoundGoodPosition = false;
            Dimension compAsDim = dim as Dimension;
            double theta = 0.0, compAngle = 0.0;
            if (compAsDim != null)
            {
                theta = compAsDim.GetDimlineAngle(_viewXform);
                compAngle = compAsDim.GetExtensionlineAngle(_viewXform);
            }
            Point3d extendedLineCenter = dataCache.GetCurDimLineMidPoint();

            // caculate a vector to dimension line extension. Note this is done along the compAngle
            compAngle = (compAngle > Math.PI && !Util.IsAngleApproxEqualTo(theta, Math.PI / 2) && !Util.IsAngleApproxEqualTo(theta, 3.0 * Math.PI / 2.0))
                ? compAngle - Math.PI
                : compAngle;
            // For a vertical dimension line the flip applies instead to angles outside
            // pi/2..3pi/2, so the offset stays on the left half-plane.
            compAngle = (compAngle > 3 * Math.PI / 2.0 || compAngle < Math.PI / 2.0) && (Util.IsAngleApproxEqualTo(theta, Math.PI / 2) || Util.IsAngleApproxEqualTo(theta, 3.0 * Math.PI / 2.0))
                ? compAngle - Math.PI
                : compAngle;

            // the search space begins at the end of this segment
            double textRadius = dataCache.GetCurDimTxtHeight() / 2.0;
            // The start point sits half the text height plus a small gap off the dimension line
            // midpoint, so text does not sit on the line.
            LineSegment3d firstSearchDirection =
                new LineSegment3d(extendedLineCenter,
                    new Vector3d((textRadius + MagicNumberInImperial(0.045)) * Math.Cos(compAngle), (textRadius + MagicNumberInImperial(0.045)) * Math.Sin(compAngle), 0.0));

            Point3d newDimTxtBottomLeft = firstSearchDirection.EndPoint;
            
            double theta2 = theta + Math.PI;
            // dimension line (not ext lines) angle, shouldn't be skewed greater than the dimension line itself.
            bool bSkipFirst = dataCache.IsSkipDirection(extendedLineCenter, theta) && dataCache.IsDimTxtLongerThanDimLine();
            bool bSkipSecond = dataCache.IsSkipDirection(extendedLineCenter, theta2) && dataCache.IsDimTxtLongerThanDimLine();

            // the search space
            double searchProfileLength;
            // Despite its name this holds the full dimension line length.
            double dimArrowHalfLength = dataCache.GetCurDimLineLength();
            double dimTextLength = dataCache.GetCurDimTxtLength();

            //the dimension text width must not be greater than the dimension line length, dimension line extentions need another procedure
            if (dimTextLength > dimArrowHalfLength && !dataCache.IsDimlineAndDimTxtLengthApproxEqual(dimArrowHalfLength, dimTextLength))
            {
                firstSearchDirection.Dispose();
                return false;
            }
            // Slack on each side, e.g. line 1.0 and text 0.6 give a range of 0.2 searched in steps
            // of 0.01.
            searchProfileLength = Math.Abs((dimArrowHalfLength - dimTextLength) / 2.0);

            //allow dim text's parent graphical component to move individually
            for (double r = 0; r < searchProfileLength; r += MagicNumberInImperial(1.0 / 100.0))
            {
                if (!bSkipFirst)
                {
                    bFoundGoodPosition = TryNewDimTextPosition(dim, parentEntAsDim, newDimTxtBottomLeft, GetNewTextPosition(newDimTxtBottomLeft, r, theta), dataCache, false, false);
                    if (bFoundGoodPosition)
                        break;
                }
                if (!bSkipSecond)
                {
                    bFoundGoodPosition = TryNewDimTextPosition(dim, parentEntAsDim, newDimTxtBottomLeft, GetNewTextPosition(newDimTxtBottomLeft, r, theta2), dataCache, false, false);
                    if (bFoundGoodPosition)
                        break;
                }
            }

            firstSearchDirection.Dispose();

            // On failure the text is left at the unshifted start point so later passes start from
            // a known spot.
            if (!bFoundGoodPosition)
            {
                parentEntAsDim.TextPosition = newDimTxtBottomLeft;
                _log.MessageFormat(LogLevel.Debug,
                    "Warning: Failed to find a positon for dimension text in TryFindBestDimensionTextPosition(), Text pos: {0}",
                    newDimTxtBottomLeft.ToString());
                return false;
            }
            return true;
        }

        public void LogDimTxtStatistics(WSDimTxtDataCache dataCache)
        {
            // Statistics are written only at detail level 2 or above.
            if (Controller.Config.Settings.LayoutOptimization.
                AnnotationOptimization.LogDetails >= 2)
            {
                _log.Message(LogLevel.Debug, string.Format("====================================Dimension Text {0} time(s) of searching=================================="
                , dataCache.NumTry+1));
                _log.Message(LogLevel.Debug, string.Format("Dimension text placement statistics "));
                _log.Message(LogLevel.Debug, string.Format("Total severity: {0};",
                                                          dataCache.MeanSeverity));

                _log.Message(LogLevel.Debug, string.Format("====================================End of Dimension Text================================="));
            }
        }

        public void LogDimLineStatistics(WSDimTxtDataCache dataCache)
        {
            if (Controller.Config.Settings.LayoutOptimization.
                AnnotationOptimization.LogDetails >= 2)
            {
                _log.Message(LogLevel.Debug, string.Format("====================================Dimension Lines=================================="));
                _log.Message(LogLevel.Debug, string.Format("Dimension lines statistics "));
                _log.Message(LogLevel.Debug, string.Format("{0} dimensions in the drawing,",
                                                          dataCache.DimCount));
                // The per-kind breakdown is printed only when there is at least one intersection,
                // and zero counts are left out.
                if (dataCache.DimLinesIntersections.AggregateCount > 0)
                {
                    if (dataCache.DimLinesIntersections.Components > 0)
                    {
                        _log.Message(LogLevel.Debug, string.Format("   Components : {0};",
                                                               dataCache.DimLinesIntersections.Components));
                    }
                    if (dataCache.DimLinesIntersections.Mainlines > 0)
                    {
                        _log.Message(LogLevel.Debug, string.Format("   Main Lines : {0};",
                                                               dataCache.DimLinesIntersections.Mainlines));
                    }
                    if (dataCache.DimLinesIntersections.Extlines > 0)
                    {
                        _log.Message(LogLevel.Debug, string.Format("   Extension Lines : {0};",
                                                               dataCache.DimLinesIntersections.Extlines));
                    }
                    _log.Message(LogLevel.Debug, string.Format("Total intersection : {0};",
                                                           dataCache.DimLinesIntersections.AggregateCount));
                }

                _log.Message(LogLevel.Debug, string.Format("Mean intial layout severity: {0}", 
                    dataCache.MeanDimLinesSeverity));
                _log.Message(LogLevel.Debug, string.Format("====================================End of Dimension Lines================================="));
            }
        }

        bool DoOverlapCheckForTextEntities(DBObjectCollection coll, ref Point3dCollection textBounds,
            WSDimTxtDataCache dataCache, bool failedInitialPosition = false)
        {
            if (coll == null)
            {
                throw new ArgumentNullException("coll");
            }

            int count = 0;
            bool bOverlapCheckForCandidatePos = true;
            foreach (DBObject dbObj in coll)
            {
                // check for MTEXT objects
                MText dbMTextObj = dbObj as MText;

                // Only MText pieces give text bounds; with several, the last one's bounds are
                // returned.
                if (dbMTextObj != null)
                {
                    // get the mtext's polygon
                    textBounds = GetMTextPolygon(dbMTextObj);

                    // this is an optimization decision, note that because a parent
                    // component was detected to overlap and needs a new grid-based position,
                    // we don't need to be too accurate with DimText bounds. Also,
                    // note that the dimension text bounding box is rotated already.
                    if (failedInitialPosition)
                    {
                        // After a failed initial position a quarter bumper is enough, trading
                        // accuracy for speed.
                        textBounds = AddBumperSpaceToSides(textBounds, _bumperDistance / 4.0);
                    }

                    // note that the sequence inside a polygon is screwed up, because
                    // sorting is necessary (X0, Y0, X1, Y1)
                    SwapTxtBounds(textBounds);

                    // Once one text piece fails, later pieces are not checked and the result stays
                    // false.
                    if (bOverlapCheckForCandidatePos)
                    {
                        // Mode 2 is used when the text and line lengths are nearly equal, else 0;
                        // after a failed initial position the bullseye mode is used instead.
                        int skipMode = dataCache.IsDimlineAndDimTxtLengthApproxEqual() ? 2 : 0;
                        var bullseyeMode = 2;
                        WSDimTxtData data = null;
                        if ((data = dataCache.GetCurWSDimData()) != null)
                        {
                            // 2 by default, 26 if the dimension text data has skipped a direction
                            bullseyeMode = data.HasSkippedADirection
                                                ? 26
                                                : bullseyeMode;
                        }
                        bOverlapCheckForCandidatePos =
                            IsSpaceAvailable(textBounds, failedInitialPosition ? bullseyeMode : skipMode);
                    }
                }

                count++;
            }
            // if somehow data becomes null, set it to an empty point array
            if (textBounds == null)
            {
                // Callers always get a non-null collection, empty when no MText was found.
                textBounds = new Point3dCollection();
            }
            return bOverlapCheckForCandidatePos;
        }

        static void ExplodeDimensionEntity(Entity dimEnt, ref DBObjectCollection coll, ref DBobjInfo dbobjInfo, WSDimTxtDataCache dataCache)
        {
            ExplodeDimensionEntity(dimEnt, ref coll, 
                ref dbobjInfo.compTypeArray,
                ref dbobjInfo.nonTextEntitiesArray, 
                ref dbobjInfo.leaderEntitiesArray, dataCache);
        }

        static void ExplodeDimensionEntity(Entity dimEnt, ref DBObjectCollection coll, 
            ref ArrayList compTypeArray,
            ref BitArray nonTextEntitiesArray,
            ref BitArray leaderEntitiesArray, WSDimTxtDataCache dataCache)
        {
            if (dimEnt == null)
                return;

            // now use the dimension coordinates and see.
            coll = new DBObjectCollection();
            // Entities that cannot be exploded are classified as a single piece.
            if (Util.IsEntityExplodable(dimEnt))
            {
                dimEnt.Explode(coll);
            }
            else
            {
                coll.Add(dimEnt);
            }
            
            // Insert dimension coordinate data into dimTextData
            UpdateBaseComponentArrayForDimensions(ref compTypeArray, coll, ref nonTextEntitiesArray, ref leaderEntitiesArray, dataCache);
            
            // add the new dimension entities to the cache
            dataCache.UpdateDimData(coll);
        }

        static void DisposeObjectCollection(DBObjectCollection coll)
        {
            if (coll == null)
                return;
            // Every exploded piece is disposed as well as the collection, so callers must not use
            // them afterwards.
            foreach (DBObject dbObj in coll)
            {
                dbObj.Dispose();
            }
            coll.Dispose();
        }

        static void UpdateBaseComponentArrayForDimensions(DBObjectCollection coll, ref DBobjInfo dbobjInfo, WSDimTxtDataCache dataCache)
        {
            UpdateBaseComponentArrayForDimensions(ref dbobjInfo.compTypeArray, coll, ref dbobjInfo.nonTextEntitiesArray, ref dbobjInfo.leaderEntitiesArray, dataCache);
        }

        static void UpdateBaseComponentArrayForDimensions(ref ArrayList compTypeArray, DBObjectCollection coll, ref BitArray nonTextEntitiesArray, ref BitArray LeaderEntitiesArray, WSDimTxtDataCache dataCache)
        {
            // Both outputs are cleared first so an empty or null collection leaves callers with
            // null arrays; the leader array is not cleared and keeps its old value in that case.
            compTypeArray = null;
            nonTextEntitiesArray = null;
            if (coll == null || coll.Count == 0)
            {
                return;
            }
            // Every array is sized to coll.Count and indexed in the same order as coll, so indices
            // must stay aligned with the exploded collection.
            compTypeArray = new ArrayList();
            for (int i = 0; i < coll.Count; ++i)
            {
                // default to none
                compTypeArray.Add(WSGridComponentType.None);
            }
            // create an array stacking arrows aside from the white space function
            nonTextEntitiesArray = new BitArray(coll.Count);
            // set all entities to true
            nonTextEntitiesArray.SetAll(true);

            LeaderEntitiesArray = new BitArray(coll.Count);
            LeaderEntitiesArray.SetAll(false);

            // Solids are gathered first because each line and arc is classified by how it meets
            // them.
            DBObjectCollection solidsCol = new DBObjectCollection();
            // gather up all Solid entities in dimension
            foreach (DBObject dbObj in coll)
            {
                Solid Solid = dbObj as Solid;
                if (Solid != null)
                {
                    solidsCol.Add(Solid);
                }
            }

            int count = 0;
            // this tells the component class what the component semantics on a dimension
            foreach (DBObject dbObj in coll)
            {
                Line dimLine = dbObj as Line;
                MText mtextDBObj = dbObj as MText;
                Solid dimSolid = dbObj as Solid;
                Arc dimArc = dbObj as Arc;

                if (mtextDBObj != null)
                {
                    compTypeArray[count] = WSGridComponentType.Annotation;
                    nonTextEntitiesArray[count] = false;
                }
                else if (dimLine != null || dimArc != null)
                {
                    Curve c = dbObj as Curve;

                    // if there is at least one hit, then the line is not an extension line
                    bool bIsNOTExtLine = false;

                    // iterate through all solids
                    int recordNum = 0;
                    Point3dCollection hits = new Point3dCollection();

                    foreach (Solid dbSolid in solidsCol)
                    {
                        // note that there can be several of those solids
                        if (hits != null)
                            hits.Clear();

                        dbSolid.IntersectWith(
                                c, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero
                            );

                        // if it's a solid
                        if (hits.Count == 1)
                        {
                            ++recordNum;
                            if (Util.FuzzyZero(hits[0].DistanceTo(c.StartPoint))
                                || Util.FuzzyZero(hits[0].DistanceTo(c.EndPoint)))
                            {
                                compTypeArray[count] = WSGridComponentType.DimMainLine;
                            }
                            else
                            {
                                compTypeArray[count] = WSGridComponentType.DimExtensionLine;
                            }
                        }

                        // Any hit, even two or more, rules out the leader label below.
                        if (hits.Count > 0)
                            bIsNOTExtLine = true;
                    }

                    // A curve no solid touches, or an arc touching exactly one solid, is a leader;
                    // this overrides any main or extension label set in the loop above.
                    if (!bIsNOTExtLine || (recordNum == 1 && dimArc != null))
                    {
                        LeaderEntitiesArray[count] = true;
                        compTypeArray[count] = WSGridComponentType.Leader;
                    }

                    if (hits != null)
                        hits.Dispose();
                }
                else if (dimSolid != null)
                {
                    // This is the case of arrows and dots in stacking
                    compTypeArray[count] = WSGridComponentType.DimExtensionLine;
                    // Solids keep the nonText bit set by SetAll; only MText clears it.
                    nonTextEntitiesArray[count] = true;
                }
                count++;
            }

            List<Line> mainLines = new List<Line>();
            List<int> mainLinesIndices = new List<int>();
            List<Line> extLines = new List<Line>();
            for (int ii = 0; ii < coll.Count; ++ii)
            {
                Line l = coll[ii] as Line;
                if (l == null)
                    continue;
                if ((WSGridComponentType)compTypeArray[ii] == WSGridComponentType.DimMainLine)
                {
                    mainLines.Add(l);
                    mainLinesIndices.Add(ii);
                }
                else if ((WSGridComponentType)compTypeArray[ii] == WSGridComponentType.DimExtensionLine)
                {
                    extLines.Add(l);
                }
            }

            // The leader test only runs with exactly two extension lines and more than one main
            // line; other shapes keep their first classification.
            if (extLines.Count == 2 && mainLines.Count > 1)
            {
                Line ext1 = extLines[0];
                Line ext2 = extLines[1];
                for (int jj = 0; jj < mainLines.Count; ++jj)
                {
                    Line main = mainLines[jj];
                    Point3dCollection i1 = new Point3dCollection();
                    main.IntersectWith(ext1, Intersect.ExtendBoth, i1, IntPtr.Zero, IntPtr.Zero);
                    if (i1.Count != 1)
                    {
                        i1.Dispose();
                        continue;
                    }
                    Point3dCollection i2 = new Point3dCollection();
                    main.IntersectWith(ext2, Intersect.ExtendBoth, i2, IntPtr.Zero, IntPtr.Zero);
                    if (i2.Count != 1)
                    {
                        i2.Dispose();
                        continue;
                    }

                    // The midpoint is the average of start and end; adding EndPoint as a vector
                    // then halving gives it, e.g. (0,0) and (4,2) give (2,1).
                    Point3d midpoint = (main.StartPoint + main.EndPoint.GetAsVector()) / 2.0;
                    Vector3d inter1 = midpoint.GetVectorTo(i1[0]);
                    Vector3d inter2 = midpoint.GetVectorTo(i2[0]);
                    // Both extension-line crossings on the same side of the main line's midpoint
                    // mean the segment lies outside the extensions, so it is a leader rather than
                    // a main line; a zero vector means a crossing at the midpoint and is not
                    // treated as a leader.
                    if (!inter1.IsZeroLength() && !inter2.IsZeroLength() && Util.IsApproxCodirectionalTo(inter1, inter2))
                    {
                        int i = mainLinesIndices[jj];
                        LeaderEntitiesArray[i] = true;
                        compTypeArray[i] = WSGridComponentType.Leader;
                    }
                    i1.Dispose();
                    i2.Dispose();
                }
            }

            if (solidsCol != null)
                solidsCol.Dispose();

            // pass the entity classification on to the cache
            DBobjInfo dbobjs = new DBobjInfo();
            // The classification is handed to the cache after the leader pass so the cache sees
            // the final labels.
            dbobjs.compTypeArray = compTypeArray;
            dbobjs.leaderEntitiesArray = LeaderEntitiesArray;
            dbobjs.nonTextEntitiesArray = nonTextEntitiesArray;
            dataCache.UpdateDimData(dbobjs);
        }

        /// <summary>
        /// Resets the dimension text position to the default value.
        /// 
        /// Note that the text is automatically reset to a position such that it is aligned to the dimension line, hence
        /// the original location gets reset.
        /// </summary>
        /// <param name="ent">dimension entity</param>
        /// <param name="dataCache"> </param>
        static void ResetDimTextPosition(Entity ent, WSDimTxtDataCache dataCache)
        {
            Autodesk.AutoCAD.DatabaseServices.Dimension entAsDim = ent as Autodesk.AutoCAD.DatabaseServices.Dimension;
            if (entAsDim == null)
                return;
            
            // get data for ent
            WSDimTxtData data;
            if ((data = dataCache.GetCurWSDimData()) == null)
                return;

            // Without cached data for the current dimension the position is left unchanged.
            entAsDim.TextPosition = data.DefaultTextPosition;
            entAsDim.GenerateLayout();
        }

        static Point3dCollection AddBumperSpaceToSides(Point3dCollection bounds, double bumper)
        {
            // Only four-corner bounds are widened; anything else is returned untouched.
            if (bounds == null || bounds.Count != 4)
                return bounds;

            Vector2d vec = new Vector2d(
                bounds[1].X - bounds[0].X, 
                bounds[1].Y - bounds[0].Y);

            // the left edge
            bounds[0] += new Vector3d(-Math.Cos(vec.Angle) * bumper, -Math.Sin(vec.Angle) * bumper, 0.0);
            // Corners 0 and 1 are pushed apart along their shared edge by the bumper on each end,
            // so that edge grows by twice the bumper.
            bounds[1] += new Vector3d(Math.Cos(vec.Angle) * bumper, Math.Sin(vec.Angle) * bumper, 0.0);

            vec = new Vector2d(
               bounds[3].X - bounds[2].X,
               bounds[3].Y - bounds[2].Y);
            // the right edge
            bounds[2] += new Vector3d(-Math.Cos(vec.Angle) * bumper, -Math.Sin(vec.Angle) * bumper, 0.0);
            // Corners 2 and 3 are widened the same way along their own edge direction.
            bounds[3] += new Vector3d(Math.Cos(vec.Angle) * bumper, Math.Sin(vec.Angle) * bumper, 0.0);

            return bounds;
        }

        Point3dCollection AddBumperSpaceForDimTxt(Point3dCollection bounds)
        {
            // The default margin is half the bumper distance.
            return AddBumperSpaceForDimTxt(bounds, _bumperDistance / 2.0);
        }
        
        /// <summary>
        /// Bigger dim text
        /// </summary>
        /// <param name="bounds"></param>
        /// <param name="bumper"></param>
        /// <returns></returns>
        static Point3dCollection AddBumperSpaceForDimTxt(Point3dCollection bounds, double bumper)
        {
            // swap Y positions of the collection in order to pass it to the ExtrudeConvexPolygon function
            Point3d sw = bounds[2];
            // Corners 2 and 3 are swapped so the points go round the polygon in order for the
            // extrusion, then swapped back to keep the caller's ordering.
            bounds[2] = bounds[3];
            bounds[3] = sw;

            bounds = WSRep.ExtrudeConvexPolygon(bounds, bumper);

            // swap back the Y positions of the collection and return the bumped dimension
            sw = bounds[2];
            bounds[2] = bounds[3];
            bounds[3] = sw;

            return bounds;
        }

        #endregion
    }
}
