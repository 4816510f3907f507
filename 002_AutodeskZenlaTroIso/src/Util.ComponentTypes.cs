/*
 * Classifies pipe-model components by their type, flags, connection point names and connection
 * types, and walks model relations to collect related components. Most predicates cast a Component
 * to a subtype such as Fitting, EndConnection or Elbow and read one flag, throwing
 * ArgumentNullException on null input. The loop helpers take the component set from
 * SplitUtilities.GetAllComponentsOnLoops and pick out the pipes that lie off it. The branch
 * helpers use the model's relations either to scan the ordered components of one branch or to
 * search depth first for a chain of branches between two others. Fraction conversion and extents
 * sorting support numeric layout work.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Data;
using QuikGraph;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util
    {
        /// <summary>
        /// Check whether the connection is a stub in main pipe connection.
        /// </summary>
        public static bool IsStubInMainPipeConnection(Connection<IsoComponent> conn, IsoModel model)
        {
            // Null input gives false here, while IsTapWeld, called below, throws on null.
            if (conn == null || model == null)
                return false;

            // The connection is tested in both directions because the tap weld may be stored as
            // either source or target; the pipe on the other side must be joined at a point whose
            // name starts with "D".
            return (IsTapWeld(conn.Source, model)
                    && conn.Target.Model is Pipe
                    && IsDynamicPoint(conn.TargetPointName))
                   ||
                   (IsTapWeld(conn.Target, model)
                    && conn.Source.Model is Pipe
                    && IsDynamicPoint(conn.SourcePointName));
        }

        /// <summary>
        /// So far one weld is responsible for one branch connections. That means if a weld serves two or more
        /// branch connections, it can and should be splitted to two or more welds.
        /// </summary>
        public static bool IsTapWeld(IsoComponent isoc, IsoModel model)
        {
            if (isoc == null || model == null)
                throw new ArgumentNullException("comp");

            // Non-weld components return false before the model's connections are queried.
            if (!IsWeld(isoc.Model)) return false;

            // A weld counts as a tap weld once any of its connections ends on a dynamic point;
            // only the target point name of each connection is examined.
            return model.FindConnections(isoc).Any(c => IsDynamicPoint(c.TargetPointName));
        }

        public static bool IsPlaceHolder(Component comp)
        {
            PipeRunComponent prComp = comp as PipeRunComponent;
            // The key is checked first, so the case-insensitive comparison with PLACEHOLDER only
            // runs when the designation attribute exists.
            return prComp != null &&
                    prComp.Attributes.AllKeys.Contains(COMPONENTDESIGNATION) &&
                    string.Compare(prComp.Attributes[COMPONENTDESIGNATION], PLACEHOLDER, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static bool IsPlanarComponent(Component component)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            // Only elbows can be planar; every other component type gives false.
            Elbow elbow = component as Elbow;
            if (elbow == null)
                return false;

            return elbow.Planar;
        }

        public static bool IsEndConnection(this Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // A match on the class name text also counts, so a component whose runtime type is not
            // EndConnection can still qualify.
            return comp is EndConnection || comp.ClassName == typeof(EndConnection).Name;
        }

        public static bool IsConnector(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            return comp is Connector;
        }

        public static bool IsContinuationComponent(IsoComponent isoComp)
        {
            if (isoComp == null)
                throw new ArgumentNullException();

            PipeRunComponent comp = isoComp.Model as PipeRunComponent;
            return comp != null && comp.Continuation == true;
        }

        public static bool IsSmallBorePipe(IsoComponent isoComp)
        {
            if (isoComp == null)
                throw new ArgumentNullException();

            // The config name test is a case-sensitive substring match, so the model must also be
            // a Pipe for the component to qualify.
            return (isoComp.Model is Pipe && isoComp.Config.Name.Contains("Small Bore Piping"));
        }

        public static List<IsoComponent> GetVentDrainPipesFromModelWithLoop(IsoModel model)
        {
            // Null model and models without loops give null here, whereas GetLoopBranchPipes
            // returns an empty list in the same cases, so callers must handle both.
            if (model == null)
            {
                return null;
            }

            List<IsoComponent> loopComponents = SplitUtilities.GetAllComponentsOnLoops(model); ;

            if (loopComponents == null || loopComponents.Count <= 0)
                return null;

            List<IsoComponent> ventDrainPipes = new List<IsoComponent>();
            List<IsoComponent> pipes = model.Components.Where(c => c.Model is Pipe).ToList();
            foreach (IsoComponent pipe in pipes)
            {
                bool is_smallBore = Util.IsSmallBorePipe(pipe);
                bool is_onMainPath = loopComponents.Contains(pipe);
                // A pipe is a vent or drain pipe only when it is small bore and not on a loop; a
                // small bore pipe that lies on a loop is left out.
                bool is_VentDrainPipe = is_smallBore && !is_onMainPath;
                if (is_VentDrainPipe)
                {
                    ventDrainPipes.Add(pipe);
                }
            }

            return ventDrainPipes;
        }

        public static List<IsoComponent> GetLoopBranchPipes(IsoModel model)
        {
            List<IsoComponent> loopBranches = new List<IsoComponent>();
            if (model == null)
            {
                return loopBranches;
            }

            List<IsoComponent> loopComponents = SplitUtilities.GetAllComponentsOnLoops(model); ;

            if (loopComponents == null || loopComponents.Count <= 0)
                return loopBranches;

            List<IsoComponent> pipes = model.Components.Where(c => c.Model is Pipe).ToList();
            foreach (IsoComponent pipe in pipes)
            {
                // Unlike the vent and drain search, pipe size is not tested, so every pipe outside
                // the loop components is returned.
                bool is_onMainPath = loopComponents.Contains(pipe);
                if (!is_onMainPath)
                {
                    loopBranches.Add(pipe);
                }
            }
            return loopBranches;
        }

        public static bool IsPointComponentExtended(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            bool pred = false;
            EndConnection econn = comp as EndConnection;
            // Both tests are needed: a component that matches only by class name fails the cast,
            // takes the else path and is judged by size instead.
            if (IsEndConnection(comp) && econn != null)
            {
                // An end connection with no symbol or with a symbol containing "Weld" counts as a
                // point component whatever its size; any other end connection gives false.
                if (string.IsNullOrEmpty(econn.SymbolName) || econn.SymbolName.Contains("Weld"))
                {
                    pred = true;
                }
            }
            else
            {
                return IsPointComponent(comp);
            }
            return pred;
        }

        public static List<IsoComponent> GetAllMultiPortValves(IsoModel isomodel)
        {
            if (isomodel == null)
                return null;
            List<IsoComponent> mpvComponents = new List<IsoComponent>();
            // Each group holds the sub-components sharing one ParentMPVID, and one IsoComponent is
            // built per group from the model side and the representation side of its parts.
            foreach (var mpvparts in GetAllMPVSubComponents(isomodel))
            {
                var subComponents = (from IsoComponent c in mpvparts
                                    select (MultiPortValveSubComponent)c.Model);
                var reprModels = new MultiPortValve(from IsoComponent c in mpvparts
                                                    select (MultiPortValveSubComponent)c.Representation);
                var subComponentModels = new MultiPortValve(subComponents);

                IsoComponent multiPortValve = new IsoComponent(subComponentModels, reprModels);
                mpvComponents.Add(multiPortValve);
            }
            return mpvComponents;
        }

        static IEnumerable<IGrouping<int, IsoComponent>> GetAllMPVSubComponents(IsoModel model)
        {
            if (model == null)
                return null;
            var mpvsubComponents = from c in model.Components
                                   where c.Model is MultiPortValveSubComponent
                                   select c;

            // GroupBy keeps groups in the order their first member appears in model.Components.
            return mpvsubComponents.GroupBy(c => ((MultiPortValveSubComponent)c.Model).ParentMPVID);
        }

        /// <summary>
        /// A function to return components beside a target component also in the same pipe path that
        /// are desired and stop at a stop component
        /// </summary>
        public static IEnumerable<IsoComponent> GetNeibours(IsoModel Model, IsoComponent comp,
            Func<Component, bool> DesiredCompFunc, Func<Component, bool> StopFunc)
        {
            List<IsoComponent> result = new List<IsoComponent>();
            if (Model == null || comp == null || DesiredCompFunc == null || StopFunc == null)
            {
                return result;
            }

            // Only Branch representations among the related components are kept.
            var branches = Model.FindRelated(Autodesk.ZenlaTro.Iso.Data.RelationType.Branches, comp)
                .Select(ic => ic.Representation)
                .OfType<Branch>();

            if (branches.Count() <= 0)
            {
                return result;
            }

            // When the component belongs to several branches, only the first one is scanned.
            Branch branch = branches.FirstOrDefault();
            // The representation is cast to PipeRunComponent, so a component with another
            // representation type throws here rather than returning empty.
            int indexOfTargetComp = branch.OrderedComponents.IndexOf((PipeRunComponent)comp.Representation);
            if (indexOfTargetComp == -1) return result;

            int forwardIndex = indexOfTargetComp + 1;
            int backIndex = indexOfTargetComp - 1;

            // Scans outward from the target, nearest first; a desired component is added before
            // the stop test, so a stop component that is also desired is included. With ordered
            // components [A, B, C, T, D] and a stop at B, the backward pass visits C then B and
            // stops, and the forward pass visits D.
            while (backIndex >= 0)
            {
                PipeRunComponent nb = branch.OrderedComponents[backIndex--];
                if (DesiredCompFunc(nb))
                {
                    result.Add(GetIsoComponent(Model, nb, ModelType.Representation));
                }
                if (StopFunc(nb))
                {
                    break;
                }
            }

            while (forwardIndex < branch.OrderedComponents.Count)
            {
                PipeRunComponent nb = branch.OrderedComponents[forwardIndex++];
                if (DesiredCompFunc(nb))
                {
                    result.Add(GetIsoComponent(Model, nb, ModelType.Representation));
                }
                if (StopFunc(nb))
                {
                    break;
                }
            }
            // Backward neighbours come first in the result, nearest first, followed by forward
            // neighbours, nearest first.
            return result;
        }

        public static bool IsDynamicPoint(string pointName)
        {
            if (string.IsNullOrEmpty(pointName))
            {
                return false;
            }

            // Only names beginning with an uppercase "D" count as dynamic; null or empty names
            // give false.
            return pointName.StartsWith("D");
        }

        public static bool IsFloor(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            Fitting fit = comp as Fitting;
            return fit != null && fit.IsFloor;
        }

        public static bool IsCap(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            Fitting f = comp as Fitting;
            return f != null && f.IsCap;
        }

        public static bool IsPointComponent(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // Both length and height must be within FuzzyZero's tolerance; a zero-length part with
            // nonzero height is not a point component.
            return FuzzyZero(comp.Length) && FuzzyZero(comp.Height);
        }

        public static bool IsPlug(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            Fitting f = comp as Fitting;
            return f != null && f.IsPlug;
        }

        public static bool IsBlindFlange(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            Fitting f = comp as Fitting;
            return f != null && f.IsBlindFlange;
        }

        public static bool IsElbowReducing(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            Fitting fit = comp as Fitting;
            return fit != null && fit.IsElbowReducing;
        }

        public static bool IsNipple(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            Fitting f = comp as Fitting;
            return f != null && f.IsNipple;
        }

        public static bool IsEndPositionClosed(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            EndConnection econn = comp as EndConnection;
            return econn != null && econn.IsEndPositionClosed;
        }

        public static bool IsEndConnectionPipe(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            EndConnection econn = comp as EndConnection;
            return econn != null && econn.IsEndConnectionPipe;
        }

        public static bool IsEndConnectionWithoutSplitMark(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            EndConnection econn = comp as EndConnection;
            return econn != null && string.IsNullOrEmpty(econn.SymbolName);
        }

        public static bool IsStubEnd(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            Fitting fit = comp as Fitting;
            return fit != null && fit.IsStubEnd;
        }

        public static bool IsFlangedComponent(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // A component is flanged once any of its connection points has an FL or LFL connection
            // type.
            IEnumerable<IsoPoint3d> points = comp.ConnectionPoints.Where(p => IsFlangeConnectionType(p.ConnectionType));
            return points != null && points.Count() > 0;
        }

        public static bool IsFlangedPipeRunComponent(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // A FixedPipe counts as flanged whatever its connection types.
            return comp is FixedPipe || IsFlangedComponent(comp);
        }

        public static bool IsFlange(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // IFlange implementers always count; a Connector counts only when a connection point
            // is flange-typed; all other types give false.
            if (comp is IFlange)
                return true;
            else if (comp is Connector)
            {
                return comp.ConnectionPoints.Any(p => IsFlangeConnectionType(p.ConnectionType));
            }
            return false;
        }

        public static bool IsReduceFlange(IsoComponent isoComp)
        {
            if (isoComp == null)
                throw new ArgumentNullException();

            Component comp = isoComp.Representation;
            // The flange test uses the representation, and the size change test is left to
            // IsSizeChangedInComponent on the whole iso component.
            return comp is IFlange && IsSizeChangedInComponent(isoComp);
        }

        public static bool IsFlangeConnectionType(string connectiontype)
        {
            // The comparison ignores case through ToUpper, so "fl" and "Lfl" also match.
            return (!string.IsNullOrEmpty(connectiontype) && (connectiontype.ToUpper() == "FL" || connectiontype.ToUpper() == "LFL"));
        }

        public static bool IsMaleEndType(IsoPoint3d point)
        {
            if (string.IsNullOrEmpty(point.ConnectionType))
            {
                return false;
            }

            // Only "FTG", compared without regard to case, counts as a male end.
            return string.Compare(point.ConnectionType, "FTG", true) == 0;
        }

        public static bool IsMaleOrFemaleEndType(IsoPoint3d point)
        {
            if (point.ConnectionType == null)
            {
                return false;
            }
            // The pattern is not anchored, so it matches any connection type containing two word
            // characters followed by a character from the class [F|M], for example "SWF"; "C" and
            // "FTG" are accepted separately, ignoring case.
            bool pred = Regex.IsMatch(point.ConnectionType, @"\w\w[F|M]") || string.Compare(point.ConnectionType, "C", true) == 0
                     || string.Compare(point.ConnectionType, "FTG", true) == 0;
            return pred;
        }

        public static bool IsMaleFemaleComp(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // A component qualifies if either its start or its end point has a male or female end
            // type.
            return Util.IsMaleOrFemaleEndType(comp.Start) || Util.IsMaleOrFemaleEndType(comp.End);
        }

        /// <summary>
        /// Reverses start and end points of a component.
        /// </summary>
        public static Component Reverse(this Component comp)
        {
            // The clone is changed rather than the input, and its start and end receive the
            // original's end and start crosswise.
            Component retcomp = comp.Clone();
            retcomp.Start = comp.End;
            retcomp.End = comp.Start;
            return retcomp;
        }

        public static bool IsPipeSplitMark(Component comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            EndConnection econn = comp as EndConnection;
            if (econn == null) return false;

            // Only end connections with the split mark set and a TYPE attribute of "PIPE",
            // ignoring case, count.
            return econn.SplitMark && string.Compare(comp.Attributes["TYPE"], "PIPE", true) == 0;
        }

        public static bool IsInCludedSpecialCase(Component comp)
        {
            return IsMaleFemaleComp(comp) || IsPipeSplitMark(comp);
        }

        public static bool IsPulledPipe(Component comp)
        {
            if (comp == null) return false;
            // Any non-null value of the PULLEDPIPE_ID attribute marks a pulled pipe.
            return comp.Attributes[PULLEDPIPE_ID] != null;
        }

        public static IEnumerable<IsoComponent> GetWholePulledPipe(Component comp, IsoModel model)
        {
            if (comp == null || model == null)
                return null;

            if (!Util.IsPulledPipe(comp))
                return null;

            // Every component in the model whose model carries the same PULLEDPIPE_ID value is
            // returned, including the one for comp itself if it is in the model.
            return model.Components.Where(c => c.Model.Attributes[PULLEDPIPE_ID] == comp.Attributes[PULLEDPIPE_ID]);
        }

        /// <summary>
        /// Converts a real number to fraction. The smallest fractional part is 1/1000 by default.
        /// </summary>
        /// <param name="ratio"></param>
        public static void GetFraction(double ratio, out int numerator, out int denominator)
        {
            // Zero is rejected because its logarithm has no finite value.
            if (ratio == 0)
            {
                throw new ArgumentException();
            }

            // At least three decimal places are kept, so the coarsest step is 1/1000; smaller
            // ratios get more. For 0.375 the log gives 1, raised to 3, producing 375/1000, which
            // the common divisor of 125 reduces to 3/8. For 0.0004 the power is 4, giving 4/10000
            // and then 1/2500.
            int power_of_ten = Math.Max(3, (int)Math.Ceiling(-Math.Log10(ratio)));
            denominator = 1;
            for (int i = 0; i < power_of_ten; ++i)
            {
                ratio *= 10;
                denominator *= 10;
            }
            // Rounding after the repeated multiplication absorbs floating-point error from the
            // scaling.
            numerator = (int)Math.Round(ratio);

            int gcd = GreatestCommonDenominator(numerator, denominator);
            numerator /= gcd;
            denominator /= gcd;
        }

        /// <summary>
        /// Computes denominator based on the specified ratio and numerator.
        /// </summary>
        public static void GetFraction(double ratio, int numerator, out int denominator)
        {
            if (ratio == 0)
            {
                throw new ArgumentException();
            }
            // The denominator is the numerator divided by the ratio, rounded; for ratio 0.25 and
            // numerator 3 it is 12.
            denominator = (int)Math.Round(numerator / ratio);
        }

        public static List<IsoComponent> GetBranchesInBetween(IsoComponent branch1, IsoComponent branch2, IsoModel model)
        {
            if (branch1 == null || branch2 == null || model == null)
            {
                return new List<IsoComponent>();
            }

            // Branches reached by either a connects-to or an intersects relation are tried as
            // first steps.
            IEnumerable<IsoComponent> connectedComps = model.FindRelated(RelationType.BranchConnectsTo, branch1)
                .Union(model.FindRelated(RelationType.BranchIntersects, branch1));
            // This list is shared by every attempt, so a branch visited on a failed route is not
            // visited again from another start.
            List<IsoComponent> pathBranches = new List<IsoComponent>();
            foreach (IsoComponent comp in connectedComps)
            {
                // The first route found is returned; it excludes both branch1 and branch2. For
                // branch1 → X → Y → branch2 the result is [X, Y].
                List<IsoComponent> branches = GetBranchesInBetween(comp, branch1, branch1, branch2, model, pathBranches);
                if (branches != null)
                {
                    // a successful path found
                    return branches;
                }
            }
            // An empty list is returned both when no route exists and when branch2 is directly
            // related to branch1, so the two cases look the same to the caller.
            return new List<IsoComponent>();
        }

        private static List<IsoComponent> GetBranchesInBetween(IsoComponent currentBranch, IsoComponent prevBranch,
            IsoComponent firstBranch, IsoComponent finalBranch, IsoModel model, List<IsoComponent> pathBranches)
        {
            List<IsoComponent> returnbranches = new List<IsoComponent>();
            // Reaching the final branch returns an empty, non-null list, which marks success to
            // the caller; null marks a dead end.
            if (currentBranch == finalBranch)
            {
                // done
                return returnbranches;
            }
            // Coming back to the start or to an already visited branch ends this route.
            if (currentBranch == firstBranch || pathBranches.Contains(currentBranch))
            {
                // go to a wrong path
                return null;
            }
            returnbranches.Add(currentBranch);
            // Branches are never removed from the visited list, even when the route through them
            // fails.
            pathBranches.Add(currentBranch);
            IEnumerable<IsoComponent> connectedComps = model.FindRelated(RelationType.BranchConnectsTo, currentBranch)
                .Union(model.FindRelated(RelationType.BranchIntersects, currentBranch));
            foreach (IsoComponent comp in connectedComps)
            {
                // The branch just come from is skipped so the search does not step straight back.
                if (comp != prevBranch)
                {
                    List<IsoComponent> branches = GetBranchesInBetween(
                        comp, currentBranch, firstBranch, finalBranch, model, pathBranches);
                    if (branches != null)
                    {
                        // a successful path found
                        returnbranches.AddRange(branches);
                        // The current branch goes before the rest of the route, so the list runs
                        // in order from branch1 towards the final branch.
                        return returnbranches;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Try get property table for component. It also deals with the case when the target
        /// component route given is a derived table instead of iso routed table.
        /// isocomp.Id maps to the Id column in the table imported.
        /// </summary>
        /// <returns>true when found</returns>
        public static bool GetPropertyForComponent(IsoComponent isocomp, DataTable table, string prop, ref string value)
        {
            // Both the requested column and an "Id" column must exist; otherwise value is left
            // untouched and false is returned.
            if (table == null || prop == null || !table.Columns.Contains(prop) || !table.Columns.Contains("Id"))
            {
                return false;
            }

            foreach (DataRow row in table.Rows)
            {
                if (row != null)
                {
                    // Ids are matched by their string forms with a case-sensitive comparison, and
                    // the first matching row wins.
                    if (string.Compare(row["Id"].ToString(), isocomp.Id.ToString()) == 0)
                    {
                        value = row[prop].ToString();
                        return true;
                    }
                }
            }
            return false;
        }

        public static Extents3d GetComponentExtents(Component comp)
        {
            if (comp == null) throw new ArgumentNullException();

            return comp.GetExtents();
        }

        public static double[] GetSortedExtentsArray(Extents3d extents)
        {
            double[] retarr = new double[3];
            retarr[0] = extents.MaxPoint.X - extents.MinPoint.X;
            retarr[1] = extents.MaxPoint.Y - extents.MinPoint.Y;
            retarr[2] = extents.MaxPoint.Z - extents.MinPoint.Z;
            // The three axis lengths are sorted ascending, so index 0 is the smallest extent;
            // sizes of 10, 2 and 5 give [2, 5, 10].
            Array.Sort(retarr);
            return retarr;
        }
    }
}
