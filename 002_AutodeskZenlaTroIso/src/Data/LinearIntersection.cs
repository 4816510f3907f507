/*
 * Works out how far a pipe run connecting two branches should be stretched to separate those
 * branches, whose view-plane projections cross, by at least a minimum distance. The constructors
 * record the crossing point on each branch and the branches connecting the two. When both points
 * project to the same view-plane point, they also look up the component each branch has there.
 * GetStretchOption does the geometry for moving one side, using GetNeighborPipePts when solving
 * only partly, and GetFittingStretchOption and GetStretchOptions choose which sides to try. Each
 * option pairs a distance with the pipes to stretch, and a default pair (0, null) means no option.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public struct LinearIntersection : System.IEquatable<LinearIntersection>
    {
        /// <summary>
        /// Spacing in elbow sizes: the second constructor multiplies by it, and a partial solve
        /// divides the distance by it to ask for a single elbow length.
        /// </summary>
        public static double MinElbowLengthsBetweenBranches = 5;
        public List<IsoComponent> BranchesInBetween;
        public Pair<IsoComponent> Branches;
        public Pair<Point3d> Points;
        public Pair<PipeRunComponent> IntersectingComponents;
        private ModelType ModelType;
        private IsoModel Model;
        private double MinDistanceBetweenBranches;
        /// <summary>
        /// Takes the minimum spacing directly instead of deriving it from the model's elbow size.
        /// </summary>
        public LinearIntersection(ModelType modelType, IsoComponent branch1, IsoComponent branch2, Point3d point1, Point3d point2, IsoModel model, double dMinDistBetween)
        {
            ModelType = modelType;
            Branches = Pair.Create(branch1, branch2);
            Points = Pair.Create(point1, point2);
            Model = model;
            MinDistanceBetweenBranches = dMinDistBetween;
            BranchesInBetween = null;
            IntersectingComponents = new Pair<PipeRunComponent>(null, null);
            // Components are only looked up when the two crossing points coincide in the view
            // plane; otherwise both stay null, which GetStretchOption and GetFittingStretchOption
            // treat as a separate case.
            if (point1.OrthoProject(model.ViewPlane).IsEqualTo(point2.OrthoProject(model.ViewPlane)))
            {
                IntersectingComponents = Pair.Create(First.GetComponentAtPoint(point1, true), Second.GetComponentAtPoint(point2, true));
            }
            BranchesInBetween = Util.GetBranchesInBetween(Branches.First, Branches.Second, Model);
        }
        public LinearIntersection(ModelType modelType, IsoComponent branch1, IsoComponent branch2, Point3d point1, Point3d point2, IsoModel model)
        {
            ModelType = modelType;
            Branches = Pair.Create(branch1, branch2);
            Points = Pair.Create(point1, point2);
            Model = model;
            // Example: with an elbow size of 2, an X-axis vector of length 5 × 2 = 10 is projected
            // along the view direction, so the spacing is 10 or less depending on how the view
            // foreshortens X.
            MinDistanceBetweenBranches = ((Vector3d.XAxis.MultiplyBy(MinElbowLengthsBetweenBranches * Util.GetElbowSize(model))).OrthoProjectTo(model.ViewDirection)).Length;
            BranchesInBetween = null;
            IntersectingComponents = new Pair<PipeRunComponent>(null, null);
            if (point1.OrthoProject(model.ViewPlane).IsEqualTo(point2.OrthoProject(model.ViewPlane)))
            {
                IntersectingComponents = Pair.Create(First.GetComponentAtPoint(point1, true), Second.GetComponentAtPoint(point2, true));
            }
            BranchesInBetween = Util.GetBranchesInBetween(Branches.First, Branches.Second, Model);
        }

        public Branch First { get { return (Branch)Branches.First[ModelType]; } }

        public Branch Second { get { return (Branch)Branches.Second[ModelType]; } }
        /// <summary>
        /// Returns two view-plane points on the branch that is not being moved. The first is the
        /// start of the next pipe after the crossing component, or the branch end. The second is
        /// the end of the previous pipe, or the branch start. A null or Pipe crossing component
        /// gives index -1, so both fall back to the branch ends.
        /// </summary>
        private Point3d[] GetNeighborPipePts(bool bMoveBranch1)
        {
            Branch branch = bMoveBranch1 ? Second : First;
            PipeRunComponent intersectingComponent = bMoveBranch1 ? IntersectingComponents.Second : IntersectingComponents.First;
            List<Point3d> pts = new List<Point3d>();
            int componentIndex = (intersectingComponent != null && intersectingComponent is Pipe) ? -1 : branch.Components.IndexOf(intersectingComponent);
            if (componentIndex >= 0)
            {
                for (int i = componentIndex + 1; i < branch.Components.Count; i++)
                {
                    if (branch.Components[i] is Pipe)
                    {
                        pts.Add(branch.GetPointOnBranch(branch.Components[i], EndPointType.Start));
                        break;
                    }
                }
            }
            if (pts.Count <= 0)
            {
                pts.Add((Point3d)branch.End);
            }
            if (componentIndex >= 0)
            {
                for (int i = componentIndex - 1; i >= 0; i--)
                {
                    if (branch.Components[i] is Pipe)
                    {
                        pts.Add(branch.GetPointOnBranch(branch.Components[i], EndPointType.End));
                        break;
                    }
                }
            }
            if (pts.Count <= 1)
            {
                pts.Add((Point3d)branch.Start);
            }
            var model = Model;
            return pts.Select(p => p.OrthoProject(model.ViewPlane)).ToArray();
        }
        /// <summary>
        /// Computes the stretch for moving branch 1 (or branch 2 when bMoveBranch1 is false) away
        /// from the other. It uses the branch connecting to the moved one as the run to stretch,
        /// and the pipes on it between its two connections as the components to move. Any failed
        /// check returns the default pair.
        /// </summary>
        private KeyValuePair<double, IEnumerable<IsoComponent>> GetStretchOption(bool bMoveBranch1, bool bSolveCompletely)
        {
            KeyValuePair<double, IEnumerable<IsoComponent>> soln = new KeyValuePair<double, IEnumerable<IsoComponent>>();
            if (BranchesInBetween == null || BranchesInBetween.Count <= 0)
                return soln;
            Branch branch1 = First;
            Branch branch2 = Second;
            Branch branchsharingpipe = (Branch)(BranchesInBetween.First())[ModelType];
            // With a single branch in between, that branch's far connection is to the other
            // crossing branch itself.
            Branch farbranch = BranchesInBetween.Count < 2 ? Second : (Branch)BranchesInBetween[1][ModelType];
            if (!bMoveBranch1)
            {
                Util.Swap(ref branch1, ref branch2);
                branchsharingpipe = (Branch)(BranchesInBetween.Last())[ModelType];
                farbranch = BranchesInBetween.Count < 2 ? First : (Branch)BranchesInBetween[BranchesInBetween.Count - 2][ModelType];
            }
            LineSegment3d branchLineSeg = branch1.BranchLine.GetOrthoProjectEntity(Model.ViewPlane) as LineSegment3d;
            if (null == branchLineSeg)
            {
                return soln;
            }
            // A connection is found as the first component shared by the two branches' ordered
            // components.
            PipeRunComponent pipeIntersectingBranch1 = branch1.OrderedComponents.Distinct().Intersect(branchsharingpipe.OrderedComponents.Distinct()).FirstOrDefault();
            PipeRunComponent pipeIntersectingBranch2 = branchsharingpipe.OrderedComponents.Distinct().Intersect(farbranch.OrderedComponents.Distinct()).FirstOrDefault();
            ReturnElbow elbowIntersectingBranch1 = pipeIntersectingBranch1 as ReturnElbow;
            ReturnElbow elbowIntersectingBranch2 = pipeIntersectingBranch2 as ReturnElbow;
            // A single in-between branch joined by a return elbow at either end gives no option.
            if (pipeIntersectingBranch1 == null || pipeIntersectingBranch2 == null ||
                (BranchesInBetween.Count < 2 && (elbowIntersectingBranch1 != null || elbowIntersectingBranch2 != null)))
            {
                return soln;
            }
            List<PipeRunComponent> comps = new List<PipeRunComponent>(branchsharingpipe.GetComponentsBetween(pipeIntersectingBranch1, pipeIntersectingBranch2, typeof(Pipe)));
            if (comps == null || comps.Count <= 0)
                return soln;
            if (!bMoveBranch1)
                comps.Reverse();
            // A connection listed in OrderedComponents but not in Components belongs to the other
            // branch, so the component ordered right after it on the shared run is also dropped
            // from the pipes to stretch.
            if (!branchsharingpipe.Components.Contains(pipeIntersectingBranch1))
            {
                PipeRunComponent p = branchsharingpipe[branchsharingpipe.OrderedComponents.IndexOf(pipeIntersectingBranch1) + 1];
                comps.Remove(p);
            }
            if (!branchsharingpipe.Components.Contains(pipeIntersectingBranch2))
            {
                PipeRunComponent p = branchsharingpipe[branchsharingpipe.OrderedComponents.IndexOf(pipeIntersectingBranch2) + 1];
                comps.Remove(p);
            }
            if (comps.Count <= 0)
                return soln;
            Point3d startpipeCenter = pipeIntersectingBranch1.CenterPoint;
            Point3d endpipeCenter = pipeIntersectingBranch2.CenterPoint;
            // For a return elbow whose center point is off the shared run, its first center is
            // used as the run's end instead.
            if (elbowIntersectingBranch1 != null && !branchsharingpipe.IsOn(startpipeCenter))
                startpipeCenter = (Point3d)elbowIntersectingBranch1.Center1;
            if (elbowIntersectingBranch2 != null && !branchsharingpipe.IsOn(endpipeCenter))
                endpipeCenter = (Point3d)elbowIntersectingBranch2.Center1;
            Point3d prjStartPipeCenter = startpipeCenter.OrthoProject(Model.ViewPlane);
            Point3d prjEndPipeCenter = endpipeCenter.OrthoProject(Model.ViewPlane);

            double dSoln = MinDistanceBetweenBranches;
            // theta is the acute angle between the projected axes of the moved branch and the
            // shared run, converted to its complement. The spacing is divided by its cosine.
            // Example: axes 30° apart give a cosine of 0.5, doubling the spacing; perpendicular
            // axes leave it unchanged.
            double theta = branch1.XAxis.OrthoProjectTo(Model.ViewDirection).GetAngleTo(branchsharingpipe.XAxis.OrthoProjectTo(Model.ViewDirection));
            if (theta > Math.PI / 2.0)
            {
                theta = Math.PI - theta;
            }
            theta = Math.PI / 2.0 - theta;
            dSoln /= Math.Cos(theta);
            if (IntersectingComponents.First != null && IntersectingComponents.Second != null)
            {
                Vector3d currDir = prjStartPipeCenter.GetVectorTo(prjEndPipeCenter);
                Point3d newStartPt = branch2.Start.Point.OrthoProject(Model.ViewPlane);
                Point3d newEndPt = branch2.End.Point.OrthoProject(Model.ViewPlane);
                Point3d[] bTwoPts = new Point3d[] { newStartPt, newEndPt };
                Point3d[] pts = bTwoPts;
                // A partial solve only clears the neighbouring pipes around the crossing fitting,
                // by one elbow length, instead of the other branch's whole extent.
                if (!bSolveCompletely)
                {
                    pts = GetNeighborPipePts(bMoveBranch1);
                    dSoln = dSoln / MinElbowLengthsBetweenBranches;
                }
                // The plane contains the moved branch's projected line and the view direction.
                // Each candidate point is projected onto it along the run's direction, and the
                // first one lying behind the plane along that direction is used. If none is, the
                // last point is used.
                Vector3d proj = branchLineSeg.Direction.CrossProduct(Model.ViewDirection);
                Plane otherPlane = new Plane(branchLineSeg.StartPoint, proj);
                Point3d ptStartPipeCtrProjected = Point3d.Origin;
                Point3d ptOtherPlaneProjection = Point3d.Origin;
                foreach (var point in pts)
                {
                    ptStartPipeCtrProjected = point;
                    ptOtherPlaneProjection = ptStartPipeCtrProjected.Project(otherPlane, currDir);
                    if (ptStartPipeCtrProjected.GetVectorTo(ptOtherPlaneProjection).DotProduct(currDir) > 0)
                    {
                        break;
                    }
                }
                otherPlane.Dispose();
                branchLineSeg.Dispose();
                dSoln += ptStartPipeCtrProjected.DistanceTo(ptOtherPlaneProjection);
            }
            else if (bMoveBranch1)
            {
                dSoln -= Points.First.OrthoProject(Model.ViewPlane).DistanceTo(Points.Second.OrthoProject(Model.ViewPlane)) / Math.Cos(theta);
            }
            else
            {
                // Moving branch 2 recomputes the factor from branch 2's angle to the run, using
                // its sine. It gives no option below 10° (π/18), where the sine approaches zero
                // and the distance grows without bound.
                dSoln = MinDistanceBetweenBranches;
                theta = branch2.XAxis.OrthoProjectTo(Model.ViewDirection).GetAngleTo(branchsharingpipe.XAxis.OrthoProjectTo(Model.ViewDirection));
                if (theta > Math.PI / 2.0)
                {
                    theta = Math.PI - theta;
                }
                if ((Math.Abs(theta) < Math.PI / 18))
                {
                    return soln;
                }
                dSoln /= Math.Sin(theta);
                dSoln -= Points.First.OrthoProject(Model.ViewPlane).DistanceTo(Points.Second.OrthoProject(Model.ViewPlane)) / Math.Sin(theta);
            }

            // Converts the view-plane distance to model distance along the run. Example:
            // connection centers 10 apart in 3D but 5 apart in the view plane double the result.
            dSoln *= startpipeCenter.DistanceTo(endpipeCenter) / prjStartPipeCenter.DistanceTo(prjEndPipeCenter);
            if (dSoln < 0 || Util.FuzzyZero(dSoln))
                return soln;

            // Lambdas in a struct cannot capture this, so the fields are copied to locals first.
            // The Select is deferred, so the wrappers are built when the caller enumerates them.
            var model = Model;
            var mType = ModelType;

            var movecomps = comps.Select(p => Util.GetIsoComponent(model, p, mType));
            return new KeyValuePair<double, IEnumerable<IsoComponent>>(dSoln, movecomps);
        }
        /// <summary>
        /// Two crossing pipes give no option. Without crossing components, a full solve is tried
        /// moving branch 1 and then branch 2. Otherwise the branch whose crossing component is a
        /// fitting stays put, and the other branch is moved partly, clear of that fitting's
        /// neighbouring pipes.
        /// </summary>
        public KeyValuePair<double, IEnumerable<IsoComponent>> GetFittingStretchOption()
        {
            if (IntersectingComponents.First != null && IntersectingComponents.First is Pipe &&
                IntersectingComponents.Second != null && IntersectingComponents.Second is Pipe)
                return new KeyValuePair<double, IEnumerable<IsoComponent>>();
            else if (IntersectingComponents.First == null || IntersectingComponents.Second == null)
            {
                var stretchSoln = GetStretchOption(true, true);
                if (stretchSoln.Value != null && stretchSoln.Value.Count() > 0)
                    return stretchSoln;
                else return GetStretchOption(false, true);
            }
            else if (IntersectingComponents.First is Fitting)
            {
                return GetStretchOption(false, false);
            }
            else return GetStretchOption(true, false);
        }
        /// <summary>
        /// Tries a full solve moving each branch in turn, keeps non-empty, distinct options, and
        /// sorts them so the smallest stretch comes first.
        /// </summary>
        public List<KeyValuePair<double, IEnumerable<IsoComponent>>> GetStretchOptions()
        {
            List<KeyValuePair<double, IEnumerable<IsoComponent>>> solns = new List<KeyValuePair<double, IEnumerable<IsoComponent>>>();
            bool bMove1 = true;
            for (int i = 0; (i < 2); i++)
            {
                var stretchSoln = GetStretchOption(bMove1, true);
                if (stretchSoln.Value != null && stretchSoln.Value.Count() > 0
                    && !solns.Contains(stretchSoln, StretchOptionComparer.Default))
                    solns.Add(stretchSoln);
                bMove1 = !bMove1;
            }
            solns.Sort((a, b) => a.Key.CompareTo(b.Key));
            return solns;
        }
        /// <summary>
        /// The pair is unordered: the same two branches in either order are equal.
        /// </summary>
        public bool Equals(LinearIntersection b)
        {
            return ((Branches.First == b.Branches.First && Branches.Second == b.Branches.Second) ||
                (Branches.First == b.Branches.Second && Branches.Second == b.Branches.First));
        }

        private class StretchOptionComparer : IEqualityComparer<KeyValuePair<double, IEnumerable<IsoComponent>>>
        {
            public static StretchOptionComparer Default { get; private set; }
            static StretchOptionComparer()
            {
                Default = new StretchOptionComparer();
            }
            public bool Equals(KeyValuePair<double, IEnumerable<IsoComponent>> a, KeyValuePair<double, IEnumerable<IsoComponent>> b)
            {
                return Util.FuzzyEqual(a.Key, b.Key) && EnumerableComparer<IsoComponent>.Default.Equals(a.Value, b.Value);
            }

            /// <summary>
            /// When there are components, only their sequence is hashed. Keys that compare fuzzily
            /// equal could hash differently as doubles, so the key is left out of the hash.
            /// </summary>
            public int GetHashCode(KeyValuePair<double, IEnumerable<IsoComponent>> obj)
            {
                if (obj.Value == null || obj.Value.Count() <= 0)
                    return obj.Key.GetHashCode();
                return EnumerableComparer<IsoComponent>.Default.GetHashCode(obj.Value);
            }
        }
    }
}
