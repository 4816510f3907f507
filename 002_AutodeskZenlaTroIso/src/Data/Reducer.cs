/*
 * Fitting subtype marked IReducer with no added state; Clone copies it through the Fitting copy
 * constructor.
 */
namespace Autodesk.ZenlaTro.Iso.Data
{
	public class Reducer : Fitting, IReducer
	{
		#region Section : Constructors

		public Reducer() : base() { }
		public Reducer(Reducer obj) : base(obj) { }

		#endregion

		#region Section : Methods

		public override Component Clone()
		{
			return new Reducer(this);
		}
		#endregion

	}
}
