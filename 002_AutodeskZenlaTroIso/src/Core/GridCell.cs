/*
 * Grid cells record what occupies one square of a placement grid: a plain marker
 * (NoComponentGridCell), a reserved spot (ExclusiveGridCell), a bump-check marker holding a bare
 * component id, a pipe or dimension part holding a Component, or annotation bodies and leaders
 * holding one or several annotations. Every cell carries a WSGridComponentType tag, and the static
 * predicates pair that tag with a runtime type test to classify a cell. IsValueEqualTo lets a cell
 * list skip duplicates. IsForComponent finds the cells owned by a component id. EffectiveId gives
 * the id that collision rules compare with the annotation being placed, so that annotation's own
 * cells are ignored.
 */
using System;
using System.Collections.Generic;

using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Base of all cells; it holds only the type tag, which is fixed at construction and read
    /// through Type.
    /// </summary>
    public abstract class GridCell
    {
        public GridCell(WSGridComponentType type)
        {
            m_type = type;
        }

        private WSGridComponentType m_type;

        public WSGridComponentType Type
        {
            get
            {
                return m_type;
            }
        }

        /// <summary>
        /// Compares only the type tag, so any two cells with the same tag pass here, including a
        /// NoComponentGridCell and an ExclusiveGridCell, which both carry None. Subclasses call
        /// this first and then add their own id checks. A null argument gives false.
        /// </summary>
        public virtual bool IsValueEqualTo(GridCell cell)
        {
            if (cell == null)
                return false;

            if (cell.Type != m_type)
                return false;

            return true;
        }

        /// <summary>
        /// Cells without an owning component match no id.
        /// </summary>
        public virtual bool IsForComponent(long compId)
        {
            return false;
        }

        /// <summary>
        /// -1 marks a cell with no owning id; subclasses return a component or annotation id
        /// instead.
        /// </summary>
        public virtual long EffectiveId
        {
            get
            {
                return -1;
            }
        }
    }

    public sealed class NoComponentGridCell : GridCell
    {
        public NoComponentGridCell() : base(WSGridComponentType.None)
        {
        }

        /// <summary>
        /// The exact type test keeps an ExclusiveGridCell, which also carries the None tag, from
        /// matching.
        /// </summary>
        public static bool IsThisKind(GridCell cell)
        {
            return ((cell != null)
					&& (cell.GetType() == typeof(NoComponentGridCell))
					&& (cell.Type == WSGridComponentType.None));
        }
    }

	/// <summary>
	/// Marks a reserved cell with the same None tag as NoComponentGridCell, so only the runtime
	/// type tells the two apart.
	/// </summary>
	public sealed class ExclusiveGridCell : GridCell
	{
		public ExclusiveGridCell() : base(WSGridComponentType.None)
		{
		}

		public static bool IsThisKind(GridCell cell)
		{
			return ((cell != null)
					&& (cell.GetType() == typeof(ExclusiveGridCell))
					&& (cell.Type == WSGridComponentType.None));
		}
	}

	/// <summary>
	/// Bump-check cell that stores only a component id, not a Component object.
	/// </summary>
	public class BaseCompBumpCheckGridCell : GridCell
    {
        public BaseCompBumpCheckGridCell(long id) : base(WSGridComponentType.BaseCompBumpCheck)
        {
            m_compId = id;
        }

        private long m_compId;

        public long CompId
        {
            get
            {
                return m_compId;
            }
        }

        /// <summary>
        /// Uses an is test, so an AnnotationBumpCheckGridCell also counts as this kind.
        /// </summary>
        public static bool IsThisKind(GridCell cell)
        {
            return ((cell != null)
                    && (cell is BaseCompBumpCheckGridCell)
                    && (cell.Type == WSGridComponentType.BaseCompBumpCheck));
        }

        /// <summary>
        /// The as cast also accepts an AnnotationBumpCheckGridCell, so a plain and an annotation
        /// bump-check cell with the same id compare equal. Example: ids 42 and 42 give true, while
        /// 42 and 43 give false.
        /// </summary>
        public override bool IsValueEqualTo(GridCell cell)
        {
            BaseCompBumpCheckGridCell target = cell as BaseCompBumpCheckGridCell;

            if (target == null)
                return false;

            if (!base.IsValueEqualTo(cell))
            {
                return false;
            }

            if (target.CompId == CompId)
            {
                return true;
            }

            return false;
        }

        public override bool IsForComponent(long compId)
        {
            return (compId == m_compId);
        }

        public override long EffectiveId
        {
            get
            {
                return m_compId;
            }
        }
    }

    /// <summary>
    /// Adds no members; it differs from its base only in runtime type.
    /// </summary>
    public class AnnotationBumpCheckGridCell : BaseCompBumpCheckGridCell
    {
        public AnnotationBumpCheckGridCell(long id) : base(id)
        {
        }
    }

    /// <summary>
    /// Cell occupied by a pipe component or by a dimension or text-leader part. Type says which
    /// part and Comp gives the owning component. Comp must be non-null for equality, IsForComponent
    /// and EffectiveId, because all three read Comp.CompId.
    /// </summary>
    public class ComponentGridCell : GridCell
    {
        public ComponentGridCell(Component comp, WSGridComponentType type)
            : base(type)
        {
            m_component = comp;
        }

        private Component m_component;

        public Component Comp
        {
            get
            {
                return m_component;
            }
        }

        /// <summary>
        /// These predicates require exactly ComponentGridCell, so subclasses never match, and they
        /// differ only in the tag they test.
        /// </summary>
        public static bool IsBaseComponentCell(GridCell cell)
        {
            return ((cell != null)
                    && (cell.GetType() == typeof(ComponentGridCell))
                    && (cell.Type == WSGridComponentType.BaseComponent));
        }

        public static bool IsDimMainLineCell(GridCell cell)
        {
            return ((cell != null)
                    && (cell.GetType() == typeof(ComponentGridCell))
                    && (cell.Type == WSGridComponentType.DimMainLine));
        }

        public static bool IsDimExtensionCell(GridCell cell)
        {
            return ((cell != null)
                    && (cell.GetType() == typeof(ComponentGridCell))
                    && (cell.Type == WSGridComponentType.DimExtensionLine));
        }

        public static bool IsDimTextLeaderCell(GridCell cell)
        {
            return ((cell != null)
                    && (cell.GetType() == typeof(ComponentGridCell))
                    && (cell.Type == WSGridComponentType.Leader));
        }

        /// <summary>
        /// Tests the Annotation tag on a ComponentGridCell, not on an AnnotationGridCell.
        /// </summary>
        public static bool IsSkewCell(GridCell cell)
        {
            return ((cell != null)
                    && (cell.GetType() == typeof(ComponentGridCell))
                    && (cell.Type == WSGridComponentType.Annotation));
        }

        /// <summary>
        /// After the tag check, extension-line cells are equal whatever component they belong to,
        /// so a GridCells list keeps only one extension-line cell. Cells with any other tag need
        /// matching component ids.
        /// </summary>
        public override bool IsValueEqualTo(GridCell cell)
        {
            ComponentGridCell target = cell as ComponentGridCell;

            if (target == null)
                return false;

            if (!base.IsValueEqualTo(cell))
            {
                return false;
            }

            if (cell.Type == WSGridComponentType.DimExtensionLine)
            {
                // Dimension will generate more than one extension lines
                return true;
            }

            if (target.Comp.CompId == Comp.CompId)
            {
                return true;
            }

            return false;
        }

		public override bool IsForComponent(long compId)
		{
			return (compId == Comp.CompId);
		}

		public override long EffectiveId
        {
            get
            {
                return Comp.CompId;
            }
        }
    }

	/// <summary>
	/// Cell covered by an annotation's body or leader. TargetComponent is the component the
	/// annotation describes, and subclasses supply the annotation itself.
	/// </summary>
	public abstract class AnnotationGridCell : GridCell
	{
		public AnnotationGridCell(Component targetComp, WSGridComponentType type)
			: base(type)
		{
			m_targetComponent = targetComp;
		}

		private Component m_targetComponent;

		public abstract Data.Annotation Annotation
		{
			get;
		}

		public Component TargetComponent
		{
			get
			{
				return m_targetComponent;
			}
		}

		/// <summary>
		/// An is test, so both single and grouped annotation cells match; the tag decides body
		/// versus leader.
		/// </summary>
		public static bool IsAnnotationBodyCell(GridCell cell)
		{
			return ((cell != null)
					&& (cell is AnnotationGridCell)
					&& (cell.Type == WSGridComponentType.Annotation));
		}

		public static bool IsAnnotationLeaderCell(GridCell cell)
		{
			return ((cell != null)
					&& (cell is AnnotationGridCell)
					&& (cell.Type == WSGridComponentType.Leader));
		}

		/// <summary>
		/// Equal when the tags match and both cells describe the same target component id;
		/// subclasses add checks on the annotations themselves.
		/// </summary>
		public override bool IsValueEqualTo(GridCell cell)
		{
			AnnotationGridCell target = cell as AnnotationGridCell;

			if (target == null)
				return false;

			if (!base.IsValueEqualTo(cell))
			{
				return false;
			}

			if (target.TargetComponent.CompId == TargetComponent.CompId)
			{
				return true;
			}

			return false;
		}

	}
	
	/// <summary>
	/// Cell for one annotation, whose CompId is the cell's identity for IsForComponent and
	/// EffectiveId.
	/// </summary>
	public class SingleAnnotationGridCell : AnnotationGridCell
	{
		public SingleAnnotationGridCell(Component targetComp, Annotation anno, WSGridComponentType type)
			: base(targetComp, type)
		{
			m_annotation = anno;
		}

		private Annotation m_annotation;

		public override Data.Annotation Annotation
		{
			get
			{
				return m_annotation;
			}
		}

        /// <summary>
        /// Adds to the base check that both cells hold annotations with the same CompId, so the
        /// target component and the annotation must both match.
        /// </summary>
        public override bool IsValueEqualTo(GridCell cell)
        {
            SingleAnnotationGridCell target = cell as SingleAnnotationGridCell;

            if (target == null)
                return false;

            if (!base.IsValueEqualTo(cell))
            {
                return false;
            }

            if (target.Annotation.CompId == Annotation.CompId)
            {
                return true;
            }

            return false;
        }

        public override bool IsForComponent(long compId)
        {
            return (compId == Annotation.CompId);
        }

        public override long EffectiveId
        {
            get
            {
                return Annotation.CompId;
            }
        }
    }

    /// <summary>
    /// Cell shared by several annotations that are placed together.
    /// </summary>
    public class GroupedAnnotationGridCell : AnnotationGridCell
	{
		public GroupedAnnotationGridCell(Component targetComp, List<Annotation> annos, WSGridComponentType type)
			: base(targetComp, type)
		{
            // Copies the list so later changes to the caller's list do not reach this cell.
            // m_annotation is then the member with the smallest component id, as returned by
            // Util.GetAnnotationWithMinComponentId.
            m_annotations = new List<Annotation>(annos);
            m_annotation = Util.GetAnnotationWithMinComponentId(m_annotations);
		}

		private List<Annotation> m_annotations;
		private Annotation m_annotation;

		public override Data.Annotation Annotation
		{
			get
			{
				return m_annotation;
			}
        }

        public List<Annotation> AnnotationList
        {
            get
            {
                return m_annotations;
            }
        }

        /// <summary>
        /// Compares the groups by count and by the sum of their CompIds rather than element by
        /// element, so order does not matter. Example: ids {3, 5} and {5, 3} both give count 2 and
        /// sum 8, and they compare equal.
        /// </summary>
        public override bool IsValueEqualTo(GridCell cell)
        {
            GroupedAnnotationGridCell target = cell as GroupedAnnotationGridCell;

            if (target == null)
                return false;

            if (!base.IsValueEqualTo(cell))
            {
                return false;
            }

            int sourceCount = AnnotationList.Count;
            int targetCount = target.AnnotationList.Count;
            long sourceCompId = 0;
            long targetCompId = 0;

            foreach (Annotation anno in AnnotationList)
            {
                sourceCompId += anno.CompId;
            }

            foreach (Annotation anno in target.AnnotationList)
            {
                targetCompId += anno.CompId;
            }

            if (sourceCount == targetCount && sourceCompId == targetCompId)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when any annotation in the group has the id, so RemoveComponentRelatedCells drops
        /// the cell for any of its members.
        /// </summary>
        public override bool IsForComponent(long compId)
        {
            foreach (Annotation anno in AnnotationList)
            {
                if (compId == anno.CompId)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Reports only the representative annotation's id, so collision rules treat the whole
        /// group as that one annotation.
        /// </summary>
        public override long EffectiveId
        {
            get
            {
                return Annotation.CompId;
            }
        }
	}

}
