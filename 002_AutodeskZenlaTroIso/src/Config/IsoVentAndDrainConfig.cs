/*
 * Defines a branch-pattern theme that adds vent-and-drain limits and four name filters to the base
 * IsoConfig. The public class stores none of these values itself: each property forwards to an
 * internal IsoVentAndDrainConfigImp. That implementation stores them and sends the shared
 * IIsoConfig members back to the owning config through its _base field. Merge runs the base merge
 * first and then lets the implementation copy the vent-and-drain values when the overlay is of the
 * same type.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
	#region Struct FilterAttribute

	/// <summary>
	/// Wraps one Filter string so it serializes as an element with a Filter attribute. As a struct
	/// it is copied by value on every get and set.
	/// </summary>
	[Serializable]
	public struct FilterAttribute : IFilterDefinition
	{
		[XmlAttribute]
		public string Filter { get; set; }
	}

	#endregion

	#region Class IsoVentAndDrainConfigImp;

	/// <summary>
	/// Stores the vent-and-drain values for one IsoVentAndDrainConfig and routes every base-config
	/// property to that owner, so both objects work on the same base data.
	/// </summary>
	internal class IsoVentAndDrainConfigImp : IIsoVentAndDrainConfig
	{
		[XmlIgnore]
		internal IsoConfig _base;

		public IsoVentAndDrainConfigImp(IsoConfig _base)
		{
			this._base = _base;
			MaxComponentCount = 0;
			StartsWith = new FilterAttribute();
			EndsWith = new FilterAttribute();
			DoesNotContain = new FilterAttribute();
			Contains = new FilterAttribute();
		}

		/// <summary>
		/// The IsoConfig argument is not read here. A config built from a plain IsoConfig starts
		/// with zero counts and empty filters, and its base data comes from the owner's base(obj)
		/// call.
		/// </summary>
		public IsoVentAndDrainConfigImp(IsoConfig obj, IsoConfig _base)
		{
			this._base = _base;
			MaxComponentCount = 0;
			StartsWith = new FilterAttribute();
			EndsWith = new FilterAttribute();
			DoesNotContain = new FilterAttribute();
			Contains = new FilterAttribute();
		}

		/// <summary>
		/// The filters are structs, so these assignments copy them and the new config shares no
		/// filter values with obj.
		/// </summary>
		public IsoVentAndDrainConfigImp(IsoVentAndDrainConfig obj, IsoConfig _base)
		{
			this._base = _base;
			MaxComponentCount = obj.MaxComponentCount;
			MaxPipeCount = obj.MaxPipeCount;
			StartsWith = obj.StartsWith;
			EndsWith = obj.EndsWith;
			DoesNotContain = obj.DoesNotContain;
			Contains = obj.Contains;
		}

		#region Implementation of IsoVentAndDrainConfig

		[XmlAttribute]
		public int MaxComponentCount { get; set; }

		[XmlAttribute]
		public int MaxPipeCount { get; set; }

		[XmlElement]
		public FilterAttribute StartsWith { get; set; }

		[XmlElement]
		public FilterAttribute EndsWith { get; set; }

		[XmlElement]
		public FilterAttribute DoesNotContain { get; set; }

		[XmlElement]
		public FilterAttribute Contains { get; set; }

		#endregion

		#region Implementation of IIsoConfig

		public string Name
		{
			get { return _base.Name; }
			set { _base.Name = value; }
		}

		public bool Enabled
		{
			get { return _base.Enabled; }
			set { _base.Enabled = value; }
		}

		public string Filter
		{
			get { return _base.Filter; }
			set { _base.Filter = value; }
		}

		public bool EnabledSpecified
		{
			get { return _base.EnabledSpecified; }
			set { _base.EnabledSpecified = value; }
		}

		public bool Reporting
		{
			get { return _base.Reporting; }
			set { _base.Reporting = value; }
		}

		public bool ReportingSpecified
		{
			get { return _base.ReportingSpecified; }
			set { _base.ReportingSpecified = value; }
		}

		public IsoDimensionConfig Dimensions
		{
			get { return _base.Dimensions; }
			set { _base.Dimensions = value; }
		}

		public IsoAnnotationConfig Annotations
		{
			get { return _base.Annotations; }
			set { _base.Annotations = value; }
		}

		public IsoBendElbowConfig BendElbow
		{
			get { return _base.BendElbow; }
			set { _base.BendElbow = value; }
		}

		public IsoSymbolConfig Symbols
		{
			get { return _base.Symbols; }
			set { _base.Symbols = value; }
		}

		public IsoInsulationConifg Insulation
		{
			get { return _base.Insulation; }
			set { _base.Insulation = value; }
		}

		/// <summary>
		/// Clone goes to the owner's Clone, which for IsoVentAndDrainConfig builds a new
		/// IsoVentAndDrainConfig.
		/// </summary>
		public IsoConfig Clone()
		{
			return _base.Clone();
		}

		/// <summary>
		/// An overlay of any other IIsoConfig type leaves these values as they are. A
		/// vent-and-drain overlay replaces all six unconditionally, including with zero counts and
		/// empty filters.
		/// </summary>
		public void Merge(IIsoConfig overlay)
		{
			var ventAndDrainConfig = overlay as IsoVentAndDrainConfig;
			if (ventAndDrainConfig != null)
			{
				MaxComponentCount = ventAndDrainConfig.MaxComponentCount;
				MaxPipeCount = ventAndDrainConfig.MaxPipeCount;
				StartsWith = ventAndDrainConfig.StartsWith;
				EndsWith = ventAndDrainConfig.EndsWith;
				DoesNotContain = ventAndDrainConfig.DoesNotContain;
				Contains = ventAndDrainConfig.Contains;
			}
		}

		#endregion
	}

	#endregion

	[XmlRoot("BranchPatternTheme")]
    [Serializable]
    public class IsoVentAndDrainConfig : IsoConfig, IIsoVentAndDrainConfig
    {
		/// <summary>
		/// Every constructor creates this, and it must exist before any property below is touched,
		/// including by XmlSerializer after the parameterless constructor.
		/// </summary>
		[XmlIgnore]
		private IIsoVentAndDrainConfig _imp;

		#region Public

		public IsoVentAndDrainConfig()
		{
			_imp = new IsoVentAndDrainConfigImp(this);
		}

		public IsoVentAndDrainConfig(IsoConfig obj)
			: base(obj)
		{
			_imp = new IsoVentAndDrainConfigImp(obj, this);
        }

		public IsoVentAndDrainConfig(IsoVentAndDrainConfig obj)
			: base(obj)
		{
		    _imp = new IsoVentAndDrainConfigImp(obj, this);
		}

		public override IsoConfig Clone()
		{
			return new IsoVentAndDrainConfig(this);
		}

		public override void Merge(IIsoConfig overlay)
		{
		    base.Merge(overlay);
		    _imp.Merge(overlay);
		}

        #endregion

		#region Implementation of IIsoVentAndDrainConfig

		/// <summary>
		/// These properties only forward to _imp, so serialization reads and writes the values
		/// stored there.
		/// </summary>
		[XmlAttribute]
		public int MaxComponentCount
		{
			get { return _imp.MaxComponentCount; }
			set { _imp.MaxComponentCount = value; }
		}

		[XmlAttribute]
		public int MaxPipeCount
		{
			get { return _imp.MaxPipeCount; }
			set { _imp.MaxPipeCount = value; }
		}

        [XmlElement]
        public FilterAttribute StartsWith
        {
            get { return _imp.StartsWith; }
            set { _imp.StartsWith = value; }
        }

        [XmlElement]
        public FilterAttribute EndsWith
        {
            get { return _imp.EndsWith; }
            set { _imp.EndsWith = value; }
        }

        [XmlElement]
        public FilterAttribute DoesNotContain
        {
            get { return _imp.DoesNotContain; }
            set { _imp.DoesNotContain = value; }
        }

        [XmlElement]
        public FilterAttribute Contains
        {
            get { return _imp.Contains; }
            set { _imp.Contains = value; }
        }
		#endregion
    }
}
