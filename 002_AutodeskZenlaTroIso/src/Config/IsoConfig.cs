using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Table row style pairing a row type with a style name; both values are copied by value, so
    /// clones share no mutable state.
    /// </summary>
    [Serializable()]
    public class IsoTableRowStyle
    {
        [XmlAttribute]
        public RowType RowType
        {
            get;
            set;
        }

        [XmlAttribute]
        public string StyleName
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to a data row with an empty style name, so a row deserialized without
        /// attributes still has a non-null StyleName.
        /// </summary>
        public IsoTableRowStyle()
        {
            RowType = RowType.Data;
            StyleName = string.Empty;
        }

        /// <summary>
        /// Copies without a null check, so passing null throws a NullReferenceException rather than
        /// an ArgumentNullException.
        /// </summary>
        public IsoTableRowStyle(IsoTableRowStyle trs)
        {
            RowType = trs.RowType;
            StyleName = trs.StyleName;
        }

        /// <summary>
        /// Create a copy of the object
        /// </summary>
        /// <returns>New clone.</returns>
        public IsoTableRowStyle Clone()
        {
            return new IsoTableRowStyle(this);
        }
    }

    /// <summary>
    /// Bend and elbow display settings that can be layered over another instance through Merge.
    /// </summary>
    [Serializable]
    public class IsoBendElbowConfig : IComposable<IsoBendElbowConfig>
    {
        /// <summary>
        /// Indicates how to display the bend.
        /// </summary>
        [XmlAttribute]
        public BendElbowRepresentation Bend
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates how to display the elbow.
        /// </summary>
        [XmlAttribute]
        public BendElbowRepresentation Elbow
        {
            get;
            set;
        }

        /// <summary>
        /// Both representations default to Round until an overlay or serialized value replaces
        /// them.
        /// </summary>
        public IsoBendElbowConfig()
        {
            Bend = BendElbowRepresentation.Round;
            Elbow = BendElbowRepresentation.Round;
        }

        /// <summary>
        /// Create a copy of an IsoBendElbowConfig object
        /// </summary>
        /// <param name="obj">Object to copy</param>
        public IsoBendElbowConfig(IsoBendElbowConfig obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException();
            }

            Bend = obj.Bend;
            Elbow = obj.Elbow;
        }

        /// <summary>
        /// Clone this object
        /// </summary>
        /// <returns>New object</returns>
        public virtual IsoBendElbowConfig Clone()
        {
            return new IsoBendElbowConfig(this);
        }

        /// <summary>
        /// Merge in overlay
        /// </summary>
        /// <param name="overlay">IsoBendElbowConfig to overlay</param>
        public void Merge(IsoBendElbowConfig overlay)
        {
            // A missing overlay is rejected rather than treated as "no change".
            if (overlay == null)
            {
                throw new ArgumentNullException();
            }
            // Both values are taken from the overlay unconditionally, since enum values carry no
            // "unset" state; the overlay always wins.
            Bend = overlay.Bend;
            Elbow = overlay.Elbow;
        }
    }

    /// <summary>
    /// Geometry settings for intersections, distortion limits and pipe gaps.
    /// </summary>
    [Serializable()]
    public class IsoGeometryConfig
    {
        /// <summary>
        /// Constructs a default Geometry Theme with no intersections and no gap lines.
        /// </summary>
        public IsoGeometryConfig()
        {
            // MakeupLength is not set here and so starts at 0.0 until configured.
            IntersectionType = IntersectionType.None;
            // An odd-angled branch whose height-to-width ratio is below 1.5 is drawn as a
            // parallelogram; at 1.5 or above it becomes a rectangle.
            MaxDistortionRatio = 1.5;
            PipeGapLength = 6.0;
            GapLeaderLine = false;
            GapDimensionExtensionLine = false;
        }

        /// <summary>
        /// The type of Geometry intersections.
        /// </summary>
        [XmlAttribute]
        public IntersectionType IntersectionType
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates the ratio of the height to the width beyond which an odd-angled branch is drawn as a rectangle.
        /// If the ratio of height to width is smaller than this value, a parallelogram is used.
        /// </summary>
        [XmlAttribute]
        public double MaxDistortionRatio
        {
            get;
            set;
        }

        /// <summary>
        /// Determines the length of pipe gap.
        /// </summary>
        [XmlAttribute]
        public double PipeGapLength
        {
            get;
            set;
        }

        /// <summary>
        /// Determines the length of the makeup piece.
        /// </summary>
        [XmlAttribute]
        public double MakeupLength
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether to use a piece of leader line to create a gap when End Distance are unlabeled, in skew connections.
        /// </summary>
        [XmlAttribute]
        public bool GapLeaderLine
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether to use a dimension extension line to create a gap when End Distance are unlabeled, in skew connections.
        /// </summary>
        [XmlAttribute]
        public bool GapDimensionExtensionLine
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Skew dimensioning, slope annotation, hatching and angular dimension settings for skewed pipe
    /// runs.
    /// </summary>
    [Serializable()]
    public class IsoSkewConfig
    {
        /// <summary>
        /// Skew Dimension 2D preference
        /// </summary>
        [XmlAttribute]
        public Skew2D Skew2D
        {
            get;
            set;
        }

        /// <summary>
        /// Skew Dimension 3D preference
        /// </summary>
        [XmlAttribute]
        public Skew3D Skew3D
        {
            get;
            set;
        }

        /// <summary>
        /// Flag to include skew dimension on branch.
        /// </summary>
        [XmlAttribute]
        public bool IncludeBranches
        {
            get;
            set;
        }

        /// <summary>
        /// Flag to add slope annotation.
        /// </summary>
        [XmlAttribute]
        public Slope Slope
        {
            get;
            set;
        }

        /// <summary>
        /// The slope symbol type
        /// </summary>
        [XmlAttribute]
        public SlopeSymbolType SlopeSymbolType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the slope symbol.
        /// </summary>
        [XmlIgnore]
        public string SlopeSymbol
        {
            get
            {
                // Looks up the block name keyed by the enum name, so every SlopeSymbolType value
                // used must have an entry in SlopeSymbols; a replaced or trimmed dictionary can
                // make this lookup fail.
                return SlopeSymbols[SlopeSymbolType.ToString()];
            }
        }

        /// <summary>
        /// The collection of available annotation symbols.
        /// </summary>
        public AttributeDictionary SlopeSymbols
        {
            // Serialized as an element, so a loaded file may supply its own symbol table in place
            // of the constructor defaults.
            get;
            set;
        }

        /// <summary>
        /// Flag indicating if the annotation should be below pipe.
        /// </summary>
        [XmlAttribute]
        public bool SlopeSymbolBelowPipe
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the slope symbol offset.
        /// </summary>
        /// <value>The slope symbol offset.</value>
        [XmlAttribute]
        public double SlopeSymbolOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the maximum the slope angle (in degrees) before
        /// generating a warning
        /// </summary>
        [XmlAttribute]
        public double MaxSlopeAngle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the minimum slope ratio.
        /// </summary>
        /// <value>The minimum slope ratio.</value>
        [XmlAttribute]
        public double MinSlopeRatio
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the non skew angle tolerance.
        /// </summary>
        /// <value>The non skew angle tolerance.</value>
        [XmlAttribute]
        public double NonSkewAngleTolerance
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the skew tolerance equal point.
        /// </summary>
        /// <value>The skew tolerance equal point.</value>
        [XmlAttribute]
        public double SkewToleranceEqualPoint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the scale used for hatching the pattern.
        /// </summary>
        /// <value>The hatch pattern scale.</value>
        [XmlAttribute]
        public double HatchPatternScale
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the color index of the hatch pattern.
        /// </summary>
        /// <value>The color index of the hatch.</value>
        [XmlAttribute]
        public int HatchColorIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the hatch boundary fill amount.
        /// </summary>
        /// <value>The hatch boundary fill amount.</value>
        [XmlAttribute]
        public double HatchBoundaryFillAmount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the hatch pattern.
        /// </summary>
        /// <value>The name of the hatch pattern.</value>
        [XmlAttribute]
        public string HatchPatternName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the hatch offset.
        /// </summary>
        /// <value>The hatch offset.</value>
        [XmlAttribute]
        public double HatchOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the stacking ratio.
        /// </summary>
        /// <value>The stacking ratio.</value>
        [XmlAttribute]
        public double StackingRatio
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets H angle suffix.
        /// </summary>
        /// <value>The H angle suffix.</value>
        [XmlAttribute]
        public string HAngleSuffix
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the V angle suffix.
        /// </summary>
        /// <value>The V angle suffix.</value>
        [XmlAttribute]
        public string VAngleSuffix
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether dimension is enabled.
        /// </summary>
        /// <value><c>true</c> if Dimensions is enabled; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool EnableDimension
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the skew DIM angular style.
        /// </summary>
        /// <value>The skew DIM angular style.</value>
        [XmlAttribute]
        public SkewDimAngularStyle SkewDimAngularStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DIM angular text offset.
        /// </summary>
        /// <value>The DIM angular text offset.</value>
        [XmlAttribute]
        public double DimAngularTextOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the angular annotation size for right angle.
        /// </summary>
        /// <value>The size of the right angle.</value>
        [XmlAttribute]
        public double RightAngleSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the color index of the right angle annotation.
        /// </summary>
        /// <value>The color index of the right angle.</value>
        [XmlAttribute]
        public short RightAngleColorIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IsoSkewConfig"/> class.
        /// </summary>
        public IsoSkewConfig()
        {
            // The defaults below apply only when the XML omits the corresponding attribute.
            Skew2D = Skew2D.TrianglePlusNormalDimensioning;
            Skew3D = Skew3D.DoubleTriangles;

            IncludeBranches = true;
            Slope = Slope.TrianglePlusFallIndicator;
            SlopeSymbolBelowPipe = true;
            SlopeSymbolType = SlopeSymbolType.Ratio;
            // Each SlopeSymbolType name maps to its annotation block; SuppressFallIndicator reuses
            // the plain triangle block.
            SlopeSymbols = new AttributeDictionary();
            SlopeSymbols.Add(SlopeSymbolType.Angle.ToString(), "AnnoSlopeAngle");
            SlopeSymbols.Add(SlopeSymbolType.Ratio.ToString(), "AnnoSlopeRatio");
            SlopeSymbols.Add(SlopeSymbolType.Percent.ToString(), "AnnoSlopePercent");
            SlopeSymbols.Add(SlopeSymbolType.Gradient.ToString(), "AnnoSlopeGradient");
            SlopeSymbols.Add(SlopeSymbolType.ImperialIncline.ToString(), "AnnoSlopeImperialIncline");
            SlopeSymbols.Add(SlopeSymbolType.MetricIncline.ToString(), "AnnoSlopeMetricIncline");
            SlopeSymbols.Add(SlopeSymbolType.SuppressFallIndicator.ToString(), "AnnoSlopeTriangle");
            SlopeSymbolOffset = 20.0;
            // Slope angles above 5 degrees are meant to raise a warning.
            MaxSlopeAngle = 5.0;
            // A ratio of 0.001 is a fall of 1 unit per 1000 units of run.
            MinSlopeRatio = 0.001;
            NonSkewAngleTolerance = 1.5;
            HatchPatternScale = 1.0;
            HatchColorIndex = 1;
            // Written as a fraction to keep the 0.75 over 3 split visible; evaluates to 0.25.
            HatchBoundaryFillAmount = 0.75 / 3.0;
            HatchPatternName = "LINE";
            HatchOffset = 10.0;
            SkewDimAngularStyle = SkewDimAngularStyle.DimAngularWithSuffixAndArc;
            DimAngularTextOffset = 20.0;
            StackingRatio = 0.33;
            HAngleSuffix = "H";
            VAngleSuffix = "V";
            // RightAngleColorIndex and HatchColorIndex both default to color index 1.
            RightAngleSize = 0.1;
            RightAngleColorIndex = 1;
            EnableDimension = true;
            SkewToleranceEqualPoint = 0.01;
        }
    }

    /// <summary>
    /// IsoConfig is the root of the IsoTheme. It specifies a filter to select objects to display.
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(IsoVentAndDrainConfig))]
    [XmlInclude(typeof(IsoFittingToFittingConfig))]
    public class IsoConfig : IIsoConfig, IComposable<IIsoConfig>, IFilterDefinition
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IsoConfig"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        [XmlAttribute]
        public string Filter { get; set; }

        /// <summary>
        /// Enabled property may be omitted from serialization
        /// </summary>
        [XmlIgnore]
        public bool EnabledSpecified { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether included in reporting.
        /// </summary>
        /// <value><c>true</c> if reporting; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool Reporting { get; set; }

        /// <summary>
        /// Enabled property may be omitted from serialization
        /// </summary>
        [XmlIgnore]
        public bool ReportingSpecified { get; set; }

        /// <summary>
        /// The dimensional theme
        /// </summary>
        public IsoDimensionConfig Dimensions { get; set; }

        /// <summary>
        /// The annotation theme
        /// </summary>
        public IsoAnnotationConfig Annotations { get; set; }

        /// <summary>
        /// The bend elbow theme
        /// </summary>
        public IsoBendElbowConfig BendElbow { get; set; }

        /// <summary>
        /// The symbol theme
        /// </summary>
        public IsoSymbolConfig Symbols { get; set; }

        /// <summary>
        /// The insulation theme
        /// </summary>
        public IsoInsulationConifg Insulation { get; set; }

        /// <summary>
        /// Constructs a default Iso theme. It has no filter (matches all objects) and is enabled.
        /// </summary>
        public IsoConfig()
        {
            // No Filter is set, so a default theme matches all objects.
            Name = "Default";
            Enabled = true;
            this.Reporting = true;
        }

        /// <summary>
        /// Constructs a copy of an IsoTheme.
        /// </summary>
        /// <param name="obj">The IsoTheme to copy.</param>
        public IsoConfig(IIsoConfig obj)
        {
            // Sub-configurations are deep-copied so that later merges on the copy cannot change
            // the source theme.
            if (obj == null)
            {
                throw new ArgumentNullException();
            }

            // Simple copy, these are value types or non-mutable
            Name = obj.Name;
            Filter = obj.Filter;
            Enabled = obj.Enabled;
            EnabledSpecified = obj.EnabledSpecified;
            Reporting = obj.Reporting;
            ReportingSpecified = obj.ReportingSpecified;

            // Sub-objects may be null in overlays.
            Dimensions = (obj.Dimensions != null) ? obj.Dimensions.Clone() : null;
            BendElbow = (obj.BendElbow != null) ? obj.BendElbow.Clone() : null;
            Annotations = (obj.Annotations != null) ? obj.Annotations.Clone() : null;
            Symbols = (obj.Symbols != null) ? obj.Symbols.Clone() : null;
            Insulation = (obj.Insulation != null) ? obj.Insulation.Clone() : null;
        }

        /// <summary>
        /// Create a copy of the theme.
        /// </summary>
        /// <returns>A new object.</returns>
        public virtual IsoConfig Clone()
        {
            // The cast selects the IIsoConfig copy constructor explicitly.
            return new IsoConfig((IIsoConfig)this);
        }

        /// <summary>
        /// Merges the overlay theme with this one. Changes to the theme are applied in place.
        /// </summary>
        /// <param name="overlay">The theme to merge.</param>
        public virtual void Merge(IIsoConfig overlay)
        {
            if (overlay == null)
            {
                throw new ArgumentNullException();
            }

            // Merging an instance into itself is refused, because the nested Merge calls would
            // read and write the same objects.
            if (this == overlay)
            {
                throw new ArgumentException("Cannot overlay this object with itself.", "overlay");
            }

            // Both themes must be enabled; there is no rule for combining filters from disabled
            // themes.
            if (!Enabled || !overlay.Enabled)
            {
                // This could be implemented, but consider possible implications like which filter to use.
                throw new InvalidOperationException("Cannot overlay disabled themes.");
            }

            // Merge these elements.
            Name = MergeName(Name, overlay.Name);
            // Reporting stays on only when both themes report; either side can switch it off.
            Reporting = overlay.Reporting && Reporting;

            // Each sub-configuration follows the same rule: a null overlay part leaves this part
            // unchanged, a null local part takes a clone of the overlay part so the two never
            // share an instance, and otherwise the parts merge in place.
            if (overlay.Dimensions != null)
            {
                if (Dimensions == null)
                {
                    Dimensions = overlay.Dimensions.Clone();
                }
                else
                {
                    Dimensions.Merge(overlay.Dimensions);
                }
            }

            if (overlay.BendElbow != null)
            {
                if (BendElbow == null)
                {
                    BendElbow = overlay.BendElbow.Clone();
                }
                else
                {
                    BendElbow.Merge(overlay.BendElbow);
                }
            }

            if (overlay.Annotations != null)
            {
                if (Annotations == null)
                {
                    Annotations = overlay.Annotations.Clone();
                }
                else
                {
                    Annotations.Merge(overlay.Annotations);
                }
            }

            if (overlay.Symbols != null)
            {
                if (Symbols == null)
                {
                    Symbols = overlay.Symbols.Clone();
                }
                else
                {
                    Symbols.Merge(overlay.Symbols);
                }
            }

            if (overlay.Insulation != null)
            {
                if (Insulation == null)
                {
                    Insulation = overlay.Insulation.Clone();
                }
                else
                {
                    Insulation.Merge(overlay.Insulation);
                }
            }
        }

        /// <summary>
        /// Merges the theme names.
        /// </summary>
        /// <param name="name">The first name.</param>
        /// <param name="overlay">The overlay name.</param>
        /// <returns>A new name.</returns>
        public static string MergeName(string name, string overlay)
        {
            // Joins the names with a semicolon so the merged theme records its layers; merging
            // "Default" with "Site" gives "Default;Site". The invariant culture keeps the result
            // independent of locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0};{1}", name, overlay);
        }
    }

    /// <summary>
    /// Contains settings for managing files used by the ISO tool in ZenlaTro.
    /// </summary>
    [Serializable]
    public class IsoFileConfig : IComposable<IsoFileConfig>
    {
        /// <summary>
        /// Use DWG file as source of Symbols
        /// </summary>
        [XmlAttribute]
        public String SymbolLibrary
        {
            get;
            set;
        }

        /// <summary>
        /// Use DWG file as source of spool drawing template
        /// </summary>
        [XmlAttribute]
        public String DrawingTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies the log file.
        /// </summary>
        [XmlAttribute]
        public String LogFile
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies an XML file to use as a symbol map.
        /// </summary>
        [XmlAttribute]
        public String SymbolMap
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies an XML file to use as a part property name map.
        /// </summary>
        [XmlAttribute]
        public String PropertyNameMap
        {
            get;
            set;
        }

        /// <summary>
        /// Declare default constructor for serialization.
        /// </summary>
        public IsoFileConfig()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="obj">Object to copy</param>
        public IsoFileConfig(IsoFileConfig obj)
        {
            // No null check here, so copying from null throws a NullReferenceException.
            SymbolLibrary = obj.SymbolLibrary;
            DrawingTemplate = obj.DrawingTemplate;
            LogFile = obj.LogFile;
            SymbolMap = obj.SymbolMap;
            PropertyNameMap = obj.PropertyNameMap;
        }

        /// <summary>
        /// Merge overlay into this one, updating values in place.
        /// </summary>
        /// <param name="overlay">Overlay object.</param>
        public void Merge(IsoFileConfig overlay)
        {
            if (overlay == null)
            {
                throw new ArgumentNullException("overlay");
            }

            // An empty or null overlay path means "inherit", so an overlay cannot clear a path
            // that is already set.
            if (!string.IsNullOrEmpty(overlay.SymbolLibrary))
            {
                SymbolLibrary = overlay.SymbolLibrary;
            }

            if (!string.IsNullOrEmpty(overlay.DrawingTemplate))
            {
                DrawingTemplate = overlay.DrawingTemplate;
            }

            if (!string.IsNullOrEmpty(overlay.SymbolMap))
            {
                SymbolMap = overlay.SymbolMap;
            }

            if (!string.IsNullOrEmpty(overlay.PropertyNameMap))
            {
                PropertyNameMap = overlay.PropertyNameMap;
            }

            if (!string.IsNullOrEmpty(overlay.LogFile))
            {
                LogFile = overlay.LogFile;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="Object"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            IsoFileConfig other = obj as IsoFileConfig;

            if (other == null)
            {
                return false;
            }

            // Equality compares all five paths by ordinal string value; it must stay in step with
            // ToString, which GetHashCode depends on.
            return SymbolLibrary == other.SymbolLibrary && DrawingTemplate == other.DrawingTemplate && SymbolMap == other.SymbolMap && PropertyNameMap == other.PropertyNameMap
                && LogFile == other.LogFile;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table
        /// </returns>
        public override int GetHashCode()
        {
            // The hash is built from the formatted resource string; if that format leaves out a
            // field, unequal objects may hash alike, but equal objects still hash the same.
            return this.ToString().GetHashCode();
        }

        public override string ToString()
        {
            return String.Format(Autodesk.ZenlaTro.Iso.Properties.Resources.ToStringIsoFileConfig, this.SymbolLibrary, this.DrawingTemplate, this.SymbolMap, this.PropertyNameMap, this.LogFile);
        }

        /// <summary>
        /// Clone this object
        /// </summary>
        /// <returns>New object</returns>
        public virtual IsoFileConfig Clone()
        {
            return new IsoFileConfig(this);
        }
    }

    /// <summary>
    /// Logging settings; each *Specified flag controls whether the XML serializer writes the
    /// matching attribute.
    /// </summary>
    [Serializable]
    public class IsoLogConfig
    {
        /// <summary>
        /// Gets or sets the layout pattern.
        /// </summary>
        /// <value>The layout pattern.</value>
        [XmlAttribute]
        public string LayoutPattern
        {
            get;
            set;
        }

        /// <summary>
        /// Level to save log messages.
        /// </summary>
        [XmlAttribute]
        public LogLevel LogLevel
        {
            get;
            set;
        }

        /// <summary>
        /// LogLevel may be omitted from serialization
        /// </summary>
        [XmlIgnore]
        public bool LogLevelSpecified
        {
            get;
            set;
        }

        /// <summary>
        /// Size of the log message buffer 
        /// </summary>
        [XmlAttribute]
        public int EventBufferSize
        {
            get;
            set;
        }

        /// <summary>
        /// EventBufferSize may be omitted from serialization
        /// </summary>
        [XmlIgnore]
        public bool EventBufferSizeSpecified
        {
            get;
            set;
        }

        /// <summary>
        /// Flag to save the log file in the output folder
        /// </summary>
        [XmlAttribute]
        public bool SaveToOutputPath
        {
            get;
            set;
        }

        /// <summary>
        /// SaveToOutputPath may be omitted from serialization
        /// </summary>
        [XmlIgnore]
        public bool SaveToOutputPathSpecified
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IsoLogConfig"/> class.
        /// </summary>
        public IsoLogConfig()
        {
            // This is a log4net-style conversion pattern: date, thread padded to 4, level padded
            // to 5, the last logger name segment padded to 16, then the message and any exception.
            LayoutPattern = "%date [%4thread] %-5level [%-16logger{1}] %message%newline%exception";
            LogLevel = LogLevel.Info;
            EventBufferSize = 512;
        }
    }

    /// <summary>
    /// Split rules for sheets, models, spools and automatic splitting, plus the named filters used
    /// in split expressions.
    /// </summary>
    [Serializable]
    public class IsoSplitConfig
    {
        /// <summary>
        /// gets or sets the default split points of isometric.
        /// </summary>
        /// <value>The default split points.</value>
        [XmlArrayItem("SplitPoint")]
        public Collection<PreferredSplitPoint> DefaultSplitPoints
        {
            // Get-only collections are filled in place by XmlSerializer, which is why the
            // constructor has to create them.
            get
            {
                return _defaultSplitPoints;
            }
        }

        private Collection<PreferredSplitPoint> _defaultSplitPoints;

        /// <summary>
        /// gets or sets the split points used while creating isometric.
        /// </summary>
        /// <value>The split points.</value>
        [XmlArrayItem("SplitPoint")]
        public Collection<PreferredSplitPoint> SplitPoints
        {
            get
            {
                return _SplitPoints;
            }
        }

        private Collection<PreferredSplitPoint> _SplitPoints;

        /// <summary>
        /// The split filters used during connectors determination.
        /// </summary>
        [XmlArrayItem("SplitFilter")]
        public Collection<FilterItem> SplitFilters
        {
            get
            {
                return _filters;
            }
        }

        private Collection<FilterItem> _filters;

        /// <summary>
        /// Gets or sets the ISO-ISO split configuration
        /// </summary>
        /// <value>The sheet split.</value>
        public SheetSplitPoint SheetSplitPoint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the model split configuration.
        /// </summary>
        /// <value>The model split.</value>
        public ModelSplitConfig Model
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the spool split configuration.
        /// </summary>
        /// <value>The spool split.</value>
        public SpoolSplitConfig Spool
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the auto split configuration.
        /// </summary>
        /// <value>The auto split.</value>
        public AutoSplitConfig Auto
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the continuation component configuration
        /// </summary>
        public IsoContinuationComponentsConfig IsoContinuationComponents;

        /// <summary>
        /// Initializes a new instance of the IsoSplitConfig class.
        /// </summary>
        public IsoSplitConfig()
        {
            _defaultSplitPoints = new Collection<PreferredSplitPoint>();
            _SplitPoints = new Collection<PreferredSplitPoint>();
            _filters = new Collection<FilterItem>();
            SheetSplitPoint = new SheetSplitPoint();
            Model = new ModelSplitConfig();
            Spool = new SpoolSplitConfig();
            Auto = new AutoSplitConfig();
            IsoContinuationComponents = new IsoContinuationComponentsConfig();
        }

        /// <summary>
        /// Public method to parse the Filter
        /// </summary>
        /// <param name="filter">User Defined Filter</param>
        /// <returns>filter string</returns>
        public string ParseFilter(string filter)
        {
            // Each occurrence of a filter name is replaced by that filter's expression in
            // parentheses, so a name containing the text of another name can be partly rewritten.
            // Items are applied in collection order, so an expanded filter may in turn contain
            // names that later items replace.
            if (_filters != null)
            {
                foreach (var filterItem in _filters)
                {
                    // A null filter argument throws a NullReferenceException here.
                    if (filter.Contains(filterItem.Name))
                    {
                        filter = filter.Replace(filterItem.Name, string.Format("({0})", filterItem.Filter));
                    }
                }
            }

            // Replaced after named filters are expanded, so MaxPipeLength inside a filter's text
            // is substituted as well; with the default of 6000 it becomes '6000', formatted with
            // the current culture.
            if (filter.Contains("MaxPipeLength"))
            {
                filter = filter.Replace("MaxPipeLength", string.Format("'{0}'", Spool.MaxPipeLength));
            }

            return filter;
        }
    }

    [Serializable]
    public class PreferredSplitPoint : IFilterDefinition
    {
        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        [XmlAttribute]
        public string Filter
        {
            get;
            set;
        }
    }

    [Serializable]
    public class FilterItem : IFilterDefinition
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the filter
        /// </summary>
        /// <value>The filter.</value>
        [XmlAttribute]
        public string Filter
        {
            get;
            set;
        }
    }

    /// <summary>
    /// ISO-ISO Split Configuration.
    /// </summary>
    [Serializable]
    public class SheetSplitPoint
    {
        /// <summary>
        /// Gets or sets a value indicating whether there is change.
        /// </summary>
        /// <value><c>true</c> if any change; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool Change
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the connector.
        /// </summary>
        /// <value>The connector.</value>
        public IsoConnectorConfig Connector
        {
            get;
            set;
        }

        public SheetSplitPoint()
        {
            Change = true;
            Connector = new IsoConnectorConfig();
        }
    }

    [Serializable]
    public class ModelSplitConfig
    {
        /// <summary>
        /// Gets or sets a value indicating whether split is enabled.
        /// </summary>
        [XmlAttribute]
        public bool Split
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the split method.
        /// </summary>
        /// <value>The split method.</value>
        [XmlAttribute]
        public ModelSplitMethod ModelSplitMethod
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the model split properties.
        /// </summary>
        public PropertiesConfig Properties
        {
            get;
            set;
        }

        public ModelSplitConfig()
        {
            Split = true;
            ModelSplitMethod = ModelSplitMethod.ModelBreakPoint;
            Properties = new PropertiesConfig();
        }
    }

    [Serializable]
    public class PropertiesConfig : IFilterDefinition
    {
        /// <summary>
        /// Gets or sets the property change.
        /// </summary>
        /// <value>The property change.</value>
        [XmlAttribute]
        public string PropertyChange
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        [XmlAttribute]
        public string Filter
        {
            get;
            set;
        }

        public PropertiesConfig()
        {
            PropertyChange = string.Empty;
            Filter = string.Empty;
        }
    }

    /// <summary>
    /// Represents configuration for support connectors.
    /// </summary>
    public class IsoConnectorConfig
    {
        /// <summary>
        /// Gets or sets the type of the connector.
        /// </summary>
        /// <value>The type of the connector.</value>
        [XmlAttribute]
        public ConnectorType ConnectorType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the connector type.
        /// </summary>
        /// <value>The name of the connector type.</value>
        [XmlIgnore]
        public string ConnectorTypeName
        {
            get
            {
                // With no connector type, a configured symbol name is used; otherwise the name
                // falls back to "Weld".
                if (ConnectorType == ConnectorType.SymbolName )
                {
                    if (!string.IsNullOrEmpty(this.SymbolName))
                    {
                        return this.SymbolName;
                    }
                    else
                    {
                        return ConnectorType.Weld.ToString();
                    }
                }
                return ConnectorType.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the name of the symbol.
        /// </summary>
        /// <value>The name of the symbol.</value>
        [XmlAttribute]
        public string SymbolName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the connection.
        /// </summary>
        /// <value>The type of the connection.</value>
        [XmlAttribute]
        public string ConnectionType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the attributes.
        /// </summary>
        /// <value>The attributes.</value>
        public AttributeDictionary Attributes
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IsoConnectorConfig"/> class.
        /// </summary>
        public IsoConnectorConfig()
        {
            ConnectorType = ConnectorType.FieldWeld ;
            SymbolName = "FieldWeld";
            Attributes = new AttributeDictionary();
            // Every connector carries the ERECTION-ITEM category unless a loaded file replaces the
            // attribute dictionary.
            Attributes["Category"] = "ERECTION-ITEM";
        }
    }

    /// <summary>
    /// Configuration which contains all of the settings related to the splitting of Spools in the Iso generation tool.
    /// </summary>
    [Serializable]
    public class SpoolSplitConfig
    {
        /// <summary>
        /// Gets or sets the spool split method.
        /// </summary>
        /// <value>The spool split method.</value>
        [XmlAttribute]
        public SpoolSplitMethod SpoolSplitMethod
        {
            get;
            set;
        }

        /// <summary>
        /// The array is returned as a copy so callers cannot change the stored limits; the setter
        /// keeps the caller's array as given.
        /// </summary>
        private double[] _sizeLimits;

        /// <summary>
        /// Will contain the height, width and depth which are used to split the pipe.
        /// </summary>
        [XmlAttribute]
        public double[] SizeLimits
        {
            get
            {
                if (_sizeLimits == null)
                {
                    return null;
                }
                // The setter stores the caller's array without copying, so the caller can still
                // change it after assigning.
                return _sizeLimits.Clone() as double[];
            }
            set
            {
                _sizeLimits = value;
            }
        }

        /// <summary>
        /// [PP154] - Sets the recommended threshold for when you should ignore a split point to prevent a short spool.
        /// </summary>
        [XmlAttribute]
        public double OverflowLength
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the max direction changes.
        /// </summary>
        /// <value>The max direction changes.</value>
        [XmlAttribute]
        public int MaxDirectionChanges
        {
            get;
            set;
        }

        /// <summary>
        /// The maximum weight
        /// </summary>
        [XmlAttribute]
        public double MaxWeight
        {
            get;
            set;
        }

        /// <summary>
        /// [PP200] Gets or sets the maximum pipe length.
        /// </summary>
        /// <value>The maximum pipe length.</value>
        [XmlAttribute]
        public double MaxPipeLength
        {
            get;
            set;
        }

        #region Connectors

        /// <summary>
        /// Gets or sets the connector.
        /// </summary>
        /// <value>The connector.</value>
        public IsoConnectorConfig Connector
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the exclusions.
        /// </summary>
        /// <value>The exclusions.</value>
        public ExclusionConfig Exclusions
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Gets or sets the property change.
        /// </summary>
        /// <value>The property change.</value>
        [XmlAttribute]
        public String PropertyChange
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to minimize field welds
        /// </summary>
        /// <value><c>true</c> if [minimize field welds]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool MinimizeFieldWelds
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the spool.
        /// </summary>
        /// <value>The name of the spool.</value>
        public IsoSpoolNameFormatConfig SpoolNameFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SpoolSplitConfig"/> class.
        /// </summary>
        public SpoolSplitConfig()
        {
            SpoolSplitMethod = SpoolSplitMethod.OnSize;
            // Three values: height, width and depth, each 6000, 2000 and 2000 in that order.
            SizeLimits = new double[] { 6000, 2000, 2000 };
            OverflowLength = 150;
            MaxDirectionChanges = 3;
            // MaxWeight starts at 0.
            MaxWeight = 0;
            MaxPipeLength = 6000;
            Connector = new IsoConnectorConfig();
            Exclusions = new ExclusionConfig();
            PropertyChange = string.Empty;
            MinimizeFieldWelds = false;
            SpoolNameFormat = new IsoSpoolNameFormatConfig();
        }
    }

    /// <summary>
    /// configuration class to store exclusion filter
    /// </summary>
    [Serializable]
    public class ExclusionConfig : IFilterDefinition
    {
        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        [XmlAttribute]
        public string Filter
        {
            get;
            set;
        }

        public ExclusionConfig()
        {
            Filter = string.Empty;
        }
    }

    /// <summary>
    /// Auto Split Configuration
    /// </summary>
    [Serializable]
    public class AutoSplitConfig
    {
        /// <summary>
        /// Gets or sets a value indicating whether [disable auto split].
        /// </summary>
        /// <value><c>true</c> if [disable auto split]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool DisableAutoSplit
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the split symbol.
        /// </summary>
        /// <value>The split symbol.</value>
        [XmlAttribute]
        public String SplitSymbol
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to Auto Split Spool.
        /// </summary>
        /// <value><c>true</c> if [auto split spool]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool SpoolSplit
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [identify spools].
        /// </summary>
        /// <value><c>true</c> if [identify spools]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool IdentifySpools
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [split on congestion].
        /// </summary>
        /// <value><c>true</c> if [split on congestion]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool SplitOnCongestion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the congestion level.
        /// </summary>
        /// <value>The congestion level.</value>
        [XmlAttribute]
        public double CongestionLevel
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSplitConfig"/> class.
        /// </summary>
        public AutoSplitConfig()
        {
            DisableAutoSplit = false;
            SpoolSplit = false;
            // Congestion splitting is on by default at level 2.0, while automatic spool splitting
            // is off.
            SplitOnCongestion = true;
            CongestionLevel = 2.0;
            SplitSymbol = "SplitMark";
        }

    }

    /// <summary>
    /// Represents the configuration which define the maximum number of component and if include flanges to be included on visible area. Continuation components represents components after the edge of view.
    /// </summary>
    [Serializable]
    public class IsoContinuationComponentsConfig
    {
        /// <summary>
        /// Gets or sets the maximum count.
        /// </summary>
        /// <value>The maximum count.</value>
        [XmlAttribute]
        public uint MaxCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether ISO annotations show continuation flanges.
        /// </summary>
        /// <value><c>true</c> if Include Flange; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool IncludeFlanges
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IsoContinuationComponentsConfig"/> class.
        /// </summary>
        public IsoContinuationComponentsConfig()
        {
            // By default, up to 3 components beyond the edge of the view are shown, and flanges
            // are not counted among them.
            MaxCount = 3;
            IncludeFlanges = false;
        }
    }
}
