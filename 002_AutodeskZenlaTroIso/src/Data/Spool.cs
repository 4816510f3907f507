/*
 * Groups pipe components into a numbered spool, keeps the spool's open end points as
 * model/representation point pairs, and checks whether the spool fits a size limit in any of
 * several orientations. Adding or removing a component toggles its end points in EndPoints so that
 * shared connections cancel out, then tells the nested SpoolExtents to update incrementally or
 * recompute. SpoolExtents builds rotation matrices from the distinct directions of skewed
 * components and enumerates the bounding box of the end points under each matrix, starting with
 * the untransformed box. WithinSizeLimit walks that enumeration and stops at the first orientation
 * that fits. SplitRatio is an ordering key for value and priority pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Autodesk.ZenlaTro.Iso.Config;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Orders by priority, then by value, except that a value below MinValue outranks any value at
    /// or above it. Example with MinValue 0: (-1, priority 5) sorts before (0.2, priority 0), two
    /// negative values compare by priority only, (0.3, 1) against (0.1, 1) compares by value, and
    /// (0.2, 0) against (0.3, 1) compares by priority.
    /// </summary>
    public struct SplitRatio : IComparable
    {
        public double Value;
        public int Priority;
        /// <summary>
        /// Threshold below which a value takes precedence; it is a mutable static field shared by
        /// every SplitRatio comparison.
        /// </summary>
        public static double MinValue = 0.0;

        public SplitRatio(double value, int priority = 0)
        {
            Value = value;
            Priority = priority;
        }

        public int CompareTo(object obj)
        {
            // This is an unboxing cast, so comparing with anything other than a boxed SplitRatio
            // throws InvalidCastException.
            SplitRatio sr = (SplitRatio)obj;
            if (Value < SplitRatio.MinValue && sr.Value < SplitRatio.MinValue)  
                return Priority.CompareTo(sr.Priority);
            if (Value < SplitRatio.MinValue)    // Has priority regardless of value.
                return -1;
            if (sr.Value < SplitRatio.MinValue) // Has priority regardless of value.
                return 1;
            if (Priority == sr.Priority)
                return Value.CompareTo(sr.Value);
            return Priority.CompareTo(sr.Priority);
        }
    }

    /// <summary>
    /// Sorts by SpoolNumber and keeps components in insertion order, which Add, RemoveLast and the
    /// incremental extents update rely on.
    /// </summary>
    public class Spool : IComparable
    {
        #region SpoolExtents
        /// <summary>
        /// Enumerates bounding boxes of the spool's end points, first untransformed and then under
        /// each alignment matrix in _matrices. It caches the last computed box in _extents, which
        /// Current returns.
        /// </summary>
        private class SpoolExtents : IEnumerator<Extents3d>, IDisposable
        {
            /// <summary>
            /// A negative _curIndex means no matrix is applied: -2 marks the state before the first
            /// MoveNext and -1 marks the untransformed step.
            /// </summary>
            private const int DefaultIndex = -2;
            /// <summary>
            /// GetMatrices stops adding once the list already holds more than this many matrices.
            /// The check runs once per call, so a single call can push the count past it.
            /// </summary>
            private const int MaxMatrixCount = 20;

            private List<Vector3d> _directions = null;
            private List<Matrix3d> _matrices = null;
            private Spool _spool;
            /// <summary>
            /// Number of components reflected in _extents. Dirty compares it with Components.Count
            /// to detect removals or additions that did not update the box.
            /// </summary>
            private int _addedExtents;
            private int _curIndex;
            /// <summary>
            /// Set by Reset so that the next MoveNext re-evaluates the matrix index left from the
            /// last pass instead of advancing past it.
            /// </summary>
            private bool _tryLastIndex;
            private Extents3d _extents;

            private bool Dirty
            {
                get { return (this._addedExtents != this._spool.Components.Count); }
            }

            /// <summary>
            /// Throws ArgumentNullException for a null spool or a spool whose Components list is
            /// null.
            /// </summary>
            public SpoolExtents(Spool spool)
            {
                if (spool == null || spool.Components == null)
                    throw new ArgumentNullException();

                this._spool = spool;
                this._curIndex = DefaultIndex;
                this._extents = new Extents3d();
            }

            /// <summary>
            /// From the initial state, the first call returns true without recomputing, so Current
            /// is the cached box. Later calls step through _matrices and recompute the box for each
            /// index. Past the end, the index returns to -2 and the untransformed box is recomputed
            /// before returning false. With no matrices, it returns to -2 and gives false without
            /// recomputing.
            /// </summary>
            public bool MoveNext()
            {
                if (_curIndex == DefaultIndex)
                {
                    _curIndex++;
                    return true;
                }

                if (this._matrices == null || this._matrices.Count == 0)
                {
                    _curIndex = DefaultIndex;
                    return false;
                }

                // After Reset, a non-negative index is reused as it is and -1 becomes 0, so the
                // matrix that ended the previous search is tried first.
                if (_tryLastIndex)
                {
                    if (_curIndex < 0)
                        _curIndex = 0;
                    _tryLastIndex = false;
                }
                else
                {
                    _curIndex++;
                }

                bool next = _curIndex < this._matrices.Count;
                if (next)
                {
                    GetExtents(false);
                }
                else
                {
                    _curIndex = DefaultIndex;
                    GetExtents(false);
                }

                return next;
            }

            /// <summary>
            /// A non-negative index is kept, so the next pass resumes at that matrix, and matrices
            /// before it are not revisited in that pass.
            /// </summary>
            public void Reset()
            {
                if (Default())
                    _curIndex = DefaultIndex;
                _tryLastIndex = true;
            }

            public Extents3d Current
            {
                get { return this._extents;}
            }

            object IEnumerator.Current
            {
                get { return this.Current; }
            }

            public void Dispose()
            {
            }

            private bool Default()
            {
                return _curIndex < 0;
            }

            /// <summary>
            /// Applies the current matrix, or returns the point unchanged when no matrix is
            /// selected or the index is out of range.
            /// </summary>
            private Point3d TransformPoint(Point3d point)
            {
                if (Default())
                    return point;
                else if (_matrices == null || _matrices.Count() == 0 || _curIndex >= _matrices.Count )
                    return point;

                return point.TransformBy(_matrices[_curIndex]);
            }

            /// <summary>
            /// Untransformed boxes come from Util. Under a matrix, the box spans the transformed
            /// connection points, plus the center point for elbows that are not three-port
            /// fittings.
            /// </summary>
            private Extents3d GetComponentExtents(IsoComponent isocomp)
            {
                Component geoModel = isocomp.Model;
            
                if (Default())
                    return Util.GetComponentExtents(geoModel);
                else if (_matrices == null || _matrices.Count() == 0 || _curIndex >= _matrices.Count )
                    return Util.GetComponentExtents(geoModel);

                Matrix3d matrix = _matrices[_curIndex];
                Extents3d extents = new Extents3d();

                foreach (var conPoint in geoModel.GetConnectionPoints())
                {
                    Point3d pt = conPoint.TransformBy(matrix);
                    extents.AddPoint(pt);
                }

                if (geoModel is Elbow && !(geoModel is ThreePortFitting))
                {
                    Point3d anglePoint = geoModel.CenterPoint.TransformBy(matrix);
                    extents.AddPoint(anglePoint);
                }

                return extents;
            }

            /// <summary>
            /// Rotates vec onto the X axis about the axis perpendicular to both. When the cross
            /// product is zero, that is, vec lies along +X or -X, the identity is returned, so a
            /// vector along -X is left pointing along -X.
            /// </summary>
            private static Matrix3d AlignToXAxis(Vector3d vec)
            {
                double angle = vec.GetAngleTo(Vector3d.XAxis);
                Vector3d cross = vec.CrossProduct(Vector3d.XAxis);
                if (cross.IsZeroLength())
                    return Matrix3d.Identity;

                return Matrix3d.Rotation(angle, cross.GetNormal(), Point3d.Origin);
            }

            /// <summary>
            /// Maps the plane spanned by the two vectors onto the world XY plane. Parallel vectors
            /// fall back to aligning the first one with X. The temporary Plane is disposed once its
            /// matrix has been taken.
            /// </summary>
            private static Matrix3d AlignToXYPlane(Vector3d vec1, Vector3d vec2)
            {
                if (Util.FuzzyZero(vec1.Length) || Util.FuzzyZero(vec2.Length))
                    return default(Matrix3d);
                if (vec1.IsParallelTo(vec2))
                    return AlignToXAxis(vec1);

                Plane p = new Plane(Point3d.Origin, vec1, vec2);
                Matrix3d matrix = Matrix3d.WorldToPlane(p);
                p.Dispose();
                return matrix;
            }

            /// <summary>
            /// A one-direction entry yields a single align-to-X matrix. A two-direction entry
            /// starts from the plane alignment and, for each vector in turn, premultiplies by the
            /// rotation that puts that vector, as already transformed, on the X axis, and adds each
            /// intermediate matrix. A pair (a, b) therefore adds up to two matrices: one with a on
            /// X and one with b on X. Duplicates are skipped, and entries of any other size are
            /// ignored.
            /// </summary>
            private void GetMatrices(List<IEnumerable<Vector3d>> workingDirs)
            {
                if (workingDirs == null || workingDirs.Count() == 0)
                    return;

                if (_matrices == null)
                    _matrices = new List<Matrix3d>();

                if (_matrices.Count > MaxMatrixCount)
                    return;


                foreach (IEnumerable<Vector3d> items in workingDirs)
                {
                    Matrix3d matrix;
                    if (items.Count() == 1)
                    {
                        matrix = AlignToXAxis(items.ElementAt(0));
                        if (!_matrices.Contains(matrix))
                            _matrices.Add(matrix);
                    }
                    else if (items.Count() == 2)
                    {
                        matrix= AlignToXYPlane(items.ElementAt(0), items.ElementAt(1));
                        foreach (Vector3d item in items)
                        {
                            matrix = matrix.PreMultiplyBy(AlignToXAxis(item.TransformBy(matrix)));
                            if (!_matrices.Contains(matrix))
                                _matrices.Add(matrix);
                        }
                    }
                }
            }

            /// <summary>
            /// Recalculates matrices only when the component contributed a direction not already in
            /// _directions.
            /// </summary>
            private void OnSkewedComponent(IsoComponent isocomp)
            {
                if (_directions == null)
                    _directions = new List<Vector3d>();

                var count = _directions.Count;
                AddUniqueDirection(isocomp);
                if (count == _directions.Count)
                    return;

                CalculateMatrices();
            }

            /// <summary>
            /// Rebuilds the direction list from every component and resets the index. _matrices is
            /// not cleared here, so new matrices are appended after existing ones, subject to the
            /// duplicate check and MaxMatrixCount.
            /// </summary>
            private void OnSkewedComponents()
            {
                if (_directions == null)
                    _directions = new List<Vector3d>();

                _directions.Clear();
                _curIndex = DefaultIndex;

                foreach (var item in _spool.Components)
                {
                    AddUniqueDirection(item);
                }

                CalculateMatrices();
            }

            /// <summary>
            /// A single-component spool uses each direction on its own. Otherwise, each two-element
            /// combination produced by Combination is used, and combinations holding the same
            /// directions are kept once.
            /// </summary>
            private void CalculateMatrices()
            {
                var workingDirs = new List<IEnumerable<Vector3d>>();

                if (_spool.Components.Count() == 1)
                {
                    foreach (var  dir in _directions)
                    {
                        var dirlist = new List<Vector3d> { dir };
                       if (!workingDirs.Any(dirs => dirlist.Count() == dirs.Count() && dirs.Contains(dir)))
                          workingDirs.Add(dirlist);
                    }
                }
                else
                {
                    var combinations = new Combination<Vector3d>(_directions, 2);
                    foreach (object item in combinations)
                    {
                        IEnumerable<Vector3d> dirs = item as IEnumerable<Vector3d>;
                        if (!workingDirs.Any (dirlist => dirlist.Count() == dirs.Count() && dirlist.All(dir => dirs.Contains(dir))))
                            workingDirs.Add(dirs);
                    }
                }

                GetMatrices(workingDirs);
            }

            /// <summary>
            /// Stores normalized directions and ignores zero-length vectors and any vector parallel
            /// to one already stored. Does nothing while the list is null.
            /// </summary>
            private void AddUniqueDirection(Vector3d vec)
            {
                if (_directions == null)
                    return;

                if (Util.FuzzyZero(vec.Length))
                    return;
                vec = vec.GetNormal();
                if (!_directions.Any(dir => dir.IsParallelTo(vec)))
                    _directions.Add(vec);
            }

            /// <summary>
            /// Pipes contribute their start-to-end direction, and other components contribute the
            /// direction from their center to each connection point. Unlike the Vector3d overload,
            /// this overload creates the list when it is null.
            /// </summary>
            private void AddUniqueDirection(IsoComponent isocomp)
            {
                if (_directions == null)
                    _directions = new List<Vector3d>();

                Component model = isocomp.Model;
                if (model is Pipe)
                {
                    AddUniqueDirection(model.Start.Point.GetVectorTo(model.End.Point));
                }
                else
                {
                    Point3d cp = model.CenterPoint;
                    foreach (Point3d conPoint in model.GetConnectionPoints())
                    {
                        AddUniqueDirection(cp.GetVectorTo(conPoint));
                    }
                }
            }

            /// <summary>
            /// When components changed since the last call, or recalc is set, matrices are rebuilt
            /// if any component is skewed; if none is, matrices and directions are dropped and the
            /// index is reset. The box itself is then built from the First point of each EndPoints
            /// pair under the current matrix, and _addedExtents is synced to the component count.
            /// </summary>
            private void GetExtents(bool recalc)
            {
                if (Dirty | recalc)
                {
                    bool skewed = false;
                    foreach (var item in _spool.Components)
                    {
                        if (Spool.IsComponentSkewed(item))
                        {
                            skewed = true;
                            break;
                        }
                    }

                    if (skewed)
                    {
                        OnSkewedComponents();
                    }
                    else if (_matrices != null || _directions != null)
                    {
                        if (_matrices != null)
                        {
                            _matrices.Clear();
                            _matrices = null;
                        }

                        if (_directions != null)
                        {
                            _directions.Clear();
                            _directions = null;
                        }

                        _curIndex = DefaultIndex;
                    }
                }

                this._extents = new Extents3d();
                if (_spool.EndPoints != null)
                {
                    foreach (var pair in _spool.EndPoints)
                    {
                        Point3d tpoint =  TransformPoint(pair.First);
                        _extents.AddPoint(tpoint);
                    }

                }

                _addedExtents = _spool.Components.Count();
            }

            public void UpdateExtents(bool calcextents)
            {
                if (calcextents)
                {
                    GetExtents(true);
                }
            }

            /// <summary>
            /// Expects to run right after one component was appended. If exactly one component is
            /// new, that component's directions are recorded and its box under the current matrix
            /// is merged into _extents; otherwise everything is recomputed from the end points.
            /// Example: with 3 components and _addedExtents 2 the incremental path runs, while with
            /// _addedExtents 1 a full recompute runs.
            /// </summary>
            public void Add()
            {
                if (_addedExtents != _spool.Components.Count - 1)
                {
                    GetExtents(true);
                }
                else
                {
                    IsoComponent isocomp = this._spool.Components[this._spool.Components.Count - 1];
                    bool skewed = Spool.IsComponentSkewed(isocomp);
                    if (skewed)
                    {
                        OnSkewedComponent(isocomp);
                    }
                    else
                    {
                        AddUniqueDirection(isocomp);
                    }

                    _extents.AddExtents(GetComponentExtents(isocomp));
                    _addedExtents++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Holds a back reference to this spool, so it is created only after Components is set; its
        /// constructor throws when Components is null.
        /// </summary>
        private SpoolExtents _extents;

        public Spool()
        {
            EndPoints = null;
            SpoolNumber = 1;
            Components = new List<IsoComponent>();
            _extents = new SpoolExtents(this);
        }

        public Spool(int spoolNumber)
        {
            EndPoints = null;
            SpoolNumber = spoolNumber;
            Components = new List<IsoComponent>();
            _extents = new SpoolExtents(this);
        }

        /// <summary>
        /// Copies the end point list and the component list into new lists, with the components
        /// themselves shared, and recomputes the extents for the copy. A null argument yields an
        /// empty spool numbered 1.
        /// </summary>
        public Spool(Spool spool)
        {
            if (spool == null)
            {
                EndPoints = null;
                SpoolNumber = 1;
                Components = new List<IsoComponent>();
                _extents = new SpoolExtents(this);
                return;
            }

            if (spool.EndPoints != null)
            {
                EndPoints = new List<Pair<Point3d>>();
                EndPoints.AddRange(spool.EndPoints);
            }
            else
            {
                EndPoints = null;
            }

            SpoolNumber = spool.SpoolNumber;
            Components = new List<IsoComponent>();
            Components.AddRange(spool.Components);

            if (_extents == null)
            {
                _extents = new SpoolExtents(this);
            }
            _extents.UpdateExtents(true);
        }

        public int SpoolNumber { get; set; }

        public List<IsoComponent> Components { get; set; }

        public List<Pair<Point3d>> EndPoints { get; set; }

        // Sort order:
        //      Ascending SpoolNumber
        public int CompareTo(object obj)
        {
            Spool loc = obj as Spool;
            if (loc == null)
                throw new ArgumentException("Not a spool.");

            return SpoolNumber.CompareTo(loc.SpoolNumber);
        }

        public bool Contains(IsoComponent isocomp)
        {
            if (Empty)
                return false;

            return Components.Contains(isocomp);
        }

        /// <summary>
        /// Returns the first component's model attribute whose key is the configured spool number
        /// name. Returns an empty string when the spool is empty, has no attributes or lacks that
        /// key.
        /// </summary>
        public string GetSpoolName(SpoolSplitConfig config)
        {
            if (Empty)
                return String.Empty;

            Component geoModel = Components[0].Model;
            AttributeDictionary dict = geoModel.Attributes;
            if (dict == null)
                return String.Empty;

            string name = config.SpoolNameFormat.SpoolNumber.Name;
            if (dict.AllKeys.Contains(name))
                return dict[name];

            return String.Empty;
        }

        public bool Empty
        {
            get { return Components == null || Components.Count == 0; }
        }

        public IsoComponent this[int index]
        {
            get 
            {
                if (Empty || index < 0 || index >= Components.Count)
                    throw new ArgumentOutOfRangeException();

                return Components[index];
            }
        }

        public void Add(IsoComponent isocomp)
        {
            AddComponent(isocomp);
        }

        /// <summary>
        /// When the spool is empty, EndPoints starts again as an empty list. The component must be
        /// appended before UpdateEndPoints and _extents.Add run, because Add reads the last
        /// component and compares counts.
        /// </summary>
        private void AddComponent(IsoComponent isocomp)
        {
            if (Empty)
            {
                if (EndPoints == null)
                    EndPoints = new List<Pair<Point3d>>();
                EndPoints.Clear();
            }

            Components.Add(isocomp);
            UpdateEndPoints(isocomp, true);
            _extents.Add();
        }

        /// <summary>
        /// Toggles the component's open ends in EndPoints: a listed point is removed and an
        /// unlisted one is added, so a connection shared by two components drops out. Example: pipe
        /// P0-P1 gives {P0, P1}; adding pipe P1-P2 removes P1 and adds P2, giving {P0, P2};
        /// removing that pipe again re-adds P1 and removes P2. The add flag only matters for point
        /// components.
        /// </summary>
        private void UpdateEndPoints(IsoComponent isocomp, bool add)
        {
            Component compGeo = isocomp.Model;
            Component repGeo = isocomp.Representation;

            bool pointComp = Util.IsPointComponent(compGeo);
            // Point components other than olets contribute only their start point, and only as the
            // first entry of an empty list when adding.
            if (pointComp && !Util.IsOlet(compGeo))
            {
                if (add && EndPoints.Count == 0)
                    EndPoints.Add(Pair.Create(compGeo.Start.Point, repGeo.Start.Point));
                return;
            }

            List<Pair<Point3d>> points = new List<Pair<Point3d>>();
            IDictionary<EndPointType, Point3d> dict = compGeo.GetEndPoints();
            IDictionary<EndPointType, Point3d> repDict = repGeo.GetEndPoints();
            // Keeps ends that are typed neither Center nor Unknown and do not equal the center
            // point, once per model point, each paired with the representation's point of the same
            // type. repDict must hold every such key, or its indexer throws KeyNotFoundException.
            foreach (KeyValuePair<EndPointType, Point3d> kvp in dict)
            {
                if (kvp.Key != EndPointType.Center && kvp.Key != EndPointType.Unknown)
                    if (!kvp.Value.IsEqualTo(compGeo.CenterPoint) &&
                        !points.Any(pt => pt.First.IsEqualTo(kvp.Value)))
                        points.Add(Pair.Create(kvp.Value, repDict[kvp.Key]));
            }

            // Elbows other than three-port fittings also contribute their center point.
            if (compGeo is Elbow && !(compGeo is ThreePortFitting) &&
                !points.Any(pt => pt.First.IsEqualTo(compGeo.CenterPoint)))
                points.Add(Pair.Create(compGeo.CenterPoint, repGeo.CenterPoint));

            // A lone existing entry, such as a point component's start, is kept rather than
            // toggled away by a component that shares that point.
            if (EndPoints.Count == 1 && points.Contains(EndPoints[0]))
                points.Remove(EndPoints[0]);
            foreach (var item in points)
            {
                if (!EndPoints.Contains(item))
                    EndPoints.Add(item);
                else if (EndPoints.Count > 1) // Aggregates / Unions internal endpoints are ignored,
                    EndPoints.Remove(item); // end points are where the object has one connection 
            }
        }

        public bool RemoveLast(bool calcextents)
        {
            if (Empty)
                return false;
            return Remove(Components[Components.Count - 1], calcextents, true);
        }

        /// <summary>
        /// End points are toggled while the component is still listed. An emptied spool sets
        /// EndPoints to null, and AddComponent later recreates it. removeLast rejects any component
        /// but the last one. With calcextents false, the box stays stale until the next GetExtents
        /// or Add sees the count mismatch.
        /// </summary>
        public bool Remove(IsoComponent isocomp, bool calcextents, bool removeLast = false)
        {
            if (Empty || !Components.Contains(isocomp))
                return false;

            if (removeLast && isocomp != Components[Components.Count - 1])
                return false;

            UpdateEndPoints(isocomp, false);
            Components.Remove(isocomp);
            if (Empty)
            {
                Components.Clear();
                if (EndPoints != null)
                {
                    EndPoints.Clear();
                    EndPoints = null;
                }
            }

            _extents.UpdateExtents(calcextents);
            return true;
        }

        /// <summary>
        /// Sorts maxSpoolSize in place, so the caller's array is reordered; limits {6, 2, 3} become
        /// {2, 3, 6}. Each orientation's sorted extent array is compared index by index with these
        /// limits. The first orientation where no entry exceeds its limit returns true.
        /// </summary>
        public bool WithinSizeLimit(double[] maxSpoolSize)
        {
            Array.Sort(maxSpoolSize);
            // Reset keeps the matrix that satisfied the previous call, so the search resumes
            // there.
            _extents.Reset();
            while (_extents.MoveNext())
            {
                bool inLimit = true;
                double[] sorted = Util.GetSortedExtentsArray(_extents.Current);
                for (int i = 0; i < maxSpoolSize.Length; i++)
                {
                    if (sorted[i] > maxSpoolSize[i])
                    {
                        inLimit = false;
                        break;
                    }
                }

                if (inLimit)
                    return true;
            }

            return false;
        }

        public Spool Clone()
        {
            return new Spool(this);
        }

        /// <summary>
        /// A pipe is skewed when its start-to-end vector is skewed; any other component is skewed
        /// when any connection-point-to-center vector is, as judged by Util.IsSkewed.
        /// </summary>
        private static bool IsComponentSkewed(IsoComponent isocomp)
        {
            Component model = isocomp.Model;
            if (model is Pipe)
                return Util.IsSkewed(model.Start.Point.GetVectorTo(model.End.Point));

            Point3d cp = model.CenterPoint;
            foreach (Point3d conPoint in model.GetConnectionPoints())
            {
                if (Util.IsSkewed(conPoint.GetVectorTo(cp)))
                    return true;
            }

            return false;
        }
    }
}
