using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;
using QuikGraph;
using QuikGraph.Algorithms.ConnectedComponents;
using Autodesk.ZenlaTro.Iso.Core;
using QuikGraph.Algorithms;
using QuikGraph.Algorithms.Search;
using QuikGraph.Algorithms.Observers;

namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util
    {
        #region Methods : Public

        /// <summary>
        /// Clones the entire DBObject records in a table to table, or a subset.  All clones are in
        /// "erased" state and must be forwarded one level by walking backward pointers.  The output
        /// mapping is resultant of clone activity, forwarded such that the output mapping is source
        /// table to dest table, both erased records.
        /// </summary>
        /// <param name="destTableId">Destination (table) record.</param>
        /// <param name="sourceIds">null to clone the entire table, or empty collection for nothing.</param>
        /// <returns>Forwarded order mapping.</returns>
        public static IdMapping CloneRecords(ObjectId destTableId,
            ObjectIdCollection sourceIds)
        {
            if (destTableId.IsNull) throw new ArgumentNullException();
            IdMapping output = new IdMapping();
            // With DuplicateRecordCloning.Ignore, a destination record that already has the same
            // name is kept and not overwritten.
            Database sourceDb = (sourceIds != null && sourceIds.Count > 0)
                ? sourceIds[0].Database : destTableId.Database;
            sourceDb.WblockCloneObjects(sourceIds, destTableId,
                output, DuplicateRecordCloning.Ignore, false);
            return output;
        }

        /// <summary>
        /// Finds a dict entry in a named dict.
        /// </summary>
        /// <param name="db">Database.</param>
        /// <param name="dictName">Sub dict of &lt; NamedObjectsDictionaryId &gt;.</param>
        /// <param name="entryName">Database dictionary key.</param>
        /// <returns>ObjectId found or ObjectId.Null if not found.</returns>
        public static ObjectId FindDictEntry(this Database db, string dictName, string entryName)
        {
            // Empty names are rejected as well as null ones.
            if (String.IsNullOrEmpty(dictName) || String.IsNullOrEmpty(entryName)
                || db == null) throw new ArgumentNullException();
            // Nothing is modified, so the transaction is never committed. Returning from inside
            // the using block still disposes it.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary toplevel = (DBDictionary)tr.GetObject(
                    db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary subdict = null;
                if (toplevel.Contains(dictName))
                {
                    subdict = (DBDictionary)tr.GetObject(
                      toplevel.GetAt(dictName), OpenMode.ForRead);
                    if (subdict != null && subdict.Contains(entryName))
                    {
                        return subdict.GetAt(entryName);
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Clones a dict entry into a destination database.
        /// </summary>
        /// <param name="sourceEntryId">Source entry ObjectId to clone.</param>
        /// <param name="destDictId">Destination database sub dict ObjectId.</param>
        /// <param name="dictName">Destination dict name.</param>
        /// <param name="entryName">Destination database dictionary entry key.</param>
        /// <returns>ObjectId of the dict entry found or created.</returns>
        public static ObjectId CloneDictEntry(this ObjectId sourceEntryId, ObjectId destDictId,
            string dictName, string entryName)
        {
            if (String.IsNullOrEmpty(entryName)) throw new ArgumentNullException();
            if (sourceEntryId.IsNull || destDictId.IsNull) throw new ArgumentNullException();
            // An existing entry is returned without cloning, so repeated calls give the same id.
            // The check looks under dictName, so dictName should name the dictionary behind
            // destDictId.
            ObjectId existingEntry = FindDictEntry(destDictId.Database, dictName, entryName);
            if (!existingEntry.IsNull) return existingEntry;

            IdMapping idMap = new IdMapping();
            ObjectIdCollection idList = new ObjectIdCollection();
            idList.Add(sourceEntryId);
            sourceEntryId.Database.WblockCloneObjects(
               idList, destDictId, idMap, DuplicateRecordCloning.Ignore, false);

            // The mapping pairs the source id with the id of its clone in the destination
            // database.
            return idMap.Lookup(sourceEntryId).Value;
        }

        /// <summary>
        /// Finds a Named Object Tables ObjectId for the given dictName.  If the dictName does not
        /// exist, it will be created.
        /// </summary>
        /// <param name="db">Database to find the dict ObjectId.</param>
        /// <param name="dictName">Dictionary name key to find.</param>
        /// <returns>ObjectId of the found dictionary.</returns>
        public static ObjectId FindDict(this Database db, string dictName)
        {
            if (String.IsNullOrEmpty(dictName) || db == null)
                throw new ArgumentNullException();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Opened for write because the sub dictionary may have to be added.
                DBDictionary toplevel = (DBDictionary)tr.GetObject(
                    db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                DBDictionary subdict = null;
                if (!toplevel.Contains(dictName))
                {
                    subdict = new DBDictionary();
                    // The dictionary takes ownership through SetAt before the transaction learns
                    // of the new object.
                    toplevel.SetAt(dictName, subdict);
                    tr.AddNewlyCreatedDBObject(subdict, true);
                }
                ObjectId dictId = toplevel.GetAt(dictName);
                // Without the commit, a newly added sub dictionary would be discarded when the
                // transaction is disposed.
                tr.Commit();
                return dictId;
            }
        }

        /// <summary>
        /// Read a Database from a DWG file into a presumably educable state.
        /// </summary>
        /// <param name="dwgpath">Titled path to read from.</param>
        /// <param name="mode">DWG read mode.</param>
        /// <returns>Database if successful, null if not.</returns>
        public static Database ReadDatabase(string dwgpath, FileOpenMode mode)
        {
            if (String.IsNullOrEmpty(dwgpath)) throw new ArgumentNullException();

            // The database starts without a default drawing and without a document, and is then
            // filled by ReadDwgFile. The caller owns it and must dispose it.
            Database src = new Database(false, true);
            try
            {
                src.ReadDwgFile(dwgpath, mode, true, null);
            }
            catch
            {
                // On failure the half-read database is disposed and the exception is rethrown, so
                // this method does not return null on a read error.
                if (src != null) src.Dispose();
                src = null;
                throw;
            }

            return src;
        }

        /// <summary>
        /// Default tolerance comparison for the angle (double) values.
        /// </summary>
        /// <param name="value">Value to test.</param>
        /// <returns>Zero or not, depending on the global system tolerance value.</returns>
        public static bool FuzzyZero(this double value)
        {
            // The comparison is strict, so a difference exactly equal to the tolerance is not
            // zero.
            return Math.Abs(value) < Tolerance.Global.EqualPoint;
        }
        public static bool FuzzyZero(double value, double tolerance)
        {
            return Math.Abs(value) < tolerance;
        }
        public static bool FuzzyEqual(double value1, double value2)
        {
            return FuzzyZero(value1 - value2);
        }
        public static bool FuzzyEqual(Vector3d value1, Vector3d value2)
        {
            // Each component is compared on its own, so two vectors can be equal while their
            // distance is up to sqrt(3) times the tolerance.
            return FuzzyZero(value1.X - value2.X)
                && FuzzyZero(value1.Y - value2.Y)
                && FuzzyZero(value1.Z - value2.Z);
        }

        public static bool IsHorizontalSkew(Branch branch)
        {
            Vector3d v = branch.XAxis;
            return IsHorizontalSkew(v);
        }
        public static bool IsHorizontalSkew(Vector3d dir)
        {
            // The projection onto the XY plane drops the vertical part. Example: (1, 0, 5)
            // projects to (1, 0, 0), which is parallel to X, so it is not a horizontal skew. A
            // purely vertical direction projects to zero and returns false.
            Vector3d dirProj = dir.OrthoProjectTo(Vector3d.ZAxis);
            if (dirProj.IsZeroLength())
                return false;
            if (Util.IsApproxParallelTo(dirProj, Vector3d.XAxis, NonSkewAngleTolerance)
                || Util.IsApproxParallelTo(dirProj, Vector3d.YAxis, NonSkewAngleTolerance))
                return false;
            return true;
        }

        public static bool IsSkewed(Branch branch)
        {
            Vector3d v = branch.XAxis;
            return IsSkewed(v);
        }

        /// <summary>
        /// Is the direction vector skewed along one or more axes.
        /// </summary>
        /// <param name="dir"></param>
        /// <returns>true if skewed direction; false otherwise.</returns>
        public static bool IsSkewed(Vector3d dir)
        {
            bool b2d;
            return IsSkewed(dir, out b2d);
        }

        /// <summary>
        /// Is the direction vector skewed along one or more axes.
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="b2d">true if skewed direction is 2D; false if it is 3D.</param>
        /// <returns>true if skewed direction; false otherwise.</returns>
        public static bool IsSkewed(Vector3d dir, out bool b2d)
        {
            bool bSkewed = false;
            // b2d stays true for zero and axis-parallel directions, so read it only when the
            // method returns true.
            b2d = true;                 // 2d is the default

            if (dir.IsZeroLength())
                return false;

            if (IsApproxParallelTo(dir, Vector3d.XAxis, NonSkewAngleTolerance)
                || IsApproxParallelTo(dir, Vector3d.YAxis, NonSkewAngleTolerance)
                || IsApproxParallelTo(dir, Vector3d.ZAxis, NonSkewAngleTolerance))
                return false;

            bSkewed = true;
            // The projection cannot be zero here, because a direction near Z already returned
            // above.
            Vector3d dirProj = dir.OrthoProjectTo(Vector3d.ZAxis);
            bool bIsHorzDisplacement = Util.IsApproxPerpendicularTo(dirProj, Vector3d.XAxis, NonSkewAngleTolerance);
            bool bIsVertDisplacement = Util.IsApproxPerpendicularTo(dirProj, Vector3d.YAxis, NonSkewAngleTolerance);
            bool bIsVerticalDirection = Util.IsApproxPerpendicularTo(dir, Vector3d.ZAxis, NonSkewAngleTolerance);
            // 2D means the direction lies in a principal plane: YZ when the projection is
            // perpendicular to X, XZ when perpendicular to Y, and XY when perpendicular to Z.
            // Example: (1, 1, 0) and (0, 1, 1) are 2D skews, while (1, 1, 1) is 3D.
            if (!bIsHorzDisplacement && !bIsVertDisplacement && !bIsVerticalDirection)
                b2d = false;
            return bSkewed;
        }

        /// <summary>
        /// Check if the vector is 2D-horizontal-skewed.
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static bool Is2DHorizontalSkewed(Vector3d dir)
        {
            bool b2d;
            bool skew = IsSkewed(dir, out b2d);
            if (!skew || !b2d)
                return false;
            // Only a 2D skew lying in the XY plane, such as (1, 1, 0), qualifies.
            bool bIsVerticalDirection = Util.IsApproxPerpendicularTo(dir, Vector3d.ZAxis, NonSkewAngleTolerance);
            return bIsVerticalDirection;
        }

        /// <summary>
        /// Check if the vector is 2D-vertical-skewed.
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static bool Is2DVerticalSkewed(Vector3d dir)
        {
            bool b2d;
            bool skew = IsSkewed(dir, out b2d);
            if (!skew || !b2d)
                return false;
            // Only a 2D skew in a vertical plane, such as (1, 0, 1), qualifies.
            bool bIsVerticalDirection = Util.IsApproxPerpendicularTo(dir, Vector3d.ZAxis, NonSkewAngleTolerance);
            bool bIsHorizontalDirection = !bIsVerticalDirection;
            return bIsHorizontalDirection;
        }

        public static bool IsSkewed(Component component)
        {
            // consider only global coordinate axes
            // do not use object's element coordinate system (straight pipe is stretchable)
            if (component is Pipe)
                return IsSkewed(component.XAxis);
            else
                return IsSkewed(component.XAxis) || IsSkewed(component.YAxis);
        }

        public static bool IsGenuineSkewed(Vector3d dir)
        {
            // The initial value is overwritten by the out call.
            bool is2DSkewed = true;
            return IsGenuineSkewed(dir, out is2DSkewed);
        }

        /// <summary>
        /// Check if the vector is genuine skewed.
        /// Resolves the contradiction of IsSkewed() and IsSlope() methods.
        /// A slope should be horizontal one.
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="be2dSkew"></param>
        /// <returns></returns>
        public static bool IsGenuineSkewed(Vector3d dir, out bool be2dSkew)
        {
            bool bSkew = false;
            be2dSkew = true;                // set it as 3d skew

            // This overwrites the default set above.
            bool skew = IsSkewed(dir, out be2dSkew);
            bSkew = skew;
            // A direction counted as both skew and slope is settled here. In a vertical plane it
            // is treated as a slope only, not a skew. A 3D one stays skewed but is reported as 2D.
            if (skew)
            {
                bool bs = IsSlope(dir);
                if (bs)
                {
                    // a slope could be "3D" or "2D-horizontal"
                    // a slope could not be "2D-vertical"
                    if (be2dSkew)
                    {
                        // a slope could be 2D, if it is not 2D, it's vertical.
                        if (Is2DVerticalSkewed(dir))
                            bSkew = false;  // 2D slope could detected by IsSlope() only
                    }
                    else
                    {
                        be2dSkew = true;    // a slope is always 2D 
                    }
                }
            }
            return bSkew;
        }

        public static bool IsSlope(Vector3d dir)
        {
            return IsSlope(dir, MaxSlopeAngle, MinSlopeRatio);
        }
        public static bool IsSlope(Vector3d dir, double maxSlopeAngle, double minSlopeRatio)
        {
            double slopeAngle = 0.0;
            double slopeRatio = 0.0;
            return IsSlope(dir, maxSlopeAngle, minSlopeRatio, ref slopeAngle, ref slopeRatio);
        }
        public static bool IsSlope(Vector3d dir, double maxSlopeAngle, double minSlopeRatio,
            ref double slopeAngle, ref double slopeRatio)
        {
            // params range check
            if (maxSlopeAngle <= 0.0 || maxSlopeAngle >= 90.0)
                return false;

            if (dir.IsZeroLength())
                return false;

            Vector3d dirProj = dir.OrthoProjectTo(Vector3d.ZAxis);
            if (dirProj.IsZeroLength())
                return false;

            // This is the angle between the direction and its horizontal projection, in radians
            // and never above PI/2. Example: (10, 0, 1) gives about 5.71 degrees and a ratio of
            // 0.1.
            slopeAngle = dir.GetAngleTo(dirProj);   // [0, PI]
            slopeRatio = Math.Tan(slopeAngle);

            // resolve non-acceptable angle (ex: 91-degree), and very-small slope ratio
            minSlopeRatio = Math.Min(minSlopeRatio, Math.Tan(maxSlopeAngle * Math.PI / 180.0));
            // The ratio floor is clamped into [0, tan(maxSlopeAngle)]. Without this, a floor above
            // the angle's tangent would reject every angle the angle test accepts. Example: max 5
            // degrees with a floor of 0.2 becomes a floor of about 0.0875.
            minSlopeRatio = Math.Max(minSlopeRatio, 0.0);
            // A horizontal direction has ratio 0, so it counts as a slope only when the clamped
            // floor is 0.
            if ((slopeAngle * 180.0 / Math.PI) > maxSlopeAngle
                || slopeRatio < minSlopeRatio)
                return false;

            return true;
        }

        public static bool IsSlope(Branch branchGeo)
        {
            return IsSlope(branchGeo, MaxSlopeAngle, MinSlopeRatio);
        }
        public static bool IsSlope(Branch branchGeo, double maxSlopeAngle, double minSlopeRatio)
        {
            double slopeAngle = 0.0;
            double slopeRatio = 0.0;
            return IsSlope(branchGeo, maxSlopeAngle, minSlopeRatio, ref slopeAngle, ref slopeRatio);
        }

        public static bool IsSlope(Branch branchGeo, double maxSlopeAngle, double minSlopeRatio,
            ref double slopeAngle, ref double slopeRatio)
        {
            if (branchGeo == null)
                throw new ArgumentNullException();

            // A branch with an eccentric reducer is never a slope, and the ref outputs are left
            // unchanged.
            bool bHasEccentricReducer = false;
            foreach (PipeRunComponent comp in branchGeo.OrderedComponents)
            {
                if (IsEccentricReducer(comp))
                {
                    bHasEccentricReducer = true;
                    break;
                }
            }

            // slope branch shouldn't have eccentric reducer    
            if (bHasEccentricReducer)
                return false;

            Vector3d branchDir = GetBranchDirection(branchGeo, maxSlopeAngle, minSlopeRatio);

            return IsSlope(branchDir, maxSlopeAngle, minSlopeRatio,
                ref slopeAngle, ref slopeRatio);
        }

        /// <summary>
        /// Returns the direction of the branch by analyzing direction of its components.
        /// </summary>
        /// <param name="branchGeo"></param>
        /// <param name="maxSlopeAngle"></param>
        /// <param name="minSlopeRatio"></param>
        /// <returns></returns>
        private static Vector3d GetBranchDirection(
            Branch branchGeo,
            double maxSlopeAngle,
            double minSlopeRatio)
        {
            Vector3d branchDir = branchGeo.XAxis;

            PipeRunComponent componentWithBentPipe = branchGeo.Components.Where(c => c is Pipe).FirstOrDefault();
            PipeRunComponent componentWithSubComponent = branchGeo.Components.Where(c => c is ISubComponent).FirstOrDefault();

            // Only the first Pipe and the first ISubComponent are compared. The branch axis is
            // kept unless the pipe slopes while the sub component does not, or both slope in
            // different directions.
            if ( componentWithBentPipe != null && componentWithSubComponent != null )
            {
                bool bent = IsSlope(componentWithBentPipe.XAxis, maxSlopeAngle, minSlopeRatio);
                bool sub = IsSlope(componentWithSubComponent.XAxis, maxSlopeAngle, minSlopeRatio);

                bool r1 = bent && !sub;
                bool r2 = bent & sub && !IsApproxCodirectionalTo(componentWithBentPipe.XAxis, componentWithSubComponent.XAxis);

                if ( r1 || r2 )
                {
                    // The pipe axis is negated where needed so that it runs the same way as the
                    // branch axis.
                    if (IsApproxCodirectionalTo(componentWithBentPipe.XAxis, branchDir))
                    {
                        branchDir = (componentWithBentPipe.XAxis);
                    }
                    else
                    {
                        branchDir = (componentWithBentPipe.XAxis).Negate();
                    }
                }
            }

            return branchDir;
        }

        /// <summary>
        /// Is reference dimension point
        /// </summary>
        /// <param name="pointName"></param>
        /// <returns></returns>
        public static bool IsReferenceDimensionPoint(string pointName)
        {
            if (String.IsNullOrEmpty(pointName))
                return false;

            return pointName.StartsWith(ReferenceDimensionComponent.REFERENCE_PREFIX);
        }

        public static bool IsReferenceDimensionStuff(Component comp)
        {
            if (comp == null)
                return false;

            // The class name is checked first. Otherwise only a Dimension flagged as a reference
            // counts.
            if (comp.ClassName == REFERENCE_DIMENSION)
                return true;

            Data.Dimension dim = comp as Data.Dimension;
            if (dim == null)
                return false;

            return dim.IsReferenceDimension;
        }

        public static bool IsReferenceDimensionBranch(Component comp)
        {
            if (comp == null)
                return false;

            Branch branch = comp as Branch;
            if (branch == null)
                return false;

            return branch.Components.Any(c => IsReferenceDimensionStuff(c));
        }

        public static IEnumerable<EndPointType> GetEndPointType(Component comp, Point3d point)
        {
            if (comp == null)
                throw new ArgumentNullException();

            List<EndPointType> list = new List<EndPointType>();

            // Several end point types can share one point, so all matches are returned. The list
            // is empty when none match.
            foreach (KeyValuePair<EndPointType, Point3d> kvp in comp.GetEndPoints())
            {
                if (kvp.Value.IsEqualTo(point))
                    list.Add(kvp.Key);
            }

            return list;
        }

        /// <summary>
        /// Component segments : piecewise for squares
        /// </summary>
        /// <param name="comp">component to draw.</param>
        /// <returns>LinearEntity3d collection segments.</returns>
        public static IEnumerable<LinearEntity3d> GetComponentSegments(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();
            return comp.GetLinearRepresentation();
        }

        /// <summary>
        /// Returns Segment between two end points.
        /// Return may be null If there is no line (i.e. its a point like TT-TEE component)
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="sType"></param>
        /// <param name="eType"></param>
        /// <returns></returns>
        public static LinearEntity3d GetComponentSegment(Component comp, EndPointType sType, EndPointType eType)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // Unknown or identical end types are argument errors. A missing end point or
            // coincident ends return null instead.
            if (sType == EndPointType.Unknown || eType == EndPointType.Unknown || sType == eType)
                throw new ArgumentException();

            Point3d p1, p2;
            if (!comp.TryGetEndPoint(sType, out p1) || !comp.TryGetEndPoint(eType, out p2))
                return null;

            if (p1.IsEqualTo(p2))
                return null;   // a point, not a line

            return new LineSegment3d(p1, p2);
        }

        /// <summary>
        /// The line flattened onto the plane; null when it is perpendicular to the plane and so
        /// flattens to a point.
        /// </summary>
        public static Entity3d GetOrthoProjectedEntity(LinearEntity3d line, Plane plane)
        {
            if (line.Direction.IsParallelTo(plane.Normal))
                return null;
            return line.GetOrthoProjectEntity(plane);
        }

        /// <summary>
        /// Scales by sx, sy and sz along X, Y and Z about origin.
        /// </summary>
        public static Matrix3d makeScaleMatrix(Point3d origin, double sx, double sy, double sz)
        {
            return Matrix3d.AlignCoordinateSystem(origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                origin, Vector3d.XAxis * sx, Vector3d.YAxis * sy, Vector3d.ZAxis * sz);
        }

        /// <summary>
        /// Maps a matrix given in the component's local frame (origin at the component centre, X
        /// along the component axis, Z along its normal) into world coordinates.
        /// </summary>
        public static Matrix3d makeWCSMatrix(Matrix3d local, Component comp)
        {
            Vector3d x = comp.XAxis.IsZeroLength() ? Vector3d.XAxis : comp.XAxis.GetNormal();
            Vector3d y = comp.NormalVector.CrossProduct(x);
            y = (y.IsZeroLength() ? x.GetPerpendicularVector() : y).GetNormal();
            Vector3d z = x.CrossProduct(y);
            Point3d c = comp.CenterPoint;
            Matrix3d toWorld = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, c, x, y, z);
            return toWorld.PostMultiplyBy(local).PostMultiplyBy(toWorld.Inverse());
        }

        /// <summary>
        /// Find the path of components (excluding start and end components)
        /// between source and target in the pipe-run model.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="type"></param>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool TryFindPath(IComponentGraph<IsoComponent> model, ModelType type, 
            IsoComponent source, IsoComponent target,
            out IEnumerable<IsoComponent> path)
        {
            if (model == null || source == null || target == null)
                throw new ArgumentNullException();

            path = null;

            IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = model.GetGraph(RelationType.ConnectsTo);

            // build undirected graph connected only
            UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>> dsa =
                new UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>>(
                    graph.Edges.ToUndirectedGraph<IsoComponent, Relation<IsoComponent>>());

            UndirectedVertexPredecessorRecorderObserver<IsoComponent, Relation<IsoComponent>> predRecorder =
                new UndirectedVertexPredecessorRecorderObserver<IsoComponent, Relation<IsoComponent>>();

            predRecorder.Attach(dsa);

            // Depth-first search records some path to the target, not necessarily the shortest
            // one.
            dsa.Compute(source);

            IEnumerable<Relation<IsoComponent>> relationPath;
            if (!predRecorder.VerticesPredecessors.TryGetPath(target, out relationPath))
                return false;
            // A single relation means source and target touch directly, so there is nothing
            // between them and the method reports failure.
            if (relationPath.Count() < 2)
                return false;       // should be at least: S-M and M-T

            // The path from the predecessor record runs from source to target. Each relation
            // shares one component with the next. Dropping the last relation, whose far end is the
            // target, leaves one slot per component in between. Example: S-A, A-B, B-T gives 3
            // relations and yields [A, B].
            IsoComponent[] arr = new IsoComponent[relationPath.Count() - 1];
            relationPath = relationPath.Take(arr.Length);
            for (int i = 0; i < arr.Length; i++)
            {
                Relation<IsoComponent> relation = relationPath.ElementAt(i);
                IsoComponent prev = (i != 0) ? arr[i - 1] : source;
                // Undirected edges keep their stored orientation, so the component not equal to
                // the previous one is the next one along the path.
                arr[i] = (prev != relation.Target) ? relation.Target : relation.Source;
            }

            path = arr;
            return true;
        }

        /// <summary>
        /// Swap template function.
        /// </summary>
        /// <typeparam name="T">type to swap.</typeparam>
        /// <param name="a">first type.</param>
        /// <param name="b">second type.</param>
        public static void Swap<T>(ref T a, ref T b)
        {
            T temp = a;
            a = b;
            b = temp;
        }

        public static void Swap(ref IsoPoint3d a, ref IsoPoint3d b)
        {
            Swap<IsoPoint3d>(ref a, ref b);
            // Each variable keeps its own Name and takes the rest of the other's data. The value
            // swap above carries Name along, and this second swap moves it back.
            Swap<string>(ref a.Name, ref b.Name);
        }

        public static List<IsoModel> ConnectedComponentsAlgorithm(IsoModel model)
        {
            if (model == null)
                throw new ArgumentNullException();

            // All relation types are used, so any relation keeps two components in the same piece.
            // TryFindPath follows only ConnectsTo.
            UndirectedBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph =
                new UndirectedBidirectionalGraph<IsoComponent, Relation<IsoComponent>>(
                    model.GetGraph(RelationType.All));

            ConnectedComponentsAlgorithm<IsoComponent, Relation<IsoComponent>> alg =
                new ConnectedComponentsAlgorithm<IsoComponent, Relation<IsoComponent>>(graph);
            alg.Compute();

            // Returns null, not a one-item list, when the model is connected or empty.
            if (alg.ComponentCount < 2)
                return null;        // one connected graph

            List<IsoModel> output = new List<IsoModel>(alg.ComponentCount);
            for (int i = 0; i < alg.ComponentCount; i++)
            {
                // The clone keeps the model's settings, but its component graph is replaced by an
                // empty one. Only this piece's components are then added.
                IsoModel iso = model.Clone();
                iso.SetComponents(new BidirectionalGraph<IsoComponent, Relation<IsoComponent>>());
                iso.IsSplit = true;
                // Components maps each vertex to a piece index from 0 to ComponentCount - 1.
                foreach (var comp in alg.Components.Where(c => c.Value == i))
                    iso.Add(comp.Key);
                // Relations are picked by their source component. In a connected piece the target
                // lies in the same piece.
                iso.AddRelationRange(model.Relations.Where(r => iso.Contains(r.Source)));
                output.Add(iso);
            }

            return output;
        }

        #endregion
    }
}
