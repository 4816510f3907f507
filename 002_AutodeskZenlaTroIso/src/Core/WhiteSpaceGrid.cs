using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Grid of cells over the white space of a drawing, stored row-major: index = y * width + x. A
    /// 10 x 5 grid has 50 cells, and point (3,2) maps to index 23. Each cell holds a list of
    /// GridCell entries, so several occupants can share one cell.
    /// </summary>
    public class WhiteSpaceGrid : ICloneable
    {
        #region -------------------- Members ---------------------------------------------------
        
        /// <summary>
        /// Dictionary of Cell Index to the Set of Grid Cells at that cell index.
        /// </summary>
        private Dictionary<int, GridCells> m_grid;
        /// <summary>
        /// Dictionary of Annotation CompId to the Set of cell index where the annotation 
        /// may be possibly crossed by the leader and the corresponding extlines ( used for checking)
        /// </summary>
        private Dictionary<long, SortedSet<int>> m_AnnoMappingInfo;
        /// <summary>
        /// Dictionary of Annotation CompId to the Set of cell index where the annotation 
        /// placement position is registered for bump check. ( used for removal).
        /// 
        /// Annotation CompIds which are not bumped are not present in this map
        /// </summary>
        private Dictionary<long, SortedSet<int>> m_AnnoBumpMappingInfo;

        /// <summary>
        /// Maintains the grid coordinate reference bounds over white space. Defaults to Empty.
        /// </summary>
        private Rectangle m_boundingRect;

        #endregion

        #region -------------------- Properties ------------------------------------------------
        
        /// <summary>
        /// Gets Rect from the range specified for white space grid
        /// </summary>
        public Rectangle Rect
        {
            get { return m_boundingRect; }
        }
        
        /// <summary>
        /// Gets width from the range specified for white space grid
        /// </summary>
        public int RectWidth
        {
            get { return m_boundingRect.Width; }
        }

        /// <summary>
        /// Gets height from the range specified for white space grid
        /// </summary>
        public int RectHeight
        {
            get { return m_boundingRect.Height; }
        }
        
        /// <summary>
        /// Gets the number of Cells in the white space grid
        /// </summary>
        public int GridCount
        {
            get { return m_grid.Count; }
        }


        /// <summary>
        /// Indexer to access the Value of GridCells specified by the key using Index which is 
        /// translated from GridPoint (XCoordinate, YCoordinate)
        /// </summary>
        /// <param name="cellIndex"></param>
        ///
        /// <returns></returns>
        public GridCells this[int cellIndex]
        {
            get 
            {
                // Out-of-range indices read as null rather than throwing, and writes to them are
                // ignored, so callers must check the result for null.
                if (cellIndex >= 0 && cellIndex < GridCount)
                    return m_grid[cellIndex]; 
                
                else
                    return null; 
            }
            set 
            {
                if (cellIndex >= 0 && cellIndex < GridCount)
                    m_grid[cellIndex] = value; 
            }
        }

        #endregion

        #region -------------------- Constructors ----------------------------------------------
        
        /// <summary>
        /// Initializes an instance of <see cref="WhiteSpaceGrid"/>
        /// </summary>
        public WhiteSpaceGrid()
        {
            m_boundingRect = Rectangle.Empty;
            m_grid = new Dictionary<int, GridCells>();
            m_AnnoMappingInfo = new Dictionary<long, SortedSet<int>>();
            m_AnnoBumpMappingInfo = new Dictionary<long, SortedSet<int>>();
        }

        /// <summary>
        /// Initializes an instance of <see cref="WhiteSpaceGrid"/> with specified white space dimensions.
        /// </summary>
        /// <param name="rect">White space Rectangle </param>
        public WhiteSpaceGrid(Rectangle rect)
            : this()
        {
            // With a default rectangle of zero width or height, the grid has no cells.
            InitializeGrid(rect);
        }
        #endregion

        #region -------------------- Methods ---------------------------------------------------
         
        /// <summary>
        /// Initializes the grid with the given white space dimensions. Sets borders for 
        /// the range of the rectangle. also adds the grid cells to the grid index 
        /// internally.
        /// </summary>
        /// <param name="rect">White Space Rectangle</param>
        private void InitializeGrid(Rectangle rect)
        {
            m_boundingRect = rect;
            // Cell count is width times height. The product can overflow int for very large
            // rectangles.
            int wshg = rect.Width * rect.Height;
            if (m_grid == null)
                m_grid = new Dictionary<int, GridCells>();
            else
                m_grid.Clear();

            // Keys run from 0 to count - 1, so GridCount also serves as the exclusive upper bound
            // for an index.
            for (int i = 0; i < wshg; ++i)
            {
                m_grid.Add(i, new GridCells());
            }
            // Must come after the cells exist, because it adds to them through the indexer, which
            // ignores unknown indices.
            SetBoundsOnGrid();

        }

        /// <summary>
        /// Creates a clone of white space grid with cloned grid cells
        /// along with it's mapping info.
        /// </summary>
        /// <returns>An <see cref="Object"/> send back to the 
        /// caller of this function, Caller has to cast the object 
        /// type to <see cref="WhiteSpaceGrid"/> to use it
        /// </returns>

        public object Clone()
        {
            // The lists of cells and the index sets are new, but the GridCell objects are shared
            // with the original. Only the containers are independent.
            WhiteSpaceGrid wsgClone = new WhiteSpaceGrid();

            wsgClone.m_boundingRect = m_boundingRect;
            
            wsgClone.m_grid = new Dictionary<int, GridCells>();
            foreach (KeyValuePair<int, GridCells> cellPair in m_grid)
            {
                GridCells gridCellsClone = new GridCells();
                foreach (GridCell cell in cellPair.Value) //copy
                {
                    gridCellsClone.Add(cell);
                }
                wsgClone.m_grid.Add(cellPair.Key, gridCellsClone);
            }


            wsgClone.m_AnnoMappingInfo = new Dictionary<long, SortedSet<int>>();
            foreach (KeyValuePair<long, SortedSet<int>> list in m_AnnoMappingInfo)
            {
                SortedSet<int> cellIndicesClone = new SortedSet<int>();
                foreach (int cellIndex in list.Value) //copy
                {
                    cellIndicesClone.Add(cellIndex);
                }
                wsgClone.m_AnnoMappingInfo.Add(list.Key, cellIndicesClone);
            }

            wsgClone.m_AnnoBumpMappingInfo = new Dictionary<long, SortedSet<int>>();
            foreach (KeyValuePair<long, SortedSet<int>> list in m_AnnoBumpMappingInfo)
            {
                SortedSet<int> cellIndicesClone = new SortedSet<int>();
                foreach (int cellIndex in list.Value) //copy
                {
                    cellIndicesClone.Add(cellIndex);
                }
                wsgClone.m_AnnoBumpMappingInfo.Add(list.Key, cellIndicesClone);
            }

            return wsgClone;
        }
        
        /// <summary>
        /// Clears the content of the white space grid
        /// </summary>
        public void Clear()
        {
            // Empties every cell, including the border cells set at construction. The annotation
            // maps are left untouched.
            for (int i = 0; i < GridCount; ++i)
            {
                m_grid[i].Clear();
            }
        }

        /// <summary>
        /// Checks on the grid for the given grid position
        /// </summary>
        /// <param name="gridpt"> Grid Position</param>
        /// <param name="bOutOfBounds">IsGrid position is out of bounds or not</param>
        /// <param name="componentType">Component type to look for</param>
        /// <returns>True if the position is filled with the componentType else False</returns>
        public bool IsGridPositionTakenBy(System.Drawing.Point gridpt, 
            ref bool bOutOfBounds,WSGridComponentType componentType)
        {
            bOutOfBounds = false;
            // This mapping clamps the point into range, so the explicit coordinate tests below
            // are what catch points outside the grid on any side.
            int index = GetGridIndexFromGridPoint(gridpt.X,gridpt.Y);

            //Check whether the end coordinates are falling inside the Gridindex range or not
            if (index >= GridCount || index < 0 || gridpt.X < 0 || gridpt.Y < 0 ||
                gridpt.X >= RectWidth || gridpt.Y >= RectHeight)
            {
                bOutOfBounds = true;
                // Out of bounds counts as taken, so callers treat the border as blocked.
                return true; //Return if out of bounds.
            }

            // Bump-check cells are tracked apart from everything else. A bump query looks only at
            // them, and every other query ignores them.
            if (componentType == WSGridComponentType.BaseCompBumpCheck)
            {
                return HasGridType(index, WSGridComponentType.BaseCompBumpCheck);
            }
            else
            {
                // The switch returns false for any other component type, even when the cell is
                // occupied.
                int count = m_grid[index].Where(c => c.Type != WSGridComponentType.BaseCompBumpCheck).Count();
                if (count != 0)
                {
                    //handle base component and dimensions first
                    switch (componentType)
                    {
                        case WSGridComponentType.Annotation:
                        case WSGridComponentType.Leader:
                        case WSGridComponentType.BaseComponent:
                        case WSGridComponentType.DimExtensionLine:
                        case WSGridComponentType.DimMainLine:
                            return DoesGridCellsContain(index, componentType);   
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Checks the grid at the specified point for the components to be checked.
        /// </summary>
        /// <param name="gridpt">Grid Coordinates</param>
        /// <param name="componentToCheck">Integer reference for Components to be checked</param>
        /// <returns>The intersections found at the position</returns>
        /// 
        public WSIntersections CheckSpecifiedGridPosition(System.Drawing.Point gridpt, int componentToCheck)
        {
            WSIntersections wsi = new WSIntersections();

            // This mapping does not clamp the high side, so an x past the right edge would wrap
            // into the next row. For example, on a width of 10, point (12,0) gives index 12,
            // which is cell (2,1). The width test below rejects such points.
            int index = GetGridIndexFromGridPointNoInBounds(gridpt.X, gridpt.Y);
            if (index >= GridCount || index < 0 || gridpt.X < 0 || gridpt.Y < 0 ||
                gridpt.X >= RectWidth)
            {
                wsi.OutOfBounds = 1;
                return wsi; //out of bounds
            }

            //Check if the grid is empty, continue writing 
            if (m_grid[index].Where(c => c.Type != WSGridComponentType.BaseCompBumpCheck).Count() == 0)
                return  wsi;

            //Set all components if nothing has been set
            if (componentToCheck == 0)
                componentToCheck = 65535;

            bool HasIntersection=false;
            //Has to be in the order...I have to know what has priority
            bool HasAnnotation = HasGridType(index, WSGridComponentType.Annotation);
            // HasIntersection records any occupant, even one whose flag is not requested, so a
            // masked-out occupant does not set OutOfBounds.
            HasIntersection |= HasAnnotation;
            if (HasAnnotation && (componentToCheck & 4) != 0)
                wsi.Annotations = 1;

            bool HasLeader = HasGridType(index, WSGridComponentType.Leader);
            HasIntersection |= HasLeader;
            if (HasLeader && (componentToCheck & 8) != 0)
                wsi.Leaders = 1;

            bool HasPrimeComponent = HasGridType(index, WSGridComponentType.BaseComponent);
            HasIntersection |= HasPrimeComponent;
            if (HasPrimeComponent && (componentToCheck & 1) != 0)
                wsi.Components = 1;

            bool HasExtLines = HasGridType(index, WSGridComponentType.DimExtensionLine);
            HasIntersection |= HasExtLines;
            if (HasExtLines && (componentToCheck & 2) != 0)
                wsi.Extlines =  1;
            
            bool HasMainLines=HasGridType(index,WSGridComponentType.DimMainLine);
            HasIntersection |= HasMainLines;
            if (HasMainLines && (componentToCheck & 16) != 0)
                wsi.Mainlines = (HasIntersection) ? 1 : 0;

            // Reached only when the cell holds occupants but none of the five listed types, for
            // example border cells. These are reported through OutOfBounds.
            if (!HasIntersection)
                wsi.OutOfBounds = 1;

            return wsi;
        }        
        
        /// <summary>
        /// Checks on the grid for the given grid position
        /// </summary>
        /// <param name="gridpt">Grid Coordinates</param>
        /// <param name="bOutOfBounds">IsGrid position is out of bounds or not</param>
        /// <param name="componentsToIgnore"> Select componentsToIgnore to 
        /// be left out from checking</param>
        /// <returns>bool: true if the grid position is free, otherwise false</returns>
        public bool IsGridPositionFree(System.Drawing.Point gridpt, ref bool bOutOfBounds,int componentsToIgnore)
        {
            bOutOfBounds = false;
            
            int index = GetGridIndexFromGridPoint(gridpt.X, gridpt.Y);
            
            //Check whether the end coordinates are falling inside the Gridindex range or not
            if (index >= GridCount || index < 0 || gridpt.X < 0 || gridpt.Y < 0 ||
                gridpt.X >= RectWidth || gridpt.Y >= RectHeight)
            {
                bOutOfBounds = true;
                // Out of bounds counts as not free, the opposite of IsGridPositionTakenBy's
                // convention.
                return false; //Return if out of bounds.
            }
	    
	        //Returning BumpCheck should have the highest priority
            if (((componentsToIgnore & 32) != 0))
            {
                return !HasGridType(index, WSGridComponentType.BaseCompBumpCheck);
            }
            else
            {		
                int count = m_grid[index].Where(c => c.Type != WSGridComponentType.BaseCompBumpCheck).Count();
            
                //Check if the grid is empty, continue writing 
                if (count == 0)
                    return true;

                //have to be in the order
                if ((componentsToIgnore & 4) != 0 && 
                        HasGridType(index, WSGridComponentType.Annotation))
                    return true;

                if ((componentsToIgnore & 8) != 0 && 
                        HasGridType(index, WSGridComponentType.Leader))
                    return true;

                if ((componentsToIgnore & 1) != 0 && 
                        HasGridType(index, WSGridComponentType.BaseComponent))
                    return true;

                if ((componentsToIgnore & 2) != 0  && 
                        HasGridType(index, WSGridComponentType.DimExtensionLine))
                    return true;

                if ((componentsToIgnore & 16) != 0 && 
                        HasGridType(index, WSGridComponentType.DimMainLine))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the intersections at the given GridPoint 
        /// </summary>
        /// <param name="gridpt">Grid point where the test should be made</param>
        /// <param name="componentToCheck">Which all components should be checked at this position</param>
        /// <returns>The intersections found at the position</returns>
        public WSIntersections GetIntersectionsAt(System.Drawing.Point gridpt, int componentToCheck)
        {
            WSIntersections wsi = new WSIntersections();
            
            int index = GetGridIndexFromGridPointNoInBounds(gridpt.X, gridpt.Y);
            // Contains also rejects points beyond the right or top edge, which the unclamped index
            // alone would wrap into another row.
            if (!m_boundingRect.Contains(gridpt) || index < 0 || index >= GridCount)
            {
                wsi.OutOfBounds = 1;
                return wsi;
            }

          
            if (m_grid[index].Where(c => c.Type != WSGridComponentType.BaseCompBumpCheck).Count() == 0)
                return wsi;

            if (componentToCheck == 0)
                componentToCheck = 65535;

            bool HasIntersection=false;
            {
                bool HasAnnotation = DoesGridCellsContain(index, WSGridComponentType.Annotation);
                HasIntersection |= HasAnnotation;
                if (HasAnnotation && (componentToCheck & 4) != 0)
                    wsi.Annotations = ComponentNumberInCell(index, WSGridComponentType.Annotation);
                {
                    bool HasLeader = DoesGridCellsContain(index, WSGridComponentType.Leader);
                    HasIntersection |= HasLeader;
                    if (HasLeader && (componentToCheck & 8) != 0)
                        wsi.Leaders = ComponentNumberInCell(index, WSGridComponentType.Leader);
                    {

                        bool HasPrimeComponent = DoesGridCellsContain(index, WSGridComponentType.BaseComponent);
                        HasIntersection |= HasPrimeComponent;
                        if (HasPrimeComponent && (componentToCheck & 1) != 0)
                            wsi.Components = ComponentNumberInCell(index, WSGridComponentType.BaseComponent);
                        {

                            bool HasExtLines = DoesGridCellsContain(index, WSGridComponentType.DimExtensionLine);
                            HasIntersection |= HasExtLines;
                            if (HasExtLines && (componentToCheck & 2) != 0)
                                wsi.Extlines = ComponentNumberInCell(index, WSGridComponentType.DimExtensionLine);
                            {

                                bool HasMainLines = DoesGridCellsContain(index, WSGridComponentType.DimMainLine);
                                HasIntersection |= HasMainLines;
                                if (HasMainLines && (componentToCheck & 16) != 0)
                                    wsi.Mainlines = ComponentNumberInCell(index, WSGridComponentType.DimMainLine);
                                // As there, an occupied cell with none of the five types is
                                // flagged as OutOfBounds.
                                if (!HasIntersection)
                                    wsi.OutOfBounds = 1;

                                return wsi;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Checks the gridIndex (translated from (x,y) coords ) for the gridType
        /// </summary>
        /// <param name="gridIndex">Grid index</param>
        /// <param name="gridType">Type of Grid</param>
        /// <returns>the state of grid type</returns>
        public bool HasGridType(int gridIndex, WSGridComponentType gridType)
        {
            bool result = false;
            if (gridIndex >= 0 && gridIndex < GridCount)
                result = m_grid[gridIndex].HasGridType(gridType);
            return result;
        }

        /// <summary>
        /// Checks if the grid is empty at the specified index
        /// </summary>
        /// <param name="gridindex">Grid Index</param>
        /// <returns>True if the grid is empty</returns>
        public bool IsGridEmpty(int gridindex)
        {
            bool result = true;
            if (gridindex >= 0 && gridindex < GridCount)
            {
                // Bump-check entries do not make a cell non-empty. An out-of-range index counts as
                // empty.
                int count = m_grid[gridindex].Where(c => c.Type != WSGridComponentType.BaseCompBumpCheck).Count();
                if (count != 0)
                    return false;
            }

            return result;
        }

        /// <summary>
        /// Checks if the grid is empty at the specified x,y coordinates
        /// </summary>
        /// <param name="x">The X coordinates</param>
        /// <param name="y">The Y coordinates</param>
        /// <returns>True if the grid is empty</returns>
        public bool IsGridEmpty(int x, int y)
        {
            bool result = true;

            // Coordinates are clamped, so points outside the grid report on the nearest edge cell.
            int gridindex = GetGridIndexFromGridPoint(x, y);
            result = IsGridEmpty(gridindex);

            return result;
        }
        
        /// <summary>
        /// Gets the list of the leaders connecting on annotations
        /// </summary>
        /// <param name="annoCompId">The Annotation Components Id</param>
        /// <returns>List of cells with leaders for an annotation</returns>
        public List<GridCells> GetLeaderCrossedCellsForAnnotation(long annoCompId)
        {
            List<GridCells> cellList = new List<GridCells>();
            if (m_AnnoMappingInfo.ContainsKey(annoCompId))
            {
                SortedSet<int> indexSet = m_AnnoMappingInfo[annoCompId];
                if (indexSet != null)
                {
                    foreach (int index in indexSet)
                    {
                        // Only cells that still hold a leader entry for this annotation are
                        // returned. The mapping can list cells that no longer do.
                        GridCells cells = this[index];
                        if (cells != null)
                        {
                            List<AnnotationGridCell> annoCellList =
                                    cells.FindAll(c => c is AnnotationGridCell &&
                                                       c.Type == WSGridComponentType.Leader).OfType<AnnotationGridCell>().ToList();
                            if ((annoCellList != null) && (annoCellList.Count > 0))
                            {
                                bool hasAnnoCell = annoCellList.Find(c => c.Annotation.CompId == annoCompId) != null;
                                if (hasAnnoCell)
                                {
                                    cellList.Add(cells);
                                }
                            }
                        }
                    }
                }
            }
            return cellList;
        }
      
        /// <summary>
        /// Gets the list of the annotation placement position cells
        /// </summary>
        /// <param name="annoCompId">The Annotation Component Id</param>
        /// <returns>gets the list of the annotation placement positions cells</returns>
        public List<GridCells> GetBumperCellsForAnnotation(long annoCompId)
        {
            List<GridCells> cellList = new List<GridCells>();
            if (m_AnnoBumpMappingInfo.ContainsKey(annoCompId))
            {
                SortedSet<int> indexSet = m_AnnoBumpMappingInfo[annoCompId];
                if (indexSet != null)
                {
                    foreach (int index in indexSet)
                    {
                        GridCells cells = this[index];
                        if (cells != null)
                        {
                            cellList.Add(cells);
                        }
                    }
                }
            }
            return cellList;
        }

        /// <summary>
        /// Converts the grid to a bitmap and saves it.
        /// </summary>
        /// <param name="strfilename">The filename</param>
        public void WriteWhiteSpaceToBitmap(string strfilename)
        {
            int width = RectWidth;
            int height = RectHeight;


            // Needs a non-zero width and height, so an empty grid cannot be written.
            Bitmap drawingImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            for (int i = 0; i < width; ++i)
            {
                for (int j = 0; j < height; ++j)
                {
                    int index = j * width + i;
                    Color color = Color.White;
                    GridCells cell = m_grid[index];
                    // Colour priority: border (exclusive) first, then bump check, then annotation
                    // body, then shading by how many entries the cell holds.
                    bool hasExclusive = cell.OfType<ExclusiveGridCell>().Count() > 0;
                    bool hasBumpCheck = cell.OfType<BaseCompBumpCheckGridCell>().Count() > 0;
                    // Picks out cells whose ComponentGridCell entries are of Annotation type.
                    bool hasAnnotation = cell.OfType<ComponentGridCell>().Where(c => c.Type == WSGridComponentType.Annotation).Count() > 0;


                    if (hasExclusive)
                    {
                        color = Color.Green;
                    }
                    else if (hasBumpCheck)
                    {
                        color = Color.Yellow;
                    }
                    else if (hasAnnotation)
                    {
                        color = Color.Black;
                    }
                    else
                    {
                        int annoCompCount = cell.OfType<AnnotationGridCell>().GroupBy(c => c.Annotation.CompId).Count();
                        int cellCount = cell.Count;
                        if (annoCompCount > 0)
                        {
                            // Shading uses the total number of entries in the cell, not the number
                            // of distinct annotations.
                            switch (cellCount)
                            {
                                case 0:
                                    color = Color.White;
                                    break;
                                case 1:
                                    color = Color.Pink;
                                    break;

                                case 2:
                                    color = Color.Blue;
                                    break;
                                case 3:
                                    color = Color.Red;
                                    break;
                                case 4:
                                    color = Color.Brown;
                                    break;
                                default:
                                    color = Color.Black;
                                    break;

                            }
                        }
                        else if (cellCount > 0)
                        {
                            color = Color.Pink;
                        }
                        else
                        {
                            color = Color.White;
                        }

                    }


                    // Row j is flipped so that grid y grows upward in the image, whose rows grow
                    // downward.
                    drawingImage.SetPixel(i, height - 1 - j, color);
                }
            }

            drawingImage.Save(strfilename, ImageFormat.Bmp);
            drawingImage.Dispose();

        }
        /// <summary>
        /// Adds an annotation mapping for leader crossed 
        /// grid positions keyed by annotation component id 
        /// </summary>
        /// <param name="annoCompIndex">Annotation Component Id</param>
        /// <param name="gridIndex">Grid position where annotaion leader crossed </param>
        private void AddAnnotationIndexMapping(long annoCompIndex, int gridIndex)
        {
            // Out-of-range indices are dropped, so the map only holds valid cell indices.
            if (0 > gridIndex || GridCount <= gridIndex) return;
            if (m_AnnoMappingInfo.ContainsKey(annoCompIndex))
            {
                // A null set stored under the key is replaced rather than dereferenced.
                if (m_AnnoMappingInfo[annoCompIndex] == null)
                    m_AnnoMappingInfo[annoCompIndex] = new SortedSet<int>();
            }
            else
            {
                SortedSet<int> ssets = new SortedSet<int>();
                m_AnnoMappingInfo.Add(annoCompIndex, ssets);
            }
            m_AnnoMappingInfo[annoCompIndex].Add(gridIndex);
        }

        /// <summary>
        /// Removes the Text mapping from the leader crossed cells for 
        /// the current Annotation Id
        /// </summary>
        /// <param name="annoCompIndex">Annotation Component Id</param>
        private void RemoveAnnotationIndexMapping(long annoCompIndex)
        {
            m_AnnoMappingInfo.Remove(annoCompIndex);
        }

        /// <summary>
        /// Adds an annotation mapping for where the annotation is placed on the grid 
        /// keyed by annotation component id 
        /// </summary>
        /// <param name="annoCompIndex">Annotation Component Id</param>
        /// <param name="gridIndex">Grid position where annotaion component is placed</param>
        private void AddAnnotationBumpIndexMapping(long annoCompIndex, int gridIndex)
        {
            if (0 > gridIndex || GridCount <= gridIndex) return;
            if (m_AnnoBumpMappingInfo.ContainsKey(annoCompIndex))
            {
                if (m_AnnoBumpMappingInfo[annoCompIndex] == null)
                    m_AnnoBumpMappingInfo[annoCompIndex] = new SortedSet<int>();
            }
            else
            {
                SortedSet<int> ssets = new SortedSet<int>();
                m_AnnoBumpMappingInfo.Add(annoCompIndex, ssets);
            }
            m_AnnoBumpMappingInfo[annoCompIndex].Add(gridIndex);
        }

        /// <summary>
        /// Removes the annotation position bump mappings for place 
        /// holder for bump check of annotations
        /// </summary>
        /// <param name="annoCompIndex">Annotation Component Id</param>
        private void RemoveAnnotationBumpIndexMapping(long annoCompIndex)
        {
            m_AnnoBumpMappingInfo.Remove(annoCompIndex);
        }
        
        
        /// <summary>
        /// Checks whether the cells at the grid position contain the component type
        /// </summary>
        /// <param name="cellIndex"> Grid Position </param>
        /// <param name="componentType">Type of Grid to look for </param>
        /// <returns>True if the component type is present</returns>
        private bool DoesGridCellsContain(int cellIndex, WSGridComponentType componentType)
        {
            bool result =false;
            GridCells aCell = this[cellIndex];
            foreach (GridCell item in aCell)
            {
                if (item.Type == componentType)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the number of times the components exist at the cell index
        /// </summary>
        /// <param name="cellIndex">Cell Index </param>
        /// <param name="componentType">Component Type</param>
        /// <returns>Count</returns>
        private int ComponentNumberInCell(int cellIndex,WSGridComponentType componentType)
        {
            int number = 0;
            GridCells aCell = this[cellIndex];
            foreach (GridCell item in aCell)
            {
                if (item.Type == componentType)
                {
                    ++number;
                }
            }
            return number;
        }
        
        /// <summary>
        /// Gets the Cell Index from the Grid Coordinate Point (x,y)
        /// </summary>
        /// <param name="x">XCoordinate</param>
        /// <param name="y">YCoordinate</param>
        /// <returns>Cell Index</returns>
        private int GetGridIndexFromGridPoint(int x, int y)
        {
            int rowToWrite = RectHeight - 1;
            int colToWrite = RectWidth - 1;
            // Clamps x to 0..width-1 and y to 0..height-1. On a 10 x 5 grid, (-3,9) maps to (0,4),
            // index 40. Never returns an out-of-range index on a non-empty grid.
            int gridindex = Math.Min(colToWrite, Math.Max(0, x)) +
                            Math.Min(rowToWrite, Math.Max(0, y)) *
                            RectWidth;
            return gridindex;
        }


        /// <summary>
        /// Gets the Cell Index from the Grid Coordinate Point (x,y)
        /// </summary>
        /// <param name="x">XCoordinate</param>
        /// <param name="y">YCoordinate</param>
        /// <returns>Cell Index</returns>
        private int GetGridIndexFromGridPointNoInBounds(int x, int y)
        {
            // Clamps only at zero. Callers must check the upper range themselves.
            int gridindex = Math.Max(0, x) +
                            Math.Max(0, y) *
                            RectWidth;            
            return gridindex;
        }

        /// <summary>
        /// Gets the List of Cell Index bounded by the specified rectangle
        /// </summary>
        /// <param name="gridRect">Rectangle of white space  </param>
        /// <returns>List of Cell Index </returns>
        private List<int> GetCellsIndexListOnGrid(Rectangle gridRect)
        {
            List<int> cellsIndexList=new List<int>();
            // Right and Bottom are exclusive. Coordinates are clamped, so a rectangle that hangs
            // past the edge yields repeated edge indices.
            for (int iCol = gridRect.Left; iCol < gridRect.Right; iCol++)
            {
                for (int iRow = gridRect.Top; iRow < gridRect.Bottom; iRow++)
                {
                    int ind = GetGridIndexFromGridPoint(iCol, iRow);
                    cellsIndexList.Add(ind);
                }
            }
            
            return cellsIndexList;
        }

        /// <summary>
        /// Gets the List of Cell Index along the line between the specified points
        /// </summary>
        /// <param name="start">Start Point</param>
        /// <param name="end">End Point</param>
        /// <returns>List of Cell Index </returns>
        private List<int> GetCellsIndexListOnGrid(System.Drawing.Point start, System.Drawing.Point end)
        {
            //strategy for line drawing is to find the component which is large and make that the increment
            int dx = end.X - start.X;
            int dy = end.Y - start.Y;

            int minX = Math.Min(end.X, start.X);
            int maxX = Math.Max(end.X, start.X);
            int minY = Math.Min(end.Y, start.Y);
            int maxY = Math.Max(end.Y, start.Y);

            Rectangle lineRect;

            // For a vertical line the rectangle height is |dy|, so the cell at maxY is not
            // included. The same applies to maxX on horizontal lines. Equal points give an empty
            // list.
            if (dx == 0)
            {
                //use rect. vertical line maybe only one like a extension line
                lineRect = new System.Drawing.Rectangle(minX, minY, 1, Math.Abs(dy));

                return GetCellsIndexListOnGrid(lineRect);
            }
            else if (dy == 0)
            {
                //use rect. horizontal line
                lineRect = new System.Drawing.Rectangle(minX, minY, Math.Abs(dx), 1);

                return GetCellsIndexListOnGrid(lineRect);
            }

           
            
            List<int> cellsIndexList = new List<int>();
            // The line is sampled along its longer axis so that consecutive samples are at most
            // one cell apart on the other axis.
            double slope = dy / (double)dx;
            double c = end.Y - slope * end.X;

            if (Math.Abs(dx) > Math.Abs(dy))
            {
                int prev = -1;
                for (int iCol = minX; iCol <= maxX; iCol++)
                {
                    // At a slope of ±1 the samples touch only at corners. Adding the cell at the
                    // new column and the previous row closes the diagonal gap, so nothing can slip
                    // through between samples.
                    if (Math.Abs(slope) == 1 && prev != -1)
                    {
                        int extraInd = GetGridIndexFromGridPoint(iCol, prev);

                        if (!cellsIndexList.Contains(extraInd))
                            cellsIndexList.Add(extraInd);
                    }

                    // The cast truncates toward zero, which rounds down for positive values.
                    prev = (int)(slope * iCol + c);

                    int ind = GetGridIndexFromGridPoint(iCol, prev);

                   
                    // Contains is linear, so long lines cost quadratic time. This keeps the list
                    // free of duplicates.
                    if (!cellsIndexList.Contains(ind))
                        cellsIndexList.Add(ind);
                }

            }
            else
            {
                int prev = -1;
                for (int iRow = minY; iRow <= maxY; iRow++)
                {
                    if (Math.Abs(slope) == 1 && prev != -1)
                    {
                        int extraInd = GetGridIndexFromGridPoint(prev,iRow);

                        if (!cellsIndexList.Contains(extraInd))
                            cellsIndexList.Add(extraInd);
                    }
                    
                    prev = (int)((iRow - c) / slope);

                    int ind = GetGridIndexFromGridPoint(prev,iRow);

                    if (!cellsIndexList.Contains(ind))
                        cellsIndexList.Add(ind);
                }
            }

            return cellsIndexList;
        }
        /// <summary>
        /// Setting the Bounding Extents onto the Whitespace grid
        /// </summary>
        private void SetBoundsOnGrid()
        {     
            // A single ExclusiveGridCell instance is shared by all border cells, and corner cells
            // receive it twice.
            ExclusiveGridCell cell = new ExclusiveGridCell(); 
            for (int i = 0; i < m_boundingRect.Width; i++)
            {
                this[GetGridIndexFromGridPoint(i, 0)].Add(cell);
                this[GetGridIndexFromGridPoint(i, m_boundingRect.Height - 1)].Add(cell);
            }

            for (int i = 0; i < m_boundingRect.Height; i++)
            {
                this[GetGridIndexFromGridPoint(0, i)].Add(cell);
                this[GetGridIndexFromGridPoint(m_boundingRect.Width - 1, i)].Add(cell);
            }

        }

        private static bool IsLeaderToNullEndConnection(AnnotationGridCell aAnnoCell, GridCells gcs)
        {
            if (aAnnoCell.Type != WSGridComponentType.Leader)
                return false;

            bool doLeaderExists = false;
            Component targetComp = aAnnoCell.TargetComponent;
            // Matches only end connections whose class name is END-POSITION-NULL, compared
            // ignoring case, in a cell that already holds a base component.
            if ((targetComp is EndConnection) &&
                (string.Equals("END-POSITION-NULL", targetComp.ClassName, StringComparison.OrdinalIgnoreCase)))
            {
                doLeaderExists = gcs.HasGridType(WSGridComponentType.BaseComponent);
            }
            return doLeaderExists;
        }

        private static bool IsBoltGasketLeaderToEndConnection(AnnotationGridCell aAnnoCell, GridCells gcs)
        {
            if (aAnnoCell.Type != WSGridComponentType.Leader)
                return false;
            Component targetComp = aAnnoCell.TargetComponent;
            if ((!Util.IsBolt(targetComp)) && (!Util.IsGasket(targetComp)))
                return false;

            bool doLeaderExists = false;
            foreach (Autodesk.ZenlaTro.Iso.Core.GridCell gc in gcs)
            {
                ComponentGridCell cgc= gc as ComponentGridCell;
                if (cgc != null)
                {
                    if (cgc.Comp is Data.EndConnection || cgc.Comp is Data.Flange)
                    {
                        doLeaderExists = true;
                        break;
                    }
                }
            }
            return doLeaderExists;
        }

        /// <summary>
        /// Adds a cell at the grid position unless the position already holds 
        /// a conflicting cell for the same components.
        /// </summary>
        /// <param name="gridIndex">Grid Position</param>
        /// <param name="cell">GridCells</param>
        /// <returns>True if added</returns>
        private bool AddCell(int gridIndex, GridCell cell)
        {
            if (gridIndex < 0 || gridIndex >= GridCount || cell == null)
                return false;

            AnnotationGridCell acell = cell as AnnotationGridCell;
            bool bIsAnnotationCell = (acell != null);
            BaseCompBumpCheckGridCell bcell = cell as BaseCompBumpCheckGridCell;
            bool bIsBCBCell = (bcell != null);

            if (bIsAnnotationCell)
            {
                Annotation anno = acell.Annotation;

                Component target = acell.TargetComponent;
                // Check for target component duplicates

                bool isTargetPresent = this[gridIndex].HasCellForComponent(target);
                // Each leader or annotation is kept at most once per cell for a given target or
                // annotation. A duplicate add is refused and returns false.
                if (isTargetPresent)
                    return false;

                //check for ANNO-LEADER to Annotation CompId join
                bool isAnnoPresent = this[gridIndex].HasCellForComponent(anno);
                if (isAnnoPresent)
                    return false;
                //check for ANNO-LEADER to Annotation("null",EndConnection) join
                bool isLeaderToNullEndConnection = IsLeaderToNullEndConnection(acell, this[gridIndex]);
                if (isLeaderToNullEndConnection)
                    return false;

                //check for ANNO-LEADER to Bolt/gasket etc.. join
                bool isBoltLeaderToEndConnection = IsBoltGasketLeaderToEndConnection(acell, this[gridIndex]);
                if (isBoltLeaderToEndConnection)
                    return false;

                // Now add the cell
                this[gridIndex].Add(cell);
                long annotationCompId = anno.CompId;
                // Only annotation cells that were actually added are recorded, so later removal
                // visits just those indices.
                AddAnnotationIndexMapping(annotationCompId, gridIndex);
            }
            else if (bIsBCBCell)
            {
                long basecompId = bcell.CompId;
                // Check for target component duplicates
                bool isTargetPresent = this[gridIndex].HasCellForComponent(basecompId);
                if (isTargetPresent)
                    return false;

                this[gridIndex].Add(cell);
                AnnotationBumpCheckGridCell annoBcCell = cell as AnnotationBumpCheckGridCell;
                if (annoBcCell != null)
                {
                    // Only annotation bump cells go into the bump map. Other bump-check cells
                    // cannot be removed through RemoveAnnotationFromGrid.
                    AddAnnotationBumpIndexMapping(basecompId, gridIndex);
                }
            }
            else
            {
                this[gridIndex].Add(cell);
            }

            return true;
        }

        /// <summary>
        /// Adds a cell at each of the grid positions that lie within the grid.
        /// </summary>
        /// <param name="indexes">Grid positions</param>
        /// <param name="cell">GridCells</param>
        /// <returns>True if added</returns>
        private bool AddCell(List<int> indexes, GridCell cell)
        {
            // Out-of-range indices are dropped first. The per-cell refusals are ignored, so this
            // always returns true.
            List<int> ind = FilterIndex(indexes);

            foreach (int i in ind)
            {
                AddCell(i, cell);
            }

            return true;
        }

        /// <summary>
        /// Filter the grid index based on the range specified in the grid
        /// </summary>
        /// <param name="indexes">Collection of grid index</param>
        /// <returns>Filtered list of grid index</returns>
        private List<int> FilterIndex(List<int> indexes)
        {
            List<int> gids=new List<int>();

            foreach (int i in indexes)
            {
                if (i >= 0 && i < GridCount)
                    gids.Add(i);
            }

            return gids;
        }
        
        /// <summary>
        /// Sets the specified gridrectangle on the grid
        /// </summary>
        /// <param name="rect">Rectangle</param>
        /// <param name="cell">GridCells</param>
        /// <returns>True if added</returns>       
        public bool SetGridRectangleOnGrid(Rectangle rect, GridCell cell)
        {
            List<int> cellsIndexList = GetCellsIndexListOnGrid(rect);
            AddCell(cellsIndexList, cell);
            return true;
        }
        
        /// <summary>
        /// Obtains the list of grid cells as per the rect
        /// </summary>
        /// <param name="gridRect">Rtectangle</param>
        /// <returns>List of gridcells</returns>
        public List<GridCells> GetCellsListOnGrid(Rectangle gridRect)
        {
            List<GridCells> cellsList=new List<GridCells>();
            // An early exit avoids the clamping that would otherwise return edge cells for a
            // rectangle lying entirely outside the grid.
            if (!this.Rect.IntersectsWith(gridRect))
                return cellsList;

            List<int> cellsIndexList = GetCellsIndexListOnGrid(gridRect);
            foreach (int index in cellsIndexList)
            {
                GridCells gc = this[index];
                if (gc != null)
                    cellsList.Add(gc);
            }

            return cellsList;
        }

        /// <summary>
        /// Obtains the list of grid cells as per the start and end point
        /// </summary>
        /// <param name="start">Start Point</param>
        /// <param name="end">End Point</param>
        /// <returns>List of gridcells</returns>
        public List<GridCells> GetCellsListOnGrid(System.Drawing.Point start, System.Drawing.Point end)
        {
            List<GridCells> cellsList = new List<GridCells>();
            List<int> cellsIndexList = GetCellsIndexListOnGrid(start, end);
            foreach (int index in cellsIndexList)
            {
                GridCells gc = this[index];
                if (gc != null)
                    cellsList.Add(gc);
            }

            return cellsList;
        }


        /// <summary>
        /// Sets a line on the grid between the specified set of points
        /// </summary>
        /// <param name="start">With Respect to Bounding Coordinates</param>
        /// <param name="end">With Respect to Bounding Coordinates</param>
        /// <param name="cell">GridCells</param>
        public void SetGridLineOnGrid(System.Drawing.Point start, System.Drawing.Point end, GridCell cell)
        {
            List<int> cellsIndexList = GetCellsIndexListOnGrid(start, end);
            AddCell(cellsIndexList, cell);
            return;
        }

        /// <summary>
        /// Removes Annotations related Grid Cells, and client maintained maps
        /// associated with the annotation.
        /// </summary>
        /// <param name="anno">Annotation to be removed</param>
        public void RemoveAnnotationFromGrid(Data.Annotation anno)
        {
            
            long annoCompId = anno.CompId;
            // An annotation with bump cells but no leader-mapping entry returns here, so its bump
            // cells and bump mapping stay in place.
            if (!m_AnnoMappingInfo.ContainsKey(annoCompId))
                return;

            SortedSet<int> cellIndices = m_AnnoMappingInfo.ContainsKey(annoCompId)
                                            ? m_AnnoMappingInfo[annoCompId] : null;
            if (cellIndices != null)
            {
                foreach (int cellIndex in cellIndices)
                {
                    if (m_grid.ContainsKey(cellIndex))
                    {
                        GridCells cells = m_grid[cellIndex];
                        if (cells != null)
                            cells.RemoveComponentRelatedCells(anno);
                    }
                }
            }

            SortedSet<int> cellIndices1= m_AnnoBumpMappingInfo.ContainsKey(annoCompId) 
                                            ? m_AnnoBumpMappingInfo[annoCompId] : null;
            if (cellIndices1 != null)
            {
                foreach (int cellIndex in cellIndices1)
                {
                    if (m_grid.ContainsKey(cellIndex))
                    {
                        GridCells cells = m_grid[cellIndex];
                        if (cells != null)
                            cells.RemoveComponentRelatedCells(anno);
                    }
                }
            }

            // The maps are dropped only after their cells have been cleaned, since the index sets
            // are what locate those cells.
            RemoveAnnotationIndexMapping(annoCompId);
            RemoveAnnotationBumpIndexMapping(annoCompId);
        }
        #endregion

    }
}
