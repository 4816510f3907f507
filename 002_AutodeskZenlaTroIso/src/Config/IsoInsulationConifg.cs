/*
 * Holds insulation and heat tracing line settings that are read from XML attributes, with defaults
 * for the layer names, the offset distance and double-line drawing. Clone goes through the copy
 * constructor. Merge lays an overlay on top: a layer name changes only when the overlay gives a
 * non-empty one, while the offset and both line-style flags are always taken from the overlay.
 * Neither the copy constructor nor Merge touches Filter.
 */
using System;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    public class IsoInsulationConifg : IComposable<IsoInsulationConifg>
    {
        [XmlAttribute]
        public string InsulationLineLayerName { get; set; }
        [XmlAttribute]
        public string HeatTracingLineLayerName { get; set; }
        [XmlAttribute]
        public double InsulationTracingOffsetDistance { get; set; }
        [XmlAttribute]
        public bool UseDoubleLineInsulation { get; set; }
        [XmlAttribute]
        public bool UseOffsetLineInsulation { get; set; }
        [XmlAttribute]
        public string Filter { get; set; }

        public IsoInsulationConifg()
        {
            InsulationLineLayerName = "Insulation Line";
            HeatTracingLineLayerName = "Heat Tracing Line";

            InsulationTracingOffsetDistance = 3.0;
            UseDoubleLineInsulation = true;
        }
        /// <summary>
        /// This constructor does not run the default one, so an empty source layer name leaves that
        /// name null on the copy instead of taking the default.
        /// </summary>
        public IsoInsulationConifg( IsoInsulationConifg obj)
        {
            if (!string.IsNullOrEmpty(obj.InsulationLineLayerName))
                InsulationLineLayerName = obj.InsulationLineLayerName;

            if (!string.IsNullOrEmpty(obj.HeatTracingLineLayerName))
                HeatTracingLineLayerName = obj.HeatTracingLineLayerName;

            InsulationTracingOffsetDistance = obj.InsulationTracingOffsetDistance;
            UseDoubleLineInsulation = obj.UseDoubleLineInsulation;
            UseOffsetLineInsulation = obj.UseOffsetLineInsulation;
        }
        public IsoInsulationConifg Clone()
        {
            return new IsoInsulationConifg(this);
        }
        public void Merge( IsoInsulationConifg overlay )
        {
            if (overlay == null)
                throw new ArgumentNullException();

            // A null or empty overlay name keeps the current one, so an overlay can leave layer
            // names out. The numeric and boolean values have no such check and always replace the
            // current ones.
            if (!string.IsNullOrEmpty(overlay.InsulationLineLayerName))
                InsulationLineLayerName = overlay.InsulationLineLayerName;

            if (!string.IsNullOrEmpty(overlay.HeatTracingLineLayerName))
                HeatTracingLineLayerName = overlay.HeatTracingLineLayerName;

            InsulationTracingOffsetDistance = overlay.InsulationTracingOffsetDistance;
            UseDoubleLineInsulation = overlay.UseDoubleLineInsulation;
            UseOffsetLineInsulation = overlay.UseOffsetLineInsulation;
        }
    }
}
