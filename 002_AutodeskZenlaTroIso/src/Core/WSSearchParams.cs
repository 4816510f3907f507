/*
 * Bag of inputs for a white-space placement search: direction vectors, configuration, leader
 * style, flags, the target line, candidate base points and the annotation outline. Every member is
 * a plain settable property with no checks, except Weight.
 */
using System;
using System.Collections.Generic;

using ACG = Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class WSSearchParams
    {
        private int _weight;
        public ACG.Vector3d StartToEndVec { get; set; }
        public ACG.Vector3d PerpendicularVec { get; set; }
        public ACG.Vector3d LayoutDir { get; set; }
        public IsoAnnotationOptimizationConfig AnnoSearchConfig { get; set; }
        public IsoAnnoLeaderStyle LeaderStyle { get; set; }
        /// <summary>
        /// A weight of 0, including the unset default, is replaced by 1 on the first read and
        /// stored. Negative values are kept.
        /// </summary>
        public int Weight { get { if (this._weight == 0) this._weight = 1; return this._weight; } set { this._weight = value; } }
        public List<Pair<double>> FunnelScheme { get; set; }

        public List<ACG.Point3dCollection> ComponentExtent { get; set; } 

        public Boolean IsSkewAligned { get; set; }
        public Boolean IsNote { get; set; }
        public Boolean IsTextAnnotation { get; set; }
        public Boolean IsByAngle { get; set; }
        public Boolean UseOriginForCenter { get; set; }
        public WSAnnotationType AnnotationSearchType { get; set; }
        
        public ACG.LineSegment2d Line2d { get; set; }
        public ACG.Point2dCollection PossibleBasePoints { get; set; }
        public AnnotationGeometry AnnotationGeometry { get; set; }
        public Positioning Positioning { get; set; }
        public bool UseSASearch { get; set; }
    }
}
