/*
 * Two DrawingEntity subclasses that differ only in the AutoCAD space name their SpaceName reports:
 * a layout entity maps to a paper space block table record name, a model entity to the model space
 * name. All constructors simply forward to the base.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class LayoutEntity : DrawingEntity
    {
        public LayoutEntity(Component component, ObjectId id)
            : base(component, id)
        {
        }

        public LayoutEntity(Component component, Entity entity)
            : base(component, entity)
        {
        }

        public LayoutEntity(Component component, Entity entity, int index)
            : base(component, entity, index)
        {
        }

        public override string SpaceName
		{
			get 
            {
                // An Index of zero or less yields the plain paper space name; a positive Index
                // appends Index minus one, so Index 1 appends "0" and Index 3 appends "2".
                return Index > 0 ? BlockTableRecord.PaperSpace + (Index - 1).ToString() :
                                    BlockTableRecord.PaperSpace;
            }
		}
	}

	public class ModelEntity : DrawingEntity
    {
        public ModelEntity(Component component, ObjectId id)
            : base(component, id)
        {
        }

        public ModelEntity(Component component, Entity entity)
            : base(component, entity)
        {
        }

        public ModelEntity(Component component, Entity entity, int index)
            : base(component, entity, index)
        {
        }


        public override string SpaceName
		{
			get { return BlockTableRecord.ModelSpace; }
		}
	}
}
