using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.IO;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Splits each model into drawings: at its break points by the configured model split method,
    /// then automatically where a drawing is too congested, then into spools; then writes the
    /// model's split point and start point maps into the writer's output folder.
    /// </summary>
    public class IsoModelSplitFilter : IsoModelCacheFilter
    {
        public IsoModelSplitFilter(Controller controller) : base(controller) { }

        public override IEnumerable<IsoModel> ProcessIsoModel(IsoModel isomodel)
        {
            if (isomodel == null) return new IsoModel[0];
            IsoConfigDefinition settings = Controller.Config.Settings;
            IsoSplitConfig split = settings.Split;
            IEnumerable<IsoModel> models = new[] { isomodel };
            // The split infos of this model are resolved against it alone.
            XMLFileMapUtil.CleanSplitPointInfos();
            XMLFileMapUtil.Model = null;
            if (split.Model.Split)
            {
                bool needSplit = false;
                IEnumerable<Point3d> points = settings.AdvancedDefault.IgnoreBreakPointsInModel ? null : isomodel.BreakPoints;
                models = new IsoModelSplitter(Controller).ModelBasedSplit(isomodel, points, ref needSplit).ToList();
                _log.Message(LogLevel.Info, needSplit ? Resources.ModelSplitDoneInfo : Resources.ModelSplitNotDoneInfo);
            }
            if (XMLFileMapUtil.Model == null) XMLFileMapUtil.Model = isomodel.DeepClone();
            if (!split.Auto.DisableAutoSplit && split.Auto.SplitOnCongestion)
                models = models.SelectMany(AutoSplit).ToList();
            if (split.Auto.IdentifySpools)
                models = models.SelectMany(SpoolSplit).ToList();

            string outputPath = ((IFileWriter<IsoModel>)Controller.Output).OutputPath;
            XMLFileMapUtil.StartPointOnPipeLineRef = isomodel.LineNumber;
            XMLFileMapUtil.SerializeSplitPointMap(outputPath);
            XMLFileMapUtil.SerializeStartPointMap(outputPath);
            return models;
        }

        /// <summary>
        /// Splits a drawing that is complex enough at the preferred split point (two of them where the
        /// drawing holds a loop, which one cut does not divide), level by level, with the best split
        /// ratio of at least System.NoSplitRatio; each piece is split again. The split infos of a kept
        /// split go into the split point map.
        /// </summary>
        private IEnumerable<IsoModel> AutoSplit(IsoModel model)
        {
            IsoConfigDefinition settings = Controller.Config.Settings;
            int[] minComponents = settings.System.MinComponents;
            if (!SplitterBase.IsComplexEnough(model.Components, minComponents, settings.Split.Auto.CongestionLevel))
                return new[] { model };

            List<PreferredSplitPoint> filters = SplitterBase.GetAllPreferredSplitPointFilters(model).ToList();
            HashSet<IsoComponent> compsInLoops;
            bool inLoops = SplitterBase.FindComponentsInLoops(model, out compsInLoops);
            for (int level = 0; level < filters.Count; level++)
            {
                IEnumerable<Point3d> points = SplitterBase.GetPotentialSplitPoints(model, filters, level, settings.Split.Auto.SpoolSplit);
                IEnumerable<IEnumerable<Point3d>> combinations = SplitterBase.GetSplitPointsCombinations(model, 1, points);
                if (combinations == null) continue;
                if (inLoops)
                    combinations = combinations.Concat(SplitterBase.GetSplitPointsCombinations(model, 2, points) ?? Enumerable.Empty<IEnumerable<Point3d>>());
                var best = combinations
                    .Select(pts => new { pts, ratio = SplitterBase.GetSplitRatioWithCombinedPoints(model, pts, inLoops, compsInLoops, minComponents) })
                    .Where(c => c.ratio.Value > 0).OrderBy(c => c.ratio).LastOrDefault();
                if (best == null || best.ratio.Value < settings.System.NoSplitRatio) continue;

                SplitterBase splitter = new SplitterBase(Controller) { IsCongestionSplit = true };
                List<IsoModel> parts = splitter.Split(model, best.pts).ToList();
                if (parts.Count > 1 && SplitterBase.VerifyModelsAfterSplit(parts))
                {
                    XMLFileMapUtil.AddSplitPointInfos(splitter.CongestionSplitPointInfos.ToArray());
                    _log.Message(LogLevel.Info, Resources.SplitOnDwgCongestionInfo);
                    return parts.SelectMany(AutoSplit).ToList();
                }
            }
            return new[] { model };
        }

        /// <summary>
        /// One model per spool, as Split.Spool configures them, with the spool numbers assigned.
        /// </summary>
        private IEnumerable<IsoModel> SpoolSplit(IsoModel model)
        {
            Spools spools = new SpoolSplitter(Controller) { LogMessages = true }.IdentifySpools(model, Controller.Config.Settings.Split, true);
            if (spools == null)
            {
                _log.Message(LogLevel.Error, Resources.SpoolDrawingsCreationError);
                return new[] { model };
            }
            return BasicIsoModelSplitter.SpoolSplit(model, spools);
        }
    }

    /// <summary>
    /// Lays out each drawing (see <see cref="IsoModelLayout"/>): constraint manager, dimension text
    /// and annotation placement.
    /// </summary>
    public class IsoModelLayoutFilter : IsoModelFilter
    {
        public IsoModelLayoutFilter(Controller controller) : base(controller) { }

        public override IsoModel ProcessIsoModel(IsoModel isomodel)
        {
            return new IsoModelLayout(Controller).Layout(isomodel);
        }
    }

    /// <summary>
    /// Takes all drawings and orders them along their pipeline connections, starting at the drawing
    /// that holds the user's start point, else at a free end.
    /// </summary>
    public class IsoModelLinkFilter : IsoModelPullFilter
    {
        public IsoModelLinkFilter(Controller controller) : base(controller) { }

        public override IEnumerable<IsoModel> ProcessIsoModel(IEnumerable<IsoModel> isomodels)
        {
            List<IsoModel> models = isomodels.Where(m => m != null).ToList();
            return new ModelLinker(models, null).LinkModels() ?? models;
        }
    }
}
