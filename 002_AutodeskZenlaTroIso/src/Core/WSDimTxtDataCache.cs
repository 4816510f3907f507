using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    #region WSDimTxtDataCache

    /// <summary>
    /// Class to maintain a "dimtxt position" data dictionary
    /// </summary>
    public class WSDimTxtDataCache : IDisposable
    {
        #region static data

        private double _meanSeverity = -1;
        Autodesk.ZenlaTro.Iso.Config.IsoAnnotationOptimizationConfig _config = null;

        private int _numTry = 0;
        private int MAX_TRY = 1;

        private bool _tryNextSolution = false;

        private List<IsoComponent> _dims = null;

        private List<IsoComponent> _candidateDims = null;

        private Dictionary<long, List<DrawingEntity>> _dimEntityDictionary;
        Dictionary<long, IsoComponent> _dimCompDictionary;

        private bool _useShallowDimensionInit = false;

        private Dictionary<long, WSDimTxtData> _dimDataDictionary;

        WSIntersections _dimLineIntersections = new WSIntersections();
        Dictionary<IsoComponent, WSIntersections> _dimCompIntersection = new Dictionary<IsoComponent, WSIntersections>();
        Dictionary<Tuple<Point3d, Point3d>, WSBranchStats> _dimBranchStats
            = new Dictionary<Tuple<Point3d, Point3d>, WSBranchStats>();

        public double MeanSeverity
        {
            get
            {
                // Recomputes on every read and refreshes the cached _meanSeverity that
                // TryNextSolution compares.
                CalcMeanSeverity();
                return _meanSeverity;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="config">The annotation optimization configuration.</param>
        public WSDimTxtDataCache(Autodesk.ZenlaTro.Iso.Config.IsoAnnotationOptimizationConfig config)
            : this()
        {
            // The parameterless constructor runs first and sets _config to null, so this
            // assignment has to come after it.
            _config = config;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public WSDimTxtDataCache()
        {
            _meanSeverity = -1;
            IsMetric = false;
            _config = null;
        }

        /// <summary>
        /// Gets the <see cref="Autodesk.ZenlaTro.Iso.Config.IsoAnnotationOptimizationConfig"/>
        /// </summary>
        Autodesk.ZenlaTro.Iso.Config.IsoAnnotationOptimizationConfig Config
        {
            get
            {
                // When no config was supplied, a default one is created on first use and kept.
                if(_config == null)
                {
                    _config = new Autodesk.ZenlaTro.Iso.Config.IsoAnnotationOptimizationConfig();
                }

                return _config;
            }
        }

        /// <summary>
        /// Gets the severity score for a given dimtxt candidate.
        /// </summary>
        private double GetDimTxtSeverity(WSDimTxtCandidate cand)
        {
            // A null candidate scores 0, so a dim without a best candidate still lowers the mean
            // in CalcMeanSeverity.
            if (cand == null)
                return 0;

            // Example: one record with 2 annotations and AnnotationFactor 10, plus InheritSeverity
            // 5 with DistanceFactor 1 and ScaleFactor 2, gives 20 + 10 = 30.
            double severity = 0;

            foreach(WSIntersections inter in cand.Intersections)
            {
                severity += inter.Annotations * Config.AnnotationFactor;
                severity += inter.Mainlines * Config.DimMainLineFactor;
                severity += inter.Leaders * Config.LeaderLineFactor;
                severity += inter.Extlines * Config.DimExtensionLineFactor;
                severity += inter.Components * Config.ComponentFactor;
            }

            severity += (cand.InheritSeverity * Config.DistanceFactor * Config.ScaleFactor);

            return severity;
        }

        /// <summary>
        /// Gets the number of tries that have already been performed.
        /// </summary>
        public int NumTry
        {
            get { return _numTry; }
        }

        /// <summary>
        /// Gets a value indicating if there is a new solution candidate available.
        /// </summary>
        /// <returns>Returns a value that indicates if a new candidate solution is available.</returns>
        public bool TryNextSolution
        {
            get
            {
                // Every read counts as a try, even one that returns false. With MAX_TRY at 1, only
                // the first read can return true. The early exits compare the cached
                // _meanSeverity, so MeanSeverity must be read beforehand to refresh it. Those
                // exits also leave _tryNextSolution and the candidate lists untouched.
                _numTry++;

                //Only certain number of tries
                if (_numTry > MAX_TRY)
                    return false;

                //Quit if feature not enabled
                if (!Config.Enabled)
                    return false;

                //quit if already acceptable score...
                if (_meanSeverity < Config.DesiredSeverity)
                    return false;

                // Once all checks pass, the flag set by SetCurDimIntersections decides the result.
                // The reset below runs whether the flag was set or not.
                bool res = _tryNextSolution;
                if (res)
                {
                    //Set dimension order according to best candidate
                    Dims.Clear();
                    // Copies the reordered candidate list back into Dims. If _dims is null, Dims
                    // returns a fresh list on each read, so the cleared and filled list is not
                    // kept.
                    for (int i = 0; i < ((CandidateDims != null) ? CandidateDims.Count : 0); i++)
                        Dims.Add(CandidateDims[i]);
                }

                //Reset old data
                foreach(WSDimTxtData txtdata in DimDataDictionary.Values)
                {
                    // Each dim's candidate list and minimum are reset so the next attempt scores
                    // only its own positions.
                    txtdata.LocalCandidateList.Clear();
                    txtdata.MinInheritSeverity = 7.777777e+6;
                }


                // Clearing the flag means another retry is offered only if a later
                // SetCurDimIntersections call finds an annotation collision.
                _tryNextSolution = false;
                return res;
            }
        }

        /// <summary>
        /// Gets or Sets the list of Isocomponents of type <see cref="Autodesk.ZenlaTro.Iso.Data.IsoAnnotation"/>
        /// </summary>
        public List<IsoComponent> Dims
        {
            get
            {
                // A null _dims yields a new empty list on every read, so changes made through this
                // getter are not kept.
                if (_dims == null)
                    return new List<IsoComponent>();
                else
                    return _dims;
            }
            set
            {
                _dims = value;

                // The candidate order is a separate copy, so reordering it in
                // SetCurDimIntersections leaves Dims unchanged until TryNextSolution copies it
                // back. Setting Dims also discards any earlier candidate order.
                _candidateDims = new List<IsoComponent>();
                for (int i = 0; i < (_dims != null ? _dims.Count : 0); i++)
                    _candidateDims.Add(_dims[i]);
            }
        }

        /// <summary>
        /// Gets or Sets the candidate order of the dimensions.
        /// </summary>
        public List<IsoComponent> CandidateDims
        {
            get
            {
                if (_candidateDims == null)
                    return new List<IsoComponent>();
                else
                    return _candidateDims;
            }
            set
            {
                _candidateDims = value;
            }
        }

        /// <summary>
        /// Initializes the dim data member for a dim.
        /// </summary>
        /// <param name="dim"></param>
        public void InitWSDimData(IsoComponent dim)
        {
            // Dictionary.Add throws on a duplicate id, so each dim may be initialized only once.
            // Both dictionaries are keyed by the same id.
            this.DimDataDictionary.Add(dim.Id, new WSDimTxtData());
            this.DimCompDictionary.Add(dim.Id, dim);
        }

        /// <summary>
        /// Updates the DimTxtDefaultPosition for the current dim being processed.
        /// </summary>
        /// <param name="dwgEnt"></param>
        public void UpdateDimTxtDefaultPosition(Entity dwgEnt)
        {
            Autodesk.AutoCAD.DatabaseServices.Dimension dim = dwgEnt as Autodesk.AutoCAD.DatabaseServices.Dimension;
            if (dim == null)
                return;

            WSDimTxtData data = GetCurWSDimData();
            if (data == null)
                return;

            // Copies the coordinates. Entities that are not AutoCAD dimensions are ignored.
            data.DefaultTextPosition = new Point3d(dim.TextPosition.X, dim.TextPosition.Y, dim.TextPosition.Z);
        }

        /// <summary>
        /// Determines if there is a candidate position.
        /// </summary>
        /// <returns></returns>
        public bool HasCandidatePosition()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return false;

            return data.LocalCandidateList.Count >= 1;
        }

        /// <summary>
        /// Clears the candidate positions of the current dim being processed.
        /// </summary>
        public void ClearCandidatePosition()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return;

            data.LocalCandidateList.Clear();
        }

        /// <summary>
        /// Gets the minimum distance which is stored in the best candidate dimtxt position 
        /// of the current dim being processed.
        /// </summary>
        /// <returns>Returns a value that indicates the distance from the best candidate position 
        /// of the dimtxt position of the current dim being processed.</returns>
        public double GetCurMinDistance()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return 0;

            return data.MinInheritSeverity;
        }

        /// <summary>
        /// Gets the best candidate position of the dimtxt position of the current dim being processed.
        /// </summary>
        /// <returns>Returns a <see cref="Autodesk.AutoCAD.Geometry.Point3d"/> of the best candidate position
        /// of the dimtxt position of the current dim being processed.</returns>
        public Point3d GetBestCandidatePosition()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return new Point3d(0.0, 0.0, 0.0);

            foreach(WSDimTxtCandidate cand in data.LocalCandidateList)
            {
                cand.Severity = GetDimTxtSeverity(cand);
            }

            // Scores are recomputed on each call, and the list is replaced by a copy sorted
            // ascending. OrderBy is stable, so equal severities keep their insertion order and
            // index 0 holds the lowest.
            data.LocalCandidateList = data.LocalCandidateList.OrderBy(x => x.Severity).ToList();

            // The origin is returned both when data is missing and when there are no candidates.
            // Call HasCandidatePosition to tell these cases from a real position at the origin.
            if (data.LocalCandidateList.Count < 1)
                return new Point3d(0.0, 0.0, 0.0);

            return data.LocalCandidateList[0].TextPosition;
        }

        /// <summary>
        /// Gets the mid point of the dim line for the dim currently being processed.
        /// </summary>
        /// <returns>Returns a <see cref="Autodesk.AutoCAD.Geometry.Point3d"/>.</returns>
        public Point3d GetCurDimLineMidPoint()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return new Point3d(0.0, 0.0, 0.0);

            return data.DimLineMidPoint;
        }

        /// <summary>
        /// Gets the dim line length for the dim currently being processed.
        /// </summary>
        /// <returns>Returns a value indicating the current dim line length</returns>
        public double GetCurDimLineLength()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return 0.0;

            return data.DimLineLength;
        }

        /// <summary>
        /// Gets the dim text height of the dim text currently being processed.
        /// </summary>
        /// <returns>Returns a value indicating the dim text height.</returns>
        public double GetCurDimTxtHeight()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return 0.0;

            return data.DimTextHeight;
        }

        public bool IsMetric { get; set; }

        /// <summary>
        /// Gets a value used to adjust when comparing values internally.
        /// </summary>
        public double TOLERANCE
        {
            // This is 0.1 when imperial and 25.4 × 0.1 = 2.54 when IsMetric.
            get { return MagicNumberInImperial(0.1); }
        }

        /// <summary>
        /// Determines if the dim line length is approximately the same length as 
        /// the dim text of the dim currently being processed.
        /// </summary>
        /// <returns></returns>
        public bool IsDimlineAndDimTxtLengthApproxEqual()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return false;

            return IsDimlineAndDimTxtLengthApproxEqual(data.DimLineLength, data.DimTextLength);
        }

        public bool IsDimlineAndDimTxtLengthApproxEqual(double dimLineLength, double dimTextLength)
        {
            // Both bounds are strict. With IsMetric false and a text length of 2.0, line lengths
            // 1.95 and 2.05 match, but 1.9 and 2.1 do not. In metric the band is ±2.54.
            return ((dimLineLength) > (dimTextLength - TOLERANCE) &&
                (dimLineLength) < (dimTextLength + TOLERANCE));
        }

        /// <summary>
        /// Converts an imperial value to metric (millimeters per inch) when the drawing is metric.
        /// </summary>
        double MagicNumberInImperial(double val)
        {
            double mmInInch = 25.4;

            if (!this.IsMetric)
            {
                return val;
            }
            else
            {
                return mmInInch * val;
            }
        }

        /// <summary>
        /// Gets a <see cref="WSDimTxtData"/> object which corresponds to the current
        /// dim being processed.
        /// </summary>
        /// <returns>Returns the current <see cref="WSDimTxtData"/> object.</returns>
        public WSDimTxtData GetCurWSDimData()
        {
            // The current dimension being processed.
            if (!_dimDataDictionary.ContainsKey(curDimIdBeingProcessed))
                return null;

            // The check above reads the field rather than DimDataDictionary, so the dictionary
            // must already exist, which InitWSDimData ensures. Otherwise ContainsKey throws.
            return _dimDataDictionary[curDimIdBeingProcessed];
        }

        /// <summary>
        /// Gets a <see cref="Autodesk.AutoCAD.DatabaseServices.DBObjectCollection"/>
        /// for the dim currently being processed.
        /// </summary>
        /// <returns></returns>
        public DBObjectCollection GetCurDBObjectCollection()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return null;

            return data.Coll;
        }

        /// <summary>
        /// Updates the default DBObjectCollection used to do the comparison for the 
        /// current dim being processed.
        /// </summary>
        /// <param name="coll"></param>
        public void UpdateDefaultCollection(DBObjectCollection coll)
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return;

            // Dispose disposes every object in this collection and the collection itself, so none
            // of them may be used after the cache is disposed.
            data.DefaultColl = coll;
        }

        /// <summary>
        /// Gets a <see cref="Autodesk.AutoCAD.DatabaseServices.DBObjectCollection"/>
        /// object already populated with all the dimensions and alternate dimensions entities.
        /// </summary>
        /// <returns></returns>
        public Autodesk.AutoCAD.DatabaseServices.DBObjectCollection GetDefaultCollection()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return null;

            return data.DefaultColl;
        }

        /// <summary>
        /// Gets or Sets the <see cref="IEntityFactoryService"/> object to be used to create and instance of a <see cref="DrawingEntity"/>
        /// </summary>
        public IEntityFactoryService Factory { get; set; }

        /// <summary>
        /// Gets or Sets the transformation matrix used to render the isometric in order to determine the angle of view
        /// for the isometric.
        /// </summary>
        public Matrix3d ViewXfrom { get; set; }

        /// <summary>
        /// Gets the dictionary of dimension id pointing to a list of drawing entities associated with the dimension.
        /// </summary>
        public Dictionary<long, List<DrawingEntity>> DimEntityDictionary
        {
            get
            {
                if (_dimEntityDictionary == null)
                    _dimEntityDictionary = new Dictionary<long, List<DrawingEntity>>();

                return _dimEntityDictionary;
            }
        }

        /// <summary>
        /// Gets the dictionary of dimension id pointing to dimension component.
        /// </summary>
        public Dictionary<long, IsoComponent> DimCompDictionary
        {
            get
            {
                if (_dimCompDictionary == null)
                    _dimCompDictionary = new Dictionary<long, IsoComponent>();

                return _dimCompDictionary;
            }
        }

        /// <summary>
        /// Gets or Sets a value indicating if the shallow dimension initialization is used.
        /// </summary>
        public bool UseShallowDimensionInit
        {
            get
            {
                return _useShallowDimensionInit;
            }

            set
            {
                _useShallowDimensionInit = value;
            }
        }

        /// <summary>
        /// Determines if we should bail out on the current direction being checked.
        /// </summary>
        /// <param name="midPt">The mid point of the dimension text being applied.</param>
        /// <param name="angle">The specified angle</param>
        /// <returns></returns>
        public bool IsSkipDirection(Point3d midPt, double angle)
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return false;

            // Only a Line extension line is tested. Any other entity never causes a skip.
            Line extLine = data.ExtensionLine as Line;
            if (extLine == null)
                return false;

            // Create a LineSegment2d from center going out in the specified direction for the dimtxt's length...
            using (LineSegment2d lineseg1
                       = new LineSegment2d(new Point2d(midPt.X, midPt.Y), new Vector2d(Math.Cos(angle) * data.DimTextLength, Math.Sin(angle) * data.DimTextLength)))
            {
                // Create a LineSegment2d for the current extension line.
                LineSegment2d lineseg2 = new LineSegment2d(new Point2d(extLine.StartPoint.X, extLine.StartPoint.Y),
                                                           new Point2d(extLine.EndPoint.X, extLine.EndPoint.Y));
                // Find out if the dim extension line intersect in this direction...
                try
                {
                    // The probe starts at midPt, runs along angle and is DimTextLength long. A
                    // direction is skipped only when the probe crosses the extension line.
                    Point2d[] pts = lineseg1.IntersectWith(lineseg2);
                    if (pts != null && pts.Length > 0)
                    {
                        // Found one...
                    }
                    else
                        return false;
                }
                finally
                {
                    // lineseg1 is disposed by the using block and lineseg2 by this finally,
                    // including on the early return.
                    if (lineseg2 != null)
                        lineseg2.Dispose();
                }
            }

            // if we got to here then mark it so to disable this feature.

            data.HasSkippedADirection = true;

            // HasSkippedADirection is set here and is never cleared in this class.
            return true;
        }

        /// <summary>
        /// Determines if the dimension text for the current dim being processed is longer
        /// than the dim line of the current dim being processed.
        /// </summary>
        /// <returns></returns>
        public bool IsDimTxtLongerThanDimLine()
        {
            WSDimTxtData data = GetCurWSDimData();

            if (data == null)
                return false;

            // Equal lengths return false; only strictly longer text counts.
            if ((data.DimTextLength > data.DimLineLength) == false)
                return false;

            return true;
        }
        #endregion

        #region public data members and methods

        public long curDimIdBeingProcessed { get; set; }

        public Dictionary<long, WSDimTxtData> DimDataDictionary
        {
            get
            {
                if (_dimDataDictionary == null)
                    _dimDataDictionary = new Dictionary<long, WSDimTxtData>();

                return _dimDataDictionary;
            }
        }

        public void UpdateDimData(DBObjectCollection coll)
        {
            // Like GetCurWSDimData, this needs _dimDataDictionary to exist. An id that was never
            // initialized is ignored.
            if (!_dimDataDictionary.ContainsKey(curDimIdBeingProcessed))
                return;

            _dimDataDictionary[curDimIdBeingProcessed].UpdateData(coll);
        }

        public void UpdateDimData(DBobjInfo info)
        {
            if (!_dimDataDictionary.ContainsKey(curDimIdBeingProcessed))
                return;

            _dimDataDictionary[curDimIdBeingProcessed].UpdateData(info);
        }

        /// <summary>
        /// Updates the <see cref="WSDimTxtData.DimTextLength"/> and <see cref="WSDimTxtData.DimTextHeight"/> of the current
        /// dim being processed.
        /// </summary>
        /// <param name="textbounds">Points consisting of the textbounds in this order [CCW from bottom left]. LowerLeft, LowerRight, UpperLeft, UpperRight.</param>
        public void UpdateCurDimTxtLengthAndHeight(Point3dCollection textbounds)
        {
            if (!_dimDataDictionary.ContainsKey(curDimIdBeingProcessed))
                return;

            if (textbounds == null || textbounds.Count != 4)
                return;

            // The bounds are ordered lower-left, lower-right, upper-left, so [0]–[1] is the length
            // and [0]–[2] the height. Bounds (0,0),(4,0),(0,1),(4,1) give length 4 and height 1.
            // Input with other than four points is ignored.
            _dimDataDictionary[curDimIdBeingProcessed].DimTextLength = textbounds[0].DistanceTo(textbounds[1]);
            _dimDataDictionary[curDimIdBeingProcessed].DimTextHeight = textbounds[0].DistanceTo(textbounds[2]);
        }

        public void UpdateCurDimTxtTextBounds(Point3dCollection textbounds)
        {
            if (!_dimDataDictionary.ContainsKey(curDimIdBeingProcessed))
                return;

            if (textbounds == null || textbounds.Count != 4)
                return;

            // The collection is kept by reference and disposed in Dispose, so the cache owns it
            // afterwards.
            _dimDataDictionary[curDimIdBeingProcessed].TextBounds = textbounds;
        }

        /// <summary>
        /// Gets the length of the dim text of the current dim being processed.
        /// </summary>
        /// <returns></returns>
        public double GetCurDimTxtLength()
        {
            if (!_dimDataDictionary.ContainsKey(curDimIdBeingProcessed))
                return 0;

            return _dimDataDictionary[curDimIdBeingProcessed].DimTextLength;
        }

        /// <summary>
        /// Registers all the intersetions into a new candidate of the current dim being processed
        /// located at the specified <paramref name="newPos"/>.
        /// </summary>
        /// <param name="wsm">The <see cref="WSRep"/> representing the rendered drawing.</param>
        /// <param name="oldPos"></param>
        /// <param name="newPos"></param>
        public void SetCurDimIntersections(WSRep wsm, Point3d oldPos, Point3d newPos)
        {
            if (!_dimDataDictionary.ContainsKey(curDimIdBeingProcessed))
                return;

            WSDimTxtData data =  _dimDataDictionary[curDimIdBeingProcessed];

            System.Drawing.Point gridPtStart, gridPtEnd;
            // Create new WSDimTxtCandidate

            WSDimTxtCandidate newCand = data.NewCandidate(oldPos.DistanceTo(newPos), newPos);

            // Populate intersections for this candidate
            for (int i = 0; i < data.Coll.Count; i++)
            {
                // compTypeArray is indexed in step with Coll, so it needs at least Coll.Count
                // entries. When it is null, no intersections are recorded and the candidate keeps
                // an empty Intersections list.
                if (data.DbobjInfo.compTypeArray != null &&  
                    (WSGridComponentType)data.DbobjInfo.compTypeArray[i] == WSGridComponentType.Leader)
                {
                    Line line = data.Coll[i] as Line;
                    if (line == null)
                        continue;

                    Curve cur = line;
                    gridPtStart = wsm.GetGridPointFromScreenPoint(cur.StartPoint);
                    gridPtEnd = wsm.GetGridPointFromScreenPoint(cur.EndPoint);

                    bool wasFree = false;

                    // Only leader lines whose grid cells are not free are examined. The else-if
                    // chain adds at most one intersections record per line, testing base
                    // components first, then annotations, then leaders.
                    if (!wsm.IsGridLineFree(gridPtStart, gridPtEnd, ref wasFree, 0))
                    {
                        int intersectFlags = 31;
                        if (wsm.GridLineIntersectsWith(gridPtStart, gridPtEnd, ref wasFree, WSGridComponentType.BaseComponent))
                        {
                            newCand.Intersections.Add(wsm.FindGridLineIntersections(gridPtStart, gridPtEnd, intersectFlags));
                        }
                        else if (wsm.GridLineIntersectsWith(gridPtStart, gridPtEnd, ref wasFree, WSGridComponentType.Annotation))
                        {
                            newCand.Intersections.Add(wsm.FindGridLineIntersections(gridPtStart, gridPtEnd, intersectFlags));
                        }
                        else if (wsm.GridLineIntersectsWith(gridPtStart, gridPtEnd, ref wasFree, WSGridComponentType.Leader))
                        {
                            newCand.Intersections.Add(wsm.FindGridLineIntersections(gridPtStart, gridPtEnd, intersectFlags));
                        }

                        // This is checked after each leader line against all records of this
                        // candidate so far. Remove followed by Insert(0) keeps a single entry at
                        // the front however often it runs. If no component is stored for the
                        // current id, null is what gets removed and inserted.
                        if (newCand.Intersections.Where(x => x.Annotations > 0).ToList().Count > 0)
                        {
                            CandidateDims.Remove(DimCompDictionary.ContainsKey(curDimIdBeingProcessed) ? DimCompDictionary[curDimIdBeingProcessed] : null);
                            CandidateDims.Insert(0, DimCompDictionary.ContainsKey(curDimIdBeingProcessed) ? DimCompDictionary[curDimIdBeingProcessed] : null);
                            _tryNextSolution = true;
                        }
                    }
                }
            }
        }

        void CalcMeanSeverity()
        {
            _meanSeverity = 0;

            foreach (WSDimTxtData d in DimDataDictionary.Values)
            {
                WSDimTxtCandidate best_c = d.GetBestCandidate();

                _meanSeverity += GetDimTxtSeverity(best_c);
            }

            // Every entry counts in the divisor, including dims whose best candidate is null,
            // which add 0. With no entries this is 0.0/0, which gives NaN, and NaN compares false
            // against DesiredSeverity in TryNextSolution.
            _meanSeverity /= DimDataDictionary.Values.Count;
        }
        #endregion

        #region WSIntersection for Dims calculations

        /// <summary>
        /// The <see cref="WSIntersections"/> of ALL DIMENSIONS for the approved candidates.
        /// </summary>
        public WSIntersections DimLinesIntersections
        {
            get
            {
                return _dimLineIntersections;
            }
        }

        public int DimCount { get { return _dimNumber; } }

        int _dimNumber;
        const int SKEWINTERSECTION_FACTOR = 3;
        internal void AddDimIntersections(IsoModel model, IsoComponent dim, WSIntersections inter)
        {
            Autodesk.ZenlaTro.Iso.Data.Dimension dim_rep = dim.Representation as Autodesk.ZenlaTro.Iso.Data.Dimension;

            if (dim_rep == null)
                return;

            // Only components represented by an Iso.Data.Dimension are counted in DimCount and in
            // the totals.
            _dimNumber++;
            _dimLineIntersections.Add(inter);

            WSIntersections sum;

            // Per-component totals accumulate across calls; an entry is created on first use.
            if (! _dimCompIntersection.TryGetValue(dim, out sum))
            {
                sum = new WSIntersections();
                _dimCompIntersection[dim] = sum;
            }
            sum.Add(inter);

            Branch b = null;
            foreach (IsoComponent comp in model.Components.Where(e => e.Representation is Branch))
            {
                Branch br = comp.Representation as Branch;
                if (br == null || br.RibbonPlane == null)
                    continue;
                // The first branch whose ribbon plane start and end match the dimension's is
                // taken. A dimension that matches no branch adds no branch stats.
                if (br.RibbonPlane.Start == dim_rep.RibbonPlane.Start && br.RibbonPlane.End == dim_rep.RibbonPlane.End)
                {
                    b = br;
                    break;
                }
            }
            if (b != null)
            {
                // The dimension lies on a branch...
                // First look for the specific dim line pair in the dictionary...
                WSBranchStats bs = null;
                // Stats are keyed by the branch's own Start and End, not by its ribbon plane
                // points.
                var dic_key = new Tuple<Point3d, Point3d>(b.Start, b.End);
                if (! _dimBranchStats.TryGetValue(dic_key, out bs))
                {
                    bs = new WSBranchStats(b.Start, b.End);
                }
                // Now add intersections & severity...
                bs.Add(inter, GetDimIntersectionsSeverity(inter));

                // The write-back stores a newly created entry. For an existing entry it is the
                // same object.
                _dimBranchStats[dic_key] = bs;
            }
        }

        internal List<WSBranchStats> BranchDimStats
        {
            get
            {
                List<WSBranchStats> all_branchstats = _dimBranchStats.Values.ToList();
                // Sorts descending by CombinedSeverity. The difference is truncated to int, so
                // entries differing by less than 1 compare as equal. Their order is then
                // unspecified, because List.Sort is not stable.
                all_branchstats.Sort((a, b) => (int)(b.CombinedSeverity - a.CombinedSeverity));
                return all_branchstats;
            }
        }

        internal int DimLinesSeverity
        {
            get
            {
                // Returns 0 while no Dims are set, even if intersections were already added.
                if (_dims != null && _dims.Count > 0)
                    return GetDimIntersectionsSeverity(DimLinesIntersections);

                return 0;
            }
        }
        internal int GetDimIntersectionsSeverity(WSIntersections dinters)
        {
            // Only annotation crossings count, weighted at three times AnnotationFactor; the other
            // terms are multiplied by 0. Example: 2 annotations with AnnotationFactor 5 give 2 × 5
            // × 3 = 30.
            int d_sev = 0;
            // Dims cross annotations
            d_sev += dinters.Annotations * Config.AnnotationFactor * SKEWINTERSECTION_FACTOR;
            // Dims cross other components
            d_sev += dinters.Components * 0;
            // Dims cross dim main lines
            d_sev += dinters.Mainlines * 0;
            // Dims cross dim extension lines
            d_sev += dinters.Extlines * 0;
            return d_sev;
        }

        internal double MeanDimLinesSeverity
        {
            get
            {
                if (_dims == null || _dims.Count == 0)
                    return 0;
                // Divides by the number of Dims, not by DimCount. A severity of 30 over 4 dims
                // gives 7.5.
                return ((double)DimLinesSeverity) / ((double)_dims.Count);
            }
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool disposed = false;

        /// <summary>
        /// Method to dispose this object.
        /// </summary>
        /// <param name="disposing">Flag to dispose this object.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // On the finalizer path, where disposing is false, managed objects are left alone.
                if (disposing)
                {
                    // Release all the managed resources
                    if (_dimDataDictionary != null)
                    {
                        // Disposes each entry's TextBounds, plus the objects in DefaultColl and
                        // the collection itself. Coll is not disposed here, and the data
                        // dictionary keeps its entries.
                        foreach (WSDimTxtData dimdata in _dimDataDictionary.Values)
                        {
                            // Dispose textboundary
                            if (dimdata.TextBounds != null)
                                dimdata.TextBounds.Dispose();

                            // Dispose all dbobject in defaultCollection
                            if (dimdata.DefaultColl != null && dimdata.DefaultColl.Count > 0)
                            {
                                foreach (DBObject obj in dimdata.DefaultColl)
                                    obj.Dispose();

                                dimdata.DefaultColl.Dispose();
                            }
                        }
                    }

                    if (_dimEntityDictionary != null)
                        _dimEntityDictionary.Clear();

                    if (_dimCompDictionary != null)
                        _dimCompDictionary.Clear();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Default destructor.
        /// </summary>
        ~WSDimTxtDataCache()
        {
            Dispose(false);
        }

        #endregion
    }

    public class SizeD
    { 
        public double width;
        public double height;

        public SizeD()
        {
            width = 0.0;
            height = 0.0;
        }

        public SizeD(double w, double h)
        {
            width = w;
            height = h;
        }
    }

    #endregion

}
