using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
	/// <summary>
	/// Iso fitting to fitting configurations.
	/// </summary>
	[XmlRoot( "FittingToFittingTheme" )]
	[Serializable]
	public class IsoFittingToFittingConfig : IsoConfig, IIsoFittingToFittingConfig
	{
		/// <summary>
		/// Fitting to fittings specific implementation
		/// </summary>
		[XmlIgnore]
		private IIsoFittingToFittingConfig _imp;

		/// <summary>
		/// Constructor.
		/// </summary>
		public IsoFittingToFittingConfig()
			: base()
		{
			// The implementation keeps a reference back to this object, so its Name, Enabled and
			// other wrapped members read and write this instance's base state.
			_imp = new IsoFittingToFittingConfigImp( this );
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="obj">IIsoConfiguration object to copy.</param>
		public IsoFittingToFittingConfig( IIsoConfig obj )
			: base( obj )
		{
			// Fitting-to-fitting values are copied only from a source of this same type. Any other
			// IIsoConfig leaves the filters unset and the elbow tee flag false.
			if ( obj as IsoFittingToFittingConfig != null )
			{
				_imp = new IsoFittingToFittingConfigImp( (IIsoFittingToFittingConfig)obj, this );
			}
			else
			{
				_imp = new IsoFittingToFittingConfigImp( this );
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="obj">Fitting to fitting configuration to copy.</param>
		public IsoFittingToFittingConfig( IsoFittingToFittingConfig obj )
			: base( (IIsoConfig)obj )
		{
			// Clone binds to this overload, so both the base settings and the four
			// fitting-to-fitting values are copied.
			_imp = new IsoFittingToFittingConfigImp( obj, this );
		}

		/// <summary>
		/// GEt or sets the starts with filter attribute. Valid values are ANY, ALL
		/// </summary>
		[XmlElement]
		public FilterAttribute StartsWith
		{
			get { return _imp.StartsWith; }
			set { _imp.StartsWith = value; }
		}

		/// <summary>
		/// GEt or sets the ends with filter attribute. Valid values are ANY, ALL
		/// </summary>
		[XmlElement]
		public FilterAttribute EndsWith
		{
			get { return _imp.EndsWith; }
			set { _imp.EndsWith = value; }
		}

		/// <summary>
		/// GEt or sets the contains filter attribute. Valid values are ANY, ALL
		/// </summary>
		[XmlElement]
		public FilterAttribute ContainsOnly
		{
			get { return _imp.ContainsOnly; }
			set { _imp.ContainsOnly = value; }
		}

		/// <summary>
		/// Gets or sets elbow tee makeup dimensioning flag
		/// </summary>
		[XmlAttribute]
		public bool ElbowTeeMakeupDimensionEnabled
		{
			get { return _imp.ElbowTeeMakeupDimensionEnabled; }
			set { _imp.ElbowTeeMakeupDimensionEnabled = value; }
		}

		/// <summary>
		/// Clones this instance
		/// </summary>
		/// <returns></returns>
		public override IsoConfig Clone()
		{
			return new IsoFittingToFittingConfig( this );
		}

		/// <summary>
		/// Merges the specified overlay
		/// </summary>
		/// <param name="overlay">The overlay.</param>
		public override void Merge( IIsoConfig overlay )
		{
			// The base settings are merged first. The fitting-to-fitting values are then taken
			// from the overlay only when it is an IsoFittingToFittingConfig, and are left
			// unchanged for any other overlay type.
			base.Merge( overlay );

			_imp.Merge( overlay );
		}


	}

	/// <summary>
	/// Iso fitting to fitting configurations implementation.
	/// </summary>
	internal class IsoFittingToFittingConfigImp : IIsoFittingToFittingConfig
	{
		#region Members

		/// <summary>
		/// Base class
		/// </summary>
		[XmlIgnore]
		internal IsoConfig _base;

		#endregion Members

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="_base">Base class object</param>
		public IsoFittingToFittingConfigImp( IsoConfig _base )
		{
			this._base = _base;
			// Default when nothing is copied. The copying constructor sets it too and then lets
			// CopyProperties overwrite it.
			ElbowTeeMakeupDimensionEnabled = false;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="config"></param>
		public IsoFittingToFittingConfigImp( IIsoFittingToFittingConfig config, IsoConfig _base )
		{
			this._base = _base;
			ElbowTeeMakeupDimensionEnabled = false;
			CopyProperties( config );
		}

		#endregion

		#region Accessors

		/// <summary>
		/// GEt or sets the starts with filter attribute. Valid values are ANY, ALL
		/// </summary>
		[XmlElement]
		public FilterAttribute StartsWith
		{ get; set; }

		/// <summary>
		/// GEt or sets the ends with filter attribute. Valid values are ANY, ALL
		/// </summary>
		[XmlElement]
		public FilterAttribute EndsWith
		{ get; set; }

		/// <summary>
		/// GEt or sets the contains filter attribute. Valid values are ANY, ALL
		/// </summary>
		[XmlElement]
		public FilterAttribute ContainsOnly
		{ get; set; }

		/// <summary>
		/// Gets or sets elbow tee makeup dimensioning flag
		/// </summary>
		[XmlAttribute]
		public bool ElbowTeeMakeupDimensionEnabled
		{ get; set; }

		#endregion Accessors

		#region IsoConfig implementation with base wrapper

		/// <summary>
		/// These members hold no state of their own and forward to the owning IsoConfig, so the
		/// interface is met without a second copy of the base settings.
		/// </summary>
		public string Name
		{ get { return _base.Name; } set { _base.Name = value; } }

		public bool Enabled
		{ get { return _base.Enabled; } set { _base.Enabled = value; } }

		public string Filter
		{ get { return _base.Filter; } set { _base.Filter = value; } }

		public bool EnabledSpecified
		{ get { return _base.EnabledSpecified; } set { _base.EnabledSpecified = value; } }

		public bool Reporting
		{ get { return _base.Reporting; } set { _base.Reporting = value; } }

		public bool ReportingSpecified
		{ get { return _base.ReportingSpecified; } set { _base.ReportingSpecified = value; } }
		public IsoDimensionConfig Dimensions
		{ get { return _base.Dimensions; } set { _base.Dimensions = value; } }

		public IsoAnnotationConfig Annotations
		{ get { return _base.Annotations; } set { _base.Annotations = value; } }

		public IsoBendElbowConfig BendElbow
		{ get { return _base.BendElbow; } set { _base.BendElbow = value; } }

		public IsoSymbolConfig Symbols
		{ get { return _base.Symbols; } set { _base.Symbols = value; } }

		public IsoInsulationConifg Insulation
		{ get { return _base.Insulation; } set { _base.Insulation = value; } }

		/// <summary>
		/// Returns a clone of the owning object, not of this implementation.
		/// </summary>
		public IsoConfig Clone()
		{ return _base.Clone(); }

		public void Merge( IIsoConfig overlay )
		{
			if ( overlay as IsoFittingToFittingConfig != null )
			{
				CopyProperties( overlay as IsoFittingToFittingConfig );
			}
		}

		#endregion IsoConfig implementation with base wrapper

		#region Helpers

		/// <summary>
		/// Copies the properties.
		/// </summary>
		/// <param name="obj">The obj.</param>
		private void CopyProperties( IIsoFittingToFittingConfig obj )
		{
			// All four values are copied unconditionally, so a merge overwrites every one of them,
			// even where the overlay left a filter unset.
			StartsWith = obj.StartsWith;
			EndsWith = obj.EndsWith;
			ContainsOnly = obj.ContainsOnly;
			ElbowTeeMakeupDimensionEnabled = obj.ElbowTeeMakeupDimensionEnabled;
		}

		#endregion Helpers
	}
}
