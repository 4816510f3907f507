/*
 * Serializable Pipe subtype with no added state, cloned through the Pipe copy constructor.
 */
namespace Autodesk.ZenlaTro.Iso.Data
{
	[System.Serializable]
	public class FixedPipe : Pipe
	{
		public FixedPipe() : base() { }

		public FixedPipe(Pipe obj) : base(obj) { }


		public override Component Clone()
		{
			return new FixedPipe(this);
		}
	}
}
