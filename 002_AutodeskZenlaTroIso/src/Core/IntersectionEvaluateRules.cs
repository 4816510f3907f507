/*
 * Each rule scores how bad it is for an annotation's body or leader to land on a given grid cell.
 * Evaluate returns a fixed weight from IntersectFactor when the cell is of the kind the rule
 * covers, and 0 otherwise. Rules that compare annotation cells skip any cell whose EffectiveId
 * equals annoCompId, the id of the annotation being placed, so an annotation is not penalised for
 * its own cells. IsForbidden marks the rules whose collisions count as disallowed rather than
 * merely costly. Two empty abstract bases split the rules into body and leader families.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Shared base holding a display name and a description, both set by each rule's constructor.
    /// </summary>
    internal abstract class IntersectionEvaluateRule : IIntersectionEvaluateRule
    {
        /// <summary>
        /// Penalty weights for each pair of colliding kinds, where a higher value means a worse
        /// overlap; exclusive cells are highest at 100. The fields are public, static and writable,
        /// so a change made anywhere affects every rule.
        /// </summary>
        protected class IntersectFactor
        {
            public static double BumperWithBumper = 13;
            public static double AnnotationWithBumper = 15;
            public static double AnnotationWithNoComponentCell = 30;
			public static double AnnotationWithExclusiveCell = 100;
			public static double AnnotationBodyWithPipeComponent = 35;
            public static double AnnotationBodyWithAnnotationBody = 32;
            public static double AnnotationBodyWithLeader = 22;
            public static double AnnotationBodyWithDimension = 28;
            public static double AnnotationBodyWithDimensionExtension = 23;
            public static double AnnotationLeaderWithPipeComponent = 30;
            public static double AnnotationLeaderWithLeader = 22;
            public static double AnnotationLeaderWithDimension = 28;
            public static double AnnotationLeaderWithDimensionExtension = 23;
            public static double AnnotationWithSkew = 30;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// annoCompId is compared with the cell's EffectiveId by the rules that must ignore the
        /// annotation's own cells.
        /// </summary>
        public abstract double Evaluate(long annoCompId, GridCell cell);

        public abstract bool IsForbidden();
    }

    internal class AnnotationNoComponentCellIntersectionEvaluateRule : IntersectionEvaluateRule
    {
        public AnnotationNoComponentCellIntersectionEvaluateRule()
        {
            Name = "AnnotationNoComponentCellIntersectionEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation + NoComponentCell collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // Any other cell kind yields no penalty from this rule, and the same holds for every
            // rule below.
            if (NoComponentGridCell.IsThisKind(cell))
            {
                penalty = IntersectFactor.AnnotationWithNoComponentCell;
            }

            return penalty;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }

	internal class AnnotationExclusiveCellIntersectionEvaluateRule : IntersectionEvaluateRule
	{
		public AnnotationExclusiveCellIntersectionEvaluateRule()
		{
			Name = "AnnotationExclusiveCellIntersectionEvaluateRule";
			Description = "Evaluate the penalty value for the case -- Annotation + ExclusiveCell collision ";
		}

		public override double Evaluate(long annoCompId, GridCell cell)
		{
			double penalty = 0;

			if (ExclusiveGridCell.IsThisKind(cell))
			{
				penalty = IntersectFactor.AnnotationWithExclusiveCell;
			}

			return penalty;
		}

		public override bool IsForbidden()
		{
			// This set to 'true' to exclude this kind of configuration in case that user wants to input some illegal value
			// in which they would otherwise overlaps on ExclusiveGridCell.  We created this evaluation rule just in case
			// future requirements may want to remove the ExclusiveGridCell concept.  In current requirements, we need
			// this to be forbidden such that calculation will not be created.
			return true;
		}
	}

	/// <summary>
	/// Groups the rules that test where the annotation body lands.
	/// </summary>
	internal abstract class AnnotationBodyIntersectionEvaluateRule : IntersectionEvaluateRule
    {
        protected AnnotationBodyIntersectionEvaluateRule()
        {
        }
    }

    /// <summary>
    /// Groups the rules that test where the annotation leader lands.
    /// </summary>
    internal abstract class AnnotationLeaderIntersectionEvaluateRule : IntersectionEvaluateRule
    {
        protected AnnotationLeaderIntersectionEvaluateRule()
        {
        }
    }

    internal class AnnotationBodyPipeComponentEvaluateRule : AnnotationBodyIntersectionEvaluateRule
    {
        public AnnotationBodyPipeComponentEvaluateRule()
        {
            Name = "AnnotationBodyPipeComponentEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Body + Pipeline / Component collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            if (ComponentGridCell.IsBaseComponentCell(cell))
            {
                penalty = IntersectFactor.AnnotationBodyWithPipeComponent;
            }

            return penalty;
        }

        /// <summary>
        /// An annotation body on a pipe or component cell is disallowed, while a leader on one only
        /// costs a penalty.
        /// </summary>
        public override bool IsForbidden()
        {
            return true;
        }
    }

    internal class AnnotationBodyBodyEvaluateRule : AnnotationBodyIntersectionEvaluateRule
    {
        public AnnotationBodyBodyEvaluateRule()
        {
            Name = "AnnotationBodyBodyEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Body + Annotation Body collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // Example: placing annotation 7 over a body cell whose EffectiveId is 7 gives 0, and
            // over one whose EffectiveId is 9 gives 32. For a grouped cell, EffectiveId is its
            // smallest-id member, so only that id is skipped.
            if (AnnotationGridCell.IsAnnotationBodyCell(cell) && (cell.EffectiveId != annoCompId))
            {
                penalty = IntersectFactor.AnnotationBodyWithAnnotationBody;
            }

            return penalty;
        }

        /// <summary>
        /// A body overlapping another annotation's body is disallowed.
        /// </summary>
        public override bool IsForbidden()
        {
            return true;
        }
    }

    internal class AnnotationBodyLeaderEvaluateRule : AnnotationBodyIntersectionEvaluateRule
    {
        public AnnotationBodyLeaderEvaluateRule()
        {
            Name = "AnnotationBodyLeaderEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Body + Annotation Leaderline collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // Covers both annotation leaders and dimension-text leaders, which are
            // ComponentGridCells with the Leader tag.
            if (AnnotationGridCell.IsAnnotationLeaderCell(cell) || ComponentGridCell.IsDimTextLeaderCell(cell))
            {
                // the tie line itself
                if (cell.EffectiveId != annoCompId)
                {
                    penalty = IntersectFactor.AnnotationBodyWithLeader;
                }
            }

            return penalty;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }

    internal class AnnotationBodyDimEvaluateRule : AnnotationBodyIntersectionEvaluateRule
    {
        public AnnotationBodyDimEvaluateRule()
        {
            Name = "AnnotationBodyDimEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Body + Dimension collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // No annoCompId check here, so every dimension main-line cell counts.
            if (ComponentGridCell.IsDimMainLineCell(cell))
            {
                penalty = IntersectFactor.AnnotationBodyWithDimension;
            }

            return penalty;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }

    internal class AnnotationBodyDimExtensionEvaluateRule : AnnotationBodyIntersectionEvaluateRule
    {
        public AnnotationBodyDimExtensionEvaluateRule()
        {
            Name = "AnnotationBodyDimExtensionEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Body + Dimension Extension Line collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // Matches any extension-line cell, with a lower weight (23) than a main line (28).
            if (ComponentGridCell.IsDimExtensionCell(cell))
            {
                penalty = IntersectFactor.AnnotationBodyWithDimensionExtension;
            }

            return penalty;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }

    internal class AnnotationLeaderPipeComponentEvaluateRule : AnnotationLeaderIntersectionEvaluateRule
    {
        public AnnotationLeaderPipeComponentEvaluateRule()
        {
            Name = "AnnotationLeaderPipeComponentEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Leaderline + Pipeline / Component collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // Same cell kind as AnnotationBodyPipeComponentEvaluateRule but with a smaller weight,
            // 30 against 35, and IsForbidden is false.
            if (ComponentGridCell.IsBaseComponentCell(cell))
            {
                penalty = IntersectFactor.AnnotationLeaderWithPipeComponent;
            }

            return penalty;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }

    internal class AnnotationLeaderBodyEvaluateRule : AnnotationLeaderIntersectionEvaluateRule
    {
        public AnnotationLeaderBodyEvaluateRule()
        {
            Name = "AnnotationLeaderBodyEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Leaderline + Annotation Body collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // Reuses the body-with-leader weight of 22, so a leader on a body scores the same as a
            // body on a leader.
            if (AnnotationGridCell.IsAnnotationBodyCell(cell) && (cell.EffectiveId != annoCompId))
            {
                penalty = IntersectFactor.AnnotationBodyWithLeader;
            }

            return penalty;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }

    internal class AnnotationLeaderLeaderEvaluateRule : AnnotationLeaderIntersectionEvaluateRule
    {
        public AnnotationLeaderLeaderEvaluateRule()
        {
            Name = "AnnotationLeaderLeaderEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Leaderline + Annotation Leaderline collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double penalty = 0;

            // Example: a leader of annotation 7 crossing a dimension-text leader whose EffectiveId
            // is 12 gives 22, while crossing its own leader cell, EffectiveId 7, gives 0.
            if (AnnotationGridCell.IsAnnotationLeaderCell(cell) || ComponentGridCell.IsDimTextLeaderCell(cell))
            {
                if (cell.EffectiveId != annoCompId)
                {
                    penalty = IntersectFactor.AnnotationLeaderWithLeader;
                }
            }

            return penalty;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }
}
