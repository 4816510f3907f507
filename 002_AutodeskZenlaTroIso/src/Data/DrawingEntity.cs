/*
 * Abstract base that pairs a Component with the AutoCAD object drawing it. The object is held
 * either as the ObjectId of a database-resident object or as a new Entity that has no id yet. It
 * also keeps a space index, a layer name and a draw-order flag. Setters reject null components and
 * entities, null ids, negative indices and entities that already carry an id.
 */
using System;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public abstract class DrawingEntity
	{
		#region Section : private/fields

		private Component _component;
		private Entity _entity;
		private ObjectId _objectId;

		private int _index;

		private bool _specialDrawOrder;
		#endregion

		#region Section : public/properties

		public abstract string SpaceName { get; }

		public ObjectId ObjectId
		{
			get { return _objectId; }
			set
			{
				if (value.IsNull) throw new ArgumentNullException();

				_objectId = value;
				// Replacing the id drops any held Entity, so Entity reads null until a new one is
				// assigned.
				_entity = null;
			}
		}

		public Component Component
		{
			get { return _component; }
			set
			{
				if (value == null) throw new ArgumentNullException();

				_component = value;
			}
		}

		public Entity Entity
		{
			get { return _entity; }
			set
			{
				if (value == null) throw new ArgumentNullException();

				// The given entity must not belong to another database.
				if (!value.Id.IsNull) throw new InvalidOperationException(
					"Entity already belongs to an (AcDb)Database.");

				_entity = value;
			}
		}

		public int Index
		{
			get { return _index; }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("Space index must be greater than or equal to zero.");

				_index = value;
			}
		}

		public bool RequiresSpecialDrawOrder
		{
			get { return _specialDrawOrder; }
			set { _specialDrawOrder = value; }
		}

		public string LayerName { get; set; }
		#endregion
		
		#region Section : constructor

		protected DrawingEntity() { }

		/// <summary>
		/// Index is left at its default of 0 here, since only the Entity constructors assign it.
		/// </summary>
		public DrawingEntity(Component component, ObjectId id)
		{
			Component = component;
			ObjectId = id;

			_specialDrawOrder = false;
		}

		public DrawingEntity(Component component, Entity entity)
		{
			Component = component;
			Entity = entity;
			Index = 0;

			_specialDrawOrder = false;
		}

		/// <summary>
		/// The chained constructor first sets Index to 0, and this body then overwrites it with the
		/// validated index.
		/// </summary>
		public DrawingEntity(Component component, Entity entity, int index)
			: this(component, entity)
		{
			Index = index;
			
			_specialDrawOrder = false;
		}

		#endregion

	}
}
