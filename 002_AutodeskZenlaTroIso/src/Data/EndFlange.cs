/*
 * Connector subtype with no extra state; Clone returns a new EndFlange built through the Connector
 * copy constructor.
 */
namespace Autodesk.ZenlaTro.Iso.Data
{
	public class EndFlange : Connector
	{
		#region Section : Constructors

		public EndFlange() : base() { }
		public EndFlange(Connector connector) : base(connector) { }
		#endregion

		#region Section : public/methods

		public override Component Clone()
		{
			return new EndFlange(this);
		}
		#endregion
	}

}
