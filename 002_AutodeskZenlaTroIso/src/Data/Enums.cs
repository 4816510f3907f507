using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Names of data tables; the names may be used as keys, so renaming a member can change
    /// lookups.
    /// </summary>
    public enum DataTables
    {
        PipingComponents,
        Components
    }

    /// <summary>
    /// Column identifiers for the data tables.
    /// </summary>
    public enum DataColumns
    {
        Id,
        Index,
        Type,
        Size,
        ConnectionSize,
        Count,
        Length,
        Quantity,
        Code,
        Description,
        Existing,
        GroupHeader,
        Offset,
        SchemeName,
        MeasurementColumnNames,
        HasInsulation,
        DrawingName,
        SymbolName,
        NonReporting,
        Weight
    }

    /// <summary>
    /// Message log levels
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Debugging informantion log
        /// </summary>
        Debug,
        /// <summary>
        /// General informational messages
        /// </summary>
        Info,
        /// <summary>
        /// Warnings
        /// </summary>
        Warn,
        /// <summary>
        /// Errors
        /// </summary>
        Error,
        /// <summary>
        /// Only fatal errors
        /// </summary>
        Fatal
    }

    /// <summary>
    /// Values for length unit formatting.
    /// </summary>
    public enum UnitFormat
    {
        /// <summary>
        /// Unit formatting styles; ordinal values follow member order.
        /// </summary>
        Scientific,
        Decimal,
        Engineering,
        Architectural,
        Fractional,
        WindowsDesktop
    }

    // Document backwards-compatibility before doing any changes here!
    public enum Alignment
    {
        /// <summary>
        /// Stored settings may hold these ordinals, so new members go at the end.
        /// </summary>
        FlatHorizontal,
        FlatAligned,
        SkewAligned,
        Stacked
    }

    // Document backwards-compatibility before doing any changes here!
    public enum IntersectionType
    {
        None,
        Selective,
        All
    }

    // Document backwards-compatibility before doing any changes here!
    public enum Slope
    {
        TrianglePlusFallIndicator,
        Box3d,
        DoubleTriangles,
        None
    }

    public enum DataType
    {
        String,
        Decimal,
        Automatic
    }

    /// <summary>
    /// Types of arrows in 2D skew display
    /// </summary>
    public enum Skew2D
    {
        Box,
        BoxWithTriangle,
        TrianglePlusNormalDimensioning,
        TrianglePlusAlternativeDimensioning
    }

    /// <summary>
    /// Types of arrows in 3D skew display
    /// </summary>
    public enum Skew3D
    {
        Box,
        BoxWithTriangles,
        DoubleTriangles
    }

    public enum SkewDimAngularStyle
    {
        DimAngularOff,
        DimAngularWithoutSuffixNorArc,
        DimAngularWithSuffix,
        DimAngularWithArc,
        DimAngularWithSuffixAndArc
    }

    /// <summary>
    /// Types of arrows in 2D slope display
    /// </summary>
    public enum SlopeSymbolType
    {
        Ratio,
        Percent,
        Angle,
        Gradient,
        ImperialIncline,
        MetricIncline,
        SuppressFallIndicator
    }

    // Document backwards-compatibility before doing any changes here!
    public enum ValveOperatorDimension
    {
        Basic,
        Dimensioned
    }

    // Document backwards-compatibility before doing any changes here!
    public enum ValveOperatorDirection
    {
        TrueOrientation,
        NearestStandardOrientation
    }

    public enum ModelType
    {
         Geometric,
         Representation
    }

    public enum EdgeType
    {
        Out,
        In,
        None
    }

    public enum RowType
    {
        Title,
        Header,
        GroupTitle,
        Data,
        Blank
    }

    public enum ConnectorType
    {
        SymbolName,
        Weld,
        FieldWeld,
        FieldFitWeld,
        TapWeld,
        ButtWeld
    }

    public enum ModelSplitMethod
    {
        PropertyChange,
        ModelBreakPoint
    }

    /// <summary>
    /// Points of a component that are used for connections
    /// </summary>
    public enum EndPointType
    {         
        /// <summary>
        /// The explicit values pin each end point to a fixed index; Unknown is the last one at 7.
        /// </summary>
        Start = 0,      // 0
        Center = 1,     // 1
        End = 2,        // 2
        Branch1 = 3,    // 3
        Branch2 = 4,    // 4
        Center1 = 5,    // 5
        RefDim = 6,     // 6
        Unknown = 7     // 7
    }

    public enum LayoutOption
    {
        Simple,
        SemiComplex,     
        Complex     
    }

    /// <summary>
    /// Precision1 has value 0, so the ordinal is one less than the number in the name.
    /// </summary>
    public enum Precision
    {
        Precision1,     // 0
        Precision2,
        Precision3,
        Precision4,
        Precision5,
        Precision6,
        Precision7,
        Precision8,
        Precision9
    }

    /// <summary>
    /// Members can be combined, e.g. Whole | Half is 3, and None being 0 means no fraction is
    /// included.
    /// </summary>
    [Flags]
    public enum DimensionIncludeType
    {
        /// <summary>
        /// Fraction 0
        /// </summary>
        None = 0,
        /// <summary>
        /// Fraction 1 - Full length/height/width
        /// </summary>
        Whole = 1,
        /// <summary>
        /// Fraction 0.5 - Half length/height/width
        /// </summary>
        Half = 2,
        /// <summary>
        /// Until is a separate bit at 4, so it can be combined with Whole or Half.
        /// </summary>
        Until = 4
    }

    public enum Placement     
    {     
        /// <summary>
        /// The trailing comments give each member's ordinal value.
        /// </summary>
        Ends,//0
        Center,//1
        Along,//2
        Anchored,//3       
    }

    public enum Positioning
    {
        Anywhere,
        Above,
        Below,
        LineCentered
    }

    // Document backwards-compatibility before doing any changes here!
    public enum AreaType
    {
        Draw,
        NoDraw
    }

    public enum AutoLabelOption
    {
        /// <summary>
        /// Number is pinned to 0, and Alphabet follows as 1.
        /// </summary>
        Number = 0,
        Alphabet
    }

    public enum SpoolSplitMethod
    {
        OnSize,
        OnWeight,
        OnPropertyChange
    }

    /// <summary>
    /// Current is an alias with the same value as Julius (2); when a newer version is added,
    /// Current has to be moved to it.
    /// </summary>
    public enum FileVersion
    {
        /// <summary>
        /// Horchata starts at 1, so 0 is not a valid file version.
        /// </summary>
        Horchata = 1,
        Julius,
        Current = Julius
    }

    public enum AutoSplitMethod
    {
        OnDrawingCongestion,
        OnTableCongestion,
        OnDrawingAndTableCongestion
    }

    /// <summary>
    /// Which 3D coordinate
    /// </summary>
    public enum Coordinate3D
    {
        X,
        Y,
        Z
    }

    public enum FlowOrientation
    {
        SameWithPipe,
        Reverse
    }

    // Document backwards-compatibility before doing any changes here!
    public enum TextMovement
    {
        /// <summary>
        /// keep dimension line with text.
        /// </summary>
        KeepDimLineWithText,
        /// <summary>
        /// Move annotation to outside of dimension line and add leader to it.
        /// </summary>
        MoveTextAddLeader,
        /// <summary>
        /// Move annotation to outside of dimension line and don't add leader to it.
        /// </summary>
        MoveTextNoLeader,
    }

    /// <summary>
    /// Type of BOM or parts list output file.
    /// </summary>
    public enum ExportFileType
    {
        /// <summary>
        /// Tab-delimited plain text file, .TXT
        /// </summary>
        TXT,   // 0
        /// <summary>
        /// Comma-separated value file, .CSV
        /// </summary>
        CSV,   // 1
        /// <summary>
        /// Prior Excel file, .XLS
        /// </summary>
        XLS,   // 2
        /// <summary>
        /// Latest Excel file, .XLSX
        /// </summary>
        XLSX,  // 3
    }
    
    /// <summary>
    /// None is the default value 0 and means no resizing.
    /// </summary>
    public enum ResizeBlock
    {
        None,
        Scale,
        Dynamic
    }
    
    public enum LeaderUsage
    {
        Always,
        DoNotUse,
        AsNeeded,
        Extension
    }

    public enum LeaderConnectionPoint
    {
        AnnotationCorner,
        AnnotationMiddle,
        AnnotationCenter
    }

    public enum LeaderConnectsTo
    {
        ComponentMiddle,
        ComponentEnd
    }

    public enum GroupAlignment
    {
        Left,
        Right
    }

    public enum BendElbowRepresentation
    {
        Round,
        Square
    }

    /// <summary>
    /// CutLength has only a getter, so implementations work it out from the other members.
    /// </summary>
    public interface IBendComponent
    {
        string PulledPipeId { get; set; }
        double Angle { get; set; }
        double Radius { get; set; }

        double CutLength { get; }
    }
    /// <summary>
    /// Geometry operations
    /// </summary>
    public enum GeomStatus
    {
        /// <summary>
        /// Partial and Unchanged let callers tell apart an operation that was only partly applied
        /// and one that changed nothing.
        /// </summary>
        Success,
        Partial,
        Error,
        Unchanged
    }

    /// <summary>
    /// Symbol processing type
    /// </summary>
    public enum MeasurementType
    {
        /// <summary>
        /// Member order sets each ordinal; new members go at the end to keep stored ordinals valid.
        /// </summary>
        Dimensions,
        Coordinates,
        Size,
        PipeLength,
        PulledPipeLength,
        PipeLengthAlt,
        PulledPipeLengthAlt,
        BoltDiameter,
        BoltLength,
        Weight,
        RefDimExt
    }

    // Document backwards-compatibility before doing any changes here!
    public enum IsoAttribute
    {
        PartNumber,
        SpoolNumber,
        CutPieceNumber,
        WeldNumber,
        Size,
        Tag,
        Description
    }

    /// <summary>
    /// Types of tables exported by IsoPlugin
    /// </summary>
    public enum TableType
    {
        /// <summary>
        /// Table kinds written by the export; UserDefined covers tables that are not one of the
        /// built-in lists.
        /// </summary>
        BOM,
        CutPieceList,
        WeldList,
        SpoolList,
        UserDefined
    }

    public enum TableDirection
    {
        Up,
        Down
    }

    public enum TableSectionType
    {
        /// <summary>
        /// Selects which items appear in a table section: all items, shop items or field items.
        /// </summary>
        All,
        ShopItems,
        FieldItems
    }

    /// <summary>
    /// Type of relations between model components. Relations
    /// are used to build the model graph and they have an impact
    /// on all kinds of processing done with the model. It is very
    /// likely that new relation types are needed in coming plugins
    /// and such new relation types can be added to existing loaded
    /// LibIso libraries. In order to ensure forwards compatibility
    /// (Iso code built for future plugins should run with LibIso
    /// built today or at least in the near future), code should be designed
    /// according the the following guidelines:
    /// - Avoid custom edges in existing graphs and handle them
    ///   by using "special" relations. For instance, when checking 
    ///   graph loops, the missing special type can be reported
    ///   as a warning and code may assume that relation has to
    ///   be placed in the graph (for instance, if some connection
    ///   is just missing in the representation graph, the user
    ///   will get a connection -warning instead of missing-warning).
    /// - Things like traversal, counting, sorting etc operations
    ///   on graphs should happen efficiently without a general 
    ///   comparison with all different relation types. In other words,
    ///   most code should know one relation type - e.g. Dimensions - and as
    ///   such, adding a new relation types should have a minimal impact
    ///   on existing code. Plugins should build their logic on 
    ///   existing types.
    /// - Adding a new relation type and building graphs out of it
    ///   should keep the representation backwards compatible as
    ///   much as possible. For instance, if a new enum for
    ///   relation type is added, current generated graphs should
    ///   be able to handle the changed enum (when read from files)
    ///   eventhough the enum information is not available
    ///   at current LibIso run-time.
    /// </summary>
    [Flags]
    public enum RelationType : uint
    {
        /// <summary>
        /// No relation at all.
        /// </summary>
        None = 0x0000,
        /// <summary>
        /// Model components are connected to each other
        /// </summary>
        ConnectsTo = 0x0001,
        /// <summary>
        /// Dimensions contain references to model components
        /// </summary>
        Dimensions = 0x0002,
        /// <summary>
        /// Annotations are connected to dimension lines
        /// </summary>
        Annotates = 0x0004, // no longer in use at least by the builder eventhough loading old models is supported
        /// <summary>
        /// Special skew relation shared between skew indicator 
        /// and skew dimensioning.
        /// </summary>
        Skews = 0x0008,
        /// <summary>
        /// Bend/elbow/ref dim branches
        /// </summary>
        Branches = 0x0010,
        /// <summary>
        /// Bend/elbow/ref dim branches with connecting endpoint
        /// </summary>
        BranchConnectsTo = 0x0020,
        /// <summary>
        /// Bend/elbow/ref dim branches with intersecting endpoint
        /// </summary>
        BranchIntersects = 0x0040,
        /// <summary>
        /// Skew endpoint is touching component start point
        /// </summary>
        StartsAt = 0x0080,
        /// <summary>
        /// Skew endpoint is touching component end point
        /// </summary>
        EndsAt = 0x0100,
        /// <summary>
        /// Annotation terminates at an annotation bar (used by future insulation annotation attachment)
        /// </summary>
        AnnoConnectsTo = 0x0200,
        /// <summary>
        /// A reference dimension applies to every endpoint of a bend or elbow
        /// </summary>
        ReferenceDimension = 0x0400,
        /// <summary>
        /// A reference dimension applies to more than one endpoint of a bend or elbow
        /// </summary>
        ReferenceDimensionBranch = 0x0800,
        /// <summary>
        /// A reference dimension applies to a bend or elbow where there is no connection
        /// </summary>
        ReferenceDimensionLoop = 0x1000,
        /// <summary>
        /// There is a coincidence constraint between two components
        /// </summary>
        CoincidentConstrained = 0x2000,
        /// <summary>
        /// There is an angle constraint between two fittings
        /// </summary>
        AngleConstrained = 0x4000,
        /// <summary>
        /// All possible relations
        /// </summary>
        All = 0xFFFFFFFF,
    }

    // Document backwards-compatibility before doing any changes here!
    [Flags]
    public enum ModelRelationType : uint
    {
        /// <summary>
        /// No relation at all.
        /// </summary>
        None = 0x0000,
        /// <summary>
        /// Model components are connected to each other
        /// </summary>
        ConnectsTo = 0x0001,
        /// <summary>
        /// All possible relations
        /// </summary>
        All = 0xFFFFFFFF,
    }

    /// <summary>
    /// Four named static points.
    /// </summary>
    public enum StaticPoints
    {
        S1,
        S2,
        S3,
        S4
    }
}
