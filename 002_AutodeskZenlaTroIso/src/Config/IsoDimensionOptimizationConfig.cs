using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
	/// <summary>
	/// Iso dimension optimization config
	/// </summary>
	[Serializable]
	public class IsoDimensionOptimizationConfig
	{
		/// <summary>
		/// Percentage target space reserved on each side of the FittingToFitting axis
		/// </summary>
		[XmlIgnore]
		private double _targetPercentage;

		/// <summary>
		/// Fallback for TargetPercentage whenever the stored value lies outside 0 to 1. At 0.25, a
		/// quarter of the space is targeted on each side of the axis.
		/// </summary>
		[XmlIgnore]
		private double DEFAULT_PERCENTAGE = 0.25;

		/// <summary>
		/// Max number of fails.
		/// </summary>
		[XmlIgnore]
		private int _maxNumOfFails;

		/// <summary>
		/// Max number of initial states.
		/// </summary>
		[XmlIgnore]
		private int _maxNumOfInitialStates;

		/// <summary>
		/// Constructor
		/// </summary>
		public IsoDimensionOptimizationConfig()
		{
			TimeLimit = 300;
			DepthLimit = 5;
			Enabled = true;
			// The fields are assigned directly so that the Specified flags stay false and these
			// defaults are not written out as XML attributes.
			_targetPercentage = DEFAULT_PERCENTAGE;
			_maxNumOfFails = 2;
			_maxNumOfInitialStates = 3;
		}

		/// <summary>
		/// Percentage target space reserved on each side of the FittingToFitting axis
		/// </summary>
		[XmlAttribute]
		public double TargetPercentage
		{
			get 
			{
				// Reading repairs the field itself. After a set of 1.5 or -0.1, the getter stores
				// and returns 0.25. The bounds 0 and 1 themselves are kept.
				if ( _targetPercentage> 1 || _targetPercentage < 0)
				{
					_targetPercentage = DEFAULT_PERCENTAGE;
				}
				return _targetPercentage; 
			}
			set 
			{ 
				_targetPercentage = value;
				// XmlSerializer writes the attribute only when the matching Specified flag is
				// true, so every assignment, including one made during deserialization, marks it
				// for output.
				TargetPercentageSpecified = true;
			}
		}

		/// <summary>
		/// Indicate if the this attribute is specified
		/// </summary>
		[XmlIgnore]
		public bool TargetPercentageSpecified { get; set; }

		/// <summary>
		/// Maximu allowable number of failurs until the algorithm capture the best
		/// output and returns from the call
		/// </summary>
		[XmlAttribute]
		public int MaxNumOfFails
		{ get { return _maxNumOfFails; } set { _maxNumOfFails = value; MaxNumOfFailsSpecified = true; } }

		/// <summary>
		/// Indicate if max number of fails attribute is specified.
		/// </summary>
		[XmlIgnore]
		public bool MaxNumOfFailsSpecified { get; set; }

		/// <summary>
		/// Maixmum number of initial states before the algorthm returns.
		/// </summary>
		[XmlAttribute]
		public int MaxNumOfInitialStates 
		{ get { return _maxNumOfInitialStates; } set { _maxNumOfInitialStates = value; MaxNumOfInitialStatesSpecified = true; } }

		/// <summary>
		/// Indicate if MaxNumOfInitialStates attribute is specified
		/// </summary>
		[XmlIgnore]
		public bool MaxNumOfInitialStatesSpecified { get; set; }

		/// <summary>
		/// Indicate if dimension optimization enabled.
		/// </summary>
		[XmlAttribute]
		public bool Enabled { get; set; }

		/// <summary>
		/// Max time limit for optimization algorithm ( default 300 seconds )
		/// </summary>
		[XmlAttribute]
		public int TimeLimit { get; set; }

		/// <summary>
		/// Max depth limit for optimization algorithm ( default 5 )
		/// </summary>
		[XmlAttribute]
		public int DepthLimit{ get; set; }
	}
}
