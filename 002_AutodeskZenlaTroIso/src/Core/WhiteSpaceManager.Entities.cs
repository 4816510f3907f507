/*
 * Records drawing geometry as occupied cells in the white-space grid held in _wsm, which
 * IsSpaceAvailable later queries. Entities are exploded when possible and routed by kind: DBText
 * becomes its extents box, MText the four sides of its bounding box, lines and polylines a chain
 * of straight chords, and anything else its extents rectangle. The dimension helpers walk a
 * dimension's exploded pieces in step with parallel per-piece arrays (component type, leader flag,
 * non-text flag) indexed by one shared counter. They sum the results of FindGridLineIntersections
 * into WSIntersections. AppendEntities separately writes finished entities into model space within
 * one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.Collections;




using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;



using QuikGraph;


using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;



namespace Autodesk.ZenlaTro.Iso.Core
{
    public partial class WhiteSpaceManager : ControlledService
    {
        /// <summary>
        /// Returns the MText's four bounding points in the order upper-left, upper-right,
        /// lower-left, lower-right, adjusted for slanted text. For each exploded DBText with a
        /// nonzero Oblique, the left and right edges are tilted to the slant direction, and the
        /// upper-left and lower-right corners move to where those tilted edges meet the top and
        /// bottom lines. The collection is rebuilt after each slanted piece, so a later slanted
        /// piece starts from the already adjusted corners.
        /// </summary>
        private static Point3dCollection GetMTextPolygon(MText text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            Point3dCollection ptColl = text.GetBoundingPoints(); // left-to-right, top-to-bottom

            DBObjectCollection subEntColl = new DBObjectCollection();
            text.Explode(subEntColl);

            foreach (DBObject dbobj in subEntColl)
            {
                DBText dbtext = dbobj as DBText;
                if (dbtext != null)
                {
                    // Upright pieces keep the plain box. The piece is disposed here because
                    // continue skips the disposal at the end of the loop.
                    if (dbtext.Oblique == 0)
                    {
                        dbobj.Dispose();
                        continue;
                    }
                    // Oblique is folded into (-π, π], so 350° counts as -10°. The result is the
                    // direction of a slanted vertical stroke: rotation 0 with oblique 15° gives
                    // 75°, leaning right.
                    double reducedAngle = dbtext.Rotation + Math.PI / 2 - (dbtext.Oblique <= Math.PI ? dbtext.Oblique : dbtext.Oblique - 2 * Math.PI);

                    Point3d upperLeft = ptColl[0];
                    Point3d upperRight = ptColl[1];
                    Point3d lowerLeft = ptColl[2];
                    Point3d lowerRight = ptColl[3];
                    Line3d upperLine = new Line3d(ptColl[0], ptColl[1]);
                    Line3d lowerLine = new Line3d(ptColl[2], ptColl[3]);
                    // The left edge runs through the lower-left corner and the right edge through
                    // the upper-right corner. These two corners stay fixed, and the opposite two
                    // are moved.
                    Line3d leftLine = new Line3d(ptColl[2], new Vector3d(Math.Cos(reducedAngle), Math.Sin(reducedAngle), 0));
                    Line3d rightLine = new Line3d(ptColl[1], new Vector3d(Math.Cos(reducedAngle), Math.Sin(reducedAngle), 0));

                    Point3d[] ptArray;
                    ptArray = upperLine.IntersectWith(leftLine);
                    // IntersectWith returns an empty array for parallel lines, and the corner then
                    // stays as GetBoundingPoints gave it.
                    if (ptArray.Length != 0)
                        upperLeft = ptArray[0];

                    ptArray = lowerLine.IntersectWith(rightLine);
                    if (ptArray.Length != 0)
                        lowerRight = ptArray[0];

                    upperLine.Dispose();
                    lowerLine.Dispose();
                    leftLine.Dispose();
                    rightLine.Dispose();

                    // The same corner order is kept, so callers can still index corners 0 to 3.
                    ptColl.Clear();
                    ptColl.Add(upperLeft);
                    ptColl.Add(upperRight);
                    ptColl.Add(lowerLeft);
                    ptColl.Add(lowerRight);
                }
                dbobj.Dispose();
            }
            subEntColl.Dispose();

            return ptColl;
        }



        /// <summary>
        /// Swaps the last two points in place, turning upper-left, upper-right, lower-left,
        /// lower-right into an order that walks around the rectangle. Returns the same collection,
        /// or null when it does not hold exactly four points.
        /// </summary>
        private static Point3dCollection SwapTxtBounds(Point3dCollection bounds)
        {
            if (bounds.Count != 4)
                return null;
            Point3d tmp = bounds[2];
            bounds[2] = bounds[3];
            bounds[3] = tmp;
            return bounds;
        }

        /// <summary>
        /// Offsets textPos by distance r in direction angle (radians from the X axis) within the XY
        /// plane, and always gives Z = 0. Example: r = 2, angle = π/2 moves (5, 5) to about (5, 7).
        /// </summary>
        private static Point3d GetNewTextPosition(Point3d textPos, double r, double angle)
        {
            double x = r * Math.Cos(angle);
            double y = r * Math.Sin(angle);
            Vector3d vec = new Vector3d(x, y, 0);
            return new Point3d(textPos.X + vec.X, textPos.Y + vec.Y, 0);
        }


        /// <summary>
        /// Treats val as inches. It is returned unchanged for imperial coordinates and multiplied
        /// by 25.4 for metric ones, so 0.5 becomes 12.7.
        /// </summary>
        private double MagicNumberInImperial(double val)
        {
            double mmPerInch = 25.4;
            if (!Model.Units.Coordinates.IsMetric)//imperial
                return val;
            return mmPerInch * val;
        }
        /// <summary>
        /// Records the leader and arrowhead pieces of an exploded dimension plus its text box. The
        /// nth object of coll is described by index n of compTypeArray and both bit arrays, so each
        /// must have at least as many entries as coll. Leader lines and arcs use their own
        /// component type. Flagged non-text Solids go in as DimMainLine extents with width and
        /// height scaled by 1.5 from the minimum corner. All other objects only advance the
        /// counter.
        /// </summary>
        private void AddDimTextEntitiesToWhiteSpace(Component dim, DBObjectCollection coll, Point3dCollection textBounds, ArrayList compTypeArray, BitArray nonTextEntitiesArray, BitArray leaderEntitiesArray)
        {
            if (coll == null)
                throw new ArgumentNullException("coll");
            if (textBounds == null)
                throw new ArgumentNullException("textBounds");
            int EntId = 0;
            foreach (DBObject dbobj in coll)
            {
                if (leaderEntitiesArray[EntId])
                {
                    WSGridComponentType compType = (WSGridComponentType)compTypeArray[EntId];
                    ComponentGridCell cell = new ComponentGridCell(dim, compType);
                    Line line = dbobj as Line;
                    Arc arc = dbobj as Arc;
                    if (line != null)
                    {
                        AddEntityToWhiteSpace(line.StartPoint, line.EndPoint, cell);
                    }
                    else if (arc != null)
                    {
                        AddEntityToWhiteSpace(arc, cell);
                    }
                }
                else if (nonTextEntitiesArray[EntId])
                {
                    Solid solid = dbobj as Solid;
                    if (solid != null)
                    {
                        AddEntityToWhiteSpace(solid, 1.5, new ComponentGridCell(dim, WSGridComponentType.DimMainLine));
                    }
                }
                EntId++;
            }
            // The text box is added twice: the exact bounds as a DimMainLine cell, and a padded
            // copy as a bump-check cell for this component id. The padded copy is disposed when
            // the block ends.
            using (Point3dCollection tb = AddBumperSpaceForDimTxt(textBounds))
            {
                _wsm.AddEntity(textBounds, new ComponentGridCell(dim, WSGridComponentType.DimMainLine)); // add actual text borders
                _wsm.AddEntity(tb, new BaseCompBumpCheckGridCell(dim.CompId));
            }
        }

        private WSIntersections AddDimensionNonTextEntitiesToWhiteSpace(Component dim, DBObjectCollection coll, DBobjInfo dbobjInfo, WSDimTxtDataCache dataCache)
        {
            return AddDimensionNonTextEntitiesToWhiteSpace(dim, coll, dbobjInfo.compTypeArray, dbobjInfo.nonTextEntitiesArray, dbobjInfo.leaderEntitiesArray, dataCache);
        }

        /// <summary>
        /// Records every non-leader piece of an exploded dimension and sums the grid crossings they
        /// cause. Leader pieces are skipped but still advance EntId, keeping it aligned with the
        /// arrays. Text pieces are not boxed; only when there is more than one DimMainLine entry
        /// are their crossings measured and a midline drawn through them. Lines and polylines go in
        /// chord by chord with their type. Other entities go in as extents rectangles, with Solids
        /// forced to DimMainLine.
        /// </summary>
        private WSIntersections AddDimensionNonTextEntitiesToWhiteSpace(Component dim, DBObjectCollection coll, ArrayList compTypeArray, BitArray nonTextEntitiesArray, BitArray leaderEntitiesArray, WSDimTxtDataCache dataCache)
        {
            if (coll == null)
                throw new ArgumentNullException("coll");
            int EntId = 0;
            WSGridComponentType compType = WSGridComponentType.None;
            WSIntersections wsisecs = new WSIntersections();
            // Counts DimMainLine entries; for example, two main-line pieces are enough for text to
            // be measured below.
            int nMainLineCount = 0;
            for(int i = 0; i < compTypeArray.Count; i++)
            {
                if((WSGridComponentType)compTypeArray[i] == WSGridComponentType.DimMainLine)
                    nMainLineCount++;
            }
            foreach (DBObject dbobj in coll)
            {
                if (leaderEntitiesArray[EntId])
                {
                    EntId++;
                    continue;
                }
                // Pieces past the end of compTypeArray get None, which selects a
                // NoComponentGridCell.
                if (compTypeArray != null && EntId < compTypeArray.Count)
                    compType = (WSGridComponentType)compTypeArray[EntId];
                else
                    compType = WSGridComponentType.None;

                if (dbobj is DBText) // text components
                {
                    if (nMainLineCount > 1) // add WS for leader line...
                    {
                        DBText dbtext = dbobj as DBText;
                        wsisecs.Add(FindEntityIntersections(dim, dbtext,true));
                    }
                }
                else if (dbobj is MText) // text components
                {
                    if (nMainLineCount > 1) // add WS for leader line...
                    {
                        MText mtext = dbobj as MText;
                        wsisecs.Add(FindEntityIntersections(dim, mtext,true));
                    }
                }                
                else if (dbobj is Polyline || dbobj is Polyline3d || dbobj is Line) 
                {
                    GridCell cell;
                    if (compType != WSGridComponentType.None)
                        cell = new ComponentGridCell(dim, compType);
                    else
                        cell = new NoComponentGridCell();

                    WSIntersections currWSIntersecs = AddEntityToWhiteSpace((Curve)dbobj, cell);
                    // For extension lines, large crossing counts are dropped from the total. More
                    // than 10 component crossings stores this line as ExtensionLine on the cached
                    // current dimension data, when there is one, and zeroes Components. More than
                    // 10 extension-line crossings zeroes both Extlines and Mainlines.
                    if (compType == WSGridComponentType.DimExtensionLine)
                    {
                        if (currWSIntersecs.Components > 10)
                        {
                            WSDimTxtData tmpCurWSDimData = null;
                            if ((tmpCurWSDimData = dataCache.GetCurWSDimData()) != null)
                                tmpCurWSDimData.ExtensionLine = dbobj;
                            currWSIntersecs.Components = 0;
                        }
                        if (currWSIntersecs.Extlines > 10)
                        {
                            currWSIntersecs.Extlines = 0;
                            currWSIntersecs.Mainlines = 0;
                        }
                    }
                    wsisecs.Add(currWSIntersecs);
                }
                else if (dbobj is Entity)
                {
                    Entity ent = dbobj as Entity;
                    if (ent as Solid != null)
                    {
                        // This override lasts for the current piece only; the next piece reads its
                        // own array entry again.
                        compType = WSGridComponentType.DimMainLine;
                    }
                    GridCell cell;
                    if (compType != WSGridComponentType.None)
                        cell = new ComponentGridCell(dim, compType);
                    else
                        cell = new NoComponentGridCell();

                    wsisecs.Add(AddEntityToWhiteSpace(ent, 1, cell));
                }
                EntId++;
            }
            return wsisecs;
        }

        /// <summary>
        /// Records the entity and then disposes it, even when recording throws. The caller hands
        /// the entity over and must not use it afterwards.
        /// </summary>
        public bool AddEntityToWhiteSpaceAndDispose(Entity entity, bool bEntityAlreadyTransformed, GridCell cell)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");
            try
            {
                return AddEntityToWhiteSpace(entity, bEntityAlreadyTransformed, cell);
            }
            finally
            {
                entity.Dispose();
            }
        }

        /// <summary>
        /// Moves the entity into view space with _viewXform unless bEntityAlreadyTransformed is
        /// set, which is why write access is needed in that case; the caller's entity itself is
        /// changed. Explodable entities are split, and each piece is routed by kind, with other
        /// entities taken at unscaled extents. Every item in the collection is disposed afterwards,
        /// including the entity itself when it was not exploded. It always returns true, and
        /// crossing counts are discarded.
        /// </summary>
        private bool AddEntityToWhiteSpace(Entity ent, bool bEntityAlreadyTransformed, GridCell cell)
        {
            if (ent == null)
                throw new ArgumentNullException("ent");

            if (!ent.IsReadEnabled)
                throw new InvalidOperationException("Entity is not opened for read");

            if (!bEntityAlreadyTransformed && !ent.IsWriteEnabled)
                throw new InvalidOperationException("Entity must be opened for write to be transformed.");

            if (!bEntityAlreadyTransformed)
                ent.TransformBy(_viewXform);

            DBObjectCollection subEntColl = new DBObjectCollection();

            if (Util.IsEntityExplodable(ent))
                ent.Explode(subEntColl);
            else
                subEntColl.Add(ent);

            foreach (DBObject dbobj in subEntColl)
            {
                Entity subEnt = dbobj as Entity;

                MText mtext = dbobj as MText;
                DBText dbtext = dbobj as DBText;
                if (dbtext != null)
                    AddEntityToWhiteSpace(dbtext, cell);
                else if (mtext != null)
                    AddEntityToWhiteSpace(mtext, cell);
                else if (dbobj is Polyline || dbobj is Polyline3d || dbobj is Line)
                    AddEntityToWhiteSpace((Curve)dbobj, cell);
                else if (subEnt != null)
                    AddEntityToWhiteSpace(subEnt, 1, cell);
                dbobj.Dispose();
            }
            subEntColl.Dispose();

            return true;
        }

        /// <summary>
        /// Adds the four box sides flattened to the XY plane, walking upper-left, upper-right,
        /// lower-right, lower-left and back to the start. A result with other than four points adds
        /// nothing. It returns empty counts because nothing is measured.
        /// </summary>
        private WSIntersections AddEntityToWhiteSpace(MText text, GridCell cell)
        {
            if (text == null)
                throw new ArgumentNullException("text");

            Plane plane = new Plane(Point3d.Origin, Vector3d.ZAxis);
            Point3dCollection ptColl = text.GetBoundingPoints(); // left-to-right, top-to-bottom  
            if (ptColl.Count == 4)
            {
                _wsm.AddEntity(ptColl[0].Convert2d(plane), ptColl[1].Convert2d(plane), cell);
                _wsm.AddEntity(ptColl[1].Convert2d(plane), ptColl[3].Convert2d(plane), cell);
                _wsm.AddEntity(ptColl[3].Convert2d(plane), ptColl[2].Convert2d(plane), cell);
                _wsm.AddEntity(ptColl[2].Convert2d(plane), ptColl[0].Convert2d(plane), cell);
            }
            plane.Dispose();
            return new WSIntersections();
        }
        /// <summary>
        /// Measures grid crossings along the four sides of the MText box without recording them.
        /// When bFillMtextGap is set, it records one DimMainLine segment through a padded copy of
        /// the box. The segment runs from the midpoint of points 0 and 2 to that of points 1 and 3,
        /// which in the order built here are the left and right sides. Example: corners UL(0,2),
        /// UR(4,2), LL(0,0), LR(4,0) give a line from (0,1) to (4,1).
        /// </summary>
        private WSIntersections FindEntityIntersections(Component dim, MText text,bool bFillMtextGap)
        {
            if (text == null)
                throw new ArgumentNullException("mtext");
            WSIntersections wsisecs = new WSIntersections();
            using (Plane plane = new Plane(Point3d.Origin, Vector3d.ZAxis))
            {
                Point3dCollection ptColl = text.GetBoundingPoints();
                if (ptColl.Count == 4)
                {

                    Point2d upperLeft = ptColl[0].Convert2d(plane);
                    Point2d upperRight = ptColl[1].Convert2d(plane);
                    Point2d lowerLeft = ptColl[2].Convert2d(plane);
                    Point2d lowerRight = ptColl[3].Convert2d(plane);

                    wsisecs.Add(_wsm.FindGridLineIntersections(upperLeft, upperRight, 0));
                    wsisecs.Add(_wsm.FindGridLineIntersections(upperRight, lowerRight, 0));
                    wsisecs.Add(_wsm.FindGridLineIntersections(lowerRight, lowerLeft, 0));
                    wsisecs.Add(_wsm.FindGridLineIntersections(lowerLeft, upperLeft, 0));

                    if (bFillMtextGap)
                    {
                        Point3dCollection pbounds = new Point3dCollection();

                        pbounds.Add(new Point3d(upperLeft.X, upperLeft.Y, 0));
                        pbounds.Add(new Point3d(upperRight.X, upperRight.Y, 0));
                        pbounds.Add(new Point3d(lowerLeft.X, lowerLeft.Y, 0));
                        pbounds.Add(new Point3d(lowerRight.X, lowerRight.Y, 0));


                        pbounds = AddBumperSpaceForDimTxt(pbounds, _bumperDistance);

                        ComponentGridCell componentCell = new ComponentGridCell(dim, WSGridComponentType.DimMainLine);
                        _wsm.AddEntity(new Point2d((pbounds[0].X + pbounds[2].X) / 2, (pbounds[0].Y + pbounds[2].Y) / 2),
                                    new Point2d((pbounds[1].X + pbounds[3].X) / 2, (pbounds[1].Y + pbounds[3].Y) / 2),
                                    componentCell);
                    }
                }
            }
            return wsisecs;
        }

        /// <summary>
        /// Splits the curve into steps of one parameter unit from StartParam and records each step
        /// as a straight chord between its end points; the last chord ends at EndParam. A Line is
        /// always a single chord. A polyline's parameter advances one unit per vertex, so each
        /// segment, arcs included, becomes one chord. Example: parameters 0 to 2.5 give chords 0–1,
        /// 1–2 and 2–2.5. A null curve or an empty parameter range returns empty counts.
        /// </summary>
        private WSIntersections AddEntityToWhiteSpace(Curve crv, GridCell cell)
        {
            WSIntersections tmpich = new WSIntersections();

            if (crv == null)
                return tmpich;
            if (crv.StartParam == crv.EndParam)
                return tmpich;
            double start = crv.StartParam;

            bool bEnd = false;

            // Create the white space in line segments
            while (!bEnd)
            {
                double end = start + 1.0;

                // Snapping when end is within tolerance of EndParam avoids a near-zero extra chord
                // caused by rounding.
                if (end > crv.EndParam || Util.FuzzyZero(end - crv.EndParam) || crv is Line)
                {
                    end = crv.EndParam;
                    bEnd = true;
                }

                Point3d startPt = crv.GetPointAtParameter(start);
                Point3d endPt = crv.GetPointAtParameter(end);

                tmpich.Add(AddEntityToWhiteSpace(startPt, endPt, cell));
                start += 1.0;

            }
            return tmpich;
        }

        /// <summary>
        /// Drops Z from both points. Crossings are measured before the segment is added, so they
        /// reflect the grid as it stood before this segment.
        /// </summary>
        private WSIntersections AddEntityToWhiteSpace(Point3d point0, Point3d point1, GridCell cell)
        {
            Autodesk.AutoCAD.Geometry.Point2d pnt0 = new Autodesk.AutoCAD.Geometry.Point2d(point0.X, point0.Y);
            Autodesk.AutoCAD.Geometry.Point2d pnt1 = new Autodesk.AutoCAD.Geometry.Point2d(point1.X, point1.Y);

            WSIntersections tmpich = _wsm.FindGridLineIntersections(pnt0, pnt1, 0);
            _wsm.AddEntity(pnt0, pnt1, cell);
            return tmpich;

        }

        /// <summary>
        /// Records the axis-aligned extents from the minimum corner, so rotated text occupies its
        /// full enclosing box. It returns empty counts.
        /// </summary>
        private WSIntersections AddEntityToWhiteSpace(DBText dbtext, GridCell cell)
        {
            if (dbtext == null)
                return new WSIntersections();
            Extents3d ext = dbtext.GeometricExtents;
            double minPointX = ext.MinPoint.X;
            double minPointY = ext.MinPoint.Y;
            double width = ext.MaxPoint.X - ext.MinPoint.X;
            double height = ext.MaxPoint.Y - ext.MinPoint.Y;
            _wsm.AddEntity(new Rectangle2D(minPointX, minPointY, width, height), cell);
            return new WSIntersections();
        }

        /// <summary>
        /// DBText counterpart of the MText overload, built on the axis-aligned extents; here
        /// upperLeft holds the minimum X and Y. The four sides are measured, and with bFillMtextGap
        /// one DimMainLine segment is recorded at mid-height without any bumper padding. Extents
        /// (0,0)–(4,2) give a line from (0,1) to (4,1).
        /// </summary>
        private WSIntersections FindEntityIntersections(Component dim, DBText dbtext,bool bFillMtextGap)
        {
            if (dbtext == null)
                return new WSIntersections();
            Extents3d ext = dbtext.GeometricExtents;
            Autodesk.AutoCAD.Geometry.Point2d upperLeft = new Autodesk.AutoCAD.Geometry.Point2d(ext.MinPoint.X, ext.MinPoint.Y);
            Autodesk.AutoCAD.Geometry.Point2d upperRight = new Autodesk.AutoCAD.Geometry.Point2d(ext.MaxPoint.X, ext.MinPoint.Y);
            Autodesk.AutoCAD.Geometry.Point2d lowerRight = new Autodesk.AutoCAD.Geometry.Point2d(ext.MaxPoint.X, ext.MaxPoint.Y);
            Autodesk.AutoCAD.Geometry.Point2d lowerLeft = new Autodesk.AutoCAD.Geometry.Point2d(ext.MinPoint.X, ext.MaxPoint.Y);
            WSIntersections wsisecs = new WSIntersections();
            wsisecs.Add(_wsm.FindGridLineIntersections(upperLeft, upperRight, 0));
            wsisecs.Add(_wsm.FindGridLineIntersections(upperRight, lowerRight, 0));
            wsisecs.Add(_wsm.FindGridLineIntersections(lowerRight, lowerLeft, 0));
            wsisecs.Add(_wsm.FindGridLineIntersections(lowerLeft, upperLeft, 0));
            if (bFillMtextGap)
            {
                Autodesk.AutoCAD.Geometry.Point2d left = new Autodesk.AutoCAD.Geometry.Point2d((upperLeft.X + lowerLeft.X) / 2, (upperLeft.Y + lowerLeft.Y) / 2);
                Autodesk.AutoCAD.Geometry.Point2d right = new Autodesk.AutoCAD.Geometry.Point2d((upperRight.X + lowerRight.X) / 2, (upperRight.Y + lowerRight.Y) / 2);
                _wsm.AddEntity(left, right, new ComponentGridCell(dim, WSGridComponentType.DimMainLine));
            }
            return wsisecs;
        }


        /// <summary>
        /// Records the extents as a rectangle anchored at the minimum corner with width and height
        /// multiplied by scaleFactor, so a factor above 1 grows it only toward positive X and Y.
        /// Extents (0,0)–(2,1) at 1.5 give a 3 by 1.5 rectangle at (0,0).
        /// </summary>
        private WSIntersections AddEntityToWhiteSpace(Entity ent, double scaleFactor, GridCell cell)
        {
            if (ent == null)
                return new WSIntersections();
            Extents3d ext = ent.GeometricExtents;
            double minPointX = ext.MinPoint.X;
            double minPointY = ext.MinPoint.Y;
            double width = (ext.MaxPoint.X - ext.MinPoint.X) * scaleFactor;
            double height = (ext.MaxPoint.Y - ext.MinPoint.Y) * scaleFactor;
            _wsm.AddEntity(new Rectangle2D(minPointX, minPointY, width, height), cell);
            return new WSIntersections();
        }
        /// <summary>
        /// This method adds the given entities to a user specified database.
        /// </summary>
        /// <param name="entities">A collection of stuff to add to the database.</param>
        /// <param name="transform">The matrix to use to convert the plane to what the user sees</param><param name="db">The database to add the entities to.</param>
        private static void AppendEntities(IEnumerable<DrawingEntity> entities, Matrix3d transform, Database db)
        {
            // Everything is appended in one transaction committed once at the end. Each appended
            // entity's new ObjectId is written back onto its DrawingEntity.
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord space = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (DrawingEntity t in entities)
                {
                    Entity ent = t.Entity;

                    if (t.Entity is Hatch)
                    {
                        Hatch currentHatch = t.Entity as Hatch;
                        if (currentHatch.Normal.IsEqualTo(new Vector3d(0, 0, 0)))
                        {
                            //This means that the hatch is invalid
                            continue;
                        }
                    }
                    // When TransformBy throws, the entity is left out and its ObjectId is not
                    // updated, and the loop moves on to the rest.
                    try
                    {
                        ent.TransformBy(transform);
                    }
                    catch
                    {
                        continue;
                    }
                    t.ObjectId = space.AppendEntity(ent);
                    // Layer, color and similar properties are taken from the target database's
                    // current settings.
                    ent.SetDatabaseDefaults(db);
                    transaction.AddNewlyCreatedDBObject(ent, true);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns through pt3dcoll the four corners of a block reference's box, measured along the
        /// block's own axes, so a rotated component gets a rotated box. Corners run min,
        /// max-X/min-Y, max, min-X/max-Y around the box. They are scaled about the block origin,
        /// which is the insertion point once moved back. If the transform is not uniformly scaled
        /// and orthogonal, the identity is used and the box is world-aligned. A non-block entity
        /// gives an empty collection. Exceptions inside the try are logged at debug level. The
        /// entity is disposed unless bDispose is false.
        /// </summary>
        private void GetExtentsOfPipeRunComponent(Entity ent, out Point3dCollection pt3dcoll, bool bDispose = true, double scale = 1)
        {
            pt3dcoll = new Point3dCollection();

            if (ent == null)
                throw new ArgumentNullException("ent");

            if (!ent.IsWriteEnabled)
                throw new InvalidOperationException("Entity must be opened for write to be transformed.");
            try
            {

                BlockReference comp = ent as BlockReference;
                if (comp == null)
                    return;
                Matrix3d mat = comp.BlockTransform;
                bool isUniScale = mat.IsUniscaledOrtho();
                if (!isUniScale)
                {
                    mat = Matrix3d.Identity;
                }
                // Extents taken after undoing BlockTransform are aligned with the block's axes.
                // The next TransformBy puts the entity back where it was.
                ent.TransformBy(mat.Inverse());

                Extents3d ext = ent.GeometricExtents;
                ent.TransformBy(mat);
                pt3dcoll.Add(ext.MinPoint);
                pt3dcoll.Add(new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, ext.MinPoint.Z));
                pt3dcoll.Add(ext.MaxPoint);
                pt3dcoll.Add(new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z));
                for (int index = 0; index < pt3dcoll.Count; index++)
                {
                    // Example: block-space corners (-1,-1) to (1,1) with scale 2 become (-2,-2) to
                    // (2,2) before being moved back to drawing space.
                    Point3d pt3d = pt3dcoll[index].ScaleBy(scale, Point3d.Origin);
                    pt3d = pt3d.TransformBy(mat);
                    pt3dcoll[index] = pt3d;
                }
            }
            catch
            {
                _log.MessageFormat(LogLevel.Debug, Properties.Resources.FailedToGetEntityExtents);
            }
            finally
            {
                if (bDispose)
                {
                    ent.Dispose();
                }
            }

            return;
        }


        /// <summary>
        /// Delegates to _wsm with the origin as the point argument, passing componentsToIgnore
        /// through unchanged.
        /// </summary>
        private bool IsSpaceAvailable(Point3dCollection pt3dcoll, int componentsToIgnore)
        {
            return _wsm.IsSpaceAvailable(pt3dcoll, Point3d.Origin, componentsToIgnore);
        }
        /// <summary>
        /// MagicNumberInImperial reads unit settings from this model without a null check, so it
        /// must be set before that method runs.
        /// </summary>
        public IsoModel Model { get; set; }
    }
}
