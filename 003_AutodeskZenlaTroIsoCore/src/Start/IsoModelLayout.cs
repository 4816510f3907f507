using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// The layout of one drawing model, as the layout filter runs it: the constraint manager edits
    /// the representation as the Skew configuration asks (axis snapping, slopes, skews), then a
    /// white-space manager places the dimension texts and every annotation in free space and, when
    /// annotation optimisation is enabled, improves the placement by simulated annealing. The
    /// placed positions are written into the model's components. White-space placement needs a
    /// drawing database, so it runs only while a CAD host is current.
    /// </summary>
    public class IsoModelLayout
    {
        private readonly Controller _controller;
        private readonly ILogger _log;

        public IsoModelLayout(Controller controller)
        {
            if (controller == null) throw new ArgumentNullException("controller");
            _controller = controller;
            _log = controller.Log.GetLogger(GetType());
        }

        /// <returns>The laid out model; the optimisation may hand back its own copy of it.</returns>
        public IsoModel Layout(IsoModel model)
        {
            if (model == null) return null;
            // Branches carry the pipe runs both the constraint manager and the white space read.
            if (!model.Find(RelationType.BranchConnectsTo).Any())
                model.SetBranches();

            using (var constraints = new FrustumConstraintManager(model, ModelType.Representation, model.ViewDirection))
            {
                constraints.FixComponentDirections();
                constraints.ManipulateSlopes();
                constraints.ExaggerateSkews();
            }

            if (HostApplicationServices.Current == null)
            {
                _log.Message(LogLevel.Debug, "No CAD host is current: annotations and dimension texts are not placed.");
                return model;
            }

            IsoAnnotationOptimizationConfig optimization = _controller.Config.Settings.LayoutOptimization.AnnotationOptimization;
            var wsm = new WhiteSpaceManager(_controller, new EntityFactoryService(_controller, true), new EntityFactoryService(_controller, false));
            wsm.Model = model;
            try
            {
                wsm.Init();
                wsm.Init(true);
                PlaceAnnotations(wsm, model, optimization.Enabled);
                if (optimization.Enabled && wsm.PossiblePlacements4Annotation.Count > 0)
                {
                    // The search logs the model's file name, which a split drawing does not have yet.
                    string fileName = model.FileName;
                    model.FileName = fileName ?? string.Empty;
                    model = wsm.GenerateAnnotationLayout();
                    model.FileName = fileName;
                }
            }
            finally
            {
                wsm.Terminate();
            }
            // The writer keeps the placed annotations and dimensions with the pipe runs.
            model.ComponentGraph.RelationsToSerialize |= RelationType.Annotates | RelationType.Dimensions;
            return model;
        }

        /// <summary>
        /// One position for each annotation, in model order; the grouped annotations of a
        /// component (their scheme groups them) are placed together with the first of them.
        /// </summary>
        private void PlaceAnnotations(WhiteSpaceManager wsm, IsoModel model, bool useSASearch)
        {
            var placed = new HashSet<IsoComponent>();
            foreach (IsoComponent annoComp in model.Components.Where(c => c.Representation is Annotation).ToList())
            {
                if (placed.Contains(annoComp)) continue;
                var anno = (Annotation)annoComp.Representation;
                IsoComponent baseComp = model.FindRelated(RelationType.Annotates, annoComp).FirstOrDefault();
                if (baseComp == null)
                {
                    _log.MessageFormat(LogLevel.Warn, "Annotation {0} annotates no component and is not placed.", annoComp.Id);
                    continue;
                }
                // The optimisation reads the theme from the annotation component.
                if (annoComp.Config == null) annoComp.Config = baseComp.Config ?? _controller.Config.Settings.DefaultTheme;
                IsoAnnotationConfig config = annoComp.Config.Annotations;
                // A scheme is not kept in the model file: the first component scheme of the theme
                // that selects the annotated component is taken.
                if (anno.Scheme == null && config.AnnotationSchemes != null)
                    anno.Scheme = config.AnnotationSchemes.OfType<IsoCompAnnoScheme>().FirstOrDefault(s => s.Enabled && model.FilterComponents(s).Contains(baseComp));
                // A text that names no text style takes the one of the annotation style its scheme names.
                IsoAnnoStyle annoStyle = anno.Scheme == null ? null : config.GetAnnotationStyle(anno.Scheme);
                if (anno is AnnotationText && ((AnnotationText)anno).TextStyle == null && annoStyle != null) ((AnnotationText)anno).TextStyle = annoStyle.TextStyle;
                IsoAnnoLeaderStyle leaderStyle = LeaderStyle(config, anno.Scheme);
                // The optimisation moves only annotations whose scheme names a configured leader style.
                bool search = useSASearch && anno.Scheme != null && config.GetAnnotationLeaderStyle(anno.Scheme) != null;
                bool isBreaker = anno.Scheme is IsoPropBreakerAnnoScheme;
                Point3d basePoint = baseComp.Representation.CenterPoint;
                if (isBreaker && anno.Vertices.Count > 0) basePoint = anno.Vertices[0];

                if (anno.Scheme != null && anno.Scheme.Grouping)
                {
                    var group = model.FindRelated(RelationType.Annotates, baseComp)
                        .Where(c => c.Representation is Annotation && ((Annotation)c.Representation).Scheme != null && ((Annotation)c.Representation).Scheme.Grouping)
                        .ToDictionary(c => c, c => LeaderStyle(config, ((Annotation)c.Representation).Scheme));
                    wsm.GetGroupAnnotationPosition(group, basePoint, baseComp, leaderStyle, config.MinLeaderLength, config.GroupAlignment, new Vector3d(), search);
                    placed.UnionWith(group.Keys);
                    continue;
                }
                wsm.GetAnnotationPosition(anno, basePoint, baseComp, leaderStyle, config.MinLeaderLength, false, Positioning.Anywhere, isBreaker, new Vector3d(), search);
                placed.Add(annoComp);
            }
        }

        /// <summary>
        /// The leader style the scheme names, else the first configured one, else the default style.
        /// </summary>
        private static IsoAnnoLeaderStyle LeaderStyle(IsoAnnotationConfig config, IsoAnnoScheme scheme)
        {
            return (scheme == null ? null : config.GetAnnotationLeaderStyle(scheme))
                ?? config.AnnotationLeaderStyles.FirstOrDefault() ?? new IsoAnnoLeaderStyle();
        }
    }
}
