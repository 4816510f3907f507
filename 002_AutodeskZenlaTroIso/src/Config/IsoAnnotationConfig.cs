/*
 * Holds the isometric annotation settings that are read from and written to XML, with defaults set
 * by the parameterless constructor. Most serialized values have a companion XmlIgnore flag whose
 * name adds Specified. XmlSerializer sets that flag when the value appears in the XML, and Merge
 * uses it to tell values given in an overlay from defaults. Clone goes through the copy
 * constructor, which copies these flags and clones every style and scheme item. Style lookups
 * match a name, or the name a scheme carries, against the style collections, and Merge layers
 * another configuration onto this one in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [Serializable]
    public class IsoAnnotationConfig : IComposable<IsoAnnotationConfig>
    {
        #region Properties

        /// <summary>
        /// Has no Specified flag, so Merge always copies it from the overlay, and a false value
        /// there triggers the reset at the end of Merge.
        /// </summary>
        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlAttribute]
        public double ScaleFactor { get; set; }

        /// <summary>
        /// XmlSerializer treats a public bool named after a property plus Specified as that
        /// property's presence flag: it is set to true on reading when the attribute exists, and it
        /// is checked before writing. The same pattern holds for every flag below.
        /// </summary>
        [XmlIgnore] 
        public bool ScaleFactorSpecified { get; set; }

        [XmlAttribute]
        public double MTextWidthLimit { get; set; }

        [XmlIgnore]
        public bool MTextWidthLimitSpecified { get; set; }

        [XmlAttribute]
        public bool Grouping { get; set; }

        [XmlIgnore]
        public bool GroupingSpecified { get; set; }

        [XmlAttribute]
        public string GroupLeaderStyle { get; set; }

        [XmlIgnore]
        public bool GroupLeaderStyleSpecified { get; set; }

        [XmlAttribute]
        public GroupAlignment GroupAlignment { get; set; }

        [XmlIgnore]
        public bool GroupAlignmentSpecified { get; set; }

        [XmlAttribute]
        public string East { get; set; }

        [XmlIgnore]
        public bool EastSpecified { get; set; }

        [XmlAttribute]
        public string West { get; set; }

        [XmlIgnore]
        public bool WestSpecified { get; set; }

        [XmlAttribute]
        public string North { get; set; }

        [XmlIgnore]
        public bool NorthSpecified { get; set; }

        [XmlAttribute]
        public string South { get; set; }

        [XmlIgnore]
        public bool SouthSpecified { get; set; }

        [XmlAttribute]
        public string ElevationPos { get; set; }

        [XmlIgnore]
        public bool ElevationPosSpecified { get; set; }

        [XmlAttribute]
        public string ElevationNeg { get; set; }

        [XmlIgnore]
        public bool ElevationNegSpecified { get; set; }

        [XmlAttribute]
        public string PointDelimiter { get; set; }

        [XmlIgnore]
        public bool PointDelimiterSpecified { get; set; }

        [XmlAttribute]
        public double AlignedOffset { get; set; }

        [XmlIgnore]
        public bool AlignedOffsetSpecified { get; set; }

        [XmlAttribute]
        public double MinLeaderLength { get; set; }

        [XmlIgnore]
        public bool MinLeaderLengthSpecified { get; set; }

        [XmlAttribute]
        public double BumperDistance { get; set; }

        [XmlIgnore]
        public bool BumperDistanceSpecified { get; set; }

        [XmlAttribute]
        public bool Defaults { get; set; }

        [XmlIgnore]
        public bool DefaultsSpecified { get; set; }

        [XmlAttribute]
        public string DefaultText { get; set; }

        [XmlIgnore]
        public bool DefaultTextSpecified { get; set; }

        [XmlAttribute]
        public string DefaultTag { get; set; }

        [XmlIgnore]
        public bool DefaultTagSpecified { get; set; }

        /// <summary>
        /// Exposed without a setter, so XmlSerializer fills this existing instance by adding items;
        /// the constructors must create it before any deserialization.
        /// </summary>
        private Collection<IsoAnnoLeaderStyle> _annotationLeaderStyles;
        [XmlArray("AnnotationLeaderStyles")]
        [XmlArrayItem("AnnotationLeaderStyle",typeof(IsoAnnoLeaderStyle))]
        public Collection<IsoAnnoLeaderStyle> AnnotationLeaderStyles
        {
            get { return _annotationLeaderStyles; }
        }

        [XmlIgnore]
        public bool AnnotationLeaderStylesSpecified { get; set; }

        private Collection<IsoAnnoStyle> _annotationStyles;
        [XmlArray("AnnotationStyles")]
        [XmlArrayItem("AnnotationStyle", typeof(IsoAnnoStyle))]
        public Collection<IsoAnnoStyle> AnnotationStyles
        {
            get { return _annotationStyles; }
        }

        [XmlIgnore]
        public bool AnnotationStylesSpecified { get; set; }


        /// <summary>
        /// Has no Specified flag, so it is always written, and Merge does not take it from an
        /// overlay.
        /// </summary>
        [XmlAttribute]
        public bool ShowAllPortSizes { get; set; }

        /// <summary>
        /// Each element name maps to a scheme subclass, so the tag in the XML decides which type is
        /// created. Unlike the style collections, this list is settable, gets no default instance
        /// and stays null unless the XML or a copy supplies one.
        /// </summary>
        [XmlArray("AnnotationSchemes")]
        [XmlArrayItem("AnnoScheme", typeof(IsoAnnoScheme))]
        [XmlArrayItem("ElevationScheme", typeof(IsoElevationAnnoScheme))]
        [XmlArrayItem("LineNumberScheme", typeof(IsoLineAnnoScheme))]
        [XmlArrayItem("PropertyChangeScheme", typeof(IsoPropChangeAnnoScheme))]
        [XmlArrayItem("PropertyBreakerScheme", typeof(IsoPropBreakerAnnoScheme))]
        [XmlArrayItem("PropertyLimitScheme", typeof(IsoPropLimitScheme))]
        [XmlArrayItem("ComponentScheme", typeof(IsoCompAnnoScheme))]
        [XmlArrayItem("MapScheme", typeof(IsoMapAnnoScheme))]
        [XmlArrayItem("PulledPipeScheme", typeof(IsoPulledPipeAnnoScheme))]
        [XmlArrayItem("GroupScheme", typeof(IsoGroupAnnoScheme))]
        [XmlArrayItem("EndConnectionScheme", typeof(IsoAnnoEndConnectionScheme))]
        [XmlArrayItem("ReferenceDimensionScheme", typeof(IsoRefDimensionAnnoScheme))]
        public Collection<IsoAnnoScheme> AnnotationSchemes { get; set; }

        [XmlIgnore]
        public bool AnnotationSchemesSpecified { get; set; }

        #endregion

        #region Construction
        /// <summary>
        /// Defaults apply to any attribute absent from the XML. Every Specified flag stays false,
        /// so when such an instance is used as an overlay, Merge takes none of these defaults
        /// except Enabled.
        /// </summary>
        public IsoAnnotationConfig()
        {
            Enabled = true;

            // 1.8 / 14.4 evaluates to 0.125.
            ScaleFactor = 1.8d/14.4d;
            MTextWidthLimit = -1d;

            East = "E ";
            West = string.Empty;
            North = "N ";
            South = string.Empty;
            ElevationPos = "EL ";
            ElevationNeg = string.Empty;
            PointDelimiter = "\n";

            AlignedOffset = 2d;
            MinLeaderLength = 10.0;
            BumperDistance = 2.0;

            _annotationStyles = new Collection<IsoAnnoStyle>();
            _annotationLeaderStyles = new Collection<IsoAnnoLeaderStyle>();

            Defaults = true;
            DefaultText = "??";

            Grouping = false;
            GroupAlignment = GroupAlignment.Left;

            ShowAllPortSizes = false;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null source. Scalars and their flags are copied by
        /// value. Each collection gets a fresh instance filled with each item's Clone result, so
        /// adding or removing items on the copy leaves the source lists unchanged.
        /// </summary>
        public IsoAnnotationConfig(IsoAnnotationConfig obj)
        {
            if (obj == null)
                throw new ArgumentNullException();

            Enabled = obj.Enabled;

            ScaleFactor = obj.ScaleFactor;
            ScaleFactorSpecified = obj.ScaleFactorSpecified;
            MTextWidthLimit = obj.MTextWidthLimit;
            MTextWidthLimitSpecified = obj.MTextWidthLimitSpecified;

            North = obj.North;
            NorthSpecified = obj.NorthSpecified;
            East = obj.East;
            EastSpecified = obj.EastSpecified;
            South = obj.South;
            SouthSpecified = obj.SouthSpecified;
            West = obj.West;
            WestSpecified = obj.WestSpecified;
            ElevationPos = obj.ElevationPos;
            ElevationPosSpecified = obj.ElevationPosSpecified;
            ElevationNeg = obj.ElevationNeg;
            ElevationNegSpecified = obj.ElevationNegSpecified;
            PointDelimiter = obj.PointDelimiter;
            PointDelimiterSpecified = obj.PointDelimiterSpecified;

            AlignedOffset = obj.AlignedOffset;
            AlignedOffsetSpecified = obj.AlignedOffsetSpecified;
            MinLeaderLength = obj.MinLeaderLength;
            MinLeaderLengthSpecified = obj.MinLeaderLengthSpecified;
            BumperDistance = obj.BumperDistance;
            BumperDistanceSpecified = obj.BumperDistanceSpecified;

            Grouping = obj.Grouping;
            GroupingSpecified = obj.GroupingSpecified;
            GroupLeaderStyle = obj.GroupLeaderStyle;
            GroupLeaderStyleSpecified = obj.GroupLeaderStyleSpecified;
            GroupAlignment = obj.GroupAlignment;
            GroupAlignmentSpecified = obj.GroupAlignmentSpecified;

            Defaults = obj.Defaults;
            DefaultsSpecified = obj.DefaultsSpecified;
            DefaultText = obj.DefaultText;
            DefaultTextSpecified = obj.DefaultTextSpecified;
            DefaultTag = obj.DefaultTag;
            DefaultTagSpecified = obj.DefaultTagSpecified;

            ShowAllPortSizes = obj.ShowAllPortSizes;

            _annotationStyles = new Collection<IsoAnnoStyle>();
            foreach (var annotationStyle in obj.AnnotationStyles)
                _annotationStyles.Add(annotationStyle.Clone());

            _annotationLeaderStyles = new Collection<IsoAnnoLeaderStyle>();
            foreach (var annotationLeaderStyle in obj.AnnotationLeaderStyles)
                _annotationLeaderStyles.Add(annotationLeaderStyle.Clone());

            // A null scheme list in the source stays null in the copy rather than becoming empty.
            if (obj.AnnotationSchemes != null)
            {
                AnnotationSchemes = new Collection<IsoAnnoScheme>();
                foreach (var annotationScheme in obj.AnnotationSchemes)
                    AnnotationSchemes.Add(annotationScheme.Clone());
            }

            AnnotationStylesSpecified = obj.AnnotationStylesSpecified;
            AnnotationLeaderStylesSpecified = obj.AnnotationLeaderStylesSpecified;
            AnnotationSchemesSpecified = obj.AnnotationSchemesSpecified;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Matching ignores case. Because LastOrDefault is used, the last of several styles with
        /// the same name wins. Returns null when nothing matches. A null or an empty name throws
        /// ArgumentNullException.
        /// </summary>
        public IsoAnnoStyle GetAnnotationStyle(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException();

            return AnnotationStyles.LastOrDefault(
                          a => string.Equals(name, a.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same rules as the style lookup by name: names match case-insensitively, the last match
        /// wins, the result is null when no style matches, and a null or empty name throws.
        /// </summary>
        public IsoAnnoLeaderStyle GetAnnotationLeaderStyle(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException();

            return AnnotationLeaderStyles.LastOrDefault(
                          a => string.Equals(name, a.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A scheme without an AnnotationStyle name yields null instead of the exception that the
        /// string overload would throw.
        /// </summary>
        public IsoAnnoStyle GetAnnotationStyle(IsoAnnoScheme scheme)
        {
            if (scheme == null)
                throw new ArgumentNullException();

            return string.IsNullOrEmpty(scheme.AnnotationStyle) ? null : GetAnnotationStyle(scheme.AnnotationStyle);
        }

        public IsoAnnoLeaderStyle GetAnnotationLeaderStyle(IsoAnnoScheme scheme)
        {
            if (scheme == null)
                throw new ArgumentNullException();

            return string.IsNullOrEmpty(scheme.LeaderStyle) ? null : GetAnnotationLeaderStyle(scheme.LeaderStyle);
        }

        /// <summary>
        /// The copy follows the copy constructor's rules, so its collections are independent of
        /// this instance.
        /// </summary>
        public virtual IsoAnnotationConfig Clone()
        {
            return new IsoAnnotationConfig(this);
        }

        /// <summary>
        /// Overlays another configuration onto this instance in place and throws
        /// ArgumentNullException for a null overlay. Of the scalar settings, only Enabled,
        /// AlignedOffset and BumperDistance are taken, and the last two only when flagged
        /// Specified. AnnotationSchemes on this instance must be non-null, because the global
        /// schemes are read from it before anything else happens.
        /// </summary>
        public void Merge(IsoAnnotationConfig overlay)
        {
            if (overlay == null)
                throw new ArgumentNullException();

            Enabled = overlay.Enabled;

            if (overlay.AlignedOffsetSpecified)
                AlignedOffset = overlay.AlignedOffset;
            if (overlay.BumperDistanceSpecified)
                BumperDistance = overlay.BumperDistance;

            // Both the flag and a non-null collection are required. Util.OverlayNamedItems then
            // combines the overlay's items into this instance's collection.
            if (overlay.AnnotationStylesSpecified && overlay.AnnotationStyles != null)
                Util.OverlayNamedItems(AnnotationStyles, overlay.AnnotationStyles);

            if (overlay.AnnotationLeaderStylesSpecified && overlay.AnnotationLeaderStyles != null)
                Util.OverlayNamedItems(AnnotationLeaderStyles, overlay.AnnotationLeaderStyles);

            // Merge Annotation Schemes, by adding any missing Global schemes 
            var enabledglobals = AnnotationSchemes.Where(a => a.Global).ToList();
            // The globals were captured before this point because replacing the list would lose
            // them. The overlay's list is adopted by reference, not copied, so the globals
            // appended next also land in the overlay's collection. A global whose name equals an
            // overlay scheme's name under ordinal comparison is dropped. Example: base A (global),
            // B, G (global) with overlay A, C gives A and C from the overlay, then G.
            if (overlay.AnnotationSchemesSpecified && overlay.AnnotationSchemes != null)
            {
                AnnotationSchemes = overlay.AnnotationSchemes;

                // Add any Global schemes. Global schemes will have already overridden machine specific ones
                foreach (var globalscheme in enabledglobals.Where(
                                        s => !AnnotationSchemes.Any
                                                 (
                                                     a => string.CompareOrdinal(s.Name, a.Name) == 0
                                                 )))
                    AnnotationSchemes.Add(globalscheme);
            }

            // Cookie handling. Specifying <IsoAnnotationConfig Enabled="true"> in a cookie causes this part of the path 
            // to run. It is not possible to override/disable in this way, as it is hardcoded to always enabled.
            if (!Enabled)
            {
                // Reached when the overlay set Enabled to false. Enabled is forced back to true,
                // and the list keeps only the captured globals in their original order. Example:
                // base A (global), B, G (global) yields A, G. The list cleared here may be the
                // overlay's own collection adopted above.
                Enabled = true;
                AnnotationSchemes.Clear();
                // This cookie should only be merging Enabled with Global schemes, so if some Global schemes have already
                // been merged into the base configuration, this cookie needs to insert them at the beginning of the list.
                foreach (var globalscheme in enabledglobals)
                    AnnotationSchemes.Add(globalscheme);
            }
        }
        #endregion
    }
}
