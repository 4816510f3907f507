/*
 * Static helper class for building isometric drawings. It decides whether branches get dimensions,
 * finds branches that share a multi-port valve, groups parallel branches by direction, and tests
 * branches against fitting-to-fitting themes. It also keeps process-wide tolerances and symbol
 * sizes in static fields. SetAngleTolrance, SetElbowSize and SetDefaultThinCompSize write those
 * fields, and FuzzyZeroAngle, IsPointComp, IsThinComp and GetPossibleBasePoints read them, so the
 * setters must run first or the readers see field defaults. Many methods take an IsoModel and pick
 * either its Representation view or the view named by a ModelType.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using QuikGraph.Algorithms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util
    {
        private readonly static Regex InvalidFileNameRegex;
        static Util()
        {
            // Builds a character class holding every character Path reports as invalid in a file
            // name, escaped so regex metacharacters among them match literally; the regex matches
            // one such character.
            string invalidFileNameChars = string.Format(@"[{0}]", Regex.Escape(new string(Path.GetInvalidFileNameChars())));
            InvalidFileNameRegex = new Regex(invalidFileNameChars);
        }

        /// <summary>
        /// Composite format for a dynamic connection label; for example, the value 5 gives "D5".
        /// </summary>
        const string DYNAMIC_CONN_FORMAT = "D{0}";

        /// <summary>
        /// Reverses the start and end of MPV top sub body. Called during connection resolution.
        /// Currently we are using the nearest point on the MPV main body in connection resolution (to determine topBody connectionTo/ConnectedFrom endconnection)
        /// Thru this currently we are replacing the CP's of the Topbody instead of manipulating the distances. This allows us to avoid changes in the ResolveConnection APIs to pass the needed info.
        /// This may need to be revisited if we use any of the related dimensions like 'Endface-to-branchface' to be displayed. 
        /// Instead these dimension checks could be used for determining whether or not endconnection to be used.
        /// </summary>
        /// <param name="isoComp">this should be the  topbody isocomponent</param>
        /// <param name="isomodel"></param>
        public static void ReverseMPVBodyOrientation(IsoComponent isoComp, IsoModel isomodel)
        {
            // Does nothing unless the component's model is a multi-port valve sub-component
            // flagged ToBeReversed; only then are its start and end points swapped.
            if (isoComp.Model is MultiPortValveSubComponent && (isoComp.Model as MultiPortValveSubComponent).ToBeReversed)
            {
                SwapStartEndPoints(isoComp, isomodel);
            }
        }

        /// <summary>
        /// Returns false for anything that is not a Branch, and true whenever the theme enables
        /// elbow/tee makeup dimensions. Otherwise a branch is dimensioned as soon as one member is
        /// not an end connection, connector, elbow or three-port fitting, so an empty branch, or
        /// one made only of those kinds, gets no dimension.
        /// </summary>
        public static bool ShouldDimension(Component br, IIsoFittingToFittingConfig theme)
        {
            var branch = br as Branch;
            if (branch == null) return false;
            if (theme.ElbowTeeMakeupDimensionEnabled) return true;
            foreach (var comp in branch.Components)
            {
                if (comp is EndConnection || comp is Connector || comp is Elbow || comp is ThreePortFitting) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Attribute keys looked up on component attribute collections, for example SUB_COMPONENT
        /// in IsSubComponent and ACTUATORTYPEATTRIB in ActuatorType.
        /// </summary>
        internal const string MAIN_COMPONENT = "MAIN-COMPONENT";
        internal const string SUB_COMPONENT = "SUB-COMPONENT";
        internal const string PULLEDPIPE_ID = "PULLEDPIPE-ID";
        private const string PIPELINE_REFERENCE = "PIPELINE-REFERENCE";
        private const string COMPONENTDESIGNATION = "ComponentDesignation";
        private const string PLACEHOLDER = "Placeholder";
        private const string ACTUATORTYPEATTRIB = "ActuatorType";
        private const string REFERENCE_DIMENSION = "REFERENCE-DIMENSION";

        /// <summary>
        /// Gets the connected branches sorted by length in an isomodel. sorts out only the branches that are connected to another branch - then orders by length.
        /// </summary>
        /// <param name="isoModel">iso model to be analyzed for connected branches.</param>
        /// <returns>connected branches sorted by length</returns>
        public static IEnumerable<IsoComponent> GetConnectedBranchesSortedByLength(IsoModel isoModel)
        {
            // Only components that take part in a BranchConnectsTo relation are returned, longest
            // model first; a null or empty result is passed back unchanged.
            IEnumerable<IsoComponent> isocomps = isoModel.Find(RelationType.BranchConnectsTo);
            if (null != isocomps && isocomps.Count() > 0)
            {
                isocomps = isocomps.OrderByDescending(b => b.Model.Length);
            }
            return isocomps;
        }

        public static bool IsBranchesConnectedOnMPV(Branch branch1, Branch branch2)
        {
            List<int> mPVs = GetMPVOnBranch(branch1);
            List<int> mPVs1 = GetMPVOnBranch(branch2);

            // The branches count as connected when at least one multi-port valve parent id shows
            // up on both.
            List<int> commonMPVIds = mPVs.Intersect(mPVs1).ToList();
            return commonMPVIds.Count > 0;
        }

        public static List<int> GetMPVOnBranch(Branch branch)
        {
            IEnumerable<PipeRunComponent> mpvComps = branch.Components.Where(c => IsMPVSubComponent(c));
            List<int> mPVIds = new List<int>();

            foreach (PipeRunComponent mpvSubComp in mpvComps)
            {
                // Ids of -1 are skipped and repeats are dropped, so each parent valve is listed
                // once, in order of first appearance on the branch.
                int mpvParentId = GetMPVParentId(mpvSubComp);
                if (mpvParentId > -1 && !mPVIds.Contains(mpvParentId))
                    mPVIds.Add(mpvParentId);
            }
            return mPVIds;
        }

        public static Dictionary<Vector3d, List<Branch>> GetModelParallelBranchesDic(IsoModel model, ModelType type)
        {
            IEnumerable<IsoComponent> isocomps = model.Components.Where(b => b.Model is Branch);
            if (null != isocomps)
            {
                List<Branch> branches = new List<Branch>();
                foreach (var isoComp in isocomps)
                {
                    // The branch is read from the requested model view; components whose view at
                    // that type is not a Branch are left out.
                    var branch = isoComp[type] as Branch;
                    if (null != branch)
                        branches.Add(branch);
                }
                return GetParallelBranchesDic(branches);
            }
            else return new Dictionary<Vector3d, List<Branch>>();
        }

        public static Dictionary<Vector3d, List<Branch>> GetParallelBranchesDic(List<Branch> branches)
        {
            Dictionary<Vector3d, List<Branch>> dirBrachDic = new Dictionary<Vector3d, List<Branch>>();

            // Compares every ordered pair of distinct branches, so the work grows with the square
            // of the branch count times the number of keys. A branch with no parallel partner ends
            // up in no list.
            foreach (Branch srcBranch in branches)
            {
                foreach (Branch trgBranch in branches)
                {
                    if (srcBranch != trgBranch && IsApproxParallelTo(srcBranch.XAxis, trgBranch.XAxis))
                    {
                        bool keyFounded = false;
                        // Defaults to the source axis and is replaced only when an existing key is
                        // already parallel to the target; this keeps one key per direction group.
                        var key = srcBranch.XAxis;

                        foreach (var dic in dirBrachDic.Keys)
                        {
                            if (IsApproxParallelTo(dic, trgBranch.XAxis))
                            {
                                key = dic;
                                keyFounded = true;
                                break;
                            }
                        }

                        if (keyFounded)
                        {
                            // Each pair is visited twice (A,B and B,A), and the Contains checks
                            // stop the second visit from adding duplicates. Example: A and B
                            // parallel, C alone; the first visit creates key A.XAxis with [A, B],
                            // the second finds that key and adds nothing, and C never appears.
                            if (!dirBrachDic[key].Contains(srcBranch))
                                dirBrachDic[key].Add(srcBranch);

                            if (!dirBrachDic[key].Contains(trgBranch))
                                dirBrachDic[key].Add(trgBranch);
                        }
                        else
                        {
                            dirBrachDic.Add(key, new List<Branch> { srcBranch, trgBranch });
                        }
                    }
                }
            }
            return dirBrachDic;
        }

        public static bool IsFittingToFittingBranch(IsoModel model, Branch branch, IIsoFittingToFittingConfig theme)
        {
            // If space between fittings which have less than 4 components.
            if (branch.Count <= 3) return false;

            // If any pipes in space between fittings, not allow to create fttting to fitting branch.
            if (branch.Components.Any(c => c is Pipe)) return false;

            // If connected from a Valve to a Valve in a Multi Port Valve, it is not fitting to fitting branch
            if (branch.Count == 4 && branch.Components.OfType<EndConnection>().Count() == 2 && branch.Components.OfType<MultiPortValveSubComponent>().Count() == 2)
                return false;
            // The three theme sets keep only pipe-run representations of components the theme
            // filters select. These are deferred queries, so each Contains call further down runs
            // the filter again.
            var components = from ioc in model.FilterComponents(theme.ContainsOnly) select new { ioc = ioc, c = ioc.Representation } into a where a.c is PipeRunComponent select a.c;

            var startComps = from ioc in model.FilterComponents(theme.StartsWith) select new { ioc = ioc, c = ioc.Representation } into a where a.c is PipeRunComponent select a.c;

            var endComps = from ioc in model.FilterComponents(theme.EndsWith) select new { ioc = ioc, c = ioc.Representation } into a where a.c is PipeRunComponent select a.c;
            // Ordered branch members with continuation components removed; later checks walk this
            // sequence.
            var pipeRuns = from c in branch.OrderedComponents where !IsContinuationComponent(GetIsoComponent(model, c, ModelType.Representation)) select c;

            // The branch ends are the first and last members that are either non-point components
            // or listed as a start or end component. If none qualify, first and last are null.
            var startAndEnds = from c in pipeRuns where !IsPointComponent(c) || startComps.Contains(c) || endComps.Contains(c) select c;
            var first  = startAndEnds.FirstOrDefault();
            var last  = startAndEnds.LastOrDefault();
            // Either orientation is accepted: first is a start and last is an end, or the reverse.
            // A branch failing both is rejected.
            if (!(startComps.Contains(first) && endComps.Contains(last)))
            {
                if (!(startComps.Contains(last) && endComps.Contains(first)))
                    return false;
            }

            // Point components are restricted only when the ContainsOnly set has any point
            // components; if it has none, every point component passes. Non-point members must
            // always be in ContainsOnly.
            var containComponents = components.Where(c => IsPointComponent(c));

            foreach (PipeRunComponent c in pipeRuns)
            {
                if (IsPointComponent(c))
                {
                    if (containComponents.Count() > 0 && !containComponents.Contains(c))
                        return false;
                }
                else
                {
                    if (!components.Contains(c)) return false;
                }
            }

            return true;
        }

        public static HashSet<IsoComponent> GetFittingToFittingBranches(IsoModel model)
        {
            var branches = model.Find(RelationType.BranchConnectsTo).ToList();
            HashSet<IsoComponent> result = new HashSet<IsoComponent>();

            var themes = model.ComponentsByTheme;
            foreach (var item in themes.Where(a => a.Key is IIsoFittingToFittingConfig))
            {
                foreach (var b in branches)
                {
                    // The cast throws if a connected component's representation is not a Branch.
                    var branch = (Branch)b.Representation;
                    if (IsFittingToFittingBranch(model, branch, item.Key as IIsoFittingToFittingConfig))
                    {
                        // A branch matched by several fitting-to-fitting themes is stored once
                        // because the result is a HashSet.
                        result.Add(b);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The the connection angle tolerance.
        /// </summary>
        /// <remarks>
        /// The angle tolerance will be used to check the angle between slope <see cref="ConnectionRouteProcessor.HasSlopeBetween"/> and branch moving <see cref="ConnectionRouteProcessor.BranchIsOtherConnectionFirstChoice"/>.<br/>
        /// </remarks>
        public static void SetAngleTolrance(IsoConfigDefinition config)
        {
            // A null config or missing Skew section keeps the previous tolerances, including the
            // defaults computed in the field initializers.
            if (config == null || config.Skew == null) return;
            ANGLE_TOL_DEGREES =  config.Skew.NonSkewAngleTolerance;
            NonSkewAngleTolerance = config.Skew.NonSkewAngleTolerance;
            // Degrees to radians: for example, 1 degree gives about 0.01745, which FuzzyZeroAngle
            // then uses as its tolerance.
            ANGLE_TOLERANCE = ANGLE_TOL_DEGREES / 180.0 * Math.PI;
            MaxSlopeAngle = config.Skew.MaxSlopeAngle;
            MinSlopeRatio = config.Skew.MinSlopeRatio;
        }

        public static void SetElbowSize(Core.Controller controller, string elbowBlkName)
        {
            // A null controller leaves ElbowSize untouched. Otherwise it is reset to 0, so an
            // empty block name gives size 0.
            if (null == controller) return;

            ElbowSize = 0;
            if (!string.IsNullOrEmpty(elbowBlkName))
            {
                ObjectId id = controller.Symbol.FindBlock(elbowBlkName, true);
                Extents3d ext = controller.Symbol.GetBlockExtents(id, new Elbow());
                // Elbow size is the block's X extent scaled by the default theme's symbol scale;
                // for example, a 2-unit-wide block at scale 1.5 gives 3.
                double extWidth = (ext.MaxPoint.X - ext.MinPoint.X) * controller.Config.Settings.DefaultTheme.Symbols.Scale;

                ElbowSize = extWidth;
            }
        }

        public static void SetDefaultThinCompSize(Core.Controller controller, string gasketBlkName)
        {
            if (null == controller) return;

            DefaultThinCompWidth = 0.0;
            DefaultThinCompHeight = 0.0;
            if (!string.IsNullOrEmpty(gasketBlkName))
            {
                ObjectId id = controller.Symbol.FindBlock(gasketBlkName, true);
                using (BlockReference blkref = new BlockReference(Point3d.Origin, id))
                {
                    // Extents come from a temporary reference placed at the origin, which the
                    // using block disposes.
                    Extents3d ext = blkref.GeometryExtentsBestFit();
                    // Adding the EqualPoint tolerance means a size equal to the scaled symbol
                    // extent still passes the strict less-than tests in IsPointComp and
                    // IsThinComp.
                    DefaultThinCompWidth = (ext.MaxPoint.X - ext.MinPoint.X) * controller.Config.Settings.DefaultTheme.Symbols.Scale + Tolerance.Global.EqualPoint;
                    DefaultThinCompHeight = (ext.MaxPoint.Y - ext.MinPoint.Y) * controller.Config.Settings.DefaultTheme.Symbols.Scale + Tolerance.Global.EqualPoint;
                }

            }
        }

        private static double ElbowSize = 0;
        /// <summary>
        /// For two unit vectors whose difference has length t, the law of cosines gives cos(angle)
        /// = (2 - t²)/2, so this is the angle matching the EqualVector tolerance in degrees.
        /// Example: t = 0.01 gives acos(0.99995), about 0.573°.
        /// </summary>
        private static double ANGLE_TOL_DEGREES = Math.Acos((2 - Math.Pow(Tolerance.Global.EqualVector, 2)) / 2) * 180.0 / Math.PI;
        /// <summary>
        /// Depends on the line above: static initializers run in textual order, so
        /// ANGLE_TOL_DEGREES is already set here.
        /// </summary>
        private static double ANGLE_TOLERANCE = ANGLE_TOL_DEGREES / 180.0 * Math.PI;
        private static double NonSkewAngleTolerance;
        private static double MaxSlopeAngle;
        private static double MinSlopeRatio;
        private static double DefaultThinCompWidth;
        private static double DefaultThinCompHeight;
        public static List<Point3d> StartPoints = new List<Point3d>();

        public static string ActuatorType(this Fitting fitting)
        {
            // Reads the actuator type from the fitting's attribute collection.
            return fitting.Attributes[ACTUATORTYPEATTRIB];
        }

        public static bool IsSubComponent(this Component comp)
        {
            // A component counts as a sub-component when its SUB_COMPONENT attribute value is
            // non-null.
            return null != comp.Attributes[SUB_COMPONENT];
        }

        public static bool FuzzyZeroAngle(double angle)
        {
            // ANGLE_TOLERANCE is in radians, so the angle passed in must be in radians too.
            return FuzzyZero(angle, ANGLE_TOLERANCE);
        }

        public static bool IsPointComp(SizeD s)
        {
            // Width and height are both compared with DefaultThinCompWidth. Until
            // SetDefaultThinCompSize sets it, that value is 0, and no non-negative size qualifies.
            return s.width < DefaultThinCompWidth && s.height < DefaultThinCompWidth;
        }

        public static bool IsThinComp(SizeD s)
        {
            return s.width < DefaultThinCompWidth;
        }

        public static Point2d[] GetPossibleBasePoints(Point3d basePt, Vector3d extDir, double offsetWeightFactor=1.0)
        {
            Point2d[] result = new Point2d[2];
            // Two candidate base points, one on each side of basePt along extDir at
            // DefaultThinCompHeight times the weight, with Z dropped. Example: base (10,5,3),
            // extDir (0,1,0), height 2, weight 1 gives (10,7) and (10,3).
            var p1 = basePt + extDir * DefaultThinCompHeight* offsetWeightFactor;
            var p2 = basePt + -1.0 * extDir * DefaultThinCompHeight* offsetWeightFactor;
            result[0] = new Point2d(p1.X, p1.Y);
            result[1] = new Point2d(p2.X, p2.Y);
            return result;
        }

        private static Vector3d GetDirection(ReferenceDimensionComponent refDimComp)
        {
            ReferenceDimensionComponent.RFDirection direction = refDimComp.Direction;
            Vector3d dir = Vector3d.XAxis;
            // Compass and vertical directions map to the world axes. Any value not listed keeps
            // the X axis default.
            switch (direction)
            {
                case ReferenceDimensionComponent.RFDirection.NORTH:
                    dir = Vector3d.YAxis;
                    break;
                case ReferenceDimensionComponent.RFDirection.SOUTH:
                    dir = Vector3d.YAxis.Negate();
                    break;
                case ReferenceDimensionComponent.RFDirection.EAST:
                    dir = Vector3d.XAxis;
                    break;
                case ReferenceDimensionComponent.RFDirection.WEST:
                    dir = Vector3d.XAxis.Negate();
                    break;
                case ReferenceDimensionComponent.RFDirection.UP:
                    dir = Vector3d.ZAxis;
                    break;
                case ReferenceDimensionComponent.RFDirection.DOWN:
                    dir = Vector3d.ZAxis.Negate();
                    break;
                case ReferenceDimensionComponent.RFDirection.NONE:
                    // For NONE, the segment runs from RefDirectionEnd to RefDirectionStart, so the
                    // result points toward the start point.
                    LineSegment3d segment = new LineSegment3d(refDimComp.RefDirectionEnd, refDimComp.RefDirectionStart);
                    dir = segment.Direction;
                    break;
            }
            return dir;
        }
    }
}
