/*
 * Fitting subtype marked IFlange with no extra state; Clone returns a copy made through the
 * Fitting copy constructor.
 */
namespace Autodesk.ZenlaTro.Iso.Data
{
	public class Flange : Fitting, IFlange
	{
		#region Section : Constructors

		public Flange() : base() { }

		public Flange(Flange obj)
			: base(obj)
		{ }

		#endregion

		#region Section : Clone

		public override Component Clone()
		{
			return new Flange(this);
		}
		#endregion
	}
}
