/*
 * Manages the free-space model used to lay out annotations on an isometric drawing: it builds a
 * grid over the drawing area, marks pipe geometry and no-draw regions as occupied, and reserves or
 * frees annotation areas. Init swaps the host working database for the call, then Initialize sizes
 * the canvas from the title block draw area and model extents. It builds the WSRep grid and feeds
 * it every branch component and skew annotation through AddComponent. DeepClone copies this state
 * so that layouts can be tried apart from the original. Terminate releases the cached point
 * collections, placement data, the factories and the database if this instance owns them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;
using QuikGraph;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Bitmap = System.Drawing.Bitmap;
using Exception = System.Exception;
using Rectangle = System.Drawing.Rectangle;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public partial class WhiteSpaceManager : ControlledService
    {
        /// <summary>
        /// When true, Terminate detaches and terminates both factories and disposes _db; a clone
        /// that shares its source's database sets this to false so that the source's objects stay
        /// alive.
        /// </summary>
        private bool m_bOwnDb = true;
        /// <summary>
        /// Spacing used for grouped annotation lines, exposed through GroupLinesSpacing and carried
        /// over to clones.
        /// </summary>
        double m_grouplinesspacing = 0.06;

        List<WSBranchStats> m_branchdimstats = new List<WSBranchStats>();
        List<Tuple<IsoComponent, WSAnnotationData2D>> m_annodata = new List<Tuple<IsoComponent, WSAnnotationData2D>>();
        TimeSpan m_elapsed = new TimeSpan(0);
        /// <summary>
        /// Candidate placements per key, each holding its own annotation data; DeepClone copies
        /// every entry item by item and Terminate disposes the data whose PointsinWS is set.
        /// </summary>
        private Dictionary<long, IEnumerable<PlacementInfo>> _possiblePlacements = new Dictionary<long, IEnumerable<PlacementInfo>>();
        #region Constructors
        /// <summary>
        /// All three arguments are required; the extents cache is created here so that Initialize
        /// and Terminate can use it before any component has been added.
        /// </summary>
        public WhiteSpaceManager(Controller controller, IEntityFactoryService factory2d, IEntityFactoryService factory3d)
            : base(controller)
        {
            if (controller == null)
                throw new ArgumentNullException("controller");
            if (factory2d == null)
                throw new ArgumentNullException("factory2d");
            if (factory3d == null)
                throw new ArgumentNullException("factory3d");
            _factory2d = factory2d;
            _factory3d = factory3d;
            _pipeRunCompExtents = new Dictionary<IsoComponent, List<Point3dCollection>>();
        }

        public WhiteSpaceManager DeepClone(bool initNewDatabase=false)
        {
            // A clone with a new database gets factories of its own, so its Terminate leaves this
            // instance's factories and database as they are.
            var wsm = initNewDatabase
                ? new WhiteSpaceManager(this.Controller, new EntityFactoryService(this.Controller, true), new EntityFactoryService(this.Controller, false))
                : new WhiteSpaceManager(this.Controller, _factory2d, _factory3d);
            // Shared factories may already be initialized, so Init runs only on those that are not
            // yet initialized.
            if (!wsm._factory2d.IsInitialized)
                wsm._factory2d.Init();
            if (!wsm._factory3d.IsInitialized)
                wsm._factory3d.Init();
            // Only the base service is initialized here; the full Init would rebuild the grid,
            // while the clone instead takes over the grid and canvas state copied below.
            wsm.InitShallow();
            wsm.m_combinedSeverity = m_combinedSeverity;
            wsm.m_numberOfAnnotations = m_numberOfAnnotations;
            wsm.m_numberOfAnnotationsNotPlaced = m_numberOfAnnotationsNotPlaced;
            wsm.m_dimLinesSeverity = m_dimLinesSeverity;
            wsm.m_numberOfDims = m_numberOfDims;
            wsm.m_branchdimstats = m_branchdimstats;

            // A new database is bound to both new factories and owned by the clone; otherwise the
            // clone borrows this instance's database and must not dispose it in Terminate.
            if(initNewDatabase)
            {
                wsm._db= new Database(true, true);
                wsm._factory2d.Database = wsm._db;
                wsm._factory3d.Database = wsm._db;
                wsm.m_bOwnDb = true;
            }
            else
            {
                wsm._db=_db;
                wsm.m_bOwnDb = false;
            }
            // The model is deep cloned, so component objects differ from this instance's and the
            // dictionaries keyed by component must be rebuilt against the new model below.
            wsm.Model = this.Model.DeepClone();
            if (_wsm != null)
                wsm._wsm = _wsm.Clone() as WSRep;
            else
                _wsm = null;
            wsm._viewXform = _viewXform;
            wsm._canvasXStart = _canvasXStart;
            wsm._canvasYStart = _canvasYStart;
            wsm._canvasWidth = _canvasWidth;
            wsm._canvasHeight = _canvasHeight;
            wsm._canvasDrawArea = _canvasDrawArea;
            wsm._bumperDistance = _bumperDistance;
            wsm.m_grouplinesspacing = m_grouplinesspacing;
            wsm._useShallowDimensionInit = _useShallowDimensionInit;
            // Each cached extent is re-keyed to the cloned model's component with the same Id, and
            // its points are copied into a new Point3dCollection because Terminate disposes these
            // collections; components not found in the cloned model are dropped.
            wsm._pipeRunCompExtents = new Dictionary<IsoComponent, List<Point3dCollection>>();
            foreach(var kvp in this._pipeRunCompExtents)
            {
                var oldComp = kvp.Key;
                var cmp = wsm.Model.FindComponentById(oldComp.Id);
                if(cmp!=null)
                {
                    var pt3dcList = new List<Point3dCollection>();
                    foreach(var pt3c in kvp.Value)
                    {
                        var pt3dc2 = new Point3dCollection();
                        foreach(Point3d p3d in pt3c)
                        {
                            pt3dc2.Add(p3d);
                        }
                        pt3dcList.Add(pt3dc2);
                    }
                    wsm._pipeRunCompExtents[cmp] = pt3dcList;
                }
                
            }
            // Placement lists are rebuilt with deep-cloned annotation data, so disposing one
            // manager's placements in Terminate does not dispose the other's.
            foreach(var kvp in this._possiblePlacements)
            {
                var lstPlacements = new List<PlacementInfo>();
                foreach(var item in kvp.Value)
                {
                    var placementInfo = new PlacementInfo();
                    placementInfo.AnnotationData2D = item.AnnotationData2D.DeepClone();
                    placementInfo.Current = item.Current;
                    placementInfo.Priority = item.Priority;
                    placementInfo.PositionParamOnPipe = item.PositionParamOnPipe;
                    lstPlacements.Add(placementInfo);
                }
                wsm._possiblePlacements.Add(kvp.Key,lstPlacements);
            }
            return wsm;
        }

        public IEntityFactoryService Factory3d { get { return _factory3d; } }

        #endregion

        #region Initiliaze/Terminate

        private void InitShallow()
        {
            base.Init();
        }
        public override void Init()
        {
            Init((IDrawAreaUtils)null);
        }
        public void Init(bool initializeDimensionOnly)
        {
            Init((IDrawAreaUtils)null, initializeDimensionOnly);
        }

        /// <summary>
        /// Throws when Model is null; metrics are reset before any work. With
        /// initializeDimensionOnly true the factories are not re-initialized and no new database is
        /// made, and Initialize only sets up dimensions.
        /// </summary>
        public void Init(IDrawAreaUtils dau, bool initializeDimensionOnly = false)
        {
            if (Model == null)
                throw new InvalidOperationException("'Model' must be set to a valid IsoModel instance.");

            base.Init();

            m_combinedSeverity = 0;
            m_numberOfAnnotations = 0;
            m_numberOfAnnotationsNotPlaced = 0;
            m_dimLinesSeverity = 0;
            m_numberOfDims = 0;

            if (!initializeDimensionOnly)
            {
                _factory2d.Init();
                _factory3d.Init();
            }

            // When a host application is present, the working database is switched for the
            // duration of Initialize and restored in the finally block even if Initialize throws;
            // without a host, no database is created here.
            Database old = null;
            if (HostApplicationServices.Current != null)
            {
                if (!initializeDimensionOnly)
                {
                    _db = new Database(true, true);

                    _factory2d.Database = _db;
                    _factory3d.Database = _db;
                    m_bOwnDb = true;
                }
                old = HostApplicationServices.WorkingDatabase;
                // If _db is still null this falls back to the symbol library database.
                HostApplicationServices.WorkingDatabase = _db != null ? _factory3d.Database :
                    Controller.Symbol.Library;
            }

            try
            {
                Initialize(Model, dau, initializeDimensionOnly);
            }
            finally
            {
                if (HostApplicationServices.Current != null)
                {
                    HostApplicationServices.WorkingDatabase = old;
                }
            }
        }

        /// <summary>
        /// If dau is non-null, that means this was called when a drawing was refreshed.
        /// The annotation placement will consider the extents of the existing drawing tables for the isomodel.
        /// </summary>
        void Initialize(IsoModel isomodel, IDrawAreaUtils dau, bool initializeDimensionOnly = false)
        {
            // A model with no pipe run components has nothing to lay out, so the grid and canvas
            // are left unset.
            if (isomodel.Components.Count(c => c.Model is PipeRunComponent) == 0)
                return;

            if (!IsInitialized)
                Init();

            _canvasXStart = _canvasYStart = 0;
            // Defaults used only when the title block has no draw area: a 500 by 500 canvas for
            // metric units, 15 by 15 otherwise, at origin (0,0).
            _canvasWidth = _canvasHeight = isomodel.Units.Coordinates.IsMetric ? 500 : 15;
            IEnumerable<IsoTitleBlockArea> drawareas = this.Controller.Config.Settings.View.TitleBlockArea.
                                         DrawingAreas.Where(c => c.AreaType == AreaType.Draw);
            IsoTitleBlockArea ta = null;
            // Only the first Draw area is used when several are configured.
            if (drawareas.Count() != 0)
            {
                ta = drawareas.First();
            }
            //some isomodels do not have a DrawArea in the title block area. If that is the case, we have to use a predefined size and origin point. This should be rare
            if (ta != null)
            {
                _canvasXStart = ta.Origin[0];
                _canvasYStart = ta.Origin[1];
                _canvasWidth = ta.Width;
                _canvasHeight = ta.Height;
                _canvasDrawArea = new Rectangle((int)_canvasXStart, (int)_canvasYStart, (int)_canvasWidth, (int)_canvasHeight);
            }
            else
            {   
                var warningMessage = String.Format(Autodesk.ZenlaTro.Iso.Properties.Resources.DrawingAreaUndefined,
                    _canvasXStart, _canvasYStart, _canvasWidth, _canvasHeight);
                _log.Message(LogLevel.Warn, warningMessage);
            }
            if (!initializeDimensionOnly)
            {
                var modelExtents = isomodel.GetExtents(ModelType.Representation);
                Point3d modelMin = modelExtents.MinPoint;
                Point3d modelMax = modelExtents.MaxPoint;
                var deltaX = Math.Abs(modelMax.X - modelMin.X);
                var deltaY = Math.Abs(modelMax.Y - modelMin.Y);

                var autoScaleFactor = isomodel.Units.Coordinates.IsMetric ? this.Controller.Config.
                    Settings.LayoutOptimization.AnnotationOptimization.DEFAULT_METRIC_SCALEFACTOR :
                    this.Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.DEFAULT_IMP_SCALEFACTOR;
                double annoFactor;
                if (!this.Controller.Config.Settings.LayoutOptimization.AnnotationOptimization.
                     IsScaleFactorSpecifiedInConfigFile)
                    annoFactor = autoScaleFactor;
                else
                    annoFactor = this.Controller.Config.Settings.LayoutOptimization.
                        AnnotationOptimization.ScaleFactor;
                // Shrinks the annotation scale when the model is larger than the canvas in both
                // directions. Example: model 1000 by 800 on a 500 by 500 canvas gives min(2, 1.6)
                // = 1.6, so annoFactor is divided by 1.6; a model smaller than the canvas gives a
                // ratio below 1, which Math.Max raises to 1, leaving annoFactor unchanged.
                var sizeFixFactor = Math.Max(1, Math.Min(deltaX / _canvasWidth, deltaY / _canvasHeight));
                annoFactor /= sizeFixFactor;
                // The canvas is widened to cover both the draw area and the model. Width and
                // height must be computed before the start values are overwritten. Example: start
                // 0, width 500, model X from -100 to 700 gives width 700 - (-100) = 800 and start
                // -100.
                _canvasWidth = Math.Max(modelMax.X, _canvasXStart + _canvasWidth) - Math.Min(modelMin.X, _canvasXStart);
                _canvasHeight = Math.Max(modelMax.Y, _canvasYStart + _canvasHeight) - Math.Min(modelMin.Y, _canvasYStart);
                _canvasXStart = Math.Min(modelMin.X, _canvasXStart);
                _canvasYStart = Math.Min(modelMin.Y, _canvasYStart);
                // Closed rectangle, with the first corner repeated as the last point, used as the
                // grid boundary.
                var wsBoundary = new List<Point2d> { new Point2d(_canvasXStart, _canvasYStart),
                                                     new Point2d(_canvasXStart, _canvasYStart + _canvasHeight),
                                                     new Point2d(_canvasXStart + _canvasWidth, _canvasYStart + _canvasHeight),
                                                     new Point2d(_canvasXStart + _canvasWidth, _canvasYStart),
                                                     new Point2d(_canvasXStart, _canvasYStart)
                                                    };
                _bumperDistance = this.Controller.Config.Settings.DefaultTheme.Annotations.BumperDistance;
                _wsm = new WSRep(Controller, wsBoundary, annoFactor, autoScaleFactor, _bumperDistance);
                _wsm.Initialize();
                // Table extents are looked up only when a drawing is being refreshed (dau
                // non-null).
                List<Extents3d> tableExtents = null;
                if (dau != null)
                    tableExtents = dau.GetAllTablesExtents(isomodel);

                IEnumerable<IsoTitleBlockArea> noDrawAreas = this.Controller.Config.Settings.View.TitleBlockArea.
                                             DrawingAreas.Where(c => c.AreaType == AreaType.NoDraw);

                // Each NoDraw area is blocked in the grid as an exclusive cell. The extents of an
                // existing table found inside the area are used when available, otherwise the
                // configured origin, width and height.
                foreach (var noDrawArea in noDrawAreas)
                {
                    Rectangle2D? tableRect = null;
                    if (tableExtents != null)
                    {
                        Extents3d? ext = dau.FindExtents(isomodel, new Point2d(noDrawArea.Origin[0], noDrawArea.Origin[1]),
                                       new Point2d(noDrawArea.Origin[0] + noDrawArea.Width,
                                       noDrawArea.Origin[1] + noDrawArea.Height), tableExtents);
                        if (ext != null)
                        {
                            tableRect = new Rectangle2D(ext.Value.MinPoint.X, ext.Value.MinPoint.Y, ext.Value.MaxPoint.X - ext.Value.MinPoint.X, ext.Value.MaxPoint.Y - ext.Value.MinPoint.Y);
                        }
                    }

                    if (tableRect == null)
                    {
                        tableRect = new Rectangle2D(noDrawArea.Origin[0], noDrawArea.Origin[1], noDrawArea.Width, noDrawArea.Height);
                    }
                    _wsm.AddEntity(tableRect.Value, new ExclusiveGridCell());
                }
                
                // The view transform must be set before components are added, because AddComponent
                // places their entities with it.
                _viewXform = isomodel.ViewTransform;
                _pipeRunCompExtents.Clear();
                var skewAnnos = isomodel.Components.Where(c => c.Model is Skew);
                var branchComponents = isomodel.Find(RelationType.BranchConnectsTo).ToList();
                // Entities are opened and measured within this transaction, which is aborted
                // rather than committed, so changes made through it are rolled back once the grid
                // has been filled.
                using (var tr = _db.TransactionManager.StartTransaction())
                {

                    foreach (var branchcomp in branchComponents)
                    {
                        // Each component found by the branch relation is expected to have a Branch
                        // representation; its ordered components are added as base geometry.
                        Branch branch = branchcomp.Representation as Branch;
                        foreach (var comp in branch.OrderedComponents)
                        {
                            AddBaseComponent(comp, tr);
                        }
                    }
                    // Skew annotations are marked as annotation cells rather than base components.
                    foreach (var skewanno in skewAnnos)
                    {
                        AddComponent(skewanno.Representation, tr, WSGridComponentType.Annotation);
                    }
                    tr.Abort();
                }
            }
            else
            {
                InitializeDimensions(isomodel);
            }
        }

        /// <summary>
        /// Order matters: factories are detached from the database before they are terminated, and
        /// the database is disposed last, after the cached points and placement data. Factories and
        /// database are released only when this instance owns the database.
        /// </summary>
        public override void Terminate()
        {
            if (_wsm != null)
                _wsm = null;
            if (m_bOwnDb && _factory2d != null)
            {
                _factory2d.Database = null;
                _factory2d.Terminate();
                _factory2d = null;
            }
            if (m_bOwnDb && _factory3d != null)
            {
                _factory3d.Database = null;
                _factory3d.Terminate();
                _factory3d = null;
            }

            if (_pipeRunCompExtents != null)
            {
                foreach (var exts in _pipeRunCompExtents.Values)
                {
                    if (exts == null)
                        continue;
                    foreach (var ext in exts)
                    {
                        ext.Dispose();
                    }
                }
            }
            foreach (var kvp in _possiblePlacements.Values)
            {
                foreach (var placedAnno in kvp)
                {
                    if (placedAnno.AnnotationData2D.PointsinWS != null)
                    {
                        placedAnno.AnnotationData2D.Dispose();
                    }
                }
            }
            if (m_bOwnDb && _db != null)
                _db.Dispose();
            _db = null;
            base.Terminate();
        }
        #endregion
        #region Grouping support

        public double GroupLinesSpacing
        {
            get { return m_grouplinesspacing; }
            set { m_grouplinesspacing = value; }
        }

        #endregion

        #region Component

        /// <summary>
        /// Public entry point that opens its own transaction and aborts it after the component's
        /// geometry has been added to the grid; _db must have been set by Init or DeepClone.
        /// </summary>
        public void AddComponent(Component comp, WSGridComponentType type)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                AddComponent(comp, tr, type);
                tr.Abort();
            }
        }

        /// <summary>
        /// Both grid helpers require that Initialize built _wsm; this one frees the annotation's
        /// area, the next marks an annotation area occupied, optionally as part of a group.
        /// </summary>
        public void RemoveAnnotationInGrid(Annotation anno)
        {
            _wsm.RemoveFromWhiteSpace(anno);
        }

        public void AddAnnotationInGrid(WSAnnotationData2D annoData2d, Data.Component targetComp, List<Annotation> annoList, bool beGrouped)
        {
            _wsm.DesignateAnnotationAreaAsOccupied(annoData2d, targetComp, annoList, beGrouped);
        }
        void AddBaseComponent(Component comp, Transaction tr)
        {
            AddComponent(comp, tr, WSGridComponentType.BaseComponent);
        }

        /// <summary>
        /// Turns a component into database entities, places them with the view transform and
        /// evaluates associative networks, then adds each resolved entity to the grid as gctype.
        /// Entities without an ObjectId, or that do not open as Entity, are skipped.
        /// </summary>
        void AddComponent(Component comp, Transaction tr, WSGridComponentType gctype)
        {
            if (comp == null || tr == null)
                return;

            //while laying cares about any kind of DrawingEntity
            var entities = _factory3d.AsEntities(comp);
            if (entities == null)
                return;

            //first convert DrawingEntities into AcDbEntitites or some kind of native object
            //needed for laying things out
            GridCell gridcell = new ComponentGridCell(comp, gctype);
            AppendEntities(entities, _viewXform, _db);
            _factory3d.ApplyEntitySettings(comp, entities);
            AssocManager.EvaluateTopLevelNetwork(_db, null, 0);

            for (var i = 0; i < entities.Count(); i++)
            {
                Entity entity;
                if (entities.ElementAt(i).ObjectId.IsNull)
                    continue;
                entity = tr.GetObject(entities.ElementAt(i).ObjectId, OpenMode.ForWrite)
                                    as Entity;
                if (entity == null)
                    continue;
                // Hatches are ignored for layout and disposed at once.
                if (entity is Hatch)
                {
                    entity.Dispose();
                    continue;
                }
                var curve = entity as Curve;
                // Every curve, whatever the component type, is added to the grid and disposed even
                // when adding throws.
                if (curve != null)
                {
                    // all linear entities get added to empty space in grid. Unless otherwise.
                    try
                    {
                        AddEntityToWhiteSpace(curve, gridcell);
                    }
                    finally
                    {
                        entity.Dispose();
                    }
                    continue;
                }
                //turn off bolts -- should be usaully off anyway
                if (Util.IsWeld(comp) || Util.IsBolt(comp) || Util.IsGasket(comp))
                    continue;
                if (comp is PipeRunComponent || comp is Annotation)
                {
                    var elbow=comp as Elbow;
                    if (elbow != null)
                    {
                        AddEntityToWhiteSpace(entity, true, gridcell);
                        if (elbow.Planar||Util.IsOlet(elbow))
                        {
                            var extentPoints=CacheExtentsAndDispose(entity, elbow);
                            if (extentPoints != null)
                                extentPoints.Dispose();
                        }
                        else
                            entity.Dispose();
                    }
                    else if (!(entity is BlockReference))
                    { 
                        AddEntityToWhiteSpaceAndDispose(entity, true, gridcell);
                    }
                    else //these are classifications like flange, flangeglue, flareweld, coupling, reducer, lj tubestub, olet etc.
                    {
                        Point3dCollection ptcBump = null;
                        GetExtentsOfPipeRunComponent(entity, out ptcBump, false, Util.IsEndConnection(comp) ? 1.0 : 1.1);//More space around end connections.
                        var extentPoints = CacheExtentsAndDispose(entity, comp);
                        _wsm.AddEntity(extentPoints, gridcell);
                        if (extentPoints != null)
                            extentPoints.Dispose();
                        _wsm.AddEntity(ptcBump, new BaseCompBumpCheckGridCell(comp.CompId));
                        if (ptcBump != null)
                            ptcBump.Dispose();
                    }

                    //entity can also be a block with a attribute reference of curves
                    // some odd cases too where an exploded Flange could contain hatch, arcs, circles etc. from original bolt model. But we do these
                    // for welds, bolts and gaskets.
                    continue;
                }
            }

            return;
        }

        /// <summary>
        /// Takes the base point and calls MirrorAnnotation. Base Point could be different based on the side of the pipe and position selected.
        /// The angle between basePoint-insPoint and annotation direction vector will decide whether we need to mirror or not.
        /// </summary>
        public Vector3d MirrorAnnotation(Annotation annotation, AnnotationGeometry annogeom, Point3d basePt,
            Point3d insPt, IsoComponent baseComponent, List<Curve> curves)
        {
            // Returns the displacement unchanged when it, the insertion offset, the direction
            // vector or its projection on the view plane has zero length.
            var disp = annogeom.Displacement;
            var newdisp3D = new Vector3d(disp.X, disp.Y, disp.Z);
            if (newdisp3D.IsZeroLength()) return newdisp3D;
            Vector3d insertDispVect = new Vector3d(insPt.X - basePt.X, insPt.Y - basePt.Y, 0.0);
            if (insertDispVect.IsZeroLength()) return newdisp3D;
            var dirvect = annotation.DirectionVector;
            if (dirvect.IsZeroLength()) return newdisp3D;
            var flipvect = dirvect.Convert2d(Model.ViewPlane);
            if (flipvect.IsZeroLength()) return newdisp3D;
            var flipvect3dZ0 = new Vector3d(flipvect.X, flipvect.Y, 0.0);
            // GetAngleTo with the Z axis as reference gives a counterclockwise angle from 0 to 2π.
            // Example: flip vector (1,0) and insertion offset (0,-1) give 3π/2, which is above π,
            // so the displacement is mirrored.
            var angle = flipvect3dZ0.GetAngleTo(insertDispVect, Vector3d.ZAxis);
            //anything that is beyond 180, is always into the pipe from the pipe
            if (angle > (Math.PI))
            {
                // The mirror plane passes through the insertion point with its normal given by the
                // cross product of the annotation's normal and direction vectors, put into view
                // space; FlipX is set only in this case.
                disp = annotation.NormalVector;
                disp= disp.CrossProduct(annotation.DirectionVector);
                var xfDir = disp.TransformBy(_viewXform);
                var mirrorPlane = new Plane(insPt, xfDir);
                newdisp3D = newdisp3D.TransformBy(Matrix3d.Mirroring(mirrorPlane));
                mirrorPlane.Dispose();
                annotation.FlipX = true;
            }
            return newdisp3D;
        }

        /// <summary>
        /// Evaluate the space required for an annotation.
        /// </summary>
        /// <param name="annot">Annotation to evaluate</param>
        /// <returns>The length and height of bounding rectangle of the annotation.</returns>
        public Pair<double> EvaluateSize(Annotation annot)
        {
            // Throws for a null annotation. The geometry is evaluated at the origin and disposed
            // after reading; the first extents pair is returned, or the default pair when there
            // are none.
            if (annot == null)
            {
                throw new ArgumentNullException();
            }
            using (AnnotationGeometry annogeom = this.EvaluateAnnotation(annot, Point3d.Origin))
            {
                return annogeom.Extents.FirstOrDefault();
            }
        }
        #endregion
    }
}
