using System;

using ACG = Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// The WSPlacementsFinderFactory is a convenience singleton which creates 
    /// concrete instances of WS placement finders which are complimentary to the corresponding
    /// annotation type, rather callee need not select and instantiate the finders.
    /// </summary>
    public sealed class WSPlacementsFinderFactory
    {
        /// <summary>
        /// Ensures one and only instance of the factory. 
        /// </summary>
        public static readonly WSPlacementsFinderFactory FinderFactory = new WSPlacementsFinderFactory();

        /// <summary>
        /// Private constructor to prevent instantiation of more than one factory.
        /// </summary>
        private WSPlacementsFinderFactory()
        {

        }

        /// <summary>
        /// Gets an instance of a white space placement finder.
        /// </summary>
        /// <param name="anno">The annotation that needs placing</param>
        /// <param name="wsm">The white space manager.</param>
        /// <param name="annoScheme">The annotation scheme of the annotation.</param>
        /// <param name="line2dInVS">The target line of the annotation, if any.</param>
        /// <returns>An instance of a complimentary finder.</returns>
        public static WSPlacementsFinder GetWSPlacementFinder(Annotation anno, WhiteSpaceManager wsm, IsoAnnoScheme annoScheme, ACG.LineSegment2d line2dInVS)
        {
            // annoScheme and line2dInVS may be null; only anno and wsm are required.
            if (anno == null || wsm == null)
                throw new ArgumentNullException();

            // The base finder is the result when there is a target line and the scheme is neither
            // null nor a line scheme.
            WSPlacementsFinder finder =  new WSPlacementsFinder(anno, wsm);

            // The order of checks matters: a null scheme comes first and line schemes second. Both
            // apply with or without a target line.
            if (annoScheme == null)
            {
                finder = new NULLSchemePlacementFinder(anno, wsm);
            }
            else if (annoScheme is IsoLineAnnoScheme)
            {
                finder = new LinePlacementFinder(anno, wsm);
            }
            else if (line2dInVS == null)
            {
                // These are is-checks, so a derived scheme type matches the first base type in
                // this list that it inherits from.
                if (annoScheme is IsoPropBreakerAnnoScheme)
                {
                    finder = new PropBreakerPlacementFinder(anno, wsm);
                }
                else if (annoScheme is IsoAnnoEndConnectionScheme)
                {
                    finder = new EndConnectPlacementsFinder(anno, wsm);
                }
                else if (annoScheme is IsoGroupAnnoScheme)
                {
                    finder = new GroupPlacementFinder(anno, wsm);
                }
                else if (annoScheme is IsoPropChangeAnnoScheme)
                {
                    finder = new PropChangePlacementFinder(anno, wsm);
                }
                else if (annoScheme is IsoPropLimitScheme)
                {
                    finder = new PropLimitPlacementFinder(anno, wsm);
                }
                else
                {
                    finder = new OtherNotLineAnnotationPlacementFinder(anno, wsm);
                }
            }

            return finder;
        }
    }
}
