/*
 * Four-port fitting marked IFlange that records which port is flanged by name, copies that name
 * when cloned, and moves it between the start and end names when those ports are swapped.
 */
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class FourPortFlange : FourPortFitting, IFlange
	{
		#region Section : Properties

		public string FlangedPointName { get; set; }
		#endregion

		#region Section : Constructors

		public FourPortFlange() : base() { }

		public FourPortFlange(FourPortFlange obj)
			: base(obj)
		{
			FlangedPointName = obj.FlangedPointName;
		}

		#endregion

		#region Section : Methods

		public override Component Clone()
		{
			return new FourPortFlange(this);
		}

		public override void SwapStartEndPoints()
		{
			base.SwapStartEndPoints();

			// Runs after the base swap and compares case-insensitively: a name matching Start
			// becomes End's name, one matching End becomes Start's, and any other name is kept.
			if(string.Compare(Start.Name, FlangedPointName, true) == 0)
			{
				FlangedPointName = End.Name;
			}
			else if(string.Compare(End.Name, FlangedPointName, true) == 0)
			{
				FlangedPointName = Start.Name;
			}
		}
		#endregion

	}
}
