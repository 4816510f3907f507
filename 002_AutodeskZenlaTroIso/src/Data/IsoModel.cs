using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Properties;
using QuikGraph;
using QuikGraph.Algorithms;
using QuikGraph.Algorithms.ConnectedComponents;
using QuikGraph.Algorithms.Search;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Provides an in-memory data model for an isometric drawing.
    /// </summary>
    public class IsoModel : IComponentGraph<IsoComponent>
    {
        #region Member Variables

        Controller _controller;
        IEntityFactory _entityFactory;
        ILogger _log;
        DataSet _data;
        IDictionary<IsoDataListConfig, DataTable> _aggregatedLists;
        SortedList<string, DataView> _dataViews;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the current application <see cref="Core.Controller"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException">The specified value is <b>null</b>.</exception>
        /// <exception cref="ServiceNotInitializedException">The <see cref="Controller"/> has not been initialized.</exception>
        [XmlIgnore]
        public Controller Controller
        {
            get
            {
                return this._controller;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException();
                if (!value.IsInitialized)
                    throw new ServiceNotInitializedException();
                this._controller = value;
                // The logger and entity factory come from the new controller and are set before
                // RefreshView.
                this._log = this._controller.Log.GetLogger(this.GetType());
                this._entityFactory = this._controller.EntityFactory;

                this.RefreshView();
            }
        }

        #region View Properties

        /// <summary>
        /// Gets the current <see cref="IsoViewConfig"/>.
        /// </summary>
        [XmlIgnore]
        public IsoViewConfig View
        {
            // Null when the controller is not initialized or the settings are missing. RefreshView
            // relies on this.
            get
            {
                if (!this._controller.IsInitialized)
                    return null;
                if (this._controller.Config == null || this._controller.Config.Settings == null)
                    return null;
                return this._controller.Config.Settings.View;
            }
        }

        /// <summary>
        /// Gets the current <see cref="IsoDimensionConfig"/>.
        /// </summary>
        [XmlIgnore]
        public IsoDimensionConfig Dimensions
        {
            get
            {
                if (!this._controller.IsInitialized)
                    return null;
                if (this._controller.Config == null || this._controller.Config.Settings == null || this._controller.Config.Settings.DefaultTheme == null)
                    return null;
                return this._controller.Config.Settings.DefaultTheme.Dimensions;
            }
        }

        /// <summary>
        /// Update view properties with those configured for the drawing.
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        public bool RefreshView()
        {
            if (this.View == null)
                return false;

            // The view plane passes through the world origin with the view direction as its
            // normal, and ViewTransform maps world coordinates into it. Without a view config, the
            // previous values are kept and false is returned.
            this.ViewDirection = View.Direction;
            this.ViewPlane = new Plane(Point3d.Origin, ViewDirection);
            this.ViewTransform = Matrix3d.WorldToPlane(ViewDirection);
            return true;
        }

        /// <summary>
        /// Gets the <see cref="Vector3d"/> representing the drawing direction.
        /// </summary>
        [XmlIgnore]
        public Vector3d ViewDirection { get; private set; }

        [XmlIgnore]
        public Plane ViewPlane { get; private set; }

        /// <summary>
        /// Gets the <see cref="Matrix3d"/> used to convert real world coordinates to drawing coordinates.
        /// </summary>
        [XmlIgnore]
        public Matrix3d ViewTransform { get; private set; }

        #endregion

        /// <summary>
        /// Gets or sets the line number defined for this <see cref="IsoModel"/>.
        /// </summary>
        [XmlIgnore]
        public String LineNumber { get; set; }

        /// <summary>
        /// Gets or sets the file name defined for this <see cref="IsoModel"/>.
        /// </summary>
        [XmlAttribute]
        public String FileName { get; set; }

        /// <summary>
        /// Gets or sets the drawing name (filename) of originating dwg.
        /// </summary>
        [XmlAttribute]
        public String DrawingName { get; set; }

        /// <summary>
        /// Gets or sets an indicator as to whether this model represents a spool drawing.
        /// </summary>
        [XmlIgnore]
        public Boolean Spool { get; set; }

        /// <summary>
        /// Gets or sets the current spool number of this <see cref="IsoModel"/>.
        /// </summary>
        [XmlIgnore]
        public Int32 SpoolNumber { get; set; }

        /// <summary>
        /// Gets or sets the points at which this <see cref="IsoModel"/> was split.
        /// </summary>
        [XmlIgnore]
        public List<Point3d> BreakPoints { get; set; }

        /// <summary>
        /// Gets or sets an indicator as to whether this model is one of the split pieces of original model.
        /// </summary>
        [XmlIgnore]
        public Boolean IsSplit { get; set; }

        /// <summary>
        /// Gets or sets an indicator as to whether this model is the base of the split pieces of models.
        /// </summary>
        [XmlIgnore]
        public Boolean IsSplitModel { get; set; }

        [XmlIgnore]
        public OrificeSets OrificeSets { get; private set; }

        #region Attributes

        /// <summary>
        /// Gets or sets the <see cref="MeasurementSystems"/>.
        /// </summary>
        public MeasurementSystems Units { get; set; }

        /// <summary>
        /// Gets or sets the attributes for this <see cref="IsoModel"/>.
        /// </summary>
        public AttributeDictionary Attributes { get; set; }

        /// <summary>
        /// Gets or sets the global attributes for this <see cref="IsoModel"/>.
        /// written to ISOLIST
        /// </summary>
        public AttributeDictionary GlobalAttributes { get; set; }

        public AttributeDictionary PipelienReferenceAttributes { get; set; }

        /// <summary>
        /// Me-method to set iso view's attributes.
        /// </summary>
        /// <param name="attributes"></param>
        public void SetAttributes(NameValueCollection attributes)
        {
            if (attributes == null)
                throw new ArgumentNullException();

            // Replaces the attributes rather than merging into them.
            this.Attributes.Clear();
            this.Attributes.Add(attributes);
        }

        #endregion

        #endregion

        #region ComponentGraph

        /// <summary>
        /// Re-initializes the <see cref="ComponentGraph"/> by removing all existing components and relations,
        /// and adding the specified components, using cloned component objects and relations.
        /// </summary>
        /// <param name="graph">The component graph to copy.</param>
        /// <exception cref="ArgumentNullException">The specified graph is <b>null</b>.</exception>
        /// <remarks>
        /// Components from the specified model are cloned to initialize the component graph.
        /// Relationships are preserved, but the actual graph objects will be relative to that of the new model.
        /// </remarks>
        public void SetComponents(BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph)
        {
            if (graph == null)
                throw new ArgumentNullException();

            // Existing vertices and edges are dropped before the copy.
            this.ComponentGraph.Clear();
            ((IVertexAndEdgeListGraph<IsoComponent, Relation<IsoComponent>>)graph).Clone<IsoComponent, Relation<IsoComponent>>(
                (IsoComponent v) => new IsoComponent(v), RelationCloner, this.ComponentGraph);
        }

        /// <summary>
        /// Connection edges keep their point names and tag. Other relations are rebuilt from the
        /// tag alone.
        /// </summary>
        static Relation<IsoComponent> RelationCloner(Relation<IsoComponent> edge, IsoComponent v1, IsoComponent v2)
        {
            Connection<IsoComponent> conn = edge as Connection<IsoComponent>;
            if (conn == null)
                return new Relation<IsoComponent>(v1, v2, edge.Tag);

            return new Connection<IsoComponent>(v1, v2, conn.SourcePointName, conn.TargetPointName, conn.Tag);
        }

        /// <summary>
        /// Adds one pipe-run component to the branches, one segment at a time. A segment joins the
        /// first branch it is collinear with, and if it bridges several, the first and last of
        /// those are joined. Reference dimension pipes always start a new branch, and other
        /// reference dimension components only join reference dimension branches.
        /// </summary>
        static void AddCompToBranch(PipeRunComponent pipeRunCompToBeAddedToBranch, List<Branch> branches)
        {
            foreach (LinearEntity3d compSeg in Util.GetComponentSegments(pipeRunCompToBeAddedToBranch))
            {
                // Only connection points named after StaticPoints values that sit on this
                // segment's start or end are passed to the collinearity test.
                var pts =
                    (from cp in pipeRunCompToBeAddedToBranch.ConnectionPoints
                     where Enum.GetNames(typeof(StaticPoints)).Contains(cp.Name)
                     from point in new Point3d[] { compSeg.StartPoint, compSeg.EndPoint }
                     select new { conPt = cp, point }
                     ).Where(a => a.conPt.Equals(a.point)).Select(a => a.conPt);

                // The looser rule applies when either the new component or the one already in the
                // branch is an elbow or an eccentric reducer.
                Func<PipeRunComponent, bool> findFunc =
                    compInBranch =>
                        Util.IsEccentricReducer(pipeRunCompToBeAddedToBranch) ||
                        Util.IsElbow(pipeRunCompToBeAddedToBranch) ||
                        Util.IsEccentricReducer(compInBranch) ||
                        Util.IsElbow(compInBranch);

                List<Branch> branchList = branches.FindAll(
                    b => b.IsColinearTo(pts, compSeg.Direction, findFunc));

                Branch branch = null;
                if (Util.IsReferenceDimensionStuff(pipeRunCompToBeAddedToBranch))
                {
                    if (pipeRunCompToBeAddedToBranch is Pipe)
                        branchList.Clear();
                    else
                        branchList = branchList.FindAll(b => Util.IsReferenceDimensionBranch(b));
                }

                if (branchList.Count <= 0)
                {
                    branch = new Branch();
                    branches.Add(branch);
                }
                else
                {
                    branch = branchList.First();
                }
                branch.AddComponent(pipeRunCompToBeAddedToBranch, compSeg.StartPoint, compSeg.EndPoint);

                // Only the last match is merged into the first, so with three matches the middle
                // branch stays separate. The merged branch leaves the list only when Join
                // succeeds.
                if (branchList.Count > 1)
                {
                    if (branch.Join(branchList.Last()))
                        branches.Remove(branchList.Last());
                }

                // AddComponent received only the segment's end points, so the segment is disposed
                // here.
                compSeg.Dispose();
            }

            return;
        }

        /// <summary>
        /// A zero-length component joins every branch whose line passes through its start and whose
        /// reference-dimension kind matches its own. With no match it belongs to no branch.
        /// </summary>
        static void AddZeroLengthCompToBranch(PipeRunComponent pointComp, List<Branch> branches)
        {
            List<Branch> branchList =
                    branches.FindAll(b =>
                        b.IsOn(pointComp.Start) &&
                        Util.IsReferenceDimensionStuff(pointComp) == Util.IsReferenceDimensionBranch(b));

            foreach (Branch b in branchList)
                b.AddComponent(pointComp, pointComp.Start, pointComp.End);
        }

        /// <summary>
        /// Walks the ConnectsTo graph depth first from isoComp. addedComps stops cycles, so each
        /// component is handled once. Every component reached must have a PipeRunComponent model,
        /// or the cast throws.
        /// </summary>
        void AddCompToBranch(IsoComponent isoComp, List<Branch> branches, List<PipeRunComponent> pointComps, List<IsoComponent> addedComps)
        {
            if (addedComps.Contains(isoComp))
                return;
            addedComps.Add(isoComp);

            PipeRunComponent pipeRunComp = (PipeRunComponent)isoComp.Model;
            // Components with no length and no height are held back until all branches exist.
            if (Util.FuzzyZero(pipeRunComp.Length) && Util.FuzzyZero(pipeRunComp.Height))
                pointComps.Add(pipeRunComp);
            else
                AddCompToBranch(pipeRunComp, branches);

            IEnumerable<IsoComponent> relations = this.FindRelated(RelationType.ConnectsTo, isoComp);
            foreach (IsoComponent relation in relations)
                AddCompToBranch(relation, branches, pointComps, addedComps);
        }

        /// <summary>
        /// In each group of parallel skewed branches, finds the first branch that ends at an MPV
        /// body and orients it by that body. It then reverses every branch in the group that runs
        /// the opposite way. Groups with no such branch are left alone.
        /// </summary>
        static void UnifyMPVSkewBranchDir(List<Branch> branches)
        {
            var parallels = Util.GetParallelBranchesDic(branches);
            foreach (var p in parallels)
            {
                if (p.Value == null || p.Value.Count == 0)
                    continue;

                Vector3d branchDir = p.Value[0].XAxis;
                if (!Util.IsSkewed(branchDir))
                {
                    continue;
                }

                bool unifyOtherBranchesInMap = false;

                foreach (Branch b in p.Value)
                {
                    PipeRunComponent c = b.GetComponentAtPoint(b.Start.Point);
                    if (!Util.IsMPVBody(c))
                        c = b.GetComponentAtPoint(b.End.Point);

                    if (Util.IsMPVBody(c))
                    {
                        unifyOtherBranchesInMap = true;
                        Vector3d cXAxisProject = c.XAxis.OrthoProjectTo(Vector3d.ZAxis);

                        // The body's X axis, flattened onto the XY plane, decides the orientation.
                        // With Y at or above zero, the branch is swapped when it shares neither
                        // the body's start nor its end. Below zero, it is swapped when it shares
                        // either. A NaN Y matches neither test, and the branch is left as it is.
                        if (cXAxisProject.Y >= 0.0)
                        {
                            if (b.Start.Point != c.Start.Point && b.End.Point != c.End.Point)
                                b.SwapStartEndPoints();
                        }
                        else if (cXAxisProject.Y < 0.0)
                        {
                            if (b.Start.Point == c.Start.Point || b.End.Point == c.End.Point)
                                b.SwapStartEndPoints();
                        }

                        // unify others
                        branchDir = b.XAxis;
                        break;
                    }
                }

                if (!unifyOtherBranchesInMap)
                    continue;

                // The reference branch is codirectional with itself, so it is never swapped here.
                foreach (Branch b in p.Value)
                {
                    // MPV only
                    if (!(Util.IsApproxParallelTo(branchDir, b.XAxis) &&
                        !Util.IsApproxCodirectionalTo(branchDir, b.XAxis)))
                        continue;

                    b.SwapStartEndPoints();
                }
            }
        }

        /// <summary>
        /// Builds branches from the pipe-run components. Each result pairs a geometric branch with
        /// a representation copy, and both are ordered and given defaults from the controller
        /// settings.
        /// </summary>
        private List<IsoComponent> ComputeBranches()
        {
            List<Branch> branches = new List<Branch>();
            List<PipeRunComponent> pointComps = new List<PipeRunComponent>();
            List<IsoComponent> resultComps = new List<IsoComponent>();
            List<IsoComponent> addedComps = new List<IsoComponent>();

            // Line-like components are placed first, so every branch exists before zero-length
            // components are attached.
            IEnumerable<IsoComponent> pipeRunCompsOnly = Components.Where(c => c.Model is PipeRunComponent);
            foreach (IsoComponent pipeRunComp in pipeRunCompsOnly)
                AddCompToBranch(pipeRunComp, branches, pointComps, addedComps);

            foreach (PipeRunComponent pointComp in pointComps)
                AddZeroLengthCompToBranch(pointComp, branches);

            // Directions are settled before the ordered component lists are built below.
            UnifyMPVSkewBranchDir(branches);

            foreach (Branch b in branches)
            {
                b.BuildOrderedComponentList(this, ModelType.Geometric);
                b.SetDefaults(Controller.Config.Settings);

                Branch clone = new Branch(b, this, ModelType.Representation);
                clone.BuildOrderedComponentList(this, ModelType.Representation);
                clone.SetDefaults(Controller.Config.Settings);

                resultComps.Add(new IsoComponent(b, clone));
            }

            return resultComps;
        }

        /// <summary>
        /// Relates the new branches to one another. Branches sharing an end point get
        /// BranchConnectsTo. Single return-elbow branches are removed and their neighbours bridged.
        /// Touching or crossing branches get connect, intersect or reference-dimension relations.
        /// </summary>
        private void AddBranchesToComponentGraph(List<IsoComponent> branches)
        {
            Dictionary<Point3d, List<IsoComponent>> dictComponentsConnectedToPoint =
                new Dictionary<Point3d, List<IsoComponent>>(new Point3dComparer());

            foreach (IsoComponent comp in branches)
            {
                Util.AddToComponentDictionary(dictComponentsConnectedToPoint, comp, ModelType.Geometric);
            }

            foreach (var dict in dictComponentsConnectedToPoint)
            {
                List<IsoComponent> dimList = dict.Value.FindAll(c => Util.IsReferenceDimensionBranch(c.Model));
                List<IsoComponent> nondimList = dict.Value.FindAll(c => !Util.IsReferenceDimensionBranch(c.Model));
                // Where dimension branches and ordinary branches meet at one point, only the
                // larger group stays there, and a tie keeps the dimension branches. Example: one
                // dimension and two ordinary branches keep the two ordinary ones, while two and
                // two keep the two dimension ones.
                if (dimList.Count > 0 && nondimList.Count > 0)
                {
                    List<IsoComponent> removeList = (dimList.Count < nondimList.Count) ? dimList : nondimList;
                    removeList.ForEach(c => { dict.Value.Remove(c); });
                }
            }

            Util.AddComponentsToComponentGraph(dictComponentsConnectedToPoint, this, RelationType.BranchConnectsTo);
            // Runs after the relations exist, because it walks the BranchConnectsTo graph.
            RationalizeComponentConnections(RelationType.BranchConnectsTo);

            // Iterates over a copy, because matching branches are removed from the list inside the
            // loop.
            foreach (IsoComponent isoComp in branches.ToArray())
            {
                Branch branchRep = (Branch)isoComp.Representation;

                #region Remove return elbows

                if (branchRep.Count == 1 && branchRep[0] is ReturnElbow)
                {
                    ReturnElbow retElbow = (ReturnElbow)branchRep[0];
                    IsoPoint3d p = branchRep.Start;
                    // A branch made of one return elbow that runs between the elbow's two centres,
                    // in either direction, is dropped.
                    if ((p.Point.IsEqualTo(retElbow.Center1) && branchRep.End.Point.IsEqualTo(retElbow.Center)) ||
                        (branchRep.Start.Point.IsEqualTo(retElbow.Center) && branchRep.End.Point.IsEqualTo(retElbow.Center1)))
                    {
                        // Neighbours are captured before Remove, because removing the vertex takes
                        // its edges with it. Each former predecessor is then related to each
                        // former successor. Example: two inbound and one outbound neighbour give
                        // two new relations.
                        IsoComponent[] fromComps = FindRelatedFrom(RelationType.BranchConnectsTo, isoComp).ToArray();
                        IsoComponent[] toComps = FindRelatedTo(RelationType.BranchConnectsTo, isoComp).ToArray();

                        this.Remove(isoComp);
                        branches.Remove(isoComp);

                        foreach (IsoComponent fromComp in fromComps)
                        {
                            foreach (IsoComponent toComp in toComps)
                            {
                                this.Relate(RelationType.BranchConnectsTo, fromComp, toComp);
                            }
                        }
                    }
                }

                #endregion
            }

            #region Branch Intersects

            // Every ordered pair is visited. Once a relation is added, the check below skips the
            // reverse pair, so each pair gets at most one new relation here.
            foreach (IsoComponent src in branches)
            {
                Branch srcB = (Branch)src.Representation;

                foreach (IsoComponent target in branches)
                {
                    Branch targetB = (Branch)target.Representation;

                    if (src == target)
                        continue;

                    if (this.FindRelations(src, target).Count() > 0 || this.FindRelations(target, src).Count() > 0)
                        continue;

                    using (LineSegment3d srcLine = srcB.BranchLine)
                    using (LineSegment3d dstLine = targetB.BranchLine)
                    {
                        PointOnCurve3d[] ptsClosests = srcLine.GetClosestPointTo(dstLine);

                        // Both closest points are needed. With fewer than two, the meeting-line
                        // test is skipped.
                        bool ptIntersect = (ptsClosests != null && ptsClosests.Length > 1);
                        Point3d ptClosest1 = Point3d.Origin;
                        Point3d ptClosest2 = Point3d.Origin;
                        if (ptIntersect)
                        {
                            ptClosest1 = ptsClosests[0].Point;
                            ptClosest2 = ptsClosests[1].Point;
                        }

                        // When the lines meet, the relation is BranchConnectsTo if the point is an
                        // end of both branches and BranchIntersects otherwise. Any reference
                        // dimension branch forces ReferenceDimensionBranch.
                        if (ptIntersect && ptClosest1.IsEqualTo(ptClosest2))
                        {
                            RelationType rt = RelationType.BranchIntersects;

                            bool srcContain = ptClosest1.IsEqualTo(srcB.Start) || ptClosest1.IsEqualTo(srcB.End);
                            bool targetContain = ptClosest2.IsEqualTo(targetB.Start) || ptClosest2.IsEqualTo(targetB.End);
                            if (srcContain && targetContain)
                            {
                                rt = RelationType.BranchConnectsTo;
                            }

                            if (Util.IsReferenceDimensionBranch(srcB) || Util.IsReferenceDimensionBranch(targetB))
                            {
                                rt = RelationType.ReferenceDimensionBranch;
                            }

                            bool containDynPts = (srcB.Components.SelectMany(c=>c.DynamicConnectionPoints).Where(c=>c.Point.IsEqualTo(ptClosest1)).Count() > 0) ||
                                (targetB.Components.SelectMany(c => c.DynamicConnectionPoints).Where(c => c.Point.IsEqualTo(ptClosest2)).Count() > 0);
                            
                            // ptClosest1 is point found on the src branch being iterated. 
                            // ptClosest2 is closest to ptClosest1 on the other target branch.
                            // So, five when iso is read, BranchIntersect happens. when Iso is written out, two branches are written out like
                            // BranchIntersect happens. But, actually Branch_1 covers Branch_2 completely. This is because of symbology reason only.
                            // Hide ... demarked area on the branch is used for the purpose.
                            // In that case that component is null when this point is computed.
                            if (rt == RelationType.BranchIntersects && !containDynPts)
                            {
                                // A plain crossing with no dynamic connection point there needs a
                                // shared component at the point. The lookup is repeated on clones
                                // with start and end swapped, and a match in any of the four
                                // combinations is enough. A null in any lookup drops the pair.
                                PipeRunComponent srcComp = srcB.GetComponentAtPoint(ptClosest1);
                                PipeRunComponent targetComp = targetB.GetComponentAtPoint(ptClosest2);

                                // swap start end point and swap back afterwards. 
                                Branch srcBClone = srcB.Clone() as Branch;
                                Branch targetBClone = targetB.Clone() as Branch;
                                srcBClone.SwapStartEndPoints();
                                targetBClone.SwapStartEndPoints();
                                PipeRunComponent srcCompClone = srcBClone.GetComponentAtPoint(ptClosest1);
                                PipeRunComponent targetCompClone = targetBClone.GetComponentAtPoint(ptClosest2);
                                if (srcComp == null || targetComp == null || srcCompClone == null || targetCompClone == null)
                                    continue;

                                // relate to not nulls
                                if (!((srcComp == targetComp) || (srcComp == targetCompClone) || (srcCompClone == targetComp) || (srcCompClone == targetCompClone)))
                                    continue;
                            }

                            // If the meeting point is an end of src, target becomes the relation
                            // source; otherwise src does.
                            Relate(rt,
                                srcContain ? target : src,
                                srcContain ? src : target);
                            continue;
                        }
                        // When the lines do not meet, a shared component is used instead. If that
                        // component is the first or last ordered component of src, target becomes
                        // the relation source.
                        if (srcB.Intersects(targetB).Count() > 0)
                        {
                            PipeRunComponent intComp = srcB.Intersects(targetB).FirstOrDefault();
                            bool nonDimIntersect = (srcB.OrderedComponents.FirstOrDefault() == intComp ||
                                srcB.OrderedComponents.LastOrDefault() == intComp);

                            RelationType rt = RelationType.BranchIntersects;
                            if (Util.IsReferenceDimensionBranch(srcB) || Util.IsReferenceDimensionBranch(targetB))
                            {
                                rt = RelationType.ReferenceDimensionBranch;
                            }
                            Relate(rt,
                               nonDimIntersect ? target : src,
                               nonDimIntersect ? src : target);
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Relates each branch to the components it holds with Branches relations. Model and
        /// representation branches are read index by index, so both must list their components in
        /// the same order. Pairs with no matching component are skipped.
        /// </summary>
        private void RelateBranchesWithComponents(IEnumerable<IsoComponent> branches)
        {
            foreach (IsoComponent b in branches)
            {
                // representation is already added to ComponentGraph, get its conn pts
                Branch bRep = b.Representation as Branch;
                Branch bModel = b.Model as Branch;
                for (int i = 0; i < bRep.Count; i++)
                {
                    IsoComponent isoComp = Util.GetIsoComponent(this, bModel[i], bRep[i]);
                    if (isoComp != null)
                        Relate(RelationType.Branches, b, isoComp);
                }
            }
        }

        /// <summary>
        /// Flips any <see cref="Component"/> objects during a <see cref="FlipComponents"/> request.
        /// </summary>
        public void RationalizeComponentConnections(RelationType type)
        {
            // Depth-first search over the graph of the given relation type. Each tree edge lets
            // the start and end points of the components it joins be rationalized.
            BidirectionalDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>> fs =
                new BidirectionalDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>>(this.GetGraph(type));

            // Perform the flipping operations.
            fs.TreeEdge += GraphEvents.RationalizeStartEndPoints;
            fs.Compute();

            // Some components need to have their dynamic properties built once all connection points have been defined.
            GraphEvents.FlipComponents(this);
        }

        /// <summary>
        /// Determines if graph is not running through other branches.
        /// If not, iso should be validated and preview will be interrupted if not validated.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool CheckComponentConnections(RelationType type)
        {
            UndirectedBidirectionalGraph<IsoComponent, Relation<IsoComponent>> bg =
                new UndirectedBidirectionalGraph<IsoComponent, Relation<IsoComponent>>(this.GetGraph(type));

            ConnectedComponentsAlgorithm<IsoComponent, Relation<IsoComponent>> cc =
                new ConnectedComponentsAlgorithm<IsoComponent, Relation<IsoComponent>>(bg);

            cc.Compute();

            // Direction is ignored. An empty graph and a fully connected one both pass, and two or
            // more separate pieces fail.
            return (cc.ComponentCount < 2) ? true : false;
        }

        /// <summary>
        /// Rebuilds all branches from scratch. Old branch components are removed from the graph and
        /// both of their branches disposed before the new ones are computed and related.
        /// </summary>
        public void SetBranches()
        {
            List<IsoComponent> branchComps = new List<IsoComponent>(this.Find(RelationType.BranchConnectsTo));
            foreach (IsoComponent isoComp in branchComps)
            {
                this.Remove(isoComp);
                ((Branch)isoComp.Model).Dispose();
                ((Branch)isoComp.Representation).Dispose();
            }
            branchComps = null;

            List<IsoComponent> branches = ComputeBranches();
            AddBranchesToComponentGraph(branches);
            RelateBranchesWithComponents(branches);

            // Forces a full collection and waits for finalizers once the old branches are
            // released.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Rebuilds branches like SetBranches, but carries each old ribbon plane over to the
        /// matching new branch. Ordinary branches match by start point, and reference dimension
        /// branches by a start:end text key. Old branches are disposed only after their planes are
        /// copied.
        /// </summary>
        public void ReplicateBranches()
        {
            Dictionary<IsoPoint3d, IsoComponent> branchesWithElbow = new Dictionary<IsoPoint3d, IsoComponent>();
            Dictionary<string, IsoComponent> referenceDimensionBranches = new Dictionary<string, IsoComponent>();

            List<IsoComponent> branchComps = new List<IsoComponent>(this.Find(RelationType.BranchConnectsTo));

            // build a list of reference dimensions
            Dictionary<IsoPoint3d, List<LineSegment3d>> refAttachingBuddy = new Dictionary<IsoPoint3d, List<LineSegment3d>>();
            Dictionary<string, IsoComponent> refAttachingBranches = new Dictionary<string, IsoComponent>();
            var referenceBranches =
                from branch in branchComps.Select(o => o.Representation).OfType<Branch>()
                where
                    branch.Components.Count == 1 &&
                        (branch.Components.First() is ReferenceDimensionPipe)
                select branch;
            // The key comes from Point3d.ToString, so branches match only when their end points
            // format to the same text. No tolerance is applied.
            Func<Branch, string> getUniqueString = (Branch c) => { return c.Start.Point.ToString() + ":" + c.End.Point.ToString(); };
            // Groups the segments of single-pipe reference branches by branch start point. They
            // are used below to find reference branches perpendicular to another one.
            foreach (Branch b in referenceBranches)
            {
                IsoPoint3d pt = b.Start;
                ReferenceDimensionPipe refDim = b.Components.First() as ReferenceDimensionPipe;
                LineSegment3d ln = new LineSegment3d(refDim.Start, refDim.End);
                if (refAttachingBuddy.ContainsKey(pt))
                {
                    refAttachingBuddy[pt].Add(ln);
                }
                else
                {
                    refAttachingBuddy.Add(pt, new List<LineSegment3d>() { ln });
                }
            }

            foreach (IsoComponent isoComp in branchComps)
            {
                Branch b = (Branch)isoComp.Representation;
                this.Remove(isoComp);

                // remember to place each component at their exact pos
                // refDicomp with ref at the end
                string uniqueString = getUniqueString(b);
                if (Util.IsReferenceDimensionBranch(isoComp.Model))
                {
                    if (b.Components.Count == 1 && (b.Components.First() as ReferenceDimensionPipe) != null)
                    {
                        ReferenceDimensionPipe refPipe = b.Components.First() as ReferenceDimensionPipe;
                        LineSegment3d line = new LineSegment3d(refPipe.Start, refPipe.End);

                        // A single-pipe reference branch is recorded only when it is perpendicular
                        // to at least one reference segment collected above.
                        if (refAttachingBuddy.Any(kvp => kvp.Value.Any(v => v.IsPerpendicularTo(line))))
                        {
                            refAttachingBranches[uniqueString] = isoComp;
                        }
                    }
                    else
                    {
                        referenceDimensionBranches[uniqueString] = isoComp;
                    }
                }
                else
                {
                    // A later branch with the same start point replaces an earlier one in the
                    // dictionary.
                    branchesWithElbow[b.Start] = isoComp;
                }
            }

            branchComps = null;

            List<IsoComponent> branches = ComputeBranches();
            AddBranchesToComponentGraph(branches);
            RelateBranchesWithComponents(branches);

            foreach (IsoComponent branchComp in branches)
            {
                Branch b = (Branch)branchComp.Representation;
                IsoComponent oldComp = null;
                if (Util.IsReferenceDimensionBranch(b))
                {
                    string uniqueString = getUniqueString(b);
                    // A key found among the attaching branches takes precedence over the plain
                    // reference dimension branches.
                    Dictionary<string, IsoComponent> d =
                        ((refAttachingBranches.ContainsKey(uniqueString)) ? refAttachingBranches : referenceDimensionBranches);
                    if (d.TryGetValue(uniqueString, out oldComp))
                    {
                        Branch oldB = ((Branch)oldComp.Representation);
                        // The plane is cloned because the old branch is disposed below.
                        if (oldB.RibbonPlane != null)
                            b.RibbonPlane = oldB.RibbonPlane.Clone();
                    }
                }
                else
                {
                    if (branchesWithElbow.TryGetValue(b.Start, out oldComp))
                    {
                        Branch oldB = ((Branch)oldComp.Representation);
                        if (oldB.RibbonPlane != null)
                            b.RibbonPlane = oldB.RibbonPlane.Clone();
                    }
                }
            }

            foreach (IsoComponent isoComp in branchesWithElbow.Values)
            {
                ((Branch)isoComp.Model).Dispose();
                ((Branch)isoComp.Representation).Dispose();
            }
            foreach (IsoComponent isoComp in referenceDimensionBranches.Values)
            {
                ((Branch)isoComp.Model).Dispose();
                ((Branch)isoComp.Representation).Dispose();
            }
            foreach (IsoComponent isoComp in refAttachingBranches.Values)
            {
                ((Branch)isoComp.Model).Dispose();
                ((Branch)isoComp.Representation).Dispose();
            }
        }
        #endregion

        #region Data

        /// <summary>
        /// Gets the <see cref="DataSet"/> for this model.
        /// </summary>
        [XmlIgnore]
        public DataSet Data
        {
            get
            {
                if (this._data == null)
                    InitDataSet();
                return this._data;
            }
        }

        /// <summary>
        /// Gets the <see cref="IsoDataListConfig"/>s to aggregated <see cref="DataTable"/>s.
        /// </summary>
        public IDictionary<IsoDataListConfig, DataTable> AggregatedLists
        {
            get
            {
                if (this._aggregatedLists == null)
                    InitAggregatedLists();
                return this._aggregatedLists;
            }
        }

        /// <summary>
        /// Gets or sets the current collection of materials in the model.
        /// </summary>
        public NameObjectDictionary<AttributeDictionary> Materials { get; set; }

        /// <summary>
        /// Me-method to set materials
        /// </summary>
        /// <param name="materials"></param>
        public void SetMaterials(IDictionary<string, AttributeDictionary> materials)
        {
            if (materials == null)
                throw new ArgumentNullException();

            this.Materials.Clear();
            foreach (var kvp in materials)
            {
                this.Materials[kvp.Key] = new AttributeDictionary(kvp.Value);
            }
        }


        /// <summary>
        /// IComponentGraph interface property.
        /// </summary>
        /// <example>
        /// http://quickgraph.codeplex.com/
        /// </example>
        public ComponentGraph ComponentGraph { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="IsoModel"/> class.
        /// </summary>
        public IsoModel()
        {
            // Assigned to the field, bypassing the setter. The logger and entity factory stay null
            // and the view fields keep their defaults until an initialized Controller is set, so
            // AsEntities throws and GetExtents fails until then.
            this._controller = new Controller();

            this._dataViews = new SortedList<string, DataView>();

            this.LineNumber = string.Empty;
            this.Spool = false;
            this.IsSplit = false;
            this.IsSplitModel = false;
            this.BreakPoints = new List<Point3d>();

            this.OrificeSets = new OrificeSets(this);

            this.ComponentGraph = new ComponentGraph();
            this.ComponentGraph.EdgeAdded += ComponentsEdgeAdded;
            this.ComponentGraph.EdgeRemoved += ComponentsEdgeRemoved;

            this.Attributes = new AttributeDictionary();
            this.Materials = new NameObjectDictionary<AttributeDictionary>();
            this.Units = new MeasurementSystems();
            this.GlobalAttributes = new AttributeDictionary();
            this.PipelienReferenceAttributes = new AttributeDictionary();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IsoModel"/> class,
        /// using the specified controller.
        /// </summary>
        public IsoModel(Controller controller)
        {
            if (controller == null)
                throw new ArgumentNullException();
            // Goes through the setter, which rejects an uninitialized controller.
            this.Controller = controller;

            this._dataViews = new SortedList<string, DataView>();

            this.LineNumber = string.Empty;
            this.Spool = false;
            this.IsSplit = false;
            this.IsSplitModel = false;
            this.BreakPoints = new List<Point3d>();

            this.OrificeSets = new OrificeSets(this);

            this.ComponentGraph = new ComponentGraph();
            this.ComponentGraph.EdgeAdded += ComponentsEdgeAdded;
            this.ComponentGraph.EdgeRemoved += ComponentsEdgeRemoved;

            this.Attributes = new AttributeDictionary();
            this.Materials = new NameObjectDictionary<AttributeDictionary>();
            this.Units = new MeasurementSystems();
            this.GlobalAttributes = new AttributeDictionary();
            this.PipelienReferenceAttributes = new AttributeDictionary();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IsoModel"/> clone
        /// object instance using the specified <see cref="IsoModel"/> object.
        /// </summary> 
        /// <param name="model">The <see cref="IsoModel"/> object to clone.</param>
        /// <exception cref="ArgumentNullException">The specified model is <b>null</b>.</exception>
        protected IsoModel(IsoModel model)
        {
            if (model == null)
                throw new ArgumentNullException();

            // The setter requires an initialized controller, so cloning a model whose controller
            // is not initialized throws ServiceNotInitializedException. It also refreshes the view
            // fields.
            this.Controller = model.Controller;

            // Data tables and views are not copied. They are rebuilt on first use.
            this._dataViews = new SortedList<string, DataView>();

            // SetComponents clears this graph and refills it with cloned components and relations,
            // replacing what the constructor copied.
            this.ComponentGraph = new ComponentGraph(model.ComponentGraph);
            this.SetComponents(model.ComponentGraph);

            // Handlers are attached after the graph is filled, so cloning triggers no data reset.
            this.ComponentGraph.EdgeAdded += ComponentsEdgeAdded;
            this.ComponentGraph.EdgeRemoved += ComponentsEdgeRemoved;

            this.Attributes = new AttributeDictionary();
            this.SetAttributes(model.Attributes);

            this.LineNumber = model.LineNumber;
            this.FileName = model.FileName;
            this.DrawingName = model.DrawingName;

            this.Spool = model.Spool;
            this.SpoolNumber = model.SpoolNumber;
            this.IsSplit = model.IsSplit;
            this.IsSplitModel = model.IsSplitModel;
            this.BreakPoints = new List<Point3d>(model.BreakPoints);
            
            // Orifice sets start empty for the clone instead of being taken from the source.
            this.OrificeSets = new OrificeSets(this);

            this.Materials = new NameObjectDictionary<AttributeDictionary>();
            this.SetMaterials(model.Materials);
            this.Units = new MeasurementSystems(model.Units);
            this.GlobalAttributes = new AttributeDictionary(model.GlobalAttributes);
            this.PipelienReferenceAttributes = new AttributeDictionary(model.PipelienReferenceAttributes);
        }
        #endregion
        /// <summary>
        /// Only branch components are removed, with their geometric and representation branches
        /// disposed. Everything else stays in the graph.
        /// </summary>
        public void Dispose()
        {
            List<IsoComponent> branchComps = new List<IsoComponent>(this.Find(RelationType.BranchConnectsTo));
            foreach (IsoComponent isoComp in branchComps)
            {
                this.Remove(isoComp);
                ((Branch)isoComp.Model).Dispose();
                ((Branch)isoComp.Representation).Dispose();
            }
        }

        #region Methods

        #region Spatial and Layout

        /// <summary>
        /// Transforms all components in the specified model type using the specified 3d matrix.
        /// </summary>
        public void TransformBy(ModelType type, Matrix3d transform)
        {
            foreach (IsoComponent comp in Components)
                comp[type].TransformBy(transform);
        }

        /// <summary>
        /// Returns the drawing entities representing the specified model type.
        /// </summary>
        public IEnumerable<DrawingEntity> AsEntities(IsoComponent comp, ModelType type)
        {
            if (this._entityFactory == null)
                throw new InvalidOperationException("Controller does not define an entity factory.");
            return this._entityFactory.AsEntities(comp[type]);
        }
        /// <summary>
        /// Measures the drawing extents in view coordinates. Pipe-run components, minus end
        /// connections, set the base box. Every other component counts only if it stays inside that
        /// box grown by half its diagonal, so a component lying far off is logged instead of
        /// stretching the drawing. Needs the entity factory, which stays null until Controller is
        /// set.
        /// </summary>
        public Extents3d GetExtents(ModelType type)
        {
            Matrix3d matrix = this.ViewTransform;
            Extents3d extGeo = new Extents3d();
            bool init = false;

            // Entities are built into a throwaway database while measuring. The finally block puts
            // the factory's own database back and disposes the temporary one, even when measuring
            // throws.
            Database saveDb = this._entityFactory.Database;
            if (saveDb != null)
                this._entityFactory.Database = new Database(true, true);

            try
            {
                Util.SetSkewMPVActuatorCoord(this, type);

                #region pipe run comp extents

                IEnumerable<IsoComponent> ents = this.Find(RelationType.ConnectsTo).Where(c => !Util.IsEndConnection(c.Representation));
                foreach (IsoComponent comp in ents)
                {
                    IEnumerable<DrawingEntity> drworients = this.AsEntities(comp, type);
                    if (drworients == null)
                        continue;

                    for (int i = 0; i < drworients.Count(); i++)
                    {
                        Entity ent = drworients.ElementAt(i).Entity;
                        try
                        {
                            ent.TransformBy(matrix);
                            if (!init)
                            {
                                extGeo = ent.GeometricExtents;
                                init = true;
                            }
                            else
                                extGeo.AddExtents(ent.GeometricExtents);
                        }
                        catch (Exception exc)
                        {
                            // An entity whose transform or extents fail is logged at debug level
                            // and left out of the extents.
                            this._log.Message(LogLevel.Debug, exc.Message, exc);
                        }
                        finally
                        {
                            ent.Dispose();
                        }
                    }
                }

                #endregion

                #region adding mutli-view block dimension threshold

                // Extents3d is a struct, so exts is a separate copy and growing it leaves extGeo
                // as it is.
                Extents3d exts = extGeo;
                // Half the diagonal of the pipe-run box becomes the margin on every axis. Example:
                // a box from (0,0,0) to (30,40,0) has a diagonal of 50, so thres is 25 and exts
                // grows to (-25,-25,-25)..(55,65,25).
                double thres = exts.MinPoint.GetVectorTo(exts.MaxPoint).Length / 2;
                Vector3d v = new Vector3d(thres, thres, thres);
                exts.ExpandBy(v);
                exts.ExpandBy(v.Negate());

                #endregion

                #region other comp extents

                // ents is a lazy query, so the Except here runs the pipe-run selection again
                // instead of reusing the entities measured above.
                foreach (IsoComponent comp in this.Components.Except(ents))
                {
                    IEnumerable<DrawingEntity> drworients = this.AsEntities(comp, type);
                    if (drworients == null)
                        continue;

                    for (int i = 0; i < drworients.Count(); i++)
                    {
                        Entity ent = drworients.ElementAt(i).Entity;
                        try
                        {
                            // exclude angular dimension and hatch with 0,0,0 normal from ext
                            if (ent is Point3AngularDimension)
                                continue;
                            // A continue inside this try still runs the finally block, so skipped
                            // entities are disposed as well.
                            Hatch hatch = ent as Hatch;
                            if (hatch != null && hatch.Normal.IsEqualTo(new Vector3d(0.0, 0.0, 0.0)))
                                continue;

                            try
                            {
                                // An entity that cannot be transformed is skipped without being
                                // logged.
                                ent.TransformBy(matrix);
                            }
                            catch { continue; }

                            RotatedDimension dim = ent as RotatedDimension;
                            if (null != dim)
                            {
                                // Rotated dimensions are measured through a polyline. The
                                // dimension is disposed here, and the polyline is disposed by the
                                // finally block because ent now refers to it.
                                ent = Util.ConvertDimensionToPolyline(dim);
                                dim.Dispose();
                            }

                            // If no pipe-run entity started the box, the first other entity to get
                            // here starts extGeo without the margin test.
                            if (!init)
                            {
                                extGeo = ent.GeometricExtents;
                                init = true;
                            }
                            else
                            {
                                Extents3d entExt = ent.GeometricExtents;
                                // This is a trial merge. If adding the entity leaves the grown box
                                // unchanged, the entity lies inside the margin and joins extGeo.
                                // Otherwise the box is restored and the component is only logged.
                                Extents3d savExt = exts;

                                // add to exts to see if this comp goes out of the max/min thres
                                exts.AddExtents(entExt);
                                // case that extGeo has not grown. we add.
                                if (exts.IsEqualTo(savExt))
                                    extGeo.AddExtents(entExt);
                                else
                                {
                                    exts = savExt;
                                    // The log names the first component related by any relation
                                    // type, or reports that there is none.
                                    IsoComponent conComp = FindRelated(RelationType.All, comp).FirstOrDefault();
                                    if (conComp == null)
                                        this._log.MessageFormat(LogLevel.Debug,
                                            Resources.NonPipeRunComponentDisconnect1,
                                            comp.Model.GetType().ToString(), comp.Id);
                                    else
                                        this._log.MessageFormat(LogLevel.Debug,
                                            Resources.NonPipeRunComponentDisconnect2,
                                            comp.Model.GetType().Name, comp.Id, conComp.Model.GetType().Name, conComp.Id);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            this._log.Message(LogLevel.Debug, exc.Message, exc);
                        }
                        finally
                        {
                            ent.Dispose();
                        }
                    }
                }

                #endregion
            }
            finally
            {
                if (saveDb != null)
                {
                    this._entityFactory.Database.Dispose();

                    this._entityFactory.Database = saveDb;
                }
            }

            // If no entity could be measured, the default Extents3d is returned.
            return extGeo;
        }

        public IEnumerable<IsoModel> Split(IEnumerable<Point3d> splitPoints)
        {
            using (new IsoTrace(this.Controller, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                BasicIsoModelSplitter splitter = new BasicIsoModelSplitter(this.Controller);
                return splitter.Split(this, splitPoints);
            }
        }

        public bool GetMinMaxPipeLengths(ModelType type, out double minLength, out double maxLength)
        {
            // With no pipe, the method returns false and the outputs stay at double.MaxValue and
            // double.MinValue (the most negative double).
            minLength = double.MaxValue;
            maxLength = double.MinValue;
            bool foundPipe = false;
            foreach (IsoComponent isoComp in Components)
            {
                if (isoComp[type] != null && isoComp[type] is Pipe)
                {
                    foundPipe = true;
                    Pipe pipe = isoComp[type] as Pipe;
                    double length = pipe.Length;
                    if (minLength > length)
                        minLength = length;
                    if (maxLength < length)
                        maxLength = length;
                }
            }
            return foundPipe;
        }

        /// <summary>
        /// Me-method to check if intersections are too close.
        /// condition: branches should be no-connect branches.
        /// DN skew puts lots of work. Find edges of branch ribbon projected lines,
        /// buffer MinElbowLenBetweenBranches * ElbowSize. If two lines intersect, add to result.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="bAllIntersections">This is used for weld num computation. Should return all intersections. Default false.</param>
        /// <param name="bTooCloseIntersections">check if intersections are too close.</param>
        /// <returns></returns>
        public List<LinearIntersection> GetIntersections(ModelType type, bool bAllIntersections = false, bool bTooCloseIntersections = true)
        {
            List<LinearIntersection> result = new List<LinearIntersection>();
            if (Components == null)
                return result;

            // Reference dimension branches never take part. Pairs run with i < j, so each
            // unordered pair is tested once.
            IsoComponent[] branches = Components.Where(c => (c[type] is Branch && !Util.IsReferenceDimensionBranch(c.Model))).ToArray();
            for (int i = 0; i < branches.Count(); i++)
            {
                Branch b1 = (Branch)branches[i][type];
                for (int j = i + 1; j < branches.Count(); j++)
                {
                    Branch b2 = (Branch)branches[j][type];

                    // put it differently... if connected, they are not defined as intersection? i.e.
                    // like a viewport of lev-ml, drw is as a s shape, sheet is as a l shape.
                    if (this.FindRelations(branches[i], branches[j]).Count() > 0 || this.FindRelations(branches[j], branches[i]).Count() > 0)
                    {
                        // Related branches are skipped only when their geometry also connects. A
                        // relation on its own is not enough.
                        bool isConnected = b1.IsConnectedTo(b2);
                        if (isConnected)
                            continue;
                    }

                    // Neighbours are collected through BranchIntersects or BranchConnectsTo
                    // relations, in either direction.
                    IEnumerable<IsoComponent> ribbons1 = this.FindRelated(RelationType.BranchIntersects, branches[i]).Union(
                        this.FindRelated(RelationType.BranchConnectsTo, branches[i]));
                    IEnumerable<IsoComponent> ribbons2 = this.FindRelated(RelationType.BranchIntersects, branches[j]).Union(
                        this.FindRelated(RelationType.BranchConnectsTo, branches[j]));

                    IEnumerable<IsoComponent> sameBranch =
                        ribbons1.Intersect(ribbons2).Distinct();

                    // When both branches share a neighbour branch, the pair is dropped unless at
                    // least one pipe lies between them on that neighbour. bAllIntersections keeps
                    // every pair.
                    if (!bAllIntersections && sameBranch.Count() > 0)
                    {
                        if (Util.GetComponentsInBetween(b1, b2,
                            (Branch)sameBranch.FirstOrDefault()[type]).Count(c => c is Pipe) < 1)
                            continue;
                    }

                    LineSegment3d b2Line;
                    LineSegment3d b1Line;

                    // defining intersection between ribbon lines might make weird threshold... This is 3d geom math
                    // tax not tax - we don't need huge work to make ribbonplane no matter how flared skew ribbons are, 
                    // we already have only two point so that projection plane works properly
                    // flared skew - to make ribbon plane to find its intersetion with other branches is a lot of fussy work

                    Point3d[] braEdges = b1.BranchLine.ProjectedIntersectWith(b2.BranchLine, this.ViewDirection);

                    // A projected crossing with two or more points is recorded from its first to
                    // its last point, and the too-close test is not run for this pair.
                    if (braEdges != null && braEdges.Count() > 1)
                    {
                        result.Add(new LinearIntersection(type,
                            branches[i], branches[j],
                            braEdges.First(),
                            braEdges.Last(),
                            this));
                    }
                    else
                    {
                        // With no projected crossing, both branch lines are flattened onto the
                        // view plane. The pair is skipped if either line does not flatten to a
                        // segment.
                        b1Line = Util.GetOrthoProjectedEntity(b1.BranchLine, this.ViewPlane) as LineSegment3d;
                        b2Line = Util.GetOrthoProjectedEntity(b2.BranchLine, this.ViewPlane) as LineSegment3d;

                        if (null == b1Line || null == b2Line)
                            continue;

                        // The threshold is MinElbowLengthsBetweenBranches elbow sizes laid along X
                        // and projected along the view direction. Example: with a multiplier of 3
                        // and an elbow size of 50, the vector is (150,0,0). Viewed along Z it
                        // keeps 150, and viewed along X it shrinks to 0. For parallel lines,
                        // segments that do not overlap side by side are farther apart as segments
                        // than as infinite lines, and such pairs are skipped just below.
                        double threshold = (LinearIntersection.MinElbowLengthsBetweenBranches * Vector3d.XAxis.MultiplyBy(Util.GetElbowSize(this))).OrthoProjectTo(this.ViewDirection).Length;

                        // this is for parallel branches is ribbon is made 1 pipe run comp later
                        if (Util.IsApproxParallelTo(b1Line.Direction, b2Line.Direction))
                        {
                            // distance, not threshold
                            double b1b2PipeDist = b1Line.GetDistanceTo(b2Line);

                            // distance between b1.b2 ribbon 
                            double b1b2RibbonDist = (new Line3d(b1Line.StartPoint, b1Line.EndPoint)).GetDistanceTo(new Line3d(b2Line.StartPoint, b2Line.EndPoint));

                            // let's ignore if pipe length is shorter than ribbon length between b1 and b2
                            if (b1b2PipeDist > b1b2RibbonDist && !Util.FuzzyEqual(b1b2PipeDist, b1b2RibbonDist))
                                continue;

                            // Counts fittings other than elbows that are longer than one elbow
                            // size. When both branches carry one, the threshold is doubled.
                            Func<PipeRunComponent, bool> compFunc = (PipeRunComponent c) => c is Fitting && !(c is Elbow) && c.Length > Util.GetElbowSize(this);

                            // validate threshold in case part of threadolet, socolet, insert or flange is too close (flange or dn branch cases
                            if (b1.Components.Count(compFunc) > 0 && b2.Components.Count(compFunc) > 0)
                            {
                                threshold *= 2;
                            }
                            else if (b1.RibbonPlane != null && b2.RibbonPlane != null)
                            {
                                // Without such fittings, and when both branches have ribbon
                                // planes, b1 is also tested against the flattened dimension line
                                // of b2 before the threshold is doubled.
                                LinearEntity3d b1Dim = Util.GetOrthoProjectedEntity(b1.RibbonPlane.DimensionLine, this.ViewPlane) as LinearEntity3d;
                                LinearEntity3d b2Dim = Util.GetOrthoProjectedEntity(b2.RibbonPlane.DimensionLine, this.ViewPlane) as LinearEntity3d;
                                if (null != b1Dim && null != b2Dim)
                                {
                                    if (b1b2PipeDist < b1b2RibbonDist || b1Line.GetDistanceTo(b2Dim) < b1b2RibbonDist)
                                    {
                                        threshold *= 2;
                                    }
                                }
                            }
                        }

                        if (bTooCloseIntersections)
                        {
                            // dist starts at the threshold, so an end counts only when it is
                            // strictly closer than that. A later end that is just as close is kept
                            // alongside, and a strictly closer one replaces the whole list.
                            double dist = threshold;
                            List<LinearIntersection> closeBranches = new List<LinearIntersection>();
                            IsoComponent b1IsoComp = branches[i];
                            IsoComponent b2IsoComp = branches[j];

                            // There are two passes. The first tests the ends of b2 against the
                            // line of b1. After the swaps at the bottom, the second tests the ends
                            // of b1 against the line of b2. The double swap leaves both pairs of
                            // variables as they started.
                            for (int iter = 0; iter < 2; iter++)
                            {
                                // The representation branch is used for the end test. Its first
                                // ordered component is checked at the start point, and its last at
                                // the end point.
                                EndConnection b2EndConn = ((Branch)b2IsoComp.Representation).OrderedComponents.FirstOrDefault() as EndConnection;
                                Vector3d nDir = ((Branch)b2IsoComp.Representation).XAxis;
                                nDir = nDir.GetNormal();
                                // At the start the end point is pushed against the branch X axis.
                                // At the end, after the negation below, it is pushed along that
                                // axis. Either way it moves outward.
                                Vector3d dir = nDir.Negate();

                                Point3d b2EndPt = b2Line.StartPoint;

                                for (int iter1 = 0; iter1 < 2; iter1++)
                                {
                                    // in case of components that are points
                                    if (null != b2EndConn && Util.IsPointComponent(b2EndConn))
                                    {
                                        ObjectId blkId = Controller.Symbol.FindBlock(b2EndConn.SymbolName);
                                        Extents3d blkExt = Controller.Symbol.GetBlockExtents(blkId, (Fitting)b2EndConn);

                                        // A point-like end connection is drawn as a symbol, so the
                                        // end moves out by the block's X width times the symbol
                                        // scale, projected along the view direction. Example: a
                                        // block 4 wide at scale 2.5 moves the end 10 units before
                                        // projection.
                                        double b2XWidth = System.Math.Abs(blkExt.MaxPoint.X - blkExt.MinPoint.X) * Controller.Config.Settings.DefaultTheme.Symbols.Scale;
                                        if (!Util.FuzzyZero(b2XWidth))
                                            b2EndPt = b2EndPt + b2XWidth * dir.OrthoProjectTo(this.ViewDirection);
                                    }
                                   
                                    double distToLine = b1Line.GetDistanceTo(b2EndPt);

                                    // A tie is only added when an earlier candidate exists. An end
                                    // lying exactly at the threshold with no candidate yet is not
                                    // recorded.
                                    if (Util.FuzzyEqual(distToLine, dist) && closeBranches.Count > 0)
                                    {
                                        closeBranches.Add(new LinearIntersection(
                                            type,
                                            b1IsoComp,
                                            b2IsoComp,
                                            b1Line.GetClosestPointTo(b2EndPt).Point,
                                            b2EndPt,
                                            this,
                                            threshold));
                                    }
                                    else if (distToLine < dist && !Util.FuzzyEqual(distToLine, dist))
                                    {
                                        dist = distToLine;
                                        closeBranches.Clear();
                                        closeBranches.Add(new LinearIntersection(
                                            type,
                                            b1IsoComp,
                                            b2IsoComp,
                                            b1Line.GetClosestPointTo(b2EndPt).Point,
                                            b2EndPt,
                                            this,
                                            threshold));
                                    }
                                    b2EndPt = b2Line.EndPoint;
                                    dir = dir.Negate();
                                    b2EndConn = ((Branch)b2IsoComp.Representation).OrderedComponents.LastOrDefault() as EndConnection;
                                }
                                
                                // next, other branch
                                Util.Swap<IsoComponent>(ref b1IsoComp, ref b2IsoComp);
                                Util.Swap<LineSegment3d>(ref b1Line, ref b2Line);
                            }

                            // find any that have dim comp at the intersection and remove them
                            // intersections farther from the dim component should be counted
                            if (closeBranches.Count > 1)
                            {
                                // A candidate is dropped when its in-between branches carry
                                // dimension components and the line from the first to the second
                                // dimension centre runs against the candidate's direction (dot
                                // product zero or below).
                                List<int> removeOnes = new List<int>();
                                for (int idx = 0; idx < closeBranches.Count; idx++)
                                {
                                    LinearIntersection close = closeBranches[idx];
                                    if (close.BranchesInBetween != null && close.BranchesInBetween.Count > 0)
                                    {
                                        Branch bInBtw1 = (Branch)close.BranchesInBetween.First()[type];
                                        Branch bInBtw2 = close.BranchesInBetween.Count < 2 ? close.Second : (Branch)close.BranchesInBetween[1][type];

                                        PipeRunComponent dimComp1 = b1.OrderedComponents.Distinct().Intersect(bInBtw1.OrderedComponents.Distinct()).FirstOrDefault();
                                        PipeRunComponent dimComp2 = bInBtw1.OrderedComponents.Distinct().Intersect(bInBtw2.OrderedComponents.Distinct()).FirstOrDefault();

                                        if (dimComp1 != null && dimComp2 != null)
                                        {
                                            Point3d dimCenter1 = dimComp1.CenterPoint.OrthoProject(this.ViewPlane);
                                            Point3d dimCenter2 = dimComp2.CenterPoint.OrthoProject(this.ViewPlane);
                                            if (dimCenter1.GetVectorTo(dimCenter2).DotProduct(close.Points.First.OrthoProject(this.ViewPlane).GetVectorTo(close.Points.Second.OrthoProject(this.ViewPlane))) <= 0)
                                                removeOnes.Add(idx);

                                            // The loop stops before the last candidate can be
                                            // marked, so at least one always survives.
                                            if (removeOnes.Count >= closeBranches.Count - 1)
                                                break;
                                        }
                                    }
                                }

                                // removeOnes is in ascending order, so each removal shifts later
                                // indexes down by one, and subtracting rm makes up for it.
                                // Example: marked indexes 1 and 3 remove positions 1 and then 2.
                                for (int rm = 0; rm < removeOnes.Count; rm++)
                                    closeBranches.RemoveAt(removeOnes[rm] - rm);
                            }

                            // Only one close intersection, the first survivor, is reported for
                            // each pair.
                            if (closeBranches.Count > 0)
                                result.Add(closeBranches.FirstOrDefault());
                        }
                    }
                }
            }

            // Intersections with the fewest in-between branches come first. List.Sort is not
            // stable, so entries with equal counts may come out in any order.
            result.Sort(new Comparison<LinearIntersection>((a, b) => { return a.BranchesInBetween.Count.CompareTo(b.BranchesInBetween.Count); }));
            return result;
        }
        #endregion

        /// <summary>
        /// Clones the current object.
        /// </summary>
        /// <remarks>
        /// Subclasses should implement this method to replace the <see cref="IsoModel"/>
        /// return value with a reference to their own instance.
        /// </remarks>
        public virtual IsoModel Clone()
        {
            return new IsoModel(this);
        }

        public IsoModel DeepClone()
        {
            // Clone copies components and relations. ReplicateBranches then rebuilds the clone's
            // branches from its own pipe-run components and keeps their ribbon planes.
            IsoModel clone = this.Clone();
            clone.ReplicateBranches();
            return clone;
        }

        /// <summary>
        /// Disposes the cached views and drops the data set and aggregated lists. Data and
        /// AggregatedLists rebuild them on next access.
        /// </summary>
        public void ResetDataFields()
        {
            foreach (KeyValuePair<string, DataView> view in this._dataViews)
                view.Value.Dispose();
            this._dataViews.Clear();
            this._data = null;
            this._aggregatedLists = null;
        }

        void ComponentsEdgeRemoved(Relation<IsoComponent> e)
        {
            // Any edge whose type shares a bit with ConnectsTo invalidates the cached tables.
            if ((e.Type & RelationType.ConnectsTo) != 0)
                this.ResetDataFields();
        }

        void ComponentsEdgeAdded(Relation<IsoComponent> e)
        {
            if ((e.Type & RelationType.ConnectsTo) != 0)
                this.ResetDataFields();
        }

        #region Data Methods

        /// <summary>
        /// Needs both the controller and its data service initialized.
        /// </summary>
        private void InitDataSet()
        {
            if (!this.Controller.IsInitialized || !this.Controller.Data.IsInitialized)
                throw new ServiceNotInitializedException();

            // to init the end condition in PipeEndConnection.
            DataService.SetPipeEndConditions(this);

            this._data = new DataSet();
            if (!string.IsNullOrEmpty(this.FileName))
                this._data.DataSetName = this.FileName;

            // seperate iso list, component list all requires PipingComponents 
            // table along with components that are not defined as pipingcomponents
            // like header compoents (ReferenceDimensionPipe)
            DataTable[] tables = new DataTable[2];
            // PipingComponents holds pipe-run components without end connections. Components holds
            // every component and backs the filter views.
            tables[0] = this.Controller.Data.BuildComponentsTable(
               this, DataTables.PipingComponents.ToString(), isoc => (isoc.Model is PipeRunComponent && !Util.IsEndConnection(isoc.Model)));

            // component parts. for pipe and alike(no bolt nor gasket) 
            tables[1] = this.Controller.Data.BuildComponentsTable(
                this, DataTables.Components.ToString(), isoc => true);

            foreach (DataTable table in tables)
            {
                if (table != null)
                {
                    // try and remove if exists
                    if (this._data.Tables.Contains(table.TableName))
                    {
                        // A table with the same name already in the set is replaced.
                        DataTable t = this._data.Tables[table.TableName];
                        if (this._data.Tables.CanRemove(t))
                            this._data.Tables.Remove(t);
                    }

                    // add table if it does not exist
                    if (!this._data.Tables.Contains(table.TableName))
                        this._data.Tables.Add(table);
                }
            }

            if (Controller.EnableDebugOutput)
            {
                try
                {
                    // _data is already assigned, so the Data getter here returns it without
                    // recursing. Write failures are ignored.
                    string file = string.Format("{0}.data.xml", this.Data.DataSetName);
                    this.Data.WriteXml(Util.RemoveInvalidFileNameChars(file));
                }
                catch
                { }
            }
        }

        private void InitAggregatedLists()
        {
            if (!this.Controller.IsInitialized || !this.Controller.Data.IsInitialized)
                throw new ServiceNotInitializedException();

            this._aggregatedLists = this.Controller.Data.BuildAggregatedLists(this);
        }

        /// <summary>
        /// Views are cached by filter text and sorted by Id, so Find can look up a component by Id.
        /// A filter that fails to build is logged and not cached, so it is retried on every call
        /// and returns false each time.
        /// </summary>
        private bool InitDataView(IFilterDefinition filter)
        {
            string key = filter.Filter;
            if (this._dataViews.ContainsKey(key))
                return true;

            string tableName = DataTables.Components.ToString();
            string pkColumn = DataColumns.Id.ToString();

            if (!this.Data.Tables.Contains(tableName))
                throw new InvalidOperationException("'IsoModel.Data' missing 'Components' table.");

            DataTable tableComponents = this.Data.Tables[tableName];
            DataView dv = null;
            try
            {
                dv = new DataView(tableComponents, key, pkColumn, DataViewRowState.CurrentRows);
                this._dataViews.Add(key, dv);
            }
            catch (EvaluateException)
            {
                // don't log a warning for a user error
                this._log.MessageFormat(LogLevel.Debug, Resources.InvalidFilter, filter.Filter);
                if (dv != null)
                    dv.Dispose();
            }
            catch (Exception exc)
            {
                this._log.MessageFormat(LogLevel.Warn, Resources.InvalidFilter, filter.Filter);
                this._log.Message(LogLevel.Debug, exc);
                if (dv != null)
                    dv.Dispose();
            }

            return this._dataViews.ContainsKey(key);
        }

        /// <summary>
        /// Determines if the model includes the specified component,
        /// based on the specified <see cref="IFilterDefinition"/>.
        /// </summary>
        /// <param name="filter">The <see cref="IFilterDefinition"/> to apply.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to check.</param>
        /// <exception cref="ArgumentNullException"><paramref name="filter"/> or <paramref name="component"/> is <b>null</b>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="component"/> does not exist in the model.</exception>
        public bool IncludesComponent(IFilterDefinition filter, IsoComponent component)
        {
            if (filter == null || component == null)
                throw new ArgumentNullException();
            if (!this.ComponentGraph.Vertices.Contains(component))
                throw new ArgumentOutOfRangeException("component", component, "Component does not belong to model.");

            // An empty filter includes every component, and a filter that fails to build includes
            // none.
            if (string.IsNullOrEmpty(filter.Filter))
                return true;

            if (!this.InitDataView(filter))
                return false;

            DataView dv = this._dataViews[filter.Filter];
            return dv.Find(component.Id) != -1;
        }

        /// <summary>
        /// Filters the collection of components defined for this model,
        /// based on the specified <see cref="IFilterDefinition"/>.
        /// </summary>
        /// <param name="filter">The <see cref="IFilterDefinition"/> to apply.</param>
        /// <exception cref="ArgumentNullException">The specified filter is <b>null</b>.</exception>
        public IEnumerable<IsoComponent> FilterComponents(IFilterDefinition filter)
        {
            if (filter == null)
                throw new ArgumentNullException();
            // An empty filter or an empty model returns all components without building any data
            // tables.
            if (string.IsNullOrEmpty(filter.Filter) || this.Components.Count() == 0)
                return this.Components;

            if (!this.InitDataView(filter))
                return new IsoComponent[] { };

            DataView dv = this._dataViews[filter.Filter];
            HashSet<long> ids = new HashSet<long>();
            string pkColumn = DataColumns.Id.ToString();
            for (int i = 0; i < dv.Count; i++)
            {
                DataRowView row = dv[i];
                // The Id column must hold Int64 values, or the unboxing cast throws.
                ids.Add((long)row[pkColumn]);
            }
            // Lazy over the graph vertices. It is evaluated when enumerated, against the ids
            // captured here.
            return this.Components.Where(c => ids.Contains(c.Id));
        }
        #endregion


        /// <summary>
        /// Gets the components organized by theme configuration.
        /// </summary>
        public ILookup<IsoConfig, IsoComponent> ComponentsByTheme
        {
            get
            {
                // Built anew on each access.
                return this.Components.ToLookup(isoc => isoc.Config);
            }
        }
        #region IComponentGraph

        /// <summary>
        /// Gets an <see cref="IEnumerable{T}"/> of the model's components.
        /// </summary>
        public IEnumerable<IsoComponent> Components
        {
            get
            {
                return this.ComponentGraph.Vertices;
            }
        }

        /// <summary>
        /// Gets an <see cref="IEnumerable{T}"/> of the model's relationships.
        /// </summary>
        public IEnumerable<Relation<IsoComponent>> Relations
        {
            get
            {
                return this.ComponentGraph.Edges;
            }
        }

        /// <summary>
        /// Adds an existing <see cref="IsoComponent"/> to the model.
        /// </summary>
        /// <param name="component">The component to add.</param>
        /// <returns><b>true</b> if the component is succefully added, <b>false</b> if the component already exists.</returns>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public bool Add(IsoComponent component)
        {
            if (component == null)
                throw new ArgumentNullException();
            return this.ComponentGraph.AddVertex(component);
        }

        /// <summary>
        /// Addes a range of <see cref="IsoComponent"/> objects to the model.
        /// </summary>
        /// <param name="components">The collection of components to add.</param>
        /// <returns>The number of <see cref="IsoComponent"/> objects successfully added to the model.</returns>
        /// <exception cref="ArgumentNullException">The specified collection of components is <b>null</b>.</exception>
        public int AddRange(IEnumerable<IsoComponent> components)
        {
            if (components == null)
                throw new ArgumentNullException();

            return this.ComponentGraph.AddVertexRange(components);
        }

        /// <summary>
        /// Removes the specified component from the component model.
        /// </summary>
        /// <param name="component">The <see cref="IsoComponent"/> to remove.</param>
        /// <returns><b>true</b> if the component is successfully removed, <b>false</b> if the component does not exist in the model.</returns>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public bool Remove(IsoComponent component)
        {
            if (component == null)
                throw new ArgumentNullException();

            return this.ComponentGraph.RemoveVertex(component);
        }

        /// <summary>
        /// Determines if the specified component exists in the model.
        /// </summary>
        /// <param name="component">The <see cref="IsoComponent"/> to check.</param>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public bool Contains(IsoComponent component)
        {
            if (component == null)
                throw new ArgumentNullException();

            return this.ComponentGraph.ContainsVertex(component);
        }

        /// <summary>
        /// Relates the components <paramref name="source"/> and <paramref name="target"/>
        /// with the specified relation type. Does nothing if relation exists.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/> being defined.</param>
        /// <param name="source">The source <see cref="IsoComponent"/> being related.</param>
        /// <param name="target">The target <see cref="IsoComponent"/> being related.</param>
        /// <returns><b>true</b> if the relation is successfully added, <b>false</b> otherwise.</returns>
        /// <exception cref="ArgumentNullException">a component is <b>null</b>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">(<paramref name="type"/> is All) or (<paramref name="type"/> is None).</exception>
        public bool Relate(RelationType type, IsoComponent source, IsoComponent target)
        {
            if (type == RelationType.None || type == RelationType.All)
                throw new ArgumentOutOfRangeException();
            if (source == null || target == null)
                throw new ArgumentNullException();

            if (source == target)
                return false;

            bool relationAdded;

            Relation<IsoComponent> relation;
            // An existing edge in the same direction gains the new type bits and counts as
            // success, even if it already had them. The reverse direction is a separate edge.
            if (this.ComponentGraph.TryGetEdge(source, target, out relation))
            {
                relation.Type |= type;
                relationAdded = true;
            }
            else
                relationAdded = this.ComponentGraph.AddVerticesAndEdge(new Relation<IsoComponent>(source, target, type));

            return relationAdded;
        }

        public bool Relate(RelationType type, IsoComponent source, IsoComponent target, string sourcePointName, string targetPointName)
        {
            if (type == RelationType.None || type == RelationType.All)
                throw new ArgumentOutOfRangeException("type");
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            if (string.IsNullOrEmpty(sourcePointName))
                throw new ArgumentNullException("sourcePointName");
            if (string.IsNullOrEmpty(targetPointName))
                throw new ArgumentNullException("targetPointName");

            if (source == target)
                return false;

            bool relationAdded;

            Relation<IsoComponent> relation;
            // For an existing edge only the type is merged. The point names given here are not
            // stored.
            if (this.ComponentGraph.TryGetEdge(source, target, out relation))
            {
                relation.Type |= type;
                relationAdded = true;
            }
            else
                relationAdded = this.ComponentGraph.AddVerticesAndEdge(new Connection<IsoComponent>(source, target, sourcePointName, targetPointName, type));

            return relationAdded;
        }

        /// <summary>
        /// Unrelates the components <paramref name="source"/> and <paramref name="target"/>
        /// with the specified relation type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/> to remove.</param>
        /// <param name="source">The source <see cref="IsoComponent"/> being unrelated.</param>
        /// <param name="target">The target <see cref="IsoComponent"/> being unrelated.</param>
        /// <returns><b>true</b> if the link is successfully removed, <b>false</b> if not found.</returns>
        /// <exception cref="ArgumentNullException">a component is <b>null</b>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        public bool Unrelate(RelationType type, IsoComponent source, IsoComponent target)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (source == null || target == null)
                throw new ArgumentNullException();

            bool relationRemoved = false;

            Relation<IsoComponent> relation;
            if (this.ComponentGraph.TryGetEdge(source, target, out relation))
            {
                // Only the given bits are cleared, and the edge is removed once no bits remain.
                // The result is true whenever an edge exists, even if none of the bits were set.
                // RelationType.All is accepted here and removes the edge.
                relation.Type &= ~type;
                if (relation.Type == RelationType.None)
                    this.ComponentGraph.RemoveEdge(relation);
                relationRemoved = true;
            }

            return relationRemoved;
        }

        /// <summary>
        /// Adds the specified <see cref="Relation{T}"/>. Does nothing if the relation exists.
        /// </summary>
        /// <param name="relation">The <see cref="Relation{T}"/> to add.</param>
        /// <exception cref="ArgumentNullException">The specified relation is <b>null</b>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The <see cref="RelationType"/> of the specified relation is invalid.</exception>
        public bool AddRelation(Relation<IsoComponent> relation)
        {
            if (relation == null)
                throw new ArgumentNullException();

            if (relation.Type == RelationType.None || relation.Type == RelationType.All)
                throw new ArgumentOutOfRangeException();

            return this.ComponentGraph.AddVerticesAndEdge(relation);
        }

        /// <summary>
        /// Removes the specified <see cref="Relation{T}"/> from the graph.
        /// </summary>
        /// <param name="relation">The <see cref="Relation{T}"/> to remove.</param>
        /// <exception cref="ArgumentNullException">The specified relation is <b>null</b>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The <see cref="RelationType"/> of the specified relation is invalid.</exception>
       public bool RemoveRelation(Relation<IsoComponent> relation)
       {
            if (relation == null)
                throw new ArgumentNullException();

            if (relation.Type == RelationType.None || relation.Type == RelationType.All)
                throw new ArgumentOutOfRangeException();

            return this.ComponentGraph.RemoveEdge(relation);
       }

        /// <summary>
        /// Adds a range of <see cref="Relation{T}"/> objects to the model.
        /// </summary>
        /// <param name="relations">The collection of relations to add.</param>
        /// <returns>The number of <see cref="Relation{T}"/> objects successfully added to the model.</returns>
        /// <exception cref="ArgumentNullException">The specified collection of components is <b>null</b>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The <see cref="RelationType"/> of a relation is invalid.</exception>
        /// <remarks>
        /// This method will stop adding relations if any relation has an invalid <see cref="RelationType"/>.
        /// </remarks>
        public int AddRelationRange(IEnumerable<Relation<IsoComponent>> relations)
        {
            if (relations == null)
                throw new ArgumentNullException();
            // Every relation is checked before any is added, so one invalid type means none are
            // added.
            if (relations.Any(r => r.Type == RelationType.None || r.Type == RelationType.All))
                throw new ArgumentOutOfRangeException();

            return this.ComponentGraph.AddVerticesAndEdgeRange(relations);
        }

        /// <summary>
        /// Steps through components that ignoreCompFunc accepts and collects the first component it
        /// rejects on each path. The start component is always stepped through. Example: for A–B–C
        /// with B ignored, a search from A yields C.
        /// </summary>
        void FindRelated(RelationType type, IsoComponent component, Func<IsoComponent, bool> ignoreCompFunc, List<IsoComponent> relatedComps, List<IsoComponent> processedComps)
        {
            // processedComps stops cycles and repeat visits.
            if (processedComps.Contains(component))
                return;

            processedComps.Add(component);
            if (processedComps.Count > 1 && !ignoreCompFunc(component))
            {
                relatedComps.Add(component);
                return;
            }

            IEnumerable<IsoComponent> relations = this.FindRelated(type, component);
            foreach (IsoComponent relation in relations)
                FindRelated(type, relation, ignoreCompFunc, relatedComps, processedComps);
        }

        public IEnumerable<IsoComponent> FindRelated(RelationType type, IsoComponent component, Func<IsoComponent, bool> ignoreCompFunc)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            // Without a filter, only direct neighbours are returned.
            if (ignoreCompFunc == null)
                return this.FindRelated(type, component);
           
            List<IsoComponent> relatedComps = new List<IsoComponent>();
            List<IsoComponent> processedComps = new List<IsoComponent>();

            FindRelated(type, component, ignoreCompFunc, relatedComps, processedComps);

            return relatedComps;
        }
        /// <summary>
        /// Finds the components related to the specified component, including all component relationships.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to search.</param>
        /// <returns>The <see cref="IsoComponent"/> objects related to the specified component.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public IEnumerable<IsoComponent> FindRelated(RelationType type, IsoComponent component)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            return this.FindRelatedTo(type, component).Union(this.FindRelatedFrom(type, component));
        }

        /// <summary>
        /// Finds the components in the 'outbound' direction, for a given type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to search.</param>
        /// <returns>The <see cref="IsoComponent"/> objects that are in the 'outbound' direction to the specified component.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public IEnumerable<IsoComponent> FindRelatedTo(RelationType type, IsoComponent component)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            IEnumerable<Relation<IsoComponent>> edges = this.ToRelations(type, component);

            return edges.Select(edge => edge.Target);
        }

        /// <summary>
        /// Finds the components in the 'inbound' direction, for a given type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to search.</param>
        /// <returns>The <see cref="IsoComponent"/> objects that are in the 'inbound' direction to the specified component.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public IEnumerable<IsoComponent> FindRelatedFrom(RelationType type, IsoComponent component)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            IEnumerable<Relation<IsoComponent>> edges = this.FromRelations(type, component);

            return edges.Select(edge => edge.Source);
        }

        /// <summary>
        /// Filters graph by RelationType.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public IEnumerable<IsoComponent> Find(RelationType type)
        {
            // ConnectsTo and BranchConnectsTo are answered by model type, so components with no
            // relations are included. Other types return the distinct sources of edges that carry
            // every bit of the type.
            if (type == RelationType.ConnectsTo)
                return Components.Where(v => v.Model != null && v.Model is PipeRunComponent);
            if (type == RelationType.BranchConnectsTo)
                return Components.Where(v => v.Model != null && v.Model is Branch);

            return this.ComponentGraph.Edges
                .Where(e => (e.Type & type) == type)
                .Select(e => e.Source).Distinct();
        }

        /// <summary>
        /// Find the components in the 'outbound' and 'inbound' direction relative
        /// to a specified component and relation type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to search.</param>
        /// <param name="relatedTo">When the method returns, contains an <see cref="IEnumerable{T}"/> of the components in the 'outbound' direction to the specified component.</param>
        /// <param name="relatedFrom">When the method returns, contains an <see cref="IEnumerable{T}"/> of the components in the 'inbound' direction to the specified component.</param>
        /// <returns><b>true</b> if the component type fully defines a relationship; <b>false</b> if only one side is satisfied.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public bool Find(RelationType type, IsoComponent component, out IEnumerable<IsoComponent> relatedTo, out IEnumerable<IsoComponent> relatedFrom)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            relatedTo = this.FindRelatedTo(type, component);
            relatedFrom = this.FindRelatedFrom(type, component);

            return (relatedTo != null && relatedFrom != null);
        }

        /// <summary>
        /// Finds the relations for a specified type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <returns>An enumeration of the <see cref="Relation{T}"/> objects for the specified type.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        public IEnumerable<Relation<IsoComponent>> FindRelations(RelationType type)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();

            if (type == RelationType.All)
                return this.ComponentGraph.Edges;

            return this.ComponentGraph.Edges.Where(edge => ((edge.Type & type) == type));
        }

        /// <summary>
        /// Finds the relations for a specified component and type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to search.</param>
        /// <returns>An enumeration of the <see cref="Relation{T}"/> objects for the specified type.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public IEnumerable<Relation<IsoComponent>> FindRelations(RelationType type, IsoComponent component)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            return this.ToRelations(type, component).Union(this.FromRelations(type, component));
        }

        /// <summary>
        /// Finds the relations for two specified components.
        /// </summary>
        /// <param name="source">The first <see cref="IsoComponent"/> to search.</param>
        /// <param name="target">the second <see cref="IsoComponent"/> to search.</param>
        /// <returns>An enumeration of the <see cref="Relation{T}"/> objects for the specified type.</returns>
        /// <exception cref="ArgumentNullException">A component is <b>null</b>.</exception>
        public IEnumerable<Relation<IsoComponent>> FindRelations(IsoComponent source, IsoComponent target)
        {
            if (source == null || target == null)
                throw new ArgumentNullException();

            IEnumerable<Relation<IsoComponent>> relations;
            if (this.ComponentGraph.TryGetEdges(source, target, out relations))
                return relations;

            return new Relation<IsoComponent>[] { };
        }

        /// <summary>
        /// Finds the relations for a specified type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="x">The first <see cref="IsoComponent"/> to search.</param>
        /// <param name="y">The second <see cref="IsoComponent"/> to search.</param>
        /// <returns>An enumeration of the <see cref="Relation{T}"/> objects for the specified type.</returns>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public IEnumerable<Relation<IsoComponent>> FindRelations(RelationType type, IsoComponent x, IsoComponent y)
        {
            if (x == null || y == null)
                throw new ArgumentNullException();

            IEnumerable<Relation<IsoComponent>>[] relations = new IEnumerable<Relation<IsoComponent>>[2];
            for (int i = 0; i < relations.Length; i++)
            {
                if (!this.ComponentGraph.TryGetEdges(x, y, out relations[i]))
                    relations[i] = new Relation<IsoComponent>[] { };
                // Collects edges in both directions and keeps only those with every bit of type,
                // so RelationType.None keeps all of them.
                relations[i] = relations[i].Where(r => (r.Type & type) == type);
                Util.Swap<IsoComponent>(ref x, ref y);
            }
            return relations[0].Union(relations[1]);
        }

        /// <summary>
        /// Finds the connections for the specified component and returns an
        /// array containing the closest point information for each.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        /// <remarks>
        /// This method must be called on the cloned component used for symbology.
        /// </remarks>
        public IEnumerable<Connection<IsoComponent>> FindConnections(IsoComponent component)
        {
            // Inbound connections are rebuilt with their ends and point names swapped, so the
            // given component is always the source in the result. Only Connection edges are
            // included, and plain relations are dropped.
            IEnumerable<Connection<IsoComponent>> frTo =
                from r in FromRelations(RelationType.ConnectsTo, component)
                let c = r as Connection<IsoComponent>
                where c != null
                select new Connection<IsoComponent>(c.Target, c.Source, c.TargetPointName, c.SourcePointName, c.Type);

            IEnumerable<Connection<IsoComponent>> To =
                from r in ToRelations(RelationType.ConnectsTo, component)
                let c = r as Connection<IsoComponent>
                where c != null
                select (Connection<IsoComponent>)c.Clone();

            // ToArray runs both queries now, so later graph changes do not alter the result.
            return frTo.Concat(To).ToArray();
        }

        /// <summary>
        /// Finds the relations in the 'outbound' direction for a specified component and type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to search.</param>
        /// <returns>An enumeration of the <see cref="Relation{T}"/> objects for the specified component and type.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public IEnumerable<Relation<IsoComponent>> ToRelations(RelationType type, IsoComponent component)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            IEnumerable<Relation<IsoComponent>> edges;
            if (this.ComponentGraph.TryGetOutEdges(component, out edges))
            {
                if (type == RelationType.All)
                    return edges;
                return edges.Where(edge => ((edge.Type & type) == type));
            }

            return new Relation<IsoComponent>[] { };
        }

        /// <summary>
        /// Finds the relations in the 'inbound' direction for a specified component and type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The <see cref="IsoComponent"/> to search.</param>
        /// <returns>An enumeration of the <see cref="Relation{T}"/> objects for the specified component and type.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public IEnumerable<Relation<IsoComponent>> FromRelations(RelationType type, IsoComponent component)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();
            if (component == null)
                throw new ArgumentNullException();

            IEnumerable<Relation<IsoComponent>> edges;
            if (this.ComponentGraph.TryGetInEdges(component, out edges))
            {
                if (type == RelationType.All)
                    return edges;
                return edges.Where(edge => ((edge.Type & type) == type));
            }

            return new Relation<IsoComponent>[] { };
        }


        /// <summary>
        /// Counts the relations contained in the graph for a specified type.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <returns>The number of relations for the type supplied.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        public int RelationCount(RelationType type)
        {
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();

            if (type == RelationType.All)
                return this.ComponentGraph.Edges.Count();
            return this.ComponentGraph.Edges.Where(edge => ((edge.Type & type) == type)).Count();
        }

        /// <summary>
        /// Determines if any 'outbound' relations exist for a given <see cref="RelationType"/> and component.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The component to check.</param>
        /// <returns><b>true</b> if there are any relations in the 'outbound' direction for the specified type; otherwise <b>false</b>.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public bool HasToRelations(RelationType type, IsoComponent component)
        {
            if (component == null)
                throw new ArgumentNullException();
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();

            if (type == RelationType.All)
                return !this.ComponentGraph.IsOutEdgesEmpty(component);

            if (this.ComponentGraph.IsOutEdgesEmpty(component))
                return false;

            return (this.ToRelations(type, component).Count() != 0);
        }

        /// <summary>
        /// Determines if any 'inbound' relations exist for a given <see cref="RelationType"/> and component.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        /// <param name="component">The component to check.</param>
        /// <returns><b>true</b> if there are any relations in the 'inbound' direction for the specified type; otherwise <b>false</b>.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is None.</exception>
        /// <exception cref="ArgumentNullException">The specified component is <b>null</b>.</exception>
        public bool HasFromRelations(RelationType type, IsoComponent component)
        {
            if (component == null)
                throw new ArgumentNullException();
            if (type == RelationType.None)
                throw new ArgumentOutOfRangeException();

            if (type == RelationType.All)
                return !this.ComponentGraph.IsInEdgesEmpty(component);

            if (this.ComponentGraph.IsInEdgesEmpty(component))
                return false;

            return (this.FromRelations(type, component).Count() != 0);
        }


        /// <summary>
        /// Gets an <see cref="IBidirectionalGraph{V,E}"/> from the specified <see cref="RelationType"/>.
        /// </summary>
        /// <param name="type">The <see cref="RelationType"/>.</param>
        public IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> GetGraph(RelationType type)
        {
            return this.ComponentGraph.GetGraph(type);
        }
        #endregion

        /// <summary>
        /// Finds the component with the specified id, or <b>null</b> if none exists.
        /// </summary>
        public IsoComponent FindComponentById(long id)
        {
            try
            {
                // First throws when nothing matches, and the catch turns that, and any other
                // failure, into null.
                return this.Components.First(c => c.Id == id);
            }
            catch { return null; }
        }

        /// <summary>
        /// Moves comp and, recursively, every ConnectsTo neighbour by vec. ignore is the component
        /// the move came from, so the walk does not step straight back. Pass null at the top level
        /// to move all neighbours.
        /// </summary>
        public void MoveComponent(ModelType mType, IsoComponent comp, IsoComponent ignore,  Vector3d vec)
        {
            IEnumerable<IsoComponent> isoCompRelated = this.FindRelated(RelationType.ConnectsTo, comp);
            comp[mType].TransformBy(Matrix3d.Displacement(vec));

            foreach (IsoComponent c in isoCompRelated)
            {
                if (c != ignore)
                    this.MoveComponent(mType, c, comp, vec);
            }
        }

        #endregion
    }
}
