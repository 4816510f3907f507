using System;
using QuikGraph;
using Autodesk.ZenlaTro.Iso.Data;
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Config;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Implementations fold another instance of the same type into this one through Merge.
    /// </summary>
    public interface IComposable<T>
    {
        void Merge(T overlay);
    }

    public interface INamedItem
    {
        string Name { get; }
    }

    /// <summary>
    /// The two bit arrays are separate masks over entities, one for non-text entities and one for
    /// leader entities.
    /// </summary>
    public struct DBobjInfo
    {
        public ArrayList compTypeArray;
        public BitArray nonTextEntitiesArray;
        public BitArray leaderEntitiesArray;
    }

    public interface ISymbolComponent
    {
        string SymbolName { get; }
        double Scale { get; }
        Vector3d Offset { get; }
    }

    /// <summary>
    /// The original base point is kept next to the base point so the alternated point can be undone
    /// when bAlternatedBasePointUsed is set.
    /// </summary>
    public struct WSAnnotationData3D
    {
        public Point3d annotationPosition;
        public Point3d leaderPosition;
        public Point3d basePoint;
        public Point3d originalBasePoint;
        public bool bAlternatedBasePointUsed;
        public bool bShowLeader;
        public Vector3d leaderTailDirection;
    }

    public enum WSAnnotationType
    {
        Automatic,
        Stacked,
        Radial
    };

    /// <summary>
    /// Each member is one bit so cell contents can be combined; All is 0x3F, the OR of the six
    /// single bits 0x01 to 0x20.
    /// </summary>
    public enum WSGridComponentType : int
    {
        None = 0x00,
        BaseComponent = 0x01,
        DimExtensionLine = 0x02,
        Annotation = 0x04,
        Leader = 0x08,
        DimMainLine = 0x10,
        BaseCompBumpCheck = 0x20,
        /// <summary>
        /// If a new bit is added, All has to be widened to keep covering every bit.
        /// </summary>
        All = 0x3F
    }

    /// <summary>
    /// Bundles the inputs and outputs of one annotation placement search; currAnnData and
    /// finalAnnData hold the working and chosen placements.
    /// </summary>
    public struct WSPlacementFinderParams
    {
        public AnnotationGeometry annogeom;
        public IsoAnnoScheme scheme;
        public IsoAnnoLeaderStyle leaderStyle;
        public LineSegment2d line2dInVS;
        public Vector3d LayoutDirInVS;
        public bool bAtTheLeft;
        public bool bNote;
        public Point2d basePoint;
        public int nPlan;
        public WSAnnotationData2D currAnnData;
        public WSAnnotationData2D finalAnnData;
        public Positioning positioning;
        public bool bIsText;
        /// <summary>
        /// Each pair in the funnel scheme holds two doubles.
        /// </summary>
        public List<Pair<double>> funnelScheme;
        public int weight;
        public bool bByAngle;
    }

    /// <summary>
    /// Scores a grid cell for an annotation component; IsForbidden lets a rule rule out a placement
    /// entirely instead of only weighting it.
    /// </summary>
    internal interface IIntersectionEvaluateRule
    {
        double Evaluate(long annoCompId, GridCell cell);
        bool IsForbidden();
    }

    #region Interface definitions

    /// <summary>
    /// Service is an interface to describe lifetime of objects that
    /// need to be initialised or terminated at any time.
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// Is this object initialized (Init has been called).
        /// </summary>
        bool IsInitialized { get; }
        /// <summary>
        /// Called to initialize the object.
        /// </summary>
        void Init();
        /// <summary>
        /// Called to terminate the object.
        /// </summary>
        void Terminate();
    }

    /// <summary>
    /// Interface for sinks. Sinks are objects that just receive data from elsewhere,
    /// possibly some sources or other services. The idea is inspired by Unix named pipes,
    /// but can of course be applied easily in any other kind of context.
    /// </summary>
    public interface ISink<T> : IService
    {
        /// <summary>
        /// A Sink may be wired to get data from a source implementing
        /// the IDataSource interface.
        /// </summary>
        ISource<T> Source { get; set; }
    }

    /// <summary>
    /// Interface describing a source. A source is some object that just produces
    /// data (maybe an input file or socket). 
    /// </summary>
    public interface ISource<T> : IService
    {
        /// <summary>
        /// Reads an item from the source and returns it
        /// </summary>
        /// <returns>Item just read. Reading past end of the stream is an error</returns>
        T Read();

        /// <summary>
        /// Are we at the end of the data source already?
        /// </summary>
        bool EndOfStream { get; }
    }

    /// <summary>
    /// A writer is a more specialized form of a sink that 
    /// combines both reading and writing single object of a certain type.
    /// </summary>
    /// <typeparam name="T">Type that the writer can write</typeparam>
    public interface IWriter<T> : ISink<T>
    {
        /// <summary>
        /// Copies object from our optional Source to this writer.
        /// Depending on the implementation, this may change the 
        /// internal state of this object as well as the state
        /// of the source (for instance it happens with the Read/Write
        /// methods of streams)
        /// </summary>
        void Write();
    }

    /// <summary>
    /// Common interface for writers that produce files. This is mostly
    /// to be able to track which files have been generated by any operations.
    /// </summary>
    public interface IFileWriter<T> : IWriter<T>
    {
        /// <summary>
        /// Output path for all files. If left empty, files will
        /// be generated into the source file's folder.
        /// </summary>
        string OutputPath { get; set; }

        /// <summary>
        /// List of files that have been generated. This property
        /// will return the names in IEnumberable only after
        /// they have actually been generated (i.e. file created).
        /// In other words, this is not a list of planned/forecast
        /// files, but the actual list of files that are handled by
        /// the writer.
        /// </summary>
        IEnumerable<string> GeneratedFiles { get; }
    }

    #endregion

    /// <summary>
    /// Interface to filter definitions
    /// </summary>
    public interface IFilterDefinition
    {
        /// <summary>
        /// Returns the filter definition string
        /// </summary>
        string Filter { get; }
    }
}
