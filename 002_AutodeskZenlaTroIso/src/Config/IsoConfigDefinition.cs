namespace Autodesk.ZenlaTro.Iso.Config
{
  using Autodesk.ZenlaTro.Iso.Core;
  using Autodesk.ZenlaTro.Iso.Data;
  using System;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Xml.Serialization;

  #region Root configuration
  /// <summary>
  /// Isometric configuration defintion
  /// 
  /// Root XML tag
  /// </summary>
  public class IsoConfigDefinition : VersionableFile
  {
    /// <summary>
    /// Creates a default configuration
    /// </summary>

    public IsoConfigDefinition()
    {
      // Every section is created here so a new definition has no null sections. The XML serializer
      // calls this constructor before reading, so a section missing from a loaded file keeps these
      // defaults.
      Name = "Default";
      System = new IsoSystemConfig();
      Output = new IsoOutputConfig();
      Files = new IsoFileConfig();
      View = new IsoViewConfig();
      Skew = new IsoSkewConfig();
      Split = new IsoSplitConfig();
      Geometry = new IsoGeometryConfig();
      Units = new IsoUnitsConfig();
      Data = new IsoDataConfig();
      Table = new IsoTableConfig();
      Logging = new IsoLogConfig();

      // Themes and Filters have no setter, so the serializer adds loaded items to these instances.
      // They must exist before any read.
      _themes = new Collection<IsoConfig>();
      _filters = new Collection<IsoFilter>();

      TitleBlock = new IsoTitleBlockConfig();
      DrawingNameFormat = new IsoDrawingNameFormatConfig();
      FileNameFormat = new IsoFileNameFormatConfig();
      AdvancedDefault = new IsoAdvancedDefaultConfig();
      LayoutOptimization = new IsoLayoutConfig();

      // set the defaults for these files
      Files.SymbolLibrary = "IsoSymbolStyles.dwg";
      // Default file names are assigned after Files is created. A loaded file replaces only the
      // names whose elements it contains.
      Files.DrawingTemplate = "Iso.dwt";
      Files.SymbolMap = "IsoSkeyAcadBlockMap.xml";
      Files.PropertyNameMap = "PropertyTranslationMapping.xml";
      Files.LogFile = "IsoCreationLog.txt";
    }

    /// <summary>
    /// The Name of the configfuration
    /// </summary>
    
    [XmlAttribute]
    public String Name { get; set; }

    /// <summary>
    /// Contains the settings for the AutoCAD document in which Isometrics are layed out in
    /// </summary>

    public IsoSystemConfig System { get; set; }
    
    /// <summary>
    /// Follows the serializer's Specified convention. While false, System is left out when saving,
    /// and reading a System element sets it to true. It starts false.
    /// </summary>
    [XmlIgnore]
    public bool SystemSpecified { get; set; }

    /// <summary>
    /// Controls how the isometric data is output in AutoCAD
    /// </summary>
    
    public IsoOutputConfig Output { get; set; }

    /// <summary>
    /// Specifies the files used to create the isometric drawing
    /// </summary>
    
    public IsoFileConfig Files { get; set; }

    /// <summary>
    /// Additional default settings
    /// </summary>

    public IsoAdvancedDefaultConfig AdvancedDefault { get; set; }

    /// <summary>
    /// Advance configurations that control isometric layout file names
    /// </summary>

    public IsoFileNameFormatConfig FileNameFormat { get; set; }
    
    /// <summary>
    /// Advance configurations that control isometric drawing names
    /// </summary>

    public IsoDrawingNameFormatConfig DrawingNameFormat { get; set; }

    /// <summary>
    /// Specifies how the view box defines the view port and how model space is translated and rotated to fit within the view box
    /// </summary>

    public IsoViewConfig View { get; set; }

    /// <summary>
    /// Controls how intersections in graph space are translated into model space
    /// </summary>
    
    public IsoGeometryConfig Geometry { get; set; }

    /// <summary>
    /// Sets the units in the AutoCAD document
    /// </summary>

    public IsoUnitsConfig Units { get; set; }

    /// <summary>
    /// Controls how skews (intersections that are not connected orthogonaly) are handled and corrected
    /// </summary>
    
    public IsoSkewConfig Skew { get; set; }

    /// <summary>
    /// Confgures how and when breaks should be deteced and placed in the drawing
    /// </summary>
    
    public IsoSplitConfig Split { get; set; }

    /// <summary>
    /// Controls how AutoCAD extracts embedded data from the symbol dataase
    /// </summary>
    
    public IsoDataConfig Data { get; set; }

    /// <summary>
    /// Configures how dimension and pull through break tables
    /// </summary>
    
    public IsoTableConfig Table { get; set; }

    /// <summary>
    /// Configures each log file
    /// </summary>
    public IsoLogConfig Logging { get; set; }

    /// <summary>
    /// Configure the title block.
    /// </summary>
    public IsoTitleBlockConfig TitleBlock { get; set; }

    /// <summary>
    /// Configures the layout optimization
    /// </summary>
    public IsoLayoutConfig LayoutOptimization { get; set; }

    /// <summary>
    /// The collection of configurations to run the creation in
    /// The first configuration in the collection is the default configuration
    /// </summary>

    [XmlArrayItem("Theme", typeof(IsoConfig))]
    [XmlArrayItem("BranchPatternTheme", typeof(IsoVentAndDrainConfig))]
    [XmlArrayItem("FittingToFittingTheme", typeof(IsoFittingToFittingConfig))]
    public Collection<IsoConfig> Themes{ get { return _themes; } }

    /// <summary>
    /// Never returns null. An empty Themes list first gets a built-in theme, so reading this
    /// property can add to Themes.
    /// </summary>
    public IsoConfig DefaultTheme
    {
      get
      {
        if (Themes.Count == 0)
          InitDefaultTheme();

        return Themes.FirstOrDefault();
      }
    }

    /// <summary>
    /// The sub-objects and scheme collections are created empty so callers can add schemes to the
    /// default theme without null checks.
    /// </summary>
    private void InitDefaultTheme()
    {
      IsoConfig theme = new IsoConfig();
      theme.Dimensions = new IsoDimensionConfig();
      theme.BendElbow = new IsoBendElbowConfig();
      theme.Annotations = new IsoAnnotationConfig();
      theme.Annotations.AnnotationSchemes = new Collection<IsoAnnoScheme>();
      theme.Symbols = new IsoSymbolConfig();
      theme.Symbols.LayerSchemes = new Collection<IsoSymbolLayerScheme>();
      theme.Symbols.AlignmentSchemes = new Collection<IsoSymbolAlignScheme>();
      theme.Insulation = new IsoInsulationConifg();
      _themes.Add(theme);
    }

    /// <summary>
    /// Configure the string of properties that denote the property with the filter moniker added to it.
    /// </summary>
    [XmlArrayItem(typeof(IsoFilter), ElementName = "Filter")]
    [XmlArrayItem(typeof(IsoFieldFilter), ElementName = "FieldFilter")]
    public Collection<IsoFilter> Filters
    {
      // Get-only, so callers change the contents but cannot replace the collection instance.
      get { return _filters; }
    }

    private Collection<IsoConfig> _themes;
    private Collection<IsoFilter> _filters;
  }
  #endregion
}
