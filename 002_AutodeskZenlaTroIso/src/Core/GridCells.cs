/*
 * Holds a list of grid cells and keeps it free of duplicates. Add goes through Contains, which
 * accepts either the same object or a cell that IsValueEqualTo reports as equal. The lookup and
 * removal helpers ask each cell IsForComponent. Contains and Add hide the List members with new,
 * so calls made through a List<GridCell> or an interface reference bypass the duplicate check.
 */
using System.Collections.Generic;

using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class GridCells : List<GridCell>
    {
        public GridCells()
        {
        }

        public bool HasCellForComponent(Component comp)
        {
            if (comp == null)
                return false;

            return HasCellForComponent(comp.CompId);
        }

        public bool HasCellForComponent(long compId)
        {
            foreach (GridCell cell in this)
            {
                if (cell.IsForComponent(compId))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasGridType(WSGridComponentType gridType)
        {
            foreach (GridCell cell in this)
            {
                if (cell.Type == gridType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matching cells are gathered first and removed afterwards, because removing inside the
        /// foreach would throw. Remove then drops the first occurrence of each one.
        /// </summary>
        public void RemoveComponentRelatedCells(Component comp)
        {
            if (comp == null)
                return;

            List<GridCell> removedCells = new List<GridCell>();

            foreach (GridCell cell in this)
            {
                if (cell.IsForComponent(comp.CompId))
                {
                    removedCells.Add(cell);
                }
            }

            foreach (GridCell cell in removedCells)
            {
                Remove(cell);
            }
        }

        /// <summary>
        /// Each stored cell's IsValueEqualTo is called with the new cell as argument. A null cell
        /// is found only if null itself is stored.
        /// </summary>
        public new bool Contains(GridCell theCell)
        {
            if (base.Contains(theCell))
                return true;

            foreach (GridCell cell in this)
            {
                if (cell.IsValueEqualTo(theCell))
                {
                    return true;
                }
            }

            return false;
        }

        public new void Add(GridCell theCell)
        {
            if (!Contains(theCell))
            {
                base.Add(theCell);
            }
        }
    }
}
