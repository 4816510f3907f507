/*
 * Keeps a raster occupancy grid over a bounded drawing region and searches it for free spots where
 * an annotation and its leader can be placed near one or more base points. Drawing coordinates
 * become integer grid cells by multiplying by ScaleFactor, subtracting the grid rectangle's origin
 * and truncating, and results go back through GetScreenPointFromGridPoint. AddEntity stamps
 * rectangles, lines and polygons onto the shared SpaceGrid, and DesignateAnnotationAreaAsOccupied
 * stamps a placed annotation plus a bumper ring, so later searches on the same instance avoid
 * them. The radial and stacked searches scale the annotation geometry and walk radii outward from
 * GetMinRadius toward GetMaxRadius, testing each candidate with PolygonCanBePlaced. When nothing
 * fits they try smaller radii or take the best failed candidate kept in a WSAnnotationDataCache.
 * Initialize is expected before a search, since it sets the radius ceiling and builds the static
 * funnel tables that the radial search falls back to.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// ICloneable is served by Clone, which builds a new instance over the same bounds and then
    /// replaces its grid with a clone of this instance's grid.
    /// </summary>
    public class WSRep : ICloneable
    {
        /// <summary>
        /// Region outline in grid units; the list constructor scales and truncates the given points
        /// into it, and its BoundingBox sets the rectangle the grid covers and the area
        /// IsOutOfBounds tests against.
        /// </summary>
        private WSBounds _wsbounds;
        /// <summary>
        /// Occupancy grid read and written by every add, remove, availability and intersection
        /// check of this instance; Clone swaps in a clone of it for the new instance.
        /// </summary>
        private WhiteSpaceGrid _spaceGrid;

        public WhiteSpaceGrid SpaceGrid
        {
            get
            {
                return _spaceGrid;
            }
        }

        /// <summary>
        /// Only GetMinRadius reads it, to get the leader arrow size; when it or its Symbol is null
        /// the arrow-based raising of the minimum radius is skipped.
        /// </summary>
        private Controller _controller = null;

        #region public properties

        /// <summary>
        /// Held in grid cells, not drawing units: both constructors multiply the given distance by
        /// ScaleFactor and round up, so 2.3 units at a scale of 4 becomes 9.2 and then 10 cells.
        /// </summary>
        public double BumperDistance { get; set; }

        /// <summary>
        /// Grid cells per drawing unit; each screen-to-grid conversion multiplies by it and
        /// GetScreenPointFromGridPoint divides by it.
        /// </summary>
        public double ScaleFactor { get; set; }

        /// <summary>
        /// Reference scale: the ratio ScaleFactor / DefaultScaleFactor stretches the radius limits
        /// in GetMaxRadius and GetMinRadius, and its inverse is handed to each
        /// WSAnnotationDataCache as its distance scale.
        /// </summary>
        public double DefaultScaleFactor { get; set; }

        #endregion
        #region const values and static variables

        const int DEFAULTMAXRADIUS = 100;
        /// <summary>
        /// Radius ceiling before scaling; it starts at 100 and Initialize raises it to half the
        /// grid's shorter side when that is larger, so a 500 by 300 grid gives 150 while a 120 by
        /// 80 grid keeps 100.
        /// </summary>
        int MAXRADIUS = DEFAULTMAXRADIUS;
        /// <summary>
        /// Cap, before scaling, on the minimum radius taken from Weight or the bumper; the
        /// arrow-based raising in GetMinRadius can still go past it.
        /// </summary>
        private int DEFAULTMAXMINRADIUS = 75;
        /// <summary>
        /// Sign threshold for the perpendicular vector's Y in both searches and the lower limit for
        /// a usable arrow size.
        /// </summary>
        const double TOLERANCE = 0.000001;
        /// <summary>
        /// Allowed gap between the leader's angle to the line and the leader style angle in the
        /// private AddRadialAnnotation overload; either the leader or its reverse may match.
        /// </summary>
        const double ANGLETOLERANCE = 0.08726646259971647; // represents 5 degrees in radians (approx)
        const double MIN_ARROWSIZE_MULTIPLE = 2.5;
        public const double ANGLE45_RAD = Math.PI / 4, ANGLE315_RAD = 7 * Math.PI / 4;

        /// <summary>
        /// Grid positions of the possible base points, rebuilt by each search in the same order as
        /// PossibleBasePoints; MoveAnnotation reads its first entry, so it relies on a search
        /// having run on this instance first.
        /// </summary>
        private List<Point> BaseEntityGridPoints;

        /// <summary>
        /// Static funnel tables shared by all instances and built once by Initialize; each pair
        /// holds a start and an end angle in radians relative to the layout direction, and the step
        /// methods sweep from First toward Second without reaching Second.
        /// </summary>
        public static List<Pair<double>> FUNNEL_SMALLESTANGLE;
        public static List<Pair<double>> FUNNEL_LARGESTANGLE;
        public static List<Pair<double>> FUNNEL_SMALESTPERPENDICULAR;
        public static List<Pair<double>> FUNNEL_OPOSITETODIRECTION;

        #endregion

        /// <summary>
        /// Bounds arrive in drawing units and are scaled and truncated into grid points, so (10.7,
        /// 3.2) at a scale of 2 becomes (21, 6); the grid is then sized to the bounding box of
        /// those points.
        /// </summary>
        public WSRep(Controller controller, List<Point2d> bounds, double scaleFactor, double defaultScaleFactor, double bumperDistance)
        {
            _controller = controller;
            ScaleFactor = scaleFactor;
            DefaultScaleFactor = defaultScaleFactor;

            BumperDistance = Math.Ceiling((double)bumperDistance * ScaleFactor);

            var pts = new List<Point>();
            foreach(Point2d p in bounds)
            {
                // The int cast truncates toward zero, so negative coordinates move up rather than
                // down: -3.4 becomes -3.
                pts.Add(new Point((int)(p.X * ScaleFactor), (int)(p.Y * ScaleFactor)));
            }

            _wsbounds = new WSBounds(pts);
            Rectangle rect = _wsbounds.BoundingBox;
            _spaceGrid = new WhiteSpaceGrid(rect);
        } // constructor

        /// <summary>
        /// Takes a WSBounds that is already in grid units, so nothing here rescales it; Clone uses
        /// this constructor.
        /// </summary>
        public WSRep(Controller controller, WSBounds wsbounds, double scaleFactor, double defaultScaleFactor, double bumperDistance)
        {
            _controller = controller;

            ScaleFactor = scaleFactor;
            DefaultScaleFactor = defaultScaleFactor;

            BumperDistance = Math.Ceiling((double)bumperDistance * ScaleFactor);

            _wsbounds = wsbounds;
            Rectangle rect = _wsbounds.BoundingBox;
            _spaceGrid = new WhiteSpaceGrid(rect);
        } // constructor

        #region methods

        /// <summary>
        /// Can be called again: the radius ceiling is recomputed from the current grid, while the
        /// static tables are built only while still null, so later calls from any instance keep the
        /// first lists.
        /// </summary>
        public void Initialize()
        {
            MAXRADIUS = Math.Max(DEFAULTMAXRADIUS, Math.Min(SpaceGrid.RectWidth,
                                                            SpaceGrid.RectHeight) / 2);
            // establish the funnel scales
            if (FUNNEL_SMALLESTANGLE == null)
            {
                // Four sweeps toward the perpendicular: 165 to 90, 195 to 270, 15 to 90 and 345 to
                // 270 degrees, so the first angles tried lie 15 degrees off the layout line and
                // later ones close in on the perpendicular.
                FUNNEL_SMALLESTANGLE = new List<Pair<double>>();
                FUNNEL_SMALLESTANGLE.Add(Pair.Create<double>(165 * Math.PI / 180, 90 * Math.PI / 180));
                FUNNEL_SMALLESTANGLE.Add(Pair.Create<double>(195 * Math.PI / 180, 270 * Math.PI / 180));
                FUNNEL_SMALLESTANGLE.Add(Pair.Create<double>(15 * Math.PI / 180, 90 * Math.PI / 180));
                FUNNEL_SMALLESTANGLE.Add(Pair.Create<double>(345 * Math.PI / 180, 270 * Math.PI / 180));
            }
            if (FUNNEL_LARGESTANGLE == null)
            {
                // The same four sectors swept the other way, starting at the perpendicular and
                // moving out toward 15 degrees off the layout line.
                FUNNEL_LARGESTANGLE = new List<Pair<double>>();
                FUNNEL_LARGESTANGLE.Add(Pair.Create<double>(90 * Math.PI / 180, 165 * Math.PI / 180));
                FUNNEL_LARGESTANGLE.Add(Pair.Create<double>(270 * Math.PI / 180, 195 * Math.PI / 180));
                FUNNEL_LARGESTANGLE.Add(Pair.Create<double>(90 * Math.PI / 180, 15 * Math.PI / 180));
                FUNNEL_LARGESTANGLE.Add(Pair.Create<double>(270 * Math.PI / 180, 345 * Math.PI / 180));
            }
            if (FUNNEL_SMALESTPERPENDICULAR == null)
            {
                // AddRadialAnnotation_PerpendicularAngleStep reads only the first angle of the
                // first two pairs, 115 and then 245 degrees; the step methods would sweep 115 to
                // 180, 245 to 180, 65 to 0 and 295 to 0.
                FUNNEL_SMALESTPERPENDICULAR = new List<Pair<double>>();
                FUNNEL_SMALESTPERPENDICULAR.Add(Pair.Create<double>(115 * Math.PI / 180, 180 * Math.PI / 180));
                FUNNEL_SMALESTPERPENDICULAR.Add(Pair.Create<double>(245 * Math.PI / 180, 180 * Math.PI / 180));
                FUNNEL_SMALESTPERPENDICULAR.Add(Pair.Create<double>(65 * Math.PI / 180, 0 * Math.PI / 180));
                FUNNEL_SMALESTPERPENDICULAR.Add(Pair.Create<double>(295 * Math.PI / 180, 0 * Math.PI / 180));
            }
            if (FUNNEL_OPOSITETODIRECTION == null)
            {
                // Two wide sweeps, 165 down to 15 and 195 up to 345 degrees, passing through 90
                // and 270; the radial search switches to this table when a sliding search along a
                // line finds nothing.
                FUNNEL_OPOSITETODIRECTION = new List<Pair<double>>();
                FUNNEL_OPOSITETODIRECTION.Add(Pair.Create<double>(165 * Math.PI / 180, 15 * Math.PI / 180));
                FUNNEL_OPOSITETODIRECTION.Add(Pair.Create<double>(195 * Math.PI / 180, 345 * Math.PI / 180));
            }
        }

        public object Clone()
        {
            // The bumper goes in as 0 and is copied just after, because the constructor would
            // otherwise multiply the already scaled value by ScaleFactor a second time.
            WSRep clone = new WSRep(this._controller, this._wsbounds, this.ScaleFactor, this.DefaultScaleFactor, 0.0);

            clone.BumperDistance = this.BumperDistance;

            // Initialize runs against the constructor's new grid, built from the same bounds and
            // so the same rectangle, and the clone of this grid replaces it next;
            // BaseEntityGridPoints is not carried over.
            clone.Initialize();
            clone._spaceGrid = _spaceGrid.Clone() as WhiteSpaceGrid;

            return clone;
        }

        /// <summary>
        /// Rectangles with a NaN size are ignored. The origin is truncated to a grid cell while
        /// width and height are rounded up, so a partly covered cell counts as occupied: width 3.1
        /// at a scale of 2 gives 6.2 and so 7 cells.
        /// </summary>
        public void AddEntity(Rectangle2D rect, GridCell cell)
        {
            if (double.IsNaN(rect.Height) || double.IsNaN(rect.Width))
            {
                return;
            }
            Point gridPt = GetGridPointFromScreenPoint(rect.Origin);
            int width = (int)Math.Ceiling(rect.Width * ScaleFactor);
            int height = (int)Math.Ceiling(rect.Height * ScaleFactor);
            SpaceGrid.SetGridRectangleOnGrid(new Rectangle(gridPt.X, gridPt.Y, width, height), cell);
        }

        /// <summary>
        /// Both ends are truncated into grid cells and the grid marks the cells along the line
        /// between them.
        /// </summary>
        public void AddEntity(Point2d start, Point2d end, GridCell cell)
        {
            Point p0 = GetGridPointFromScreenPoint(start);
            Point p1 = GetGridPointFromScreenPoint(end);
            SpaceGrid.SetGridLineOnGrid(p0, p1, cell);
        }

        /// <summary>
        /// Vertices are in drawing units with no offset; SetPolygonArea marks the outline and then
        /// sweeps scan lines across the interior.
        /// </summary>
        public void AddEntity(Point3dCollection pt3dcoll, GridCell cell)
        {
            SetPolygonArea(new Point(0, 0), pt3dcoll, false, cell);
        }

        /// <summary>
        /// The offset is truncated to whole drawing units before being added to each vertex, so
        /// (2.7, 1.2) shifts the polygon by (2, 1). A null collection throws here, while the
        /// overload without an offset just returns through SetPolygonArea's null check.
        /// </summary>
        public void AddEntity(Point3d point, Point3dCollection pt3dcoll, GridCell cell)
        {
            if (pt3dcoll == null)
            {
                throw new ArgumentNullException();
            }
            SetPolygonArea(new Point((int)point.X, (int)point.Y), pt3dcoll, false, cell);
        }

        public void RemoveFromWhiteSpace(Annotation anno)
        {
            SpaceGrid.RemoveAnnotationFromGrid(anno);
        }

        /// <summary>
        /// Builds the unplaced result: the annotation sits on the first possible base point with no
        /// leader and is flagged as not positioned, so PossibleBasePoints must hold at least one
        /// point. The scaled original points are copied into a new collection.
        /// </summary>
        public WSAnnotationData2D GetOriginalAnnoData2d(WSSearchParams wsSearchParams)
        {
            WSAnnotationData2D annData2d = new WSAnnotationData2D();
            annData2d.Initialize();

            annData2d.basePoint = annData2d.annotationPosition = wsSearchParams.PossibleBasePoints[0];
            // The grid position is the truncated grid cell of that same first base point, and the
            // grid base point is set equal to it.
            annData2d.wsAnnoData.annotationPosition = GetGridPointFromScreenPoint(annData2d.basePoint);
            annData2d.wsAnnoData.basePoint = annData2d.wsAnnoData.annotationPosition;
            annData2d.bAnnotationPositionSet = false;
            annData2d.bShowLeader = false;

            if (wsSearchParams.AnnotationGeometry.Pt3dCollScaledOriginal != null)
            {
                Point3dCollection toBeAssigned = new Point3dCollection();
                foreach (Point3d p3d in wsSearchParams.AnnotationGeometry.Pt3dCollScaledOriginal)
                {
                    toBeAssigned.Add(p3d);
                }
                annData2d.PointsinWS = toBeAssigned;
            }

            return annData2d;
        }

        /// <summary>
        /// Method used for finding good position for radial annotation.
        /// </summary>
        public WSAnnotationData2D FindAnnotationPosition_Radial(WSSearchParams wsSearchParams)
        {
            AnnotationGeometry annoGeom = wsSearchParams.AnnotationGeometry;
            if (annoGeom == null || annoGeom.Pt3dColl == null)
            {
                throw new ArgumentNullException("pt3dcoll");
            }
            // The geometry is scaled into grid cells in place before any candidate is tested,
            // since PolygonCanBePlaced and the displacement helpers read Pt3dCollScaled and the
            // scaled curve points.
            annoGeom.ScalePt3dColl(ScaleFactor, BumperDistance);
            annoGeom.ScaleCurvePoints(ScaleFactor);

            // An unset scheme falls back to the static table, which stays null until Initialize
            // has run.
            if (wsSearchParams.FunnelScheme == null)
            {
                wsSearchParams.FunnelScheme = FUNNEL_SMALLESTANGLE;
            }

            // A line turns on base-point sliding; its ends are converted to grid space so
            // positions along it are in grid cells. It is disposed on both return paths below.
            LineSegment2d pipeline = null;
            if (wsSearchParams.Line2d != null)
            {
                Point2d startPoint = GetGridPoint2dFromScreenPoint(wsSearchParams.Line2d.StartPoint);
                Point2d endPoint = GetGridPoint2dFromScreenPoint(wsSearchParams.Line2d.EndPoint);
                pipeline = new LineSegment2d(startPoint, endPoint);
            }

            // Rebuilt for each search in PossibleBasePoints order, so indexOfUsedBasePoint can map
            // a result back to the screen point it came from.
            BaseEntityGridPoints = new List<Point>();
            Point2dCollectionEnumerator enumPts = wsSearchParams.PossibleBasePoints.GetEnumerator();
            while (enumPts.MoveNext())
            {
                Point2d pos = enumPts.Current;
                BaseEntityGridPoints.Add(GetGridPointFromScreenPoint(pos));
            }

            bool bFound = false;
            WSAnnotationData data = new WSAnnotationData();
            // Only Y is negated: Above wants an upward perpendicular and Below a downward one, so
            // (0.3, -0.9) with Above becomes (0.3, 0.9).
            if ((wsSearchParams.Positioning == Positioning.Above && (wsSearchParams.PerpendicularVec.Y < -TOLERANCE)) ||
                (wsSearchParams.Positioning == Positioning.Below && (wsSearchParams.PerpendicularVec.Y > TOLERANCE)))
            {

                wsSearchParams.PerpendicularVec = new Vector3d(wsSearchParams.PerpendicularVec.X,
                                                               -wsSearchParams.PerpendicularVec.Y,
                                                               wsSearchParams.PerpendicularVec.Z);
            }

            // Sliding halves the outward reach in GetMaxRadius, while each radius may then be
            // retried at many base positions along the line.
            bool bChangeBasePoint = wsSearchParams.Line2d != null;
            int maxRadius = GetMaxRadius(bChangeBasePoint);
            int minRadius = GetMinRadius(wsSearchParams);

            // One cache collects the best failed candidate across every radius and every pass
            // below, so the fallback can come from any stage.
            WSAnnotationDataCache failureData = new WSAnnotationDataCache(minRadius, wsSearchParams.AnnoSearchConfig, DefaultScaleFactor/ScaleFactor);
            // Outward pass: the first fit ends it, and so does a cached failure whose severity is
            // already below GetDistanceSeverity for the next radius, so larger radii are not tried
            // once such a candidate is held.
            for (int i = minRadius; i < maxRadius; i++)
            {
                bFound = AddRadialAnnotation(wsSearchParams, bChangeBasePoint, pipeline, BaseEntityGridPoints, i, ref data, failureData);
                if (bFound || (failureData.SeverityDefined && failureData.Severity < failureData.GetDistanceSeverity(i+1)))
                {
                    break;
                }
            }

            // Retry order when nothing fit: a sliding search retries once without sliding, using
            // the opposite-direction funnel; otherwise a mild cached failure found near the
            // minimum radius is taken, and failing that the radius shrinks from minRadius toward
            // 1.
            if (!bFound)
            {
                if (bChangeBasePoint)
                {
                    bChangeBasePoint = false;
                    wsSearchParams.FunnelScheme = FUNNEL_OPOSITETODIRECTION;
                    for (int i = minRadius; i < maxRadius; i++)
                    {
                        bFound = AddRadialAnnotation(wsSearchParams, bChangeBasePoint, pipeline, BaseEntityGridPoints, i, ref data, failureData);
                        if (bFound || (failureData.SeverityDefined && failureData.Severity < failureData.GetDistanceSeverity(i+1)))
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Taken only when its severity without the distance part is within
                    // NotPlacedSeverity and it was found less than five cells past the minimum:
                    // with minRadius 12, a failure at radius 16 qualifies and one at 17 does not.
                    if (failureData.SeverityDefined && failureData.SeverityNoDistance <= wsSearchParams.AnnoSearchConfig.NotPlacedSeverity && failureData.Radius < minRadius + 5)
                    {
                        data = failureData.FailedData;
                        bFound = true;
                    }
                    else
                    {
                        // The inward pass ignores severity and stops only on a fit; it does not
                        // run after a failed sliding retry.
                        for (int i = minRadius; i > 0; i--)
                        {
                            bFound = AddRadialAnnotation(wsSearchParams, bChangeBasePoint, pipeline, BaseEntityGridPoints, i, ref data, failureData);
                            if (bFound)
                            {
                                break;
                            }
                        }
                    }
                }
                // Last resort: the best cached failure, or else the unplaced original position,
                // returned at once.
                if (bFound == false)
                {
                    if (failureData.FailureDataDefined)
                    {
                        data = failureData.FailedData;
                        bFound = true;
                    }
                    else
                    {
                        WSAnnotationData2D annData2d = GetOriginalAnnoData2d(wsSearchParams);
                        if (pipeline != null)
                        {
                            pipeline.Dispose();
                        }
                        return annData2d;
                    }
                }
            }

            // An alternate base point is flagged only when there were several and one other than
            // the first was used.
            WSAnnotationData2D data2d = WSAnnoDataTo2DAnnoData(data, failureData, annoGeom.Pt3dCollScaledOriginal,
                wsSearchParams.PossibleBasePoints.Count > 1 && data.indexOfUsedBasePoint != 0, failureData.Severity);

            // Replaces the converted grid base point with the exact screen point from
            // PossibleBasePoints, dropping both the truncation round trip and any shift made by
            // UpdateBaseGridPoint; a result from the first base point keeps the converted value.
            if (data.indexOfUsedBasePoint != 0)
            {
                data2d.basePoint = wsSearchParams.PossibleBasePoints[data.indexOfUsedBasePoint];
            }
            if (pipeline != null)
            {
                pipeline.Dispose();
            }
            return data2d;
        }

        /// <summary>
        /// Same outer structure as the radial search, but each candidate is a base point pushed
        /// straight out along PerpendicularVec by the radius, with no funnel angles and no sliding;
        /// at each radius the base points are tried in order and the first fit wins.
        /// </summary>
        public WSAnnotationData2D FindAnnotationPosition_Stacked(WSSearchParams wsSearchParams)
        {
            AnnotationGeometry annoGeom = wsSearchParams.AnnotationGeometry;
            if (annoGeom == null || annoGeom.Pt3dColl == null)
            {
                throw new ArgumentNullException("pt3dcoll");
            }
            annoGeom.ScalePt3dColl(ScaleFactor, BumperDistance);
            annoGeom.ScaleCurvePoints(ScaleFactor);

            LineSegment2d pipeline = null;
            if (wsSearchParams.Line2d != null)
            {
                Point2d startPoint = GetGridPoint2dFromScreenPoint(wsSearchParams.Line2d.StartPoint);
                Point2d endPoint = GetGridPoint2dFromScreenPoint(wsSearchParams.Line2d.EndPoint);
                pipeline = new LineSegment2d(startPoint, endPoint);
            }

            BaseEntityGridPoints = new List<Point>();
            Point2dCollectionEnumerator enumPts = wsSearchParams.PossibleBasePoints.GetEnumerator();
            while (enumPts.MoveNext())
            {
                Point2d pos = enumPts.Current;
                BaseEntityGridPoints.Add(GetGridPointFromScreenPoint(pos));
            }

            bool bFound = false;
            WSAnnotationData data = new WSAnnotationData();
            if ((wsSearchParams.Positioning == Positioning.Above && (wsSearchParams.PerpendicularVec.Y < -TOLERANCE)) ||
                (wsSearchParams.Positioning == Positioning.Below && (wsSearchParams.PerpendicularVec.Y > TOLERANCE)))
            {

                wsSearchParams.PerpendicularVec = new Vector3d(wsSearchParams.PerpendicularVec.X,
                                                               -wsSearchParams.PerpendicularVec.Y,
                                                               wsSearchParams.PerpendicularVec.Z);
            }
   
            // No sliding here, so the full scaled ceiling is used as the outward reach.
            int maxRadius = GetMaxRadius(false);
            int minRadius = GetMinRadius(wsSearchParams);

            WSAnnotationDataCache failureData = new WSAnnotationDataCache(minRadius, wsSearchParams.AnnoSearchConfig, DefaultScaleFactor/ScaleFactor);
            for (int i = minRadius; i < maxRadius; i++)
            {
                foreach (Point p3d in BaseEntityGridPoints)
                {
                    bFound = AddStackedAnnotation(wsSearchParams, p3d, i, ref data);
                    if (bFound)
                    {
                        break;
                    }
                }
                // Same early stop as the radial search, checked once per radius after all base
                // points have been tried.
                if (bFound || failureData.SeverityDefined && failureData.Severity < failureData.GetDistanceSeverity(i+1))
                {
                    break;
                }
            }

            // Same fallback ladder as the non-sliding radial case: a mild nearby cached failure,
            // then an inward pass, then the cache or the original position.
            if (!bFound)
            {
                if (failureData.SeverityDefined && failureData.SeverityNoDistance <= wsSearchParams.AnnoSearchConfig.NotPlacedSeverity && failureData.Radius < minRadius + 5)
                {
                    data = failureData.FailedData;
                    bFound = true;
                }
                else
                {
                    for (int i = minRadius; i > 0; i--)
                    {
                        foreach (Point p3d in BaseEntityGridPoints)
                        {
                            bFound = AddStackedAnnotation(wsSearchParams, p3d, i, ref data);
                            if (bFound)
                            {
                                break;
                            }
                        }
                        if (bFound)
                        {
                            break;
                        }
                    }
                }
                if (bFound == false)
                {
                    if (failureData.FailureDataDefined)
                    {
                        data = failureData.FailedData;
                        bFound = true;
                    }
                    else
                    {
                        WSAnnotationData2D annData2d = GetOriginalAnnoData2d(wsSearchParams);
                        if (pipeline != null)
                        {
                            pipeline.Dispose();
                        }
                        return annData2d;
                    }
                }
            }

            WSAnnotationData2D data2d = WSAnnoDataTo2DAnnoData(data, failureData, annoGeom.Pt3dCollScaledOriginal,
                wsSearchParams.PossibleBasePoints.Count > 1 && data.indexOfUsedBasePoint != 0, failureData.Severity);

            if (data.indexOfUsedBasePoint != 0)
            {
                data2d.basePoint = wsSearchParams.PossibleBasePoints[data.indexOfUsedBasePoint];
            }
            if (pipeline != null)
            {
                pipeline.Dispose();
            }
            return data2d;
        }

        /// <summary>
        /// Halved when sliding, then multiplied by the scale ratio and truncated. Example: MAXRADIUS
        /// 150, sliding, and ScaleFactor twice the default give 75 × 2 = 150; half the default gives
        /// 37.
        /// </summary>
        public int GetMaxRadius(bool bChangeBasePoint)
        {
            int maxRadius = bChangeBasePoint ? MAXRADIUS/2 : MAXRADIUS;
            // Truncation can bring the reach down to or below the minimum radius, in which case
            // the outward loops of both searches do not run at all.
            maxRadius = (int)(maxRadius * ScaleFactor / DefaultScaleFactor);
            return maxRadius;
        }

        /// <summary>
        /// Minimum search radius in grid cells: the larger of Weight and half the bumper (at least
        /// 1), capped at DEFAULTMAXMINRADIUS times the scale ratio, truncated. For arrowed non-text
        /// leaders it is then raised, past the cap if needed, to 2.5 arrow sizes plus either half
        /// the label height (for labels wider than 1.5 heights) or half the diagonal. Example: an
        /// arrow of 4 cells with a 40 × 10 label gives 10 + 5 = 15; a 20 × 16 label gives 10 +
        /// 12.8, rounded up to 23.
        /// </summary>
        public int GetMinRadius(WSSearchParams wsSearchParams)
        {
            // Half the bumper, truncated and never below 1: a bumper of 3 cells gives 1 and one of
            // 9 gives 4.
            int bumperRadius = (int)(BumperDistance / 2);            
            bumperRadius = bumperRadius < 1 ? 1 : bumperRadius;

            int minRadius = Math.Max(wsSearchParams.Weight, bumperRadius);

            if(minRadius > (int)(DEFAULTMAXMINRADIUS * ScaleFactor / DefaultScaleFactor))
            {
                 minRadius = (int)(DEFAULTMAXMINRADIUS * ScaleFactor / DefaultScaleFactor);
            }

            // The arrow adjustment needs a controller with a symbol, a leader style that draws an
            // arrow, geometry to measure and a non-text annotation; if any of these is missing the
            // capped value stands.
            if (_controller != null && _controller.Symbol != null && !wsSearchParams.IsTextAnnotation
                 && wsSearchParams.LeaderStyle != null && wsSearchParams.LeaderStyle.UseArrow
                 && wsSearchParams.AnnotationGeometry != null)
            {
                // The arrow size from the symbol is in drawing units and is scaled to cells here,
                // matching the scaled height and width read below.
                double arrowSize = _controller.Symbol.GetLeaderArrowSize(wsSearchParams.LeaderStyle.MLeaderStyle) * ScaleFactor;
                if (arrowSize > TOLERANCE)
                {
                    double recommendedMinRadius = arrowSize * MIN_ARROWSIZE_MULTIPLE;
                    double height = wsSearchParams.AnnotationGeometry.GetHeight(ScaleFactor);
                    double width = wsSearchParams.AnnotationGeometry.GetWidth(ScaleFactor);
                    if (width > (height * 1.5))
                    {
                        recommendedMinRadius += height * 0.5;
                    }
                    else
                    {
                        double diag = wsSearchParams.AnnotationGeometry.GetDiagonal(ScaleFactor);
                        recommendedMinRadius += diag * 0.5;
                    }
                    if (minRadius < recommendedMinRadius)
                    {
                        minRadius = (int)Math.Ceiling(recommendedMinRadius);
                    }
                }
            }
            return minRadius;
        }

        /// <summary>
        /// Adds each vertex onto centerPt, truncating the running X, Y and Z to whole numbers after
        /// every addition, then divides by the count. With (1.5, 0) and (2.5, 0) from the origin
        /// the sums run 1 then 3, giving 1.5 rather than 2. The collection needs at least one
        /// point, as the sum is divided by its count.
        /// </summary>
        private static Point3d CalculateCenterPoint3d(Point3dCollection points, Point3d centerPt)
        {/* Calculation of Polygon center */;
            int cnt = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                Point3d p1 = points[i];
                centerPt = new Point3d((int)(centerPt.X + p1.X), (int)(centerPt.Y + p1.Y),
                                        (int)(centerPt.Z + p1.Z));
            }
            return centerPt / (double)cnt;
        }

        /// <summary>
        /// Same average with Z dropped; PolygonCanBePlaced, MoveAnnotation and MovePipeAnnotation
        /// use it as the polygon center that leader candidates start from.
        /// </summary>
        public static Point2d CalculateCenterPoint2d(Point3dCollection points, Point3d centerPt)
        {/* Calculation of Polygon center */;
            Point3d p = CalculateCenterPoint3d(points, centerPt);
            return new Point2d(p.X, p.Y);
        }

        /// <summary>
        /// Converts a grid result back to drawing units for the caller while keeping the grid data
        /// and the failure cache attached, so later moves can work from the grid values. The leader
        /// position is converted only when a leader is shown; otherwise it keeps its initialized
        /// value.
        /// </summary>
        public WSAnnotationData2D WSAnnoDataTo2DAnnoData(WSAnnotationData annData,
            WSAnnotationDataCache failedData,
            Point3dCollection pt3dcollScaledOriginal, bool useAlternatePoint, int severity)
        {/*convert the white space data back to the 2D data for pid */
            WSAnnotationData2D o_annData2d = new WSAnnotationData2D();
            o_annData2d.Initialize();

            o_annData2d.bShowLeader = annData.bShowLeader;
            o_annData2d.bAnnotationPositionSet = annData.bAnnotationPositionSet;
            if (annData.bShowLeader)
            {
                o_annData2d.leaderPosition = GetScreenPointFromGridPoint(annData.leaderPosition);
            }
            o_annData2d.bAlternatedBasePointUsed = false;
            o_annData2d.bAlternatedBasePointUsed = useAlternatePoint;

            o_annData2d.annotationPosition = GetScreenPointFromGridPoint(annData.annotationPosition);
            o_annData2d.basePoint = GetScreenPointFromGridPoint(annData.basePoint);

            // The point list is copied into a new collection, so the result does not share it with
            // the search geometry.
            if (pt3dcollScaledOriginal != null)
            {
                Point3dCollection toBeAssigned = new Point3dCollection();
                foreach (Point3d p3d in pt3dcollScaledOriginal)
                {
                    toBeAssigned.Add(p3d);
                }
                o_annData2d.PointsinWS = toBeAssigned;
            }
            o_annData2d.nSeverity = severity;

            o_annData2d.wsAnnoData = annData;

            o_annData2d.failureInfo = failedData;
            return o_annData2d;
        }

        /// <summary>
        /// Marks a placed annotation in two layers: the polygon itself under an annotation cell,
        /// either one grouped cell for the whole list or a cell for its first annotation, then a
        /// ring around it under a bump-check cell keyed by the smallest component id in the list.
        /// PointsinWS is in grid units relative to the grid annotation position, hence the
        /// grid-polygon flag.
        /// </summary>
        public void DesignateAnnotationAreaAsOccupied(WSAnnotationData2D annoData2d, Component targetComp, List<Annotation> annoList, bool beGrouped)
        {
            // The ring's outer edge lies half a bumper out from the annotation outline;
            // ExtrudeConvexPolygon hands back the input collection itself when it cannot offset
            // it.
            Point3dCollection ptColl = ExtrudeConvexPolygon(annoData2d.PointsinWS, BumperDistance / 2);
            if (beGrouped)
            {
                GroupedAnnotationGridCell annoGridCell = new GroupedAnnotationGridCell(targetComp, annoList, WSGridComponentType.Annotation);
                SetPolygonArea(annoData2d.wsAnnoData.annotationPosition, annoData2d.PointsinWS, true, annoGridCell);
            }
            else
            {
                SingleAnnotationGridCell annoGridCell = new SingleAnnotationGridCell(targetComp, annoList.FirstOrDefault(), WSGridComponentType.Annotation);
                SetPolygonArea(annoData2d.wsAnnoData.annotationPosition, annoData2d.PointsinWS, true, annoGridCell);
            }

            long compId = Util.GetAnnotationWithMinComponentId(annoList).CompId;
            AnnotationBumpCheckGridCell bumperGridCell = new AnnotationBumpCheckGridCell(compId);
            // With matching vertex counts the ring is stamped as one quadrilateral per edge,
            // leaving the annotation's interior out of the bump-check stamping; otherwise the
            // whole extruded outline, interior included, is stamped.
            List<Point3dCollection> bumpers = GetBumperPolygons(annoData2d.PointsinWS, ptColl);
            if (bumpers == null)
            {
                SetPolygonArea(annoData2d.wsAnnoData.annotationPosition, ptColl, true, bumperGridCell);
            }
            else
            {
                foreach (Point3dCollection ptCollBumper in bumpers)
                {
                    SetPolygonArea(annoData2d.wsAnnoData.annotationPosition, ptCollBumper, true, bumperGridCell);
                }
            }
        }

        /// <summary>
        /// Builds one quadrilateral per edge between two outlines with the same vertex order: inner
        /// i, outer i, outer i+1, inner i+1, the last edge wrapping to index 0. Four vertices give
        /// four quadrilaterals, the last using indices 3 and 0. Returns null when the counts
        /// differ.
        /// </summary>
        private static List<Point3dCollection> GetBumperPolygons(Point3dCollection inner, Point3dCollection outer)
        {
            if (inner.Count != outer.Count)
            {
                return null;
            }
            List<Point3dCollection> ret = new List<Point3dCollection>();
            for (int i = 0; i < inner.Count; i++)
            {
                Point3dCollection pts = new Point3dCollection();
                pts.Add(inner[i]);
                pts.Add(outer[i]);
                int j = i + 1;
                if (j == inner.Count)
                {
                    j = 0;
                }
                pts.Add(outer[j]);
                pts.Add(inner[j]);
                ret.Add(pts);
            }
            return ret;
        }

        /// <summary>
        /// Extrudes a polygon that is convex. In other words, all angles are less than 180 degrees.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public static Point3dCollection ExtrudeConvexPolygon(Point3dCollection points, double distance)
        {
            // Stays false unless an interior point is found and every corner offset succeeds;
            // while false, the input collection itself is what gets returned.
            bool ret = false;
            Point3d ptinside = new Point3d(0, 0, 0);

            // calculate a point inside the polygon
            if (points.Count > 3)
            {
                // The interior point is where the diagonals 0-2 and 1-3 cross, so only polygons
                // with four or more vertices can be offset; triangles and smaller come back
                // unchanged.
                using (LineSegment3d l1 = new LineSegment3d(points[0], points[2]))
                {
                    using (LineSegment3d l2 = new LineSegment3d(points[1], points[3]))
                    {
                        Point3d[] pts = l1.IntersectWith(l2);
                        if (pts != null)
                        {
                            if (pts.Length == 1)
                            {
                                ptinside = pts[0];
                                ret = true;
                            }
                        }
                    }
                }
            }

            // create the "inner" extruded polygon
            Point3dCollection ptinnerlist = new Point3dCollection();
            if (ret == true)
            {
                // Runs once per vertex, starting at the last edge, so the first new point is the
                // crossing of offset edges n-1 and 0 beside vertex 0; the output therefore keeps
                // the input's vertex order, which GetBumperPolygons relies on. For four vertices i
                // runs 3 to 6 and ExtrudeLineSegment wraps the indices modulo 4.
                for (int i = (points.Count - 1); i < (points.Count * 2) - 1; i++)
                {
                    using (LineSegment3d seg1 = ExtrudeLineSegment(points, i, ptinside, distance))
                    {
                        using (LineSegment3d seg2 = ExtrudeLineSegment(points, i + 1, ptinside, distance))
                        {
                            // A missing crossing between two neighbouring offset edges, as with
                            // parallel neighbours, abandons the whole offset rather than leaving a
                            // gap in the new outline.
                            Point3d[] pts = seg1.IntersectWith(seg2);
                            if (pts != null && pts.Length > 0)
                            {
                                ptinnerlist.Add(pts[0]);
                            }
                            else
                            {
                                ret = false;
                            }
                        }
                    }
                }
            }

            if (ret == false)
            {
                ptinnerlist = points;
            }

            return ptinnerlist;
        }

        /// <summary>
        /// Offsets the edge from vertex idx to idx+1, indices taken modulo the count, by distance
        /// along the unit vector from the interior point to its foot on the edge's infinite line,
        /// so the edge moves away from the interior. The moved segment is then stretched by
        /// ExtendLine3d with factor 10 so neighbouring offset edges still cross.
        /// </summary>
        public static LineSegment3d ExtrudeLineSegment(Point3dCollection coll, int idx, Point3d ptinside, double distance)
        {
            // convenient variables
            Point3d p0 = coll[idx % coll.Count];
            Point3d p1 = coll[(idx + 1) % coll.Count];

            using (Line3d line = new Line3d(p0, p1))
            {
                using (PointOnCurve3d curvept = line.GetNormalPoint((ptinside)))
                {
                    Vector3d normalvec = (curvept.Point - ptinside).GetNormal();

                    Point3d op0 = p0 + (normalvec * distance);
                    Point3d op1 = p1 + (normalvec * distance);
                    return ExtendLine3d(op0, op1, 10.0);
                }
            }
        }

        /// <summary>
        /// Returns collection of Screen Vertices
        /// </summary>
        public List<Point> Bounds
        {
            // The points are in grid units: the list constructor multiplies the drawing-unit
            // bounds by ScaleFactor before storing them.
            get
            {
                return _wsbounds.Points;
            }
        }

        /// <summary>
        /// Reads what the grid holds along a segment given in drawing units and returns the
        /// aggregate count first and the out-of-bounds count second, with the component selection
        /// fixed at 62.
        /// </summary>
        public Pair<int> CheckIntersections(Point2d pt1, Point2d pt2)
        {
            Point start = GetGridPointFromScreenPoint(pt1);
            Point end = GetGridPointFromScreenPoint(pt2);
            int nOutOfBounds = 0;
            const int compToCheck = 62;
            int nret = CheckGridLineIntersectionCount2(start, end, ref nOutOfBounds, compToCheck);

            return new Pair<int>(nret, nOutOfBounds);
        }

        #region Static utility public methods

        /// <summary>
        /// Text geometry is shifted by the offset from its diagonal crossing to its first vertex;
        /// other geometry gets no shift, since GetInsertionPointDisplacementByMiddle returns zero.
        /// </summary>
        private static Vector2d GetInsertionPointDisplacemet(double angle, Point3dCollection pts, bool isText)
        {
            Vector2d displacement = new Vector2d(0, 0);
            if (isText)
            {
                displacement = GetInsertionPointDisplacemetText(angle, pts);
            }
            else
            {
                displacement = GetInsertionPointDisplacementByMiddle(angle, pts);
            }
            return displacement;
        }

        /// <summary>
        /// Needs at least four points. The diagonals 0-2 and 1-3 pass through ExtendLine with
        /// factor 1, which swaps their ends but keeps the same segments, and their crossing c gives
        /// pt0 - c: (-5, -2) for the rectangle (0,0), (10,0), (10,4), (0,4). Added to a candidate
        /// grid point, it puts the crossing where the first vertex would otherwise land; with no
        /// crossing the shift is zero.
        /// </summary>
        private static Vector2d GetInsertionPointDisplacemetText(double angle, Point3dCollection pts)
        {
            Point2d pt0 = new Point2d(pts[0].X, pts[0].Y);
            Point2d pt1 = new Point2d(pts[1].X, pts[1].Y);
            Point2d pt2 = new Point2d(pts[2].X, pts[2].Y);
            Point2d pt3 = new Point2d(pts[3].X, pts[3].Y);

            LineSegment2d seg00 = ExtendLine(pt0, pt2, 1);
            LineSegment2d seg01 = ExtendLine(pt1, pt3, 1);

            using (seg00)
            {
                using (seg01)
                {
                    Point2dCollection ptints = GetIntersectsWith(seg00, seg01);
                    if (ptints != null && ptints.Count > 0)
                    {
                        Point2d ptintersection = ptints[0];
                        return (pt0 - ptintersection);
                    }
                }
            }
            return new Vector2d(0, 0);
        }

        private static Vector2d GetInsertionPointDisplacementByMiddle(double angle, Point3dCollection pts)
        {
            return new Vector2d(0, 0);
        }

        /// <summary>
        /// Moves start toward end by factor times their span and end toward start by the same
        /// amount. Factor 1 just swaps the endpoints; factor 10 on (0,0)-(2,0) gives
        /// (20,0)-(-18,0), nineteen times as long, reversed and with the same midpoint.
        /// </summary>
        public static LineSegment2d ExtendLine(Point2d start, Point2d end, double factor)
        {
            Vector2d vOffset = (end - start) * factor;
            Point2d pt1 = start.Add(vOffset);

            vOffset = (start - end) * factor;
            Point2d pt2 = end.Add(vOffset);

            LineSegment2d output = new LineSegment2d(pt1, pt2);

            return output;
        }

        /// <summary>
        /// 3D twin of ExtendLine with the same endpoint arithmetic; ExtrudeLineSegment uses it with
        /// factor 10.
        /// </summary>
        public static LineSegment3d ExtendLine3d(Point3d start, Point3d end, double factor)
        {
            Vector3d vOffset = (end - start) * factor;
            Point3d pt1 = start.Add(vOffset);

            vOffset = (start - end) * factor;
            Point3d pt2 = end.Add(vOffset);

            return new LineSegment3d(pt1, pt2);
        }

        public static void WriteWhiteSpaceToBitmap(string strfilename, WSGridComponentType type)
        {
        }

        public void WriteWhiteSpaceToBitmap(string strfilename)
        {
            SpaceGrid.WriteWhiteSpaceToBitmap(strfilename);
        }

        /// <summary>
        /// Scans every cell of the rectangle from its truncated origin and returns false at the
        /// first occupied one. Width and height are truncated, so width 3.1 at a scale of 2 checks
        /// 6 columns; a rectangle that truncates to zero size is reported free.
        /// </summary>
        public bool IsSpaceAvailable(Rectangle2D rect2d)
        {
            Point gridPos = GetGridPointFromScreenPoint(rect2d.Origin);
            int nwidth = (int)(rect2d.Width * ScaleFactor);
            int nheight = (int)(rect2d.Height * ScaleFactor);
            for (int x = gridPos.X; x < gridPos.X + nwidth; x++)
            {
                for (int y = gridPos.Y; y < gridPos.Y + nheight; y++)
                {
                    bool bEmpty = SpaceGrid.IsGridEmpty(x, y);
                    if (bEmpty == false)
                    {
                        return bEmpty;
                    }
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// The stacked candidate is the base point moved radius cells along PerpendicularVec, each
        /// component truncated: base (40, 20), vector (0.6, 0.8) and radius 5 give (43, 24). It is
        /// tested alone, with a fresh cache whose preferred radius is 1.
        /// </summary>
        private bool AddStackedAnnotation(WSSearchParams wsSearchParams,
            Point baseEntityGridPoint, double radius, ref WSAnnotationData annData)
        {
            Point offsetGridPoint = baseEntityGridPoint;
            offsetGridPoint.X += (int)(radius * wsSearchParams.PerpendicularVec.X);
            offsetGridPoint.Y += (int)(radius * wsSearchParams.PerpendicularVec.Y);
            Point gridPt = offsetGridPoint;
            return PolygonCanBePlaced(wsSearchParams, new List<Point> { gridPt },
                new List<Point> { baseEntityGridPoint }, ref annData,
                new WSAnnotationDataCache(1, wsSearchParams.AnnoSearchConfig, DefaultScaleFactor/ScaleFactor));
        }

        /// <summary>
        /// Produces a moved copy: the annotation goes radius cells out at angle from the first
        /// BaseEntityGridPoints entry, plus the text displacement when the search parameters carry
        /// no line, rounded to whole cells, while the base point stays at the original one passed
        /// through the grid. When no leader point can be found for the new spot, the original
        /// object is returned unchanged.
        /// </summary>
        public WSAnnotationData2D MoveAnnotation(double angle, double radius,
            WSSearchParams wsSearchParams,
            WSAnnotationData2D originAnnoData2D)
        {
            WSAnnotationData2D movedAnnotData2d = originAnnoData2D.DeepClone();
            // Radius 20 at angle 0 from base (50, 30) with no displacement puts the annotation at
            // (70, 30).
            double x = radius * Math.Cos(angle);
            double y = radius * Math.Sin(angle);

            Vector2d displacement = GetDisplacement(wsSearchParams, angle,
                                                        wsSearchParams.Line2d);

            Point offsetGridPoint = BaseEntityGridPoints.FirstOrDefault();
            movedAnnotData2d.bAlternatedBasePointUsed = false;
            Point originBaseGridPt = GetGridPointFromScreenPoint(originAnnoData2D.basePoint);
            Point2d originBaseGridPt2d = GetGridPoint2dFromScreenPoint(originAnnoData2D.basePoint);
            Point2d transLocation = new Point2d(offsetGridPoint.X + x, offsetGridPoint.Y + y) + displacement;
            transLocation = new Point2d(Math.Round(transLocation.X), Math.Round(transLocation.Y));
            // The base point is truncated into the grid and converted back, so it can lose up to
            // one cell's worth of precision against the original.
            movedAnnotData2d.basePoint = GetScreenPointFromGridPoint(ConvertPoint2D2Point(originBaseGridPt2d));
            movedAnnotData2d.annotationPosition = GetScreenPointFromGridPoint(ConvertPoint2D2Point(transLocation));

            List<Pair<Point>> leaderPoints = null;
            Point3dCollection pt3dcoll = wsSearchParams.AnnotationGeometry.Pt3dCollScaledOriginal;
            Point2d centerPt = CalculateCenterPoint2d(pt3dcoll, Point3d.Origin);

            // Only the first, nearest leader candidate is used for the moved annotation.
            if (UpdateCurrentGridLeaderPoints(wsSearchParams, ConvertPoint2D2Point(transLocation), out leaderPoints, pt3dcoll, centerPt, originBaseGridPt))
            {
                var leaderPos = leaderPoints.FirstOrDefault();
                movedAnnotData2d.leaderPosition = GetScreenPointFromGridPoint(leaderPos.First);
                movedAnnotData2d.wsAnnoData.leaderPosition = leaderPos.First;
            }
            else
            {
                return originAnnoData2D;
            }
            movedAnnotData2d.wsAnnoData.annotationPosition = ConvertPoint2D2Point(transLocation);
            movedAnnotData2d.wsAnnoData.basePoint = ConvertPoint2D2Point(originBaseGridPt2d);

            return movedAnnotData2d;
        }

        /// <summary>
        /// Shifts the grid annotation position by the grid rectangle's origin into the frame of the
        /// bounds' bounding box, sizes it by the rounded scaled width and height, and reports out
        /// of bounds unless that rectangle lies wholly inside. With Rect.X 100 and grid X 5 the
        /// rectangle starts at 105.
        /// </summary>
        public bool IsOutOfBounds(WSSearchParams wsSearchParams, WSAnnotationData2D originAnnoData2D)
        {
            Point offsetGridPoint = originAnnoData2D.wsAnnoData.annotationPosition;
            double height = wsSearchParams.AnnotationGeometry.GetHeight(ScaleFactor);
            double width = wsSearchParams.AnnotationGeometry.GetWidth(ScaleFactor);
            Rectangle rect = new Rectangle(offsetGridPoint.X + SpaceGrid.Rect.X, offsetGridPoint.Y + SpaceGrid.Rect.Y,
                (int)Math.Round(width), (int)Math.Round(height));
            return !_wsbounds.BoundingBox.Contains(rect);
        }

        /// <summary>
        /// Tests one angle at one radius. The offset is radius times the cosine and sine of the
        /// angle, plus the text displacement when there is no line. With a line only the first base
        /// point is tried and it must sit on the required side; without one every base point yields
        /// a candidate and the side rule is checked afterwards. PolygonCanBePlaced then decides,
        /// and a required leader angle must also be met.
        /// </summary>
        private bool AddRadialAnnotation(WSSearchParams wsSearchParams,
            List<Point> baseEntityGridPoints, double offsetAngle,
            double radius, ref WSAnnotationData annData,
            WSAnnotationDataCache failedData = null,
            LineSegment2d pipeline = null)
        {
            // Truncated radius recorded with any failure in the cache, where the radial search
            // compares it with minRadius + 5.
            int optionalMinRadius = (int)radius;
            double x = radius * Math.Cos(offsetAngle);
            double y = radius * Math.Sin(offsetAngle);

            Vector2d displacement = GetDisplacement(wsSearchParams, offsetAngle,
                                                    pipeline);
            // With three base points the second and third may be swapped so the nearer one comes
            // second; the reassignment only changes this method's own list reference, leaving
            // BaseEntityGridPoints untouched.
            bool bReorderBasePoints = ReorderBasePoints(ref baseEntityGridPoints, x, y, displacement);
            List<Point> offsetgridPoints = new List<Point>();
            List<Point> modifiedBaseGridPoints = new List<Point>();
            if (pipeline != null)
            {
                Point offsetGridPoint = baseEntityGridPoints.FirstOrDefault();
                Point2d transLocation = new Point2d(offsetGridPoint.X + x, offsetGridPoint.Y + y) + displacement;
                Point p = new Point((int)Math.Round(transLocation.X, 0), (int)Math.Round(transLocation.Y, 0));
                if (CheckPipeAboveBelowConstrains(wsSearchParams, pipeline, p))
                {
                    offsetgridPoints.Add(p);
                    modifiedBaseGridPoints.Add(offsetGridPoint);
                }
            }
            else
            {
                for (int i = 0; i < baseEntityGridPoints.Count; i++)
                {
                    Point offsetGridPoint = baseEntityGridPoints[i];
                    Point2d transLocation = new Point2d(offsetGridPoint.X + x, offsetGridPoint.Y + y) + displacement;
                    Point p = new Point((int)Math.Round(transLocation.X, 0), (int)Math.Round(transLocation.Y, 0));
                    offsetgridPoints.Add(p);
                    modifiedBaseGridPoints.Add(offsetGridPoint);
                }
            }

            // Empty only when the line's side check rejected the single candidate.
            if (offsetgridPoints.Count == 0)
            {
                return false;
            }

            // The side rule without a line looks at the radial Y offset and the first candidate
            // only; failing it rejects every candidate of this angle.
            if (pipeline == null && !CheckNonPipeAboveBelowConstrains(wsSearchParams, y, offsetgridPoints))
            {
                return false;
            }
            bool bFound = false;
            bFound = PolygonCanBePlaced(wsSearchParams, offsetgridPoints, modifiedBaseGridPoints, ref annData, failedData, optionalMinRadius, bReorderBasePoints);
            // The angle check applies only to accepted placements that show a leader, and only
            // when the style asks for a fixed angle.
            if (bFound && wsSearchParams.LeaderStyle.UseAngle && annData.bShowLeader)
            {
                Vector3d lineDir = new Vector3d(wsSearchParams.StartToEndVec.X, wsSearchParams.StartToEndVec.Y, 0.0);
                Vector3d leaderDir = new Vector3d(annData.leaderPosition.X - annData.basePoint.X,
                                                  annData.leaderPosition.Y - annData.basePoint.Y, 0.0);

                if (!leaderDir.IsZeroLength())
                {
                    double angle = wsSearchParams.LeaderStyle.Angle * Math.PI / 180;           // convert to radians
                    // GetAngleTo gives an unsigned angle from 0 to pi, so the reversed leader is
                    // tested too: with the line along X and a 45 degree style, a leader toward (3,
                    // 3) is off by 0 and kept, one toward (-3, 3) is 90 off but 0 once reversed,
                    // and one toward (3, 1) is about 26.6 degrees off and rejected.
                    double angleDelta1 = Math.Abs(Math.Abs(lineDir.GetAngleTo(leaderDir)) - angle);
                    double angleDelta2 = Math.Abs(Math.Abs(lineDir.GetAngleTo(-leaderDir)) - angle);
                    bFound = Util.FuzzyZero(angleDelta1, ANGLETOLERANCE) || Util.FuzzyZero(angleDelta2, ANGLETOLERANCE);
                    // A rejected angle is kept as an annotation-check failure, unless the cache
                    // already holds an annotation or leader check failure.
                    if (!bFound && failedData != null && !failedData.AnnoCheckFailedDataFlag && !failedData.LeaderCheckFailedDataFlag)
                    {
                        failedData.AnnoCheckFailedData = annData;
                    }
                }
            }
            return bFound;
        }

        /// <summary>
        /// Decides the side of a line by rotating the vector from the line's start to the
        /// candidate. Lines pointing rightward or straight up are turned onto +X, those pointing
        /// leftward or straight down onto -X, so for a horizontal line above means larger Y. A
        /// rotated Y of zero or more counts as above. A line at 30 degrees from (0,0) and candidate
        /// (0,10) rotate to about (5, 8.66): above.
        /// </summary>
        private static bool CheckPipeAboveBelowConstrains(WSSearchParams wsSearchParams, LineSegment2d pipeline, Point ogp)
        {
            if (wsSearchParams.Positioning != Positioning.Anywhere)
            {
                Vector2d v = new Point2d(ogp.X, ogp.Y) - pipeline.StartPoint;
                Vector2d lineDir = new Vector2d(wsSearchParams.StartToEndVec.X, wsSearchParams.StartToEndVec.Y);
                double angleDiff = 0;
                if ((lineDir.Angle > 0.0 && lineDir.Angle < (Math.PI * 0.5)) ||
                    (Util.IsAngleApproxEqualTo(lineDir.Angle, (Math.PI * 0.5))) ||
                    (lineDir.Angle > (Math.PI * 1.5) && lineDir.Angle < (Math.PI * 2.0) && !Util.IsAngleApproxEqualTo(lineDir.Angle, (Math.PI * 1.5))))
                {
                    angleDiff = -lineDir.Angle;
                }
                else if ((lineDir.Angle > (Math.PI * 0.5) && lineDir.Angle < (Math.PI)) ||
                    (lineDir.Angle > (Math.PI) && lineDir.Angle < (Math.PI * 1.5)) ||
                    (Util.IsAngleApproxEqualTo(lineDir.Angle, (Math.PI * 1.5))))
                {
                    angleDiff = (Math.PI) - lineDir.Angle;
                }
                v = v.RotateBy(angleDiff);
                if (v.Y > 0.0 || Util.FuzzyZero(v.Y))
                {
                    if (wsSearchParams.Positioning == Positioning.Below)
                    {
                        return false;
                    }
                }
                else if (wsSearchParams.Positioning == Positioning.Above)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Side rule when there is no line to measure against. A direction with near-zero X imposes
        /// nothing. Otherwise it is normalized and flipped to point upward, so (-0.6, -0.8) becomes
        /// (0.6, 0.8). If it is then horizontal, Above rejects a negative radial Y offset and Below
        /// a positive one; a sloped direction is compared instead with one derived from the first
        /// candidate.
        /// </summary>
        private static bool CheckNonPipeAboveBelowConstrains(WSSearchParams wsSearchParams, double deltay, List<Point> offsetgridPoints)
        {
            if (wsSearchParams.Positioning != Positioning.Anywhere)
            {
                Vector3d lineDir = new Vector3d(wsSearchParams.StartToEndVec.X, wsSearchParams.StartToEndVec.Y, 0.0);
                if (!Util.FuzzyZero(lineDir.X))
                {
                    lineDir = lineDir.GetNormal();
                    if (lineDir.Y < 0.0)
                    {
                        lineDir = lineDir.Negate();
                    }
                    if (Util.FuzzyZero(lineDir.Y))
                    {
                        if ((wsSearchParams.Positioning == Positioning.Above && deltay < 0.0) ||
                            (wsSearchParams.Positioning == Positioning.Below && deltay > 0.0))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Point op = offsetgridPoints.FirstOrDefault();
                        // X where a line through the candidate, parallel to the direction, meets Y
                        // = 0; the vector from there to the candidate is the direction compared
                        // below.
                        double deltax = (double)op.X - ((double)op.Y * lineDir.X / lineDir.Y);
                        Vector3d newDir = new Vector3d((double)op.X - deltax, (double)op.Y, 0.0);
                        newDir = newDir.GetNormal();
                        if ((wsSearchParams.Positioning == Positioning.Above) ||
                            (wsSearchParams.Positioning == Positioning.Below))
                        {
                            if ((wsSearchParams.Positioning == Positioning.Above &&
                                    ((newDir.X > lineDir.X && lineDir.X > 0.0) ||
                                     (newDir.X < lineDir.X && lineDir.X < 0.0))) ||
                                (wsSearchParams.Positioning == Positioning.Below &&
                                    ((newDir.X < lineDir.X && lineDir.X > 0.0) ||
                                     (newDir.X > lineDir.X && lineDir.X < 0.0))))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A line suppresses the text displacement, so only the search without a line shifts
        /// candidates by the geometry offset.
        /// </summary>
        private static Vector2d GetDisplacement(WSSearchParams wsSearchParams, double offsetAngle, LineSegment2d pipeline)
        {
            Vector2d displacement = new Vector2d(0, 0);
            if (pipeline == null)
            {
                displacement = GetInsertionPointDisplacemet(offsetAngle,
                            wsSearchParams.AnnotationGeometry.Pt3dCollScaled,
                            wsSearchParams.IsTextAnnotation);
            }
            return displacement;
        }

        /// <summary>
        /// Acts only on exactly three base points. It offsets the first by the radial step, rounds,
        /// and swaps the second and third if the third is nearer by squared distance. With (0,0),
        /// (10,0), (-10,0) and an offset of (-5,0), the candidate (-5,0) is 225 from the second and
        /// 25 from the third, giving (0,0), (-10,0), (10,0). PolygonCanBePlaced maps index i back
        /// with (2i) mod 3: 1 to 2, 2 to 1.
        /// </summary>
        private static bool ReorderBasePoints(ref List<Point> baseEntityGridPoints, double deltax, double deltay, Vector2d displacement)
        {
            bool bReorderBasePoints = false;
            if (baseEntityGridPoints.Count == 3)
            {
                Point2d firstOffsetCompare = new Point2d(baseEntityGridPoints[0].X + deltax, baseEntityGridPoints[0].Y + deltay) + displacement;
                Point p = new Point((int)Math.Round(firstOffsetCompare.X, 0), (int)Math.Round(firstOffsetCompare.Y, 0));
                double dist0 = (baseEntityGridPoints[1].X - p.X) * (baseEntityGridPoints[1].X - p.X)
                                     + (baseEntityGridPoints[1].Y - p.Y) * (baseEntityGridPoints[1].Y - p.Y);
                double dist1 = (baseEntityGridPoints[2].X - p.X) * (baseEntityGridPoints[2].X - p.X)
                                     + (baseEntityGridPoints[2].Y - p.Y) * (baseEntityGridPoints[2].Y - p.Y);
                if (dist0 > dist1)
                {
                    List<Point> reorderedBasepoints = new List<Point>();
                    reorderedBasepoints.Add(baseEntityGridPoints[0]);
                    reorderedBasepoints.Add(baseEntityGridPoints[2]);
                    reorderedBasepoints.Add(baseEntityGridPoints[1]);
                    baseEntityGridPoints = reorderedBasepoints;
                    bReorderBasePoints = true;
                }
            }
            return bReorderBasePoints;
        }

        /// <summary>
        /// Tries one radius, and when sliding is on keeps moving the base point along the line
        /// until a fit is found or both ends are used up. The angle strategy is picked each pass:
        /// perpendicular steps when sliding without a required angle, interleaved small steps when
        /// IsByAngle, otherwise whole sectors one after another.
        /// </summary>
        public bool AddRadialAnnotation(WSSearchParams wsSearchParams, bool bChangeBasePoint,
            LineSegment2d pipeline, List<Point> baseEntityGridPoint,
            double radius, ref WSAnnotationData annData,
            WSAnnotationDataCache failedData = null)
        {
            bool bFound = false;
            int traversalDirection = 1;
            int traversalCount = 1;
            bool bChecked = false;

            double dBasePtParam = 0.0;
            double dParamDelta = 0.0;

            // A missing or zero-length line turns sliding off, so the loop runs once.
            if (pipeline != null && !Util.FuzzyZero(pipeline.Length))
            {
                // Parameter of the first base point along the line; each slide moves it by
                // multiples of 0.01, and BasePointCanChanged keeps it between 0.01 and 0.99.
                dBasePtParam = pipeline.GetParameterOf(new Point2d(baseEntityGridPoint.FirstOrDefault().X, baseEntityGridPoint.FirstOrDefault().Y));
                dParamDelta = 0.01;
            }
            else
            {
                bChangeBasePoint = false;
            }

            do
            {
                if (bChangeBasePoint && !wsSearchParams.LeaderStyle.UseAngle)
                {
                    bFound = AddRadialAnnotation_PerpendicularAngleStep(wsSearchParams,pipeline,
                        baseEntityGridPoint,  radius,  ref annData,  failedData);
                }
                else if (wsSearchParams.IsByAngle)
                {
                    bFound = AddRadialAnnotation_SmallAngleStep(wsSearchParams, pipeline,
                                                                    baseEntityGridPoint, radius, ref annData,
                                                                    failedData);
                }
                else
                {
                    bFound = AddRadialAnnotation_BigAngleStep(wsSearchParams, pipeline,
                                                                    baseEntityGridPoint, radius, ref annData,
                                                                    failedData);
                }

                if (bFound == true)
                {
                    return true;
                }
                else
                {
                    // Without sliding the first failed pass ends the loop.
                    bChecked = true;
                    if (bChangeBasePoint)
                    {
                        double newParam = 0.0;
                        bChecked = BasePointCanChanged(dBasePtParam, dParamDelta, 
                            traversalDirection, traversalCount, out newParam);
                        if (!bChecked)
                        {
                            // The list reference is replaced with the moved points, so the next
                            // pass searches from the new position.
                            MoveBasePoint(pipeline, newParam, ref baseEntityGridPoint);
                        }
                        // Offsets alternate sides and grow after each pair: +0.01, -0.01, +0.02,
                        // -0.02 and so on, each measured from the original parameter.
                        traversalDirection *= -1;
                        if (traversalDirection > 0)
                        {
                            traversalCount++;
                        }
                    }
                }
            } while (!bChecked);
            return bFound;
        }

        /// <summary>
        /// Slides an existing placement along the line to the parameter picked by the given
        /// direction and count, carrying the annotation by the same displacement; a negative
        /// direction also moves it across the line. Returns the input unchanged when no in-range
        /// parameter remains, and otherwise a moved deep copy whose leader point is picked at
        /// random among the candidates. Line2d must be set.
        /// </summary>
        public WSAnnotationData2D MovePipeAnnotation(WSSearchParams wsSearchParams,  
                                                     WSAnnotationData2D originAnnoData2D, 
                                                     int traversalDirection, int traversalCount, bool isParalleToPipe, out double newParam)
        {
            Point originBaseGridPt = GetGridPointFromScreenPoint(originAnnoData2D.basePoint);
            Point2d originBaseGridPt2d = GetGridPoint2dFromScreenPoint(originAnnoData2D.basePoint);

            Point2d startPoint = GetGridPoint2dFromScreenPoint(wsSearchParams.Line2d.StartPoint);
            Point2d endPoint = GetGridPoint2dFromScreenPoint(wsSearchParams.Line2d.EndPoint);
            LineSegment2d pipeline = new LineSegment2d(startPoint, endPoint);

            double dBasePtParam = 0.0;
            double dParamDelta = 0.0;
            newParam = 0.0;

            if (pipeline != null && !Util.FuzzyZero(pipeline.Length))
            {
                // On a zero-length line the step stays 0, so every direction and count lead back
                // to the original parameter.
                dBasePtParam = pipeline.GetParameterOf(originBaseGridPt2d);
                dParamDelta = 0.01;
            }

            if (BasePointCanChanged(dBasePtParam, dParamDelta, traversalDirection,
                                traversalCount, out newParam))
            {
                return originAnnoData2D;
            }

            // The base point snaps to whole cells on the line and the annotation moves by the
            // vector from the old grid base point: old base (10,10) and new (14,12) move an
            // annotation at (20,15) to (24,17).
            Point2d transPipeLocation = pipeline.EvaluatePoint(newParam);
            Point2d roundedPt = new Point2d(Math.Round(transPipeLocation.X), Math.Round(transPipeLocation.Y));
            Vector2d displacement = roundedPt - originBaseGridPt2d;
            Matrix2d mat = Matrix2d.Displacement(displacement);

            Point2d originAxisGridPt2d = GetGridPoint2dFromScreenPoint(originAnnoData2D.annotationPosition);
            Point2d transAxisGridPt2d = originAxisGridPt2d.TransformBy(mat);
            transAxisGridPt2d = new Point2d(Math.Round(transAxisGridPt2d.X), Math.Round(transAxisGridPt2d.Y)); ;

            if (traversalDirection < 0)
            {
                // Mirrors across the line's infinite extension, then moves by the full mirror
                // distance toward that image, which lands on it, plus the geometry diagonal
                // further when isParalleToPipe is false.
                Point2d reflectedPt = transAxisGridPt2d.Mirror(pipeline.GetLine());
                Vector2d reflectedVec = reflectedPt - transAxisGridPt2d;
                double length = reflectedPt.GetDistanceTo(transAxisGridPt2d);
                if (!isParalleToPipe)
                {
                    length += wsSearchParams.AnnotationGeometry.GetDiagonal(ScaleFactor);
                }
                Matrix2d offsetMatrix = Matrix2d.Displacement(reflectedVec.GetNormal() * length);
                transAxisGridPt2d = transAxisGridPt2d.TransformBy(offsetMatrix);
                transAxisGridPt2d = new Point2d(Math.Round(transAxisGridPt2d.X), Math.Round(transAxisGridPt2d.Y)); ;
            }

            WSAnnotationData2D movedAnnotData2d = originAnnoData2D.DeepClone();
            movedAnnotData2d.basePoint = GetScreenPointFromGridPoint(ConvertPoint2D2Point(roundedPt));
            movedAnnotData2d.annotationPosition = GetScreenPointFromGridPoint(ConvertPoint2D2Point(transAxisGridPt2d));
            movedAnnotData2d.wsAnnoData.annotationPosition = ConvertPoint2D2Point(transAxisGridPt2d);
            movedAnnotData2d.wsAnnoData.basePoint = ConvertPoint2D2Point(roundedPt);

            List<Pair<Point>> leaderPoints = null;
            Point3dCollection pt3dcoll = wsSearchParams.AnnotationGeometry.Pt3dCollScaledOriginal;
            Point2d centerPt = CalculateCenterPoint2d(pt3dcoll, Point3d.Origin);

            // The boolean result is ignored and the candidate count decides; with no candidates
            // the copy keeps its translated base and annotation and the original leader position.
            UpdateCurrentGridLeaderPoints(wsSearchParams, ConvertPoint2D2Point(transAxisGridPt2d), out leaderPoints, pt3dcoll, centerPt, originBaseGridPt);
            if (leaderPoints.Count > 0)
            {
                // RandomSingleton makes the chosen leader point, and so the output, vary between
                // calls with identical input.
                int leaderIdx = RandomSingleton.Instance.Next(leaderPoints.Count);
                Pair<Point> leaderPos = leaderPoints.ElementAt(leaderIdx);
                Point basePointGridPos = ConvertPoint2D2Point(roundedPt);
                // Only the ref argument is used, so the base moves only when the leader crosses a
                // ComponentExtent bumper, landing on that crossing; the returned one-cell nudge is
                // not kept.
                UpdateBaseGridPoint(wsSearchParams, ref basePointGridPos, leaderPos.First);
                movedAnnotData2d.leaderPosition = GetScreenPointFromGridPoint(leaderPos.First);
                movedAnnotData2d.basePoint = GetScreenPointFromGridPoint(basePointGridPos);
                movedAnnotData2d.wsAnnoData.leaderPosition = leaderPos.First;
                movedAnnotData2d.wsAnnoData.basePoint = basePointGridPos;
            }
            return movedAnnotData2d;
        }

        /// <summary>
        /// Math.Round here uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4, while 2.6
        /// becomes 3.
        /// </summary>
        private static Point ConvertPoint2D2Point(Point2d point2d)
        {
            return new Point((int)Math.Round(point2d.X, 0), (int)Math.Round(point2d.Y, 0));
        }

        /// <summary>
        /// One pass of the angle search at a single radius with the base point fixed: interleaved
        /// small steps when IsByAngle, whole sectors otherwise.
        /// </summary>
        public bool AddRadialAnnotation_NotChangeBase(WSSearchParams wsSearchParams,
            LineSegment2d pipeline, List<Point> baseEntityGridPoint, double radius, 
            ref WSAnnotationData annData, WSAnnotationDataCache failedData = null)
        {
            bool bFound = false;
            if (wsSearchParams.IsByAngle)
            {
                bFound = AddRadialAnnotation_SmallAngleStep(wsSearchParams, pipeline,
                                                                    baseEntityGridPoint, radius, ref annData,
                                                                    failedData);
            }
            else
            {
                bFound = AddRadialAnnotation_BigAngleStep(wsSearchParams, pipeline,
                                                                    baseEntityGridPoint, radius, ref annData,
                                                                    failedData);
            }
            return bFound;
        }

        /// <summary>
        /// Tries only two directions: the first angle of the first pair and, if there is one, of
        /// the second, each added to the layout direction's angle. With the smallest-angle table
        /// and a layout along +X these are 165 and 195 degrees.
        /// </summary>
        private bool AddRadialAnnotation_PerpendicularAngleStep(WSSearchParams wsSearchParams,
            LineSegment2d pipeline, List<Point> baseEntityGridPoint,
            double radius, ref WSAnnotationData annData,
            WSAnnotationDataCache failedData = null)
        {            
            bool bFound = false;
            List<Pair<double>> scheme = wsSearchParams.FunnelScheme;

            Vector2d v = new Vector2d(wsSearchParams.LayoutDir.X, wsSearchParams.LayoutDir.Y);
            double layoutAngle = v.Angle;

            // iterate over the angle scheme (ie: far from the perpendicular to layout dir)
            // add the radius created by the pointSpacing
            double angle = scheme[0].First; // perpendicular to layout dir...clockwise
            bFound = AddRadialAnnotation(wsSearchParams, baseEntityGridPoint, 
                                         layoutAngle + angle, radius, ref annData, 
                                         failedData, pipeline);
            if (bFound)
            {
                return bFound;
            }
            if (scheme.Count > 1)
            {
                angle = scheme[1].First; // perpendicular to layout dir...counter clockwise
                bFound = AddRadialAnnotation(wsSearchParams, baseEntityGridPoint, 
                                             layoutAngle + angle, radius, ref annData, 
                                             failedData, pipeline);
                if (bFound)
                {
                    return bFound;
                }
            }

            return bFound;
        }

        /// <summary>
        /// Interleaves the sectors: pass j tries First plus j steps of 7.5 degrees in every sector
        /// still open, so all sectors advance together. With the smallest-angle table pass 0 tries
        /// 165, 195, 15 and 345 degrees and pass 1 tries 157.5, 202.5, 22.5 and 337.5. The loop
        /// ends once every sector is past its end angle, which is never tried; an empty scheme ends
        /// it at once with no fit.
        /// </summary>
        private bool AddRadialAnnotation_SmallAngleStep(WSSearchParams wsSearchParams, 
            LineSegment2d pipeline, List<Point> baseEntityGridPoint, 
            double radius, ref WSAnnotationData annData,
            WSAnnotationDataCache failedData = null)
        {
            bool bFound = false;

            List<Pair<double>> scheme = wsSearchParams.FunnelScheme;

            const double DEFAULT_ANGLE_STEP = Math.PI / 24.0; // 7.5 deg default step

            double pointSpacingAngle = DEFAULT_ANGLE_STEP;

            Vector2d v = new Vector2d(wsSearchParams.LayoutDir.X, wsSearchParams.LayoutDir.Y);
            double layoutAngle = v.Angle;

            for (int j = 0; ; j++)
            {
                int nUsed = 0;
                foreach (Pair<double> s in scheme)
                {
                    // The step sign follows the sector's direction, so 165 to 90 steps down and 90
                    // to 165 steps up; a pair with equal angles gets a zero step and counts as
                    // used up from the start.
                    double sign = Math.Sign(s.Second - s.First) * pointSpacingAngle;
                    // bigger angles for far angles and smaller for closer angles
                    // to the perpendicular to the layoutDir
                    bool bLargerAngle = Math.Sign(s.Second - s.First) > 0;

                    double angle = (s.First + (sign * j));

                    if (bLargerAngle ? angle < s.Second : angle > s.Second)
                    {
                        bFound = AddRadialAnnotation(wsSearchParams, baseEntityGridPoint, 
                                                     layoutAngle + angle, radius, ref annData, 
                                                     failedData, pipeline);
                        if (bFound)
                        {
                            // we are done
                            return bFound;
                        }
                    }
                    else
                    {
                        nUsed++;
                    }
                } // closing foreach (Pair<double> s in scheme)

                // if everything is used up, end it
                if (nUsed == scheme.Count)
                {
                    break;
                }
            } // closing for (int j = 0; ; j++)

            return bFound;
        }

        /// <summary>
        /// Sweeps each sector from its start to just short of its end in 7.5 degree steps before
        /// moving on, so the order of the scheme's pairs sets the priority: with the largest-angle
        /// table the 90 to 165 sector is exhausted before 270 to 195 begins.
        /// </summary>
        private bool AddRadialAnnotation_BigAngleStep(WSSearchParams wsSearchParams, 
            LineSegment2d pipeline, List<Point> baseEntityGridPoint, 
            double radius, ref WSAnnotationData annData,
            WSAnnotationDataCache failedData = null)
        {
            bool bFound = false;

            List<Pair<double>> scheme = wsSearchParams.FunnelScheme;

            const double DEFAULT_ANGLE_STEP = Math.PI / 24.0; // 7.5 deg default step

            double pointSpacingAngle = DEFAULT_ANGLE_STEP;

            Vector2d v = new Vector2d(wsSearchParams.LayoutDir.X, wsSearchParams.LayoutDir.Y);
            double layoutAngle = v.Angle;

            foreach (Pair<double> s in scheme)
            {
                double sign = Math.Sign(s.Second - s.First) * pointSpacingAngle;
                // bigger angles for far angles and smaller for closer angles
                // to the perpendicular to the layoutDir
                bool bLargerAngle = Math.Sign(s.Second - s.First) > 0;
                double angle = s.First;
                while (bLargerAngle ? angle < s.Second : angle > s.Second)
                {
                    bFound = AddRadialAnnotation(wsSearchParams, baseEntityGridPoint, 
                                                 layoutAngle + angle, radius, ref annData, 
                                                 failedData, pipeline);
                    angle += sign;
                    if (bFound)
                    {
                        // we are done
                        return bFound;
                    }
                } 
            } // closing foreach (Pair<double> s in scheme)

            return bFound;
        }

        /// <summary>
        /// The first base point moves onto the line at newParam, rounded to whole cells, and the
        /// others follow by the same unrounded shift before their own rounding: (10,10) and (14,10)
        /// with a line point of (12.4, 10.6) become (12,11) and (16,11).
        /// </summary>
        private static void MoveBasePoint(LineSegment2d pipeline, double newParam, ref List<Point> baseEntityGridPoint)
        {
            Point2d transPipeLocation = pipeline.EvaluatePoint(newParam);
            List<Point> newre = new List<Point>() { new Point((int)Math.Round(transPipeLocation.X), (int)Math.Round(transPipeLocation.Y))};
            if (baseEntityGridPoint.Count > 1)
            {
                Vector2d roundedPt = transPipeLocation - new Point2d(baseEntityGridPoint[0].X, (double)baseEntityGridPoint[0].Y);
                Matrix2d mat = Matrix2d.Displacement(roundedPt);
                for (int b = 1; b < baseEntityGridPoint.Count; b++)
                {
                    Point2d originBaseGridPt2d = new Point2d((double)baseEntityGridPoint[b].X, (double)baseEntityGridPoint[b].Y);
                    Point2d transLocation = originBaseGridPt2d.TransformBy(mat);
                    newre.Add(new Point((int)Math.Round(transLocation.X), (int)Math.Round(transLocation.Y)));
                }
            }
            baseEntityGridPoint = newre;
        }

        /// <summary>
        /// Returns true when no parameter inside [delta, 1 - delta] can be reached, which ends the
        /// sliding. An out-of-range step is retried once on the other side with the count raised by
        /// one, but these changes stay local: base 0.98 with direction +1 and count 2 gives 1.00,
        /// too high, so the retry gives 0.98 - 0.03 = 0.95.
        /// </summary>
        private static bool BasePointCanChanged(double dBasePtParam, double dParamDelta, 
            int traversalDirection, int traversalCount, out double newParam)
        {
            bool bChecked = false;
            newParam = dBasePtParam + traversalDirection * traversalCount * dParamDelta;
            if (newParam < dParamDelta || newParam > (1.0 - dParamDelta))
            {
                traversalDirection *= -1;
                traversalCount++;
                newParam = dBasePtParam + traversalDirection * traversalCount * dParamDelta;
                if (newParam < dParamDelta || newParam > (1.0 - dParamDelta))
                {
                    bChecked = true;
                }
            }
            return bChecked;
        }

        /// <summary>
        /// The out-of-bounds flag from IsGridLineFree is dropped; only occupancy decides.
        /// </summary>
        private bool IsPolygonLineAvailable(Point p0, Point p1, int gcompType)
        {
            bool bOutOfBounds = false;
            if (IsGridLineFree(p0, p1, ref bOutOfBounds, gcompType) == false)
            {
                return false;
            }
            return true;
        }

        private void SetPolygonLine(Point p0, Point p1, GridCell cell)
        {
            SpaceGrid.SetGridLineOnGrid(p0, p1, cell);
        }

        /// <summary>
        /// Grid polygons are offset and truncated in cell space; drawing-space polygons are offset
        /// in drawing units and then converted, so the base point is a cell position in one mode
        /// and a drawing position in the other.
        /// </summary>
        private bool IsPolygonLineAvailable(Point3d p3d0, Point3d p3d1, Point basePoint, bool bGridPolygon, int gcompType)
        {
            if (bGridPolygon)
            {
                Point p0 = new Point((int)(p3d0.X + basePoint.X), (int)(p3d0.Y + basePoint.Y));
                Point p1 = new Point((int)(p3d1.X + basePoint.X), (int)(p3d1.Y + basePoint.Y));
                return IsPolygonLineAvailable(p0, p1, gcompType);
            }

            Point2d ptBase0 = new Point2d(p3d0.X + basePoint.X, p3d0.Y + basePoint.Y);
            Point2d ptBase1 = new Point2d(p3d1.X + basePoint.X, p3d1.Y + basePoint.Y);
            Point pgrid0 = GetGridPointFromScreenPoint(ptBase0);
            Point pgrid1 = GetGridPointFromScreenPoint(ptBase1);
            return IsPolygonLineAvailable(pgrid0, pgrid1, gcompType);
        }

        /// <summary>
        /// Marking counterpart of the check above, with the same two coordinate modes.
        /// </summary>
        private void SetPolygonLine(Point3d p3d0, Point3d p3d1, Point basePoint, bool bGridPolygon, GridCell cell)
        {
            if (bGridPolygon)
            {
                Point p0 = new Point((int)(p3d0.X + basePoint.X), (int)(p3d0.Y + basePoint.Y));
                Point p1 = new Point((int)(p3d1.X + basePoint.X), (int)(p3d1.Y + basePoint.Y));
                SetPolygonLine(p0, p1, cell);
            }
            else
            {
                Point2d ptBase0 = new Point2d(p3d0.X + basePoint.X, p3d0.Y + basePoint.Y);
                Point2d ptBase1 = new Point2d(p3d1.X + basePoint.X, p3d1.Y + basePoint.Y);
                Point pgrid0 = GetGridPointFromScreenPoint(ptBase0);
                Point pgrid1 = GetGridPointFromScreenPoint(ptBase1);
                SetPolygonLine(pgrid0, pgrid1, cell);
            }
        }

        /// <summary>
        /// Drawing-space polygon check; the base point is truncated to whole drawing units before
        /// being added to each vertex.
        /// </summary>
        public bool IsSpaceAvailable(Point3dCollection pt3dColl, Point3d basePoint, int componentsToIgnore)
        {
            return IsPolygonAreaAvailable(new Point((int)basePoint.X, (int)basePoint.Y), pt3dColl, false, componentsToIgnore);
        }

        /// <summary>
        /// Segment check in drawing coordinates; both ends are truncated into grid cells first.
        /// </summary>
        public bool IsSpaceAvailable(Point3d p3d0, Point3d p3d1, int componentsToIgnore)
        {
            Point p0 = GetGridPointFromScreenPoint(new Point2d(p3d0.X, p3d0.Y));
            Point p1 = GetGridPointFromScreenPoint(new Point2d(p3d1.X, p3d1.Y));
            bool bOutOfBounds = true;
            return IsGridLineFree(p0, p1, ref bOutOfBounds, componentsToIgnore);
        }

        /// <summary>
        /// Tests the outline, then fills the interior with scan lines. Fewer than two vertices fail
        /// outright, and two vertices check only their one segment. In grid mode a base point past
        /// the grid's width or height fails before any cell is read.
        /// </summary>
        private bool IsPolygonAreaAvailable(Point basePoint,
                                                        Point3dCollection pt3dColl, bool bGridPolygon, int gcompType)
        {
            if (pt3dColl == null || pt3dColl.Count < 2)
            {
                return false;
            }
            if (bGridPolygon)
            {
                if (basePoint.X > SpaceGrid.RectWidth
                    || basePoint.Y > SpaceGrid.RectHeight)
                {
                    return false;
                }
            }
            int nSize = pt3dColl.Count;

            for (int i = 0; i < nSize; i++)
            {
                Point3d p3d0 = pt3dColl[i];
                Point3d p3d1 = pt3dColl[(i + 1) % nSize];
                if (!IsPolygonLineAvailable(p3d0, p3d1, basePoint, bGridPolygon, gcompType))
                {
                    return false;
                }
            }

            if (pt3dColl.Count < 3)
            {
                return true;
            }

            bool bRet = true;
            // For each run of four consecutive vertices, wrapping, lines join points at the same
            // fraction along edge 0-1 and edge 3-2. For a rectangle the first run sweeps lines
            // parallel to one pair of sides and the second run parallel to the other; a triangle
            // gets one sweep parallel to its edge 1-2.
            for (int i = 0; i < nSize - 2; i++)
            {
                Point3d p3d0 = pt3dColl[i];
                Point3d p3d1 = pt3dColl[(i + 1) % nSize];

                Point3d p3d2 = pt3dColl[(i + 2) % nSize];
                Point3d p3d3 = pt3dColl[(i + 3) % nSize];


                double dDelta = 0.5;
                LineSegment3d ls01 = new LineSegment3d(p3d0, p3d1);
                LineSegment3d ls23 = new LineSegment3d(p3d3, p3d2);

                // Scan lines sit one bumper apart: in cells for grid polygons, converted back to
                // drawing units otherwise, so a bumper of 4 cells at a scale of 2 is 2 units.
                double bumperDistance = (bGridPolygon) ? BumperDistance : BumperDistance / ScaleFactor;

                // The fraction step is that spacing over the length of edge 0-1, so a bumper of 4
                // on an edge of 40 gives 0.1 and nine lines at 0.1 to 0.9; with no bumper or a
                // zero-length edge the step stays 0.5 and only the middle line is drawn. Any line
                // touching an occupied cell ends the test.
                if (!Util.FuzzyZero(ls01.Length) && bumperDistance > 0.0)
                {
                    dDelta = bumperDistance / ls01.Length;
                }

                for (double j = dDelta; j < 1.0; j += dDelta)
                {
                    Point3d newp3d0 = ls01.EvaluatePoint(j);
                    Point3d newp3d1 = ls23.EvaluatePoint(j);
                    if (!IsPolygonLineAvailable(newp3d0, newp3d1, basePoint, bGridPolygon, gcompType))
                    {
                        bRet = false;
                        break;
                    }
                }
                if (ls01 != null)
                {
                    ls01.Dispose();
                }
                if (ls23 != null)
                {
                    ls23.Dispose();
                }

                if (!bRet)
                {
                    break;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Walks the same outline and scan lines as IsPolygonAreaAvailable, marking them with the
        /// cell instead of testing them. Returns false only for fewer than two vertices or a grid
        /// base point past the grid's width or height.
        /// </summary>
        private bool SetPolygonArea(Point basePoint,
                                                Point3dCollection pt3dColl, bool bGridPolygon, GridCell cell)
        {
            if (pt3dColl == null || pt3dColl.Count < 2)
            {
                return false;
            }
            if (bGridPolygon)
            {
                if (basePoint.X > SpaceGrid.RectWidth
                    || basePoint.Y > SpaceGrid.RectHeight)
                {
                    return false;
                }
            }
            int nSize = pt3dColl.Count;

            for (int i = 0; i < nSize; i++)
            {
                Point3d p3d0 = pt3dColl[i];
                Point3d p3d1 = pt3dColl[(i + 1) % nSize];
                SetPolygonLine(p3d0, p3d1, basePoint, bGridPolygon, cell);
            }

            if (pt3dColl.Count < 3)
            {
                return true;
            }

            for (int i = 0; i < nSize - 2; i++)
            {
                Point3d p3d0 = pt3dColl[i];
                Point3d p3d1 = pt3dColl[(i + 1) % nSize];

                Point3d p3d2 = pt3dColl[(i + 2) % nSize];
                Point3d p3d3 = pt3dColl[(i + 3) % nSize];


                double dDelta = 0.5;
                LineSegment3d ls01 = new LineSegment3d(p3d0, p3d1);
                LineSegment3d ls23 = new LineSegment3d(p3d3, p3d2);

                double bumperDistance = (bGridPolygon) ? BumperDistance : BumperDistance / ScaleFactor;

                if (!Util.FuzzyZero(ls01.Length) && bumperDistance > 0.0)
                {
                    dDelta = bumperDistance / ls01.Length;
                }

                for (double j = dDelta; j < 1; j += dDelta)
                {
                    Point3d newp3d0 = ls01.EvaluatePoint(j);
                    Point3d newp3d1 = ls23.EvaluatePoint(j);
                    SetPolygonLine(newp3d0, newp3d1, basePoint, bGridPolygon, cell);
                }

                if (ls01 != null)
                {
                    ls01.Dispose();
                }
                if (ls23 != null)
                {
                    ls23.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Lists the cells the grid reports along one polygon edge, with the same two coordinate
        /// modes as IsPolygonLineAvailable.
        /// </summary>
        private List<GridCells> GetCellsListOnPolygonLine(Point3d p3d0, Point3d p3d1, Point basePoint, bool bGridPolygon)
        {
            List<GridCells> ret = new List<GridCells>();
            if (bGridPolygon)
            {
                Point p0 = new Point((int)(p3d0.X + basePoint.X), (int)(p3d0.Y + basePoint.Y));
                Point p1 = new Point((int)(p3d1.X + basePoint.X), (int)(p3d1.Y + basePoint.Y));
                ret = SpaceGrid.GetCellsListOnGrid(p0, p1);
            }
            else
            {
                Point2d ptBase0 = new Point2d(p3d0.X + basePoint.X, p3d0.Y + basePoint.Y);
                Point2d ptBase1 = new Point2d(p3d1.X + basePoint.X, p3d1.Y + basePoint.Y);
                Point pgrid0 = GetGridPointFromScreenPoint(ptBase0);
                Point pgrid1 = GetGridPointFromScreenPoint(ptBase1);
                ret = SpaceGrid.GetCellsListOnGrid(pgrid0, pgrid1);
            }
            return ret;
        }

        /// <summary>
        /// Collects cells along the outline and scan lines traced by IsPolygonAreaAvailable; null
        /// or too-short input yields an empty list. Repeats from overlapping lines are removed at
        /// the end by GridCells' own equality.
        /// </summary>
        public List<GridCells> GetCellsListOnPolygonArea(Point basePoint, Point3dCollection pt3dColl, bool bGridPolygon)
        {
            List<GridCells> ret = new List<GridCells>();
            if (pt3dColl == null || pt3dColl.Count < 2)
            {
                return ret;
            }
            if (bGridPolygon)
            {
                if (basePoint.X > SpaceGrid.RectWidth
                    || basePoint.Y > SpaceGrid.RectHeight)
                {
                    return ret;
                }
            }
            int nSize = pt3dColl.Count;

            for (int i = 0; i < nSize; i++)
            {
                Point3d p3d0 = pt3dColl[i];
                Point3d p3d1 = pt3dColl[(i + 1) % nSize];
                List<GridCells> cells = GetCellsListOnPolygonLine(p3d0, p3d1, basePoint, bGridPolygon);
                ret.AddRange(cells);
            }

            if (pt3dColl.Count < 3)
            {
                return ret;
            }

            for (int i = 0; i < nSize - 2; i++)
            {
                Point3d p3d0 = pt3dColl[i];
                Point3d p3d1 = pt3dColl[(i + 1) % nSize];

                Point3d p3d2 = pt3dColl[(i + 2) % nSize];
                Point3d p3d3 = pt3dColl[(i + 3) % nSize];


                double dDelta = 0.5;
                LineSegment3d ls01 = new LineSegment3d(p3d0, p3d1);
                LineSegment3d ls23 = new LineSegment3d(p3d3, p3d2);

                double bumperDistance = (bGridPolygon) ? BumperDistance : BumperDistance / ScaleFactor;

                if (!Util.FuzzyZero(ls01.Length) && bumperDistance > 0.0)
                {
                    dDelta = bumperDistance / ls01.Length;
                }

                for (double j = dDelta; j < 1; j += dDelta)
                {
                    Point3d newp3d0 = ls01.EvaluatePoint(j);
                    Point3d newp3d1 = ls23.EvaluatePoint(j);
                    List<GridCells> cells = GetCellsListOnPolygonLine(newp3d0, newp3d1, basePoint, bGridPolygon);
                    ret.AddRange(cells);
                }

                if (ls01 != null)
                {
                    ls01.Dispose();
                }
                if (ls23 != null)
                {
                    ls23.Dispose();
                }
            }
            return ret.Distinct().ToList();
        }

        /// <summary>
        /// Reports whether the segment from ptBase to ptLeader shares any point, as found by
        /// GetIntersectsWith, with an edge of the polygon placed at gridPoint; Z is ignored and the
        /// search stops at the first hit.
        /// </summary>
        private static bool CheckSelfIntersection(Point gridPoint, Point2d ptBase, Point2d ptLeader, Point3dCollection pt3dcoll)
        {
            LineSegment2d seg = new LineSegment2d(ptBase, ptLeader);
            bool bret = false;
            int nSize = pt3dcoll.Count;
            for (int i = 0; i < nSize; i++)
            {
                Point3d p3d = pt3dcoll[i];
                Point3d p3d1 = pt3dcoll[(i + 1) % nSize];

                Point2d p0 = new Point2d(p3d.X + gridPoint.X, p3d.Y + gridPoint.Y);
                Point2d p1 = new Point2d(p3d1.X + gridPoint.X, p3d1.Y + gridPoint.Y);
                LineSegment2d ls = new LineSegment2d(p0, p1);
                bret = IntersectsWith(seg, ls);
                ls.Dispose();
                if (bret == true)
                {
                    break;
                }
            }
            seg.Dispose();
            return bret;
        }

        /// <summary>
        /// Lists leader attachment candidates for an annotation placed at gridPoint as pairs: First
        /// is where the leader line from the base point ends and Second is the annotation point it
        /// attaches to, equal when there is no landing. Candidates come from the leader style,
        /// those whose leader would cross the annotation are dropped, and the rest are sorted
        /// nearest first. Returns true when at least one remains.
        /// </summary>
        public bool UpdateCurrentGridLeaderPoints(WSSearchParams wsSearchParams, Point gridPoint,
            out List<Pair<Point>> leaderPoints,
            Point3dCollection pt3dcoll, Point2d centerPt, Point basePoint)
        {
            leaderPoints = new List<Pair<Point>>();
            // Starts as the polygon center in grid cells, truncated; ptBaseGrid keeps this center
            // as the reference for the landing direction.
            Point gridLeaderPoint = new Point((int)(centerPt.X + gridPoint.X), (int)(centerPt.Y + gridPoint.Y));
            Point ptBaseGrid = gridLeaderPoint;
            Point ptLeaderGrid = gridLeaderPoint;
            List<Point> staticPoints = new List<Point>();
            int nSize = pt3dcoll.Count;

            // True when the base point lies left of the annotation's grid point or level with it.
            bool leaderToRight = (basePoint.X - gridPoint.X > 0 ? false : true);

            // When leader usage is anything but AsNeeded and the leader goes to a corner of a
            // non-skew annotation, one fixed vertex is used: the last when the leader goes right,
            // index 1 otherwise. It still passes through the landing and crossing filter below.
            if (wsSearchParams.LeaderStyle.LeaderUsage != LeaderUsage.AsNeeded
                && wsSearchParams.LeaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCorner
                && !wsSearchParams.IsSkewAligned)
            {

                if (leaderToRight)
                {
                    staticPoints.Add(new Point((int)pt3dcoll[nSize - 1].X, (int)pt3dcoll[nSize - 1].Y));
                }
                else
                {
                    staticPoints.Add(new Point((int)pt3dcoll[1].X, (int)pt3dcoll[1].Y));
                }
            }
            else if (wsSearchParams.LeaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCenter ||
                        wsSearchParams.LeaderStyle.LeaderUsage == LeaderUsage.DoNotUse)
            {
                // Center attachment, or leaders turned off, gives the center as the only candidate
                // with no crossing check; this is reached only when the fixed-vertex case did not
                // apply.
                leaderPoints.Add(Pair.Create<Point>(gridLeaderPoint, gridLeaderPoint));
                return true;
            }

            // Only corner and middle attachment add candidates here, so any other attachment kind
            // without a fixed vertex ends with an empty list and a false result.
            if (staticPoints.Count == 0)
            {
                if (wsSearchParams.LeaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationCorner)
                {
                    // Without a landing, or for non-text geometry, the single candidate is the
                    // vertex nearest the base point by squared distance; text with a landing
                    // instead sends every vertex through the landing filter below.
                    if (wsSearchParams.LeaderStyle.LandingEnabled == false || !wsSearchParams.IsTextAnnotation)
                    {
                        double no = double.MaxValue;
                        foreach (Point3d p in pt3dcoll)
                        {
                            Point gcenter = new Point((int)(p.X + gridPoint.X), (int)(p.Y + gridPoint.Y));

                            double dist = (((double)gcenter.X - (double)(basePoint.X)) * ((double)gcenter.X - (double)(basePoint.X))
                                + ((double)gcenter.Y - (double)(basePoint.Y)) * ((double)gcenter.Y - (double)(basePoint.Y)));
                            if (dist < no)
                            {
                                no = dist;
                                gridLeaderPoint = gcenter;
                            }
                        }
                        leaderPoints.Add(Pair.Create<Point>(gridLeaderPoint, gridLeaderPoint));
                    }
                    else
                    {
                        for (int i = 0; i < nSize; i++)
                        {
                            staticPoints.Add(new Point((int)pt3dcoll[i].X, (int)pt3dcoll[i].Y));
                        }
                    }
                }
                else if (wsSearchParams.LeaderStyle.LeaderConnectionPoint == LeaderConnectionPoint.AnnotationMiddle)
                {
                    // Middle attachment picks the midpoint of the edge nearest the base point. The
                    // midpoint is truncated before the grid offset is added, so edge (0,0)-(10,5)
                    // at grid (100,50) gives (105,52).
                    double no = double.MaxValue;
                    Point3d closestMiddle = new Point3d();
                    for (int i = 0; i < nSize; i++)
                    {
                        Point3d p = pt3dcoll[i];
                        Point3d p2 = pt3dcoll[(i + 1) % nSize];

                        Point3d middlePoint3d = (p + p2.GetAsVector()) / 2;
                        Point p3d = new Point((int)(middlePoint3d.X + gridPoint.X),
                                                (int)(middlePoint3d.Y + gridPoint.Y));

                        double dist = ((double)p3d.X - (double)(basePoint.X)) * ((double)p3d.X - (double)(basePoint.X))
                                            + ((double)p3d.Y - (double)(basePoint.Y)) * ((double)p3d.Y - (double)(basePoint.Y));
                        if (dist < no)
                        {
                            no = dist;
                            closestMiddle = middlePoint3d;
                        }
                    }
                    Point gcenter = new Point((int)closestMiddle.X + gridPoint.X,
                                                (int)closestMiddle.Y + gridPoint.Y);
                    leaderPoints.Add(Pair.Create<Point>(gcenter, gcenter));
                }
            }

            // Landing length in whole cells, rounded up: 1.5 units at a scale of 2 gives 3.
            int distancePointSpacing = (int)(Math.Ceiling(wsSearchParams.LeaderStyle.LandingDistance * ScaleFactor));
            foreach (Point staticPt in staticPoints)
            {
                Point dynamicP = new Point(staticPt.X + gridPoint.X,
                                            staticPt.Y + gridPoint.Y);
                ptLeaderGrid = dynamicP;
                Point dynamicPLanding = dynamicP;
                // +1 when the vertex lies right of the polygon center and -1 otherwise, including
                // when level with it.
                int directionX = ptLeaderGrid.X - ptBaseGrid.X > 0 ? 1 : -1;
                if (wsSearchParams.LeaderStyle.LandingEnabled)
                {
                    // With a landing, First moves horizontally away from the center by the landing
                    // length while Second stays on the vertex: a vertex at (50,20) right of center
                    // with 3 cells gives First (53,20).
                    dynamicPLanding.X += directionX * distancePointSpacing;
                }
                // The crossing test ends one cell further out, (54,20) in that example, and starts
                // from the unmodified base point.
                Point2d newleaderPos = new Point2d(dynamicPLanding.X + directionX, dynamicPLanding.Y);
                Point2d newbaseGripoint = new Point2d(basePoint.X, basePoint.Y);

                if (!CheckSelfIntersection(gridPoint, newbaseGripoint, newleaderPos, pt3dcoll))
                {
                    leaderPoints.Add(Pair.Create<Point>(dynamicPLanding, ptLeaderGrid));
                }
            }
            
            if (leaderPoints.Count > 1)
            {
                // Nearest first by squared distance from the base point to First;
                // PolygonCanBePlaced tries them in this order and MoveAnnotation takes the first.
                leaderPoints = leaderPoints.OrderBy(a => (a.First.X - basePoint.X) * (a.First.X - basePoint.X)
                                            + (a.First.Y - basePoint.Y) * (a.First.Y - basePoint.Y)).ToList();
            }

            return leaderPoints.Count > 0;
        }

        private static bool IntersectsWith(LineSegment2d line1, LineSegment2d line2)
        {
            // checking how many intersections between two lines
            return GetIntersectsWith(line1, line2).Count != 0; 
        }

        /// <summary>
        /// Handles zero-length segments itself: two points meet only if equal, and a point meets a
        /// segment only if it lies on it. Two proper segments go to the library's IntersectWith,
        /// and a null answer becomes an empty collection.
        /// </summary>
        private static Point2dCollection GetIntersectsWith(LineSegment2d line1, LineSegment2d line2)
        {
            Point2dCollection collection = new Point2dCollection();
            bool isPoint1Line = line1.StartPoint.IsEqualTo(line1.EndPoint);
            bool isPoint2Line = line2.StartPoint.IsEqualTo(line2.EndPoint);

            if (isPoint1Line && isPoint2Line)
            {
                if (line1.StartPoint.IsEqualTo(line2.StartPoint))
                {
                    collection.Add(line1.StartPoint);
                }
            }
            else if (isPoint1Line && !isPoint2Line)
            {
                if (line2.IsOn(line1.StartPoint))
                {
                    collection.Add(line1.StartPoint);
                }
            }
            else if (!isPoint1Line && isPoint2Line)
            {
                if (line1.IsOn(line2.StartPoint))
                {
                    collection.Add(line2.StartPoint);
                }
            }
            else
            {
                Point2d[] points = line2.IntersectWith(line1);
                if (points != null)
                {
                    collection.AddRange(points);
                }
            }
            return collection;
        }

        /// <summary>
        /// Checks each candidate grid point, paired by index with a base point, until one takes the
        /// annotation and a free leader, and writes the winner into annData. It also records the
        /// best failed placement in failedData, classified by what blocked the leader. A placement
        /// whose bumper zone is occupied is written to the cache and annData but reported as false,
        /// so it survives only as a fallback. Both lists must be the same length.
        /// </summary>
        private bool PolygonCanBePlaced(WSSearchParams wsSearchParams,
                                        List<Point> gridPoints, List<Point> baseGridPoints,
                                        ref WSAnnotationData annData, 
                                        WSAnnotationDataCache failedData = null,
                                        int radius = 0,
                                        bool bReorderBasepoints = false)
        {
            #region Setup

            AnnotationGeometry annoGeom = wsSearchParams.AnnotationGeometry;
            // Fewer than two scaled points cannot form an outline, so nothing is placed.
            if (annoGeom.Pt3dCollScaled.Count < 2)
            {
                return false;
            }

            bool bFound = true;
            bool bHasLeader = false;

            int componentsToCheck = 31;

            Point basePointGridPosition = new Point();
            if (baseGridPoints.Count > 0)
            {
                basePointGridPosition = baseGridPoints.FirstOrDefault();
            }

            // Calculation of Polygon center 
            Point2d pt2dcollScaledCenter = Point2d.Origin;
            // Leader candidates start from the origin instead of the averaged polygon center when
            // UseOriginForCenter is set.
            if (!wsSearchParams.UseOriginForCenter)
            {
                pt2dcollScaledCenter = CalculateCenterPoint2d(annoGeom.Pt3dCollScaledOriginal, Point3d.Origin);
            }
            for (int i = 0; i < gridPoints.Count; i++)
            {
                bFound = true;
                bHasLeader = false;

                #endregion

                Point gridPointToUse = gridPoints[i];
                Point basePointToUse = baseGridPoints[i];
                List<Pair<Point>> leaderPoints = null;

                // A candidate without any leader point stops the whole loop, not just this
                // candidate, and the method returns false.
                if (!UpdateCurrentGridLeaderPoints(wsSearchParams, gridPointToUse, out leaderPoints,
                    annoGeom.Pt3dCollScaledOriginal, pt2dcollScaledCenter, basePointToUse))
                {
                    bFound = false;
                    break;
                }

                bool bHasBumperPoints = true;

                // use the "real" polygon as checker first
                if (!IsPolygonAreaAvailable(gridPointToUse, annoGeom.Pt3dCollScaled, true, 0))
                {
                    // second (last shot) check - use the curves as checker
                    if (annoGeom.UseCurvesForLocationCheck && annoGeom.ScaledCurvePoints != null && annoGeom.ScaledCurvePoints.Count > 0)
                    {
                        // Every curve polygon must be free for the curve check to pass, and then
                        // the failed outline check no longer counts against the candidate.
                        foreach (Point3dCollection curveScaledPts in annoGeom.ScaledCurvePoints)
                        {
                            if (!IsPolygonAreaAvailable(gridPointToUse, curveScaledPts, true, 0))
                            {
                                bFound = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        bFound = false;
                    }
                }
                if (!bFound)
                {
                    break;
                }

                // A second check of the same outline with component selection 32 only flags the
                // candidate; it still goes on, and the flag reaches the cache below.
                if (!IsPolygonAreaAvailable(gridPointToUse, annoGeom.Pt3dCollScaled, true, 32))
                {
                    bHasBumperPoints = false;
                }

                // Once a bumper-conflicting placement is cached, later candidates with the same
                // conflict are skipped.
                if (bHasBumperPoints == false && failedData != null && failedData.BumpCheckFailed == true)
                {
                    bFound = false;
                    continue;
                }

                Point bumperCheckBasePoint = basePointToUse;

                #region Evaluate Leaders

                if (bFound == true)
                {
                    // make sure our leader points are not taken as well
                    if (wsSearchParams.LeaderStyle.LeaderUsage != LeaderUsage.DoNotUse || wsSearchParams.IsNote == true)
                    {
                        // Notes get no leader evaluation: the base point itself becomes the leader
                        // position.
                        Point ptAccept = basePointToUse;
                        if (wsSearchParams.IsNote == false)
                        {
                            // evaluate each leaderPoint by priority
                            foreach (Pair<Point> pair in leaderPoints)
                            {
                                bool bHasLanding = false;
                                Point p = pair.First;
                                Point p2 = pair.Second;

                                // The base point is pulled toward the leader point first, and
                                // bumperCheckBasePoint may be moved onto a ComponentExtent
                                // crossing by reference, so later pairs start from there.
                                Point updatedBasePoint = UpdateBaseGridPoint(wsSearchParams, ref bumperCheckBasePoint, p);
                                // evaluate the 1st leader line
                                bFound = IsGridLineFree(updatedBasePoint, p, ref bHasLeader, 0);

                                // A landing adds two more segments that must be free: base to the
                                // attachment vertex, and the landing itself from First to Second.
                                bHasLanding = (p != p2);
                                if (bFound == true && p != p2)
                                {
                                    updatedBasePoint = UpdateBaseGridPoint(wsSearchParams, ref bumperCheckBasePoint, p2);
                                    bFound = IsGridLineFree(updatedBasePoint, p2, ref bHasLeader, 0);

                                    // check horizontal, i.e. 2nd leader line
                                    if (bFound == true)
                                    {
                                        bFound = IsGridLineFree(p, p2, ref bHasLeader, 0);
                                    }
                                }

                                if (bFound == true)
                                {
                                    // gCenter is the current grid location
                                    if (failedData != null)
                                    {
                                        // A fit is also stored in the cache as its current data
                                        // with the radius, and earlier failure flags are cleared.
                                        WSAnnotationData dataf = annData;
                                        dataf.bShowLeader = true;

                                        dataf.leaderPosition = p;
                                        dataf.basePoint = bumperCheckBasePoint;
                                        dataf.annotationPosition = gridPointToUse;
                                        dataf.bAnnotationPositionSet = true;
                                        if (bReorderBasepoints)
                                        {
                                            dataf.indexOfUsedBasePoint = ((2 * i) % 3);
                                        }
                                        else
                                        {
                                            dataf.indexOfUsedBasePoint = i;
                                        }
                                        failedData.FailedData = dataf;
                                        failedData.Radius = radius;
                                        failedData.ClearFailedFlags();
                                    }
                                    // Bumper conflict: the cache is marked, which makes the method
                                    // return false at the end even though annData is filled.
                                    if (bHasBumperPoints == false)
                                    {
                                        failedData.BumpCheckFailed = true;
                                        ptAccept = p;
                                        break;
                                    }
                                    ptAccept = p;
                                    break;
                                }
                                else if (failedData != null)
                                {
                                    WSAnnotationData dataf = annData;
                                    dataf.bShowLeader = true;

                                    dataf.leaderPosition = p;
                                    dataf.basePoint = bumperCheckBasePoint;
                                    dataf.annotationPosition = gridPointToUse;
                                    dataf.bAnnotationPositionSet = true;
                                    if (bReorderBasepoints)
                                    {
                                        dataf.indexOfUsedBasePoint = ((2 * i) % 3);
                                    }
                                    else
                                    {
                                        dataf.indexOfUsedBasePoint = i;
                                    }
                                    // Previous severity, or the largest int when nothing is
                                    // cached, so the first classified failure can be taken.
                                    int prevSeverity = failedData.SeverityDefined ? failedData.Severity : Int32.MaxValue;
                                    // A scratch cache with the same settings classifies this
                                    // failure; it is copied into failedData only if its severity
                                    // improves on the previous one.
                                    WSAnnotationDataCache failureData = new WSAnnotationDataCache(failedData.PreferedRadius, failedData.SearchConfig, failedData.DistanceScaleFactor);
                                    // Classification order is base components, annotations,
                                    // leaders, dimension main lines, then extension lines; the
                                    // first type found on any leader segment picks the slot. A
                                    // leader blocked by none of these makes the whole method
                                    // return false.
                                    if (LeaderLinesIntersectWith(updatedBasePoint, p, p2, bHasLanding, WSGridComponentType.BaseComponent))
                                    {
                                        dataf.intersections = FindGridLineIntersections(updatedBasePoint, p, componentsToCheck);
                                        // Any out-of-bounds cell along the leader ends the method
                                        // with false.
                                        if (dataf.intersections.OutOfBounds > 0)
                                        {
                                            return false;
                                        }
                                        // try the half-length leader
                                        if (dataf.intersections.Components > 0 && dataf.intersections.Annotations == 0 &&
                                            dataf.intersections.Leaders == 0 && dataf.intersections.Mainlines == 0 &&
                                            dataf.intersections.Extlines == 0)
                                        {
                                            const int halvingParam = 2;
                                            Point2d orgUpdatedBasePoint = new Point2d((double)updatedBasePoint.X, (double)updatedBasePoint.Y);
                                            Point2d orgp = new Point2d((double)p.X, (double)p.Y);
                                            // When only base components block the leader, it is
                                            // measured again from half a bumper along it: base
                                            // (0,0), leader (0,20) and a bumper of 6 start the
                                            // check at (0,3). If components then vanish, the
                                            // remaining blockers classify the failure, and with
                                            // none left the leader is accepted.
                                            Point2d halfLengthPoint = orgUpdatedBasePoint + (((orgp - orgUpdatedBasePoint).GetNormal() * BumperDistance) / halvingParam);
                                            WSIntersections tempIntersctions = FindGridLineIntersections(new Point((int)halfLengthPoint.X, (int)halfLengthPoint.Y),
                                                new Point((int)orgp.X, (int)orgp.Y), componentsToCheck);
                                            if (tempIntersctions.Components == 0)
                                            {
                                                dataf.intersections = tempIntersctions;
                                                if(tempIntersctions.Annotations > 0)
                                                {
                                                    failureData.AnnoCheckFailedData = dataf;
                                                }
                                                else if(tempIntersctions.Leaders > 0)
                                                {
                                                    failureData.LeaderCheckFailedData = dataf;
                                                }
                                                else if(tempIntersctions.Mainlines > 0)
                                                {
                                                    failureData.DimMainLineCheckFailedData = dataf;
                                                }
                                                else if (tempIntersctions.Extlines > 0)
                                                {
                                                    failureData.DimExtLineCheckFailedData = dataf;
                                                }
                                                else
                                                {
                                                    failureData.ClearFailedFlags();
                                                    bFound = true;
                                                    ptAccept = p;
                                                }
                                            }
                                        }
                                        // try rest of components
                                        if (dataf.intersections.Components > 0)
                                        {
                                            // Components still in the way after that retry leave
                                            // the candidate as an all-check failure.
                                            failureData.AllCheckFailedData = dataf;
                                        }
                                        failureData.Radius = radius;
                                    }
                                    else if (LeaderLinesIntersectWith(updatedBasePoint, p, p2, bHasLanding, WSGridComponentType.Annotation))
                                    {
                                        dataf.intersections = FindGridLineIntersections(updatedBasePoint, p, componentsToCheck);
                                        failureData.AnnoCheckFailedData = dataf;
                                        failureData.Radius = radius;
                                    }
                                    else if (LeaderLinesIntersectWith(updatedBasePoint, p, p2, bHasLanding, WSGridComponentType.Leader))
                                    {
                                        dataf.intersections = FindGridLineIntersections(updatedBasePoint, p, componentsToCheck);
                                        failureData.LeaderCheckFailedData = dataf;
                                        failureData.Radius = radius;
                                    }
                                    else if (LeaderLinesIntersectWith(updatedBasePoint, p, p2, bHasLanding, WSGridComponentType.DimMainLine))
                                    {
                                        dataf.intersections = FindGridLineIntersections(updatedBasePoint, p, componentsToCheck);
                                        failureData.DimMainLineCheckFailedData = dataf;
                                        failureData.Radius = radius;
                                    }
                                    else if (LeaderLinesIntersectWith(updatedBasePoint, p, p2, bHasLanding, WSGridComponentType.DimExtensionLine))
                                    {
                                        dataf.intersections = FindGridLineIntersections(updatedBasePoint, p, componentsToCheck);
                                        failureData.DimExtLineCheckFailedData = dataf;
                                        failureData.Radius = radius;
                                    }
                                    else
                                    {
                                        return false;
                                    }

                                    if (dataf.intersections.OutOfBounds > 0)
                                    {
                                        return false;
                                    }

                                    // The scratch result replaces the cache only if something was
                                    // recorded or the leader was accepted, and its severity beats
                                    // the previous one.
                                    if ((failureData.FailureDataDefined || bFound) && failureData.Severity < prevSeverity)
                                    {
                                        failedData.CopyFrom(failureData);
                                    }

                                    if(bFound == true)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (failedData != null && !failedData.AllCheckFailedDataFlag && leaderPoints.Count < 1)
                            {
                                Point adjustedGridPoint = new Point((int)(pt2dcollScaledCenter.X + gridPointToUse.X), 
                                                                    (int)(pt2dcollScaledCenter.Y + gridPointToUse.Y));

                                UpdateBaseGridPoint(wsSearchParams, ref bumperCheckBasePoint, adjustedGridPoint);
                            }
                        }

                        if (bFound == true)
                        {
                            annData.bShowLeader = true;
                            annData.leaderPosition = ptAccept;
                        }
                    }

                    if (bFound == true)
                    {
                        // gCenter and gridLeaderPoint are the current grid location
                        annData.basePoint = bumperCheckBasePoint;
                        annData.annotationPosition = gridPointToUse;
                        annData.bAnnotationPositionSet = true;
                        // Reordered base points are mapped back to their original index with (2i)
                        // mod 3, matching the swap in ReorderBasePoints.
                        if (bReorderBasepoints)
                        {
                            annData.indexOfUsedBasePoint = ((2 * i) % 3);
                            break;
                        }
                        else
                        {
                            annData.indexOfUsedBasePoint = i;
                            break;
                        }
                    }
                }

                #endregion
            }

            // A cached bumper conflict overrides any success in this call.
            if (failedData != null && failedData.BumpCheckFailed == true)
            {
                return false;
            }

            return bFound;
        }

        /// <summary>
        /// Tests, for one component type, the base-to-leader segment and, with a landing, the
        /// base-to-vertex segment and the landing itself; the out-of-bounds flag is shared among
        /// them and not returned.
        /// </summary>
        private bool LeaderLinesIntersectWith(Point basePtForcheck, Point leaderPt, Point leaderPos, bool bCheckLanding, WSGridComponentType componentType)
        {
            bool bOutOfBounds = false;
            return GridLineIntersectsWith(basePtForcheck, leaderPt, ref bOutOfBounds, componentType)
                || (bCheckLanding && (GridLineIntersectsWith(basePtForcheck, leaderPos, ref bOutOfBounds, componentType)
                || GridLineIntersectsWith(leaderPt, leaderPos, ref bOutOfBounds, componentType)));
        }

        /// <summary>
        /// This function is used to handle the following scenario.
        ///     Assume an inline has already been placed, and someone wants to place a callout adjacent
        ///     but also "in-line" with the current callout So, this is very dependent on the WSUpdateBaseGridPoint()
        ///     function and associated distance used with it.
        /// </summary>
        private Point UpdateBaseGridPoint(WSSearchParams wsSearchParams, ref Point baseGridPt, Point leaderPos)
        {
            Point pret = baseGridPt;
            List<Point3dCollection> bumpers = wsSearchParams.ComponentExtent;

            // A base point already on the leader point is returned as it is.
            if (baseGridPt == leaderPos)
            {
                return baseGridPt;
            }

            // Without ComponentExtent bumpers the base walks toward the leader in unit steps, at
            // most three, stopping at the first free cell; the result is at least one step out and
            // the ref argument is left alone. Base (10,10) toward (10,20) returns (10,11) if that
            // cell is free, or (10,13) if none of the three is.
            if (bumpers == null || bumpers.Count == 0)
            {
                Point2d basepoint2d = new Point2d(baseGridPt.X, baseGridPt.Y);
                Vector2d vBaseGridPoint = new Point2d(leaderPos.X, leaderPos.Y) - basepoint2d;

                bool bOutOfBounds = false;
                for (int i = 0; i < 3; i++)
                {
                    basepoint2d = basepoint2d + vBaseGridPoint.GetNormal();
                    Point updated = new Point((int)Math.Round(basepoint2d.X, 0), (int)Math.Round(basepoint2d.Y, 0));
                    int componentsToIgnore = 0;
                    if (SpaceGrid.IsGridPositionFree(updated, ref bOutOfBounds, componentsToIgnore))
                    {
                        break;
                    }
                }

                return new Point((int)Math.Round(basepoint2d.X, 0), (int)Math.Round(basepoint2d.Y, 0));
            }

            Point2d leaderPos2d = new Point2d(leaderPos.X, leaderPos.Y);
            // With bumpers, each bumper edge, converted to grid cells, is tested against the
            // base-to-leader segment. A crossing nearer the leader than the base point is moves
            // the caller's base point onto the rounded crossing, and the result is one cell
            // further toward the leader on each axis; a later crossing overwrites an earlier one.
            using (LineSegment2d leaderline = new LineSegment2d(new Point2d(baseGridPt.X, baseGridPt.Y), leaderPos2d))
            {
                bool bIntersect = false;
                // check if the line segment from the basepoint crosses any of the user specified annotation bumpers
                foreach (Point3dCollection pts in bumpers)
                {
                    for (int i = 0; i < pts.Count; i++)
                    {
                        int nextPt = (i + 1) % pts.Count;
                        Point3d pt3d = pts[i];
                        Point3d pt3d2 = pts[nextPt];

                        Point p = GetGridPointFromScreenPoint(new Point2d(pt3d.X, pt3d.Y));
                        Point p2 = GetGridPointFromScreenPoint(new Point2d(pt3d2.X, pt3d2.Y));
                        using (LineSegment2d ls = new LineSegment2d(new Point2d(p.X, p.Y), new Point2d(p2.X, p2.Y)))
                        {
                            Point2dCollection pt2dcol = GetIntersectsWith(leaderline, ls);
                            if (pt2dcol.Count > 0)
                            {
                                double distFromEntToBumper = pt2dcol[0].GetDistanceTo(leaderPos2d);
                                Point2d basepoint2d = new Point2d(baseGridPt.X, baseGridPt.Y);
                                double distFromEntToOrigin = basepoint2d.GetDistanceTo(leaderPos2d);
                                if (distFromEntToBumper < distFromEntToOrigin)
                                {
                                    Vector2d vto = leaderPos2d - pt2dcol[0];
                                    int x1 = (int)Math.Round(pt2dcol[0].X);
                                    int y0 = (int)Math.Round(pt2dcol[0].Y);
                                    baseGridPt = new Point(x1, y0);
                                    pret = baseGridPt;
                                    pret.X += Math.Sign(vto.X);
                                    pret.Y += Math.Sign(vto.Y);
                                    bIntersect = true;
                                }
                            }
                        }
                    }
                }

                // No crossing: one cell step by sign on each axis, so base (0,0) toward (10,-4)
                // gives (1,-1), and the caller's base point is kept.
                if (!bIntersect)
                {
                    Vector2d vto = new Point2d(leaderPos.X, leaderPos.Y) - new Point2d(baseGridPt.X, baseGridPt.Y);
                    pret.X += Math.Sign(vto.X);
                    pret.Y += Math.Sign(vto.Y);
                }
            }
            return pret;
        }

        /// <summary>
        /// Returns the total of everything found along the segment and reports its out-of-bounds
        /// count through the ref argument.
        /// </summary>
        private int CheckGridLineIntersectionCount2(Point start, Point end, ref int nOutOfBounds, int componentsToCheck)
        {
            nOutOfBounds = 0;
            WSIntersections intersections = FindGridLineIntersections(start, end, componentsToCheck);
            nOutOfBounds = intersections.OutOfBounds;
            return intersections.AggregateCount;
        }

        /// <summary>
        /// Drawing-space overload; both ends are truncated into grid cells first.
        /// </summary>
        public WSIntersections FindGridLineIntersections(Point2d start, Point2d end, int componentsToCheck)
        {
            Point p0 = GetGridPointFromScreenPoint(start);
            Point p1 = GetGridPointFromScreenPoint(end);

            return FindGridLineIntersections(p0, p1, componentsToCheck);
        }

        /// <summary>
        /// Walks the cells of a grid segment and adds up what the grid reports for each, without
        /// stopping early. Horizontal and vertical segments visit each cell once; others step along
        /// the longer axis and read the floor and the ceiling of the exact line. For (0,0) to
        /// (4,1), slope 0.25, the reads are (0,0) twice, (1,0), (1,1), (2,0), (2,1), (3,0), (3,1)
        /// and (4,1) twice, as floor and ceiling meet on whole values.
        /// </summary>
        public WSIntersections FindGridLineIntersections(Point start, Point end, int componentsToCheck)
        {
            WSIntersections intersections = new WSIntersections();

            int nDeltaX = end.X - start.X;
            int nDeltaY = end.Y - start.Y;

            int nLowX = Math.Min(end.X, start.X);
            int nHighX = Math.Max(end.X, start.X);
            int nLowY = Math.Min(end.Y, start.Y);
            int nHighY = Math.Max(end.Y, start.Y);
            if (nDeltaX == 0)
            {
                for (int i = 0; i <= Math.Abs(nDeltaY); i++)
                {
                    WSIntersections newIntersections = SpaceGrid.CheckSpecifiedGridPosition(new Point(nLowX, nLowY + i), componentsToCheck);
                    intersections.Add(newIntersections);
                }
            }
            else if (nDeltaY == 0)
            {
                for (int i = 0; i <= Math.Abs(nDeltaX); i++)
                {
                    WSIntersections newIntersections = SpaceGrid.CheckSpecifiedGridPosition(new Point(nLowX+ i, nLowY), componentsToCheck);
                    intersections.Add(newIntersections);
                }
            }
            else
            {
                double m = (double)(nDeltaY) / (double)(nDeltaX);
                // Intercept through the end point; IsGridLineFree and GridLineIntersectsWith use
                // the same line formula.
                double b = (double)(end.Y) - (double)(m * end.X);
                if (Math.Abs(nDeltaX) > Math.Abs(nDeltaY))
                {
                    for (int x = nLowX; x <= nHighX; x++)
                    {
                        int y = (int)(Math.Floor((double)(m * x + b)));
                        WSIntersections newIntersections = SpaceGrid.CheckSpecifiedGridPosition(new Point(x, y), componentsToCheck);
                        intersections.Add(newIntersections);

                        y = (int)(Math.Ceiling((double)(m * x + b)));
                        WSIntersections newIntersections2 = SpaceGrid.CheckSpecifiedGridPosition(new Point(x, y), componentsToCheck);
                        intersections.Add(newIntersections2);
                    }
                }
                else
                {
                    for (int y = nLowY; y <= nHighY; y++)
                    {
                        int x = (int)(Math.Floor((double)((y - b) / m)));
                        WSIntersections newIntersections = SpaceGrid.CheckSpecifiedGridPosition(new Point(x, y), componentsToCheck);
                        intersections.Add(newIntersections);

                        x = (int)(Math.Ceiling((double)((y - b) / m)));
                        WSIntersections newIntersections2 = SpaceGrid.CheckSpecifiedGridPosition(new Point(x, y), componentsToCheck);
                        intersections.Add(newIntersections2);
                    }
                }
            }
            return intersections;
        }

        /// <summary>
        /// Same cell walk as FindGridLineIntersections, stopping at the first cell the grid reports
        /// as not free. For exact 45 degree segments it also reads, from the second row on, the
        /// cell at the previous column and the current row, which closes the gap between diagonally
        /// adjacent cells: (0,0) to (2,2) reads (0,0), then (0,1) and (1,1), then (1,2) and (2,2).
        /// </summary>
        public bool IsGridLineFree(Point start, Point end, ref bool bOutOfBounds, int componentsToIgnore)
        {
            int nDeltaX = end.X - start.X;
            int nDeltaY = end.Y - start.Y;

            int nLowX = Math.Min(end.X, start.X);
            int nHighX = Math.Max(end.X, start.X);
            int nLowY = Math.Min(end.Y, start.Y);
            int nHighY = Math.Max(end.Y, start.Y);
            if (nDeltaX == 0)
            {
                for (int i = 0; i <= Math.Abs(nDeltaY); i++)
                {
                    Point pos = new Point(nLowX, nLowY + i);
                    if (SpaceGrid.IsGridPositionFree(pos, ref bOutOfBounds, componentsToIgnore) == false)
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (nDeltaY == 0)
            {
                for (int i = 0; i <= Math.Abs(nDeltaX); i++)
                {
                    Point pos = new Point(nLowX + i, nLowY);
                    if (SpaceGrid.IsGridPositionFree(pos, ref bOutOfBounds, componentsToIgnore) == false)
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                double m = (double)(nDeltaY) / (double)(nDeltaX);
                double b = (double)(end.Y) - (double)(m * end.X);
                if (Math.Abs(nDeltaX) > Math.Abs(nDeltaY))
                {
                    int y = -1;
                    for (int x = nLowX; x <= nHighX; x++)
                    {
                        if (Math.Abs(m) == 1 && y != -1)
                        {
                            Point p = new Point(x, y);
                            if (SpaceGrid.IsGridPositionFree(p, ref bOutOfBounds, componentsToIgnore) == false)
                            {
                                return false;
                            }
                        }
                        y = (int)(Math.Floor((double)(m * x + b)));
                        Point pos = new Point(x, y);
                        if (SpaceGrid.IsGridPositionFree(pos, ref bOutOfBounds, componentsToIgnore) == false)
                        {
                            return false;
                        }

                        y = (int)(Math.Ceiling((double)(m * x + b)));
                        Point pos2 = new Point(x, y);
                        if (SpaceGrid.IsGridPositionFree(pos2, ref bOutOfBounds, componentsToIgnore) == false)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    int x = -1;
                    for (int y = nLowY; y <= nHighY; y++)
                    {
                        if (Math.Abs(m) == 1 && x != -1)
                        {
                            Point p = new Point(x, y);
                            if (SpaceGrid.IsGridPositionFree(p, ref bOutOfBounds, componentsToIgnore) == false)
                            {
                                return false;
                            }
                        }
                        x = (int)(Math.Floor((double)((y - b) / m)));
                        Point pos = new Point(x, y);
                        if (SpaceGrid.IsGridPositionFree(pos, ref bOutOfBounds, componentsToIgnore) == false)
                        {
                            return false;
                        }

                        x = (int)(Math.Ceiling((double)((y - b) / m)));
                        Point pos2 = new Point(x, y);
                        if (SpaceGrid.IsGridPositionFree(pos2, ref bOutOfBounds, componentsToIgnore) == false)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Same walk as IsGridLineFree, including the extra corner cell for 45 degree segments, but
        /// it returns true at the first cell taken by the given component type.
        /// </summary>
        public bool GridLineIntersectsWith(Point start, Point end, ref bool bOutOfBounds, WSGridComponentType componentType)
        {
            int nDeltaX = end.X - start.X;
            int nDeltaY = end.Y - start.Y;

            int nLowX = Math.Min(end.X, start.X);
            int nHighX = Math.Max(end.X, start.X);
            int nLowY = Math.Min(end.Y, start.Y);
            int nHighY = Math.Max(end.Y, start.Y);
            if (nDeltaX == 0)
            {
                for (int i = 0; i <= Math.Abs(nDeltaY); i++)
                {
                    Point pos = new Point(nLowX, nLowY + i);
                    if (SpaceGrid.IsGridPositionTakenBy(pos, ref bOutOfBounds, componentType))
                    {
                        return true;
                    }
                }
                return false;
            }
            else if (nDeltaY == 0)
            {
                for (int i = 0; i <= Math.Abs(nDeltaX); i++)
                {
                    Point pos = new Point(nLowX + i, nLowY);
                    if (SpaceGrid.IsGridPositionTakenBy(pos, ref bOutOfBounds, componentType))
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                double m = (double)(nDeltaY) / (double)(nDeltaX);
                double b = (double)(end.Y) - (double)(m * end.X);
                if (Math.Abs(nDeltaX) > Math.Abs(nDeltaY))
                {
                    int y = -1;
                    for (int x = nLowX; x <= nHighX; x++)
                    {
                        if (Math.Abs(m) == 1 && y != -1)
                        {
                            Point p = new Point(x, y);
                            if (SpaceGrid.IsGridPositionTakenBy(p, ref bOutOfBounds, componentType))
                            {
                                return true;
                            }
                        }
                        y = (int)(Math.Floor((double)(m * x + b)));
                        Point pos = new Point(x, y);
                        if (SpaceGrid.IsGridPositionTakenBy(pos, ref bOutOfBounds, componentType))
                        {
                            return true;
                        }

                        y = (int)(Math.Ceiling((double)(m * x + b)));
                        Point pos2 = new Point(x, y);
                        if (SpaceGrid.IsGridPositionTakenBy(pos2, ref bOutOfBounds, componentType))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    int x = -1;
                    for (int y = nLowY; y <= nHighY; y++)
                    {
                        if (Math.Abs(m) == 1 && x != -1)
                        {
                            Point p = new Point(x, y);
                            if (SpaceGrid.IsGridPositionTakenBy(p, ref bOutOfBounds, componentType))
                            {
                                return true;
                            }
                        }
                        x = (int)(Math.Floor((double)((y - b) / m)));
                        Point pos = new Point(x, y);
                        if (SpaceGrid.IsGridPositionTakenBy(pos, ref bOutOfBounds, componentType))
                        {
                            return true;
                        }

                        x = (int)(Math.Ceiling((double)((y - b) / m)));
                        Point pos2 = new Point(x, y);
                        if (SpaceGrid.IsGridPositionTakenBy(pos2, ref bOutOfBounds, componentType))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Scales, subtracts the grid rectangle's origin and truncates toward zero: with Rect.X 100
        /// and a scale of 2, x = 73.4 gives 146.8 - 100 = 46.8 and so 46, while a result of -0.6
        /// becomes 0, the same cell as 0.6.
        /// </summary>
        public Point GetGridPointFromScreenPoint(Point3d scrpt)
        {
            double dx = scrpt.X * ScaleFactor - SpaceGrid.Rect.X;
            double dy = scrpt.Y * ScaleFactor - SpaceGrid.Rect.Y;
            Point gridpt = new Point((int)dx, (int)dy);
            return gridpt;
        }

        public Point GetGridPointFromScreenPoint(Point2d scrpt)
        {
            double dx = scrpt.X * ScaleFactor - SpaceGrid.Rect.X;
            double dy = scrpt.Y * ScaleFactor - SpaceGrid.Rect.Y;
            Point gridpt = new Point((int)dx, (int)dy);
            return gridpt;
        }

        public Point2d GetGridPoint2dFromScreenPoint(Point2d scrpt)
        {
            double dx = scrpt.X * ScaleFactor - SpaceGrid.Rect.X;
            double dy = scrpt.Y * ScaleFactor - SpaceGrid.Rect.Y;
            // Still truncates to whole cells, only returned as a Point2d.
            Point2d gridpt = new Point2d((int)dx, (int)dy);
            return gridpt;
        }

        /// <summary>
        /// Inverse conversion without rounding, so a round trip loses the fraction: 73.4 goes to
        /// cell 46 and back to 73.0.
        /// </summary>
        public Point2d GetScreenPointFromGridPoint(Point gridpt)
        {
            return new Point2d((gridpt.X + SpaceGrid.Rect.X) / ScaleFactor,
                           (gridpt.Y + SpaceGrid.Rect.Y) / ScaleFactor);
        }

        #endregion

    }
}
