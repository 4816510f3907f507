/*
 * Fitting subtype used as a sub-part of a multi-port valve, carrying its level, parent id, role
 * flags and a reversal flag.
 */
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class MultiPortValveSubComponent : Fitting, ISubComponent
	{
		public int Level { get; set; }
		public bool IsSpindle { get; set; }
		public bool IsBody { get; set; }
		public bool ToBeReversed { get; set; }
		public int ParentMPVID { get; set; }
		public bool IsOnePortMPVBody { get; set; }

		/// <summary>
		/// Level and ParentMPVID start at -1 and all flags start false.
		/// </summary>
		public MultiPortValveSubComponent()
		{
			Level = -1;
			IsSpindle = false;
			IsBody = false;
			ParentMPVID = -1;
			IsOnePortMPVBody = false;
            ToBeReversed = false;
		}

		/// <summary>
		/// All six fields are copied after the Fitting base copy, so Clone yields an equal
		/// sub-component.
		/// </summary>
		public MultiPortValveSubComponent(MultiPortValveSubComponent obj) : base(obj)
		{
			Level = obj.Level;
			IsSpindle = obj.IsSpindle;
			IsBody = obj.IsBody;
			ParentMPVID = obj.ParentMPVID;
			IsOnePortMPVBody = obj.IsOnePortMPVBody;
            ToBeReversed = obj.ToBeReversed;
		}

		public override Component Clone()
		{
			return new MultiPortValveSubComponent(this);
		}
	}
}
