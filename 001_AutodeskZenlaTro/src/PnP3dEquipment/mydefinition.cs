/*
 * Describes an equipment type as a set of parameters, part properties, categories and nozzles. It
 * moves that description between memory, XML, gzip-compressed XML, an Open Packaging Conventions
 * package file and a configuration section. ToXmlFile, ToXmlStream, ToBinaryStream and SavePackage
 * all write through ToXmlStreamWriter and its statically cached serializer. MakeTemplate builds a
 * trimmed copy, and MergeTemplate folds one back in, with rules that depend on the one-letter type
 * code. A small disposable wrapper around a native nozzle-move command runs an interactive drag
 * and turns its drag status into a prompt status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ZenlaTro.ACPUtils;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.PartsRepository;
using Autodesk.ZenlaTro.PnP3dContentMgd;

namespace Autodesk.ZenlaTro.PnP3dEquipment
{
	/// <summary>
	/// A group type for the ArgList information.
	/// </summary>
	[XmlType("EquipmentType", IncludeInSchema = false)]
	[Serializable()]
	public partial class EquipmentType : BaseInfo
	{
		#region Protected Members
		/// <summary>
		/// Identity of the type: Equals and GetHashCode look only at this value, so two instances
		/// with the same GUID but different contents count as equal.
		/// </summary>
		protected string m_guid;
		protected string m_PartType;
		protected string m_PartSubType;
		/// <summary>
		/// One-letter type code tested by the isXxxEquipment methods and by isOfType; m_SubType
		/// holds the optional second letter that isOfType can also check.
		/// </summary>
		protected string m_Type;
		protected string m_SubType;
		/// <summary>
		/// Path that SavePackage writes to; CreatePackage sets it, and the XmlIgnore on its
		/// property keeps it out of the serialized XML.
		/// </summary>
		protected string m_PackageFileName;
		protected ParameterList m_Params;
		protected PropertyList m_Properties;
		protected List<CategoryInfo> m_Categs;
		protected List<NozzleInfo> m_Nozzles;
		protected double m_Elevation;
		/// <summary>
		/// Unit name string; the EUnit property converts it to and from the Units enum through
		/// NominalDiameter.
		/// </summary>
		protected string m_LengthUnit;
		/// <summary>
		/// Created from GetType() of the first instance that serializes, then reused for every
		/// later call, so it stays bound to that first runtime type.
		/// </summary>
		protected static XmlSerializer s_serializer = null;
		/// <summary>
		/// Abort callback for Image.GetThumbnailImage, created by either constructor on first use;
		/// ThumbnailCallback returns false, so this callback never requests an abort.
		/// </summary>
		protected static Image.GetThumbnailImageAbort thumbCallback = null;

		protected static bool ThumbnailCallback()
		{
			return false;
		}

		protected static string EquipmentTypeUri = "content\\EquipmentType.xml";

		/// <summary>
		/// Relationship id and relationship type that link the package to the equipment XML part;
		/// SavePackage writes this pair and GetPackagePart looks a part up by such a pair.
		/// </summary>
		public static string PackageFileExtension = "peqx";
		public static string PkgPlantEquipmentType = "PlantEquipmentType";
		public static string PkgPlantEquipmentTypeType = "Plant/Equipment/EquipmentType";
		public static string PkgPlantEquipmentPreviewType = "Plant/Equipment/Preview";

		#endregion
		#region Constructors
		/// <summary>
		/// Copy contructor.
		/// </summary>
		/// <param name="other"></param>
		public EquipmentType(EquipmentType other) : base(other)
		{
			if (thumbCallback == null)
				thumbCallback = new Image.GetThumbnailImageAbort(ThumbnailCallback);
			m_guid = other.m_guid;
			m_PartType = other.m_PartType;
			m_PartSubType = other.m_PartSubType;
			m_Type = other.m_Type;
			m_SubType = other.m_SubType;
			m_PackageFileName = other.m_PackageFileName;
			// Parameters, properties, categories and nozzles are cloned item by item, so the copy
			// can be scaled or merged without changing the source.
			m_Params = (ParameterList)other.m_Params.Clone();
			m_Properties = (PropertyList)other.m_Properties.Clone();
			m_Categs = new List<CategoryInfo>();
			foreach (CategoryInfo ci in other.m_Categs)
				m_Categs.Add((CategoryInfo)ci.Clone());
			m_Nozzles = new List<NozzleInfo>();
			foreach (NozzleInfo ni in other.m_Nozzles)
				m_Nozzles.Add((NozzleInfo)ni.Clone());
			m_Elevation = other.m_Elevation;
			m_LengthUnit = other.m_LengthUnit;
		}

		/// <summary>
		/// Default constructor
		/// </summary>
		public EquipmentType() : base()
		{
			// Also construct our parameters
			if (thumbCallback == null)
				thumbCallback = new Image.GetThumbnailImageAbort(ThumbnailCallback);
			m_Params = new ParameterList();
			m_Categs = new List<CategoryInfo>();
			m_Nozzles = new List<NozzleInfo>();
			m_Properties = new PropertyList();
			// A new type starts in imperial units until LengthUnit, EUnit or a merged template
			// changes it.
			m_LengthUnit = NominalDiameter.Imperial;
		}
		#endregion
		#region Public Methods
		public override string ToString()
		{
			if (DisplayName != null && DisplayName.Length > 0)
				return DisplayName;
			return Name;
		}
		/// <summary>
		/// Compares equality.
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns> 
		public override bool Equals(object o)
		{
			// IsInstanceOfType accepts o when it is this runtime type or a type derived from it; a
			// null o gives false.
			if (GetType().IsInstanceOfType(o))
				return ((EquipmentType)o).m_guid.Equals(m_guid);
			return false;
		}
		public override int GetHashCode()
		{
			return m_guid.GetHashCode();
		}
		public bool isFabricatedEquipment()
		{
			return m_Type.Equals("F");
		}
		public bool isLibraryEquipment()
		{
			return m_Type.Equals("L");
		}
		public bool isNonFabricatedEquipment()
		{
			return m_Type.Equals("C");
		}
		public bool isImportedEquipment()
		{
			return m_Type.Equals("I");
		}

		public bool isOfType(string typeCode)
		{
			// For typeCode "F" only the type letter must match. For "FA" the second letter must
			// also equal m_SubType. Letters after the second are ignored, and an empty code
			// returns false.
			if (typeCode.Length > 0)
			{
				if (m_Type.Equals(typeCode.Substring(0, 1)))
				{
					if (typeCode.Length < 2 || m_SubType.Equals(typeCode.Substring(1, 1)))
						return true;
				}
			}
			return false;
		}
		public string ToDefinitionString()
		{
			// Flattens the own parameters, then each category's, then each nozzle's into one list,
			// and returns that list's string form.
			ParameterList pl = new ParameterList();
			pl.AddRange(m_Params);
			foreach (CategoryInfo ci in m_Categs)
				pl.AddRange(ci.Parameters);
			foreach (NozzleInfo ni in m_Nozzles)
				pl.AddRange(ni.Parameters);
			string s = pl.ToString();
			if (pl is IDisposable) ((IDisposable)pl).Dispose();
			return s;
		}
		/// <summary>
		/// Create a package file for a new equipment type.
		/// </summary>
		/// <param name="packageFileName">file name of the package file</param>
		public void CreatePackage(string packageFileName)
		{
			m_PackageFileName = packageFileName;
			SavePackage();
		}
		/// <summary>
		/// Save the data for this equipment type to our package file.
		/// </summary>
		protected void SavePackage()
		{
			// OpenOrCreate lets the same method create a new package or rewrite an existing one.
			// The XML part is deleted and re-created, so it holds only the latest content.
			Package package = Package.Open(m_PackageFileName, FileMode.OpenOrCreate);
			Uri uri = new Uri(EquipmentTypeUri, UriKind.Relative);
			Uri partUri = PackUriHelper.CreatePartUri(uri);
			if (uri is IDisposable) ((IDisposable)uri).Dispose();
			package.DeletePart(partUri);
			PackagePart part = package.CreatePart(partUri, "text/xml", CompressionOption.Normal);
			MemoryStream ms = new MemoryStream();
			// ToXmlStream disposes its writer, which closes ms. ToArray still works on a closed
			// MemoryStream, so the bytes are copied into a fresh, readable stream before they are
			// written to the part.
			ToXmlStream(ms);
			ms = new MemoryStream(ms.ToArray());
			ms.Position = 0;
			CopyStream(ms, part.GetStream());
			if (ms is IDisposable) ((IDisposable)ms).Dispose();
			package.DeleteRelationship(PkgPlantEquipmentType);
			package.CreateRelationship(part.Uri, TargetMode.Internal, PkgPlantEquipmentTypeType, PkgPlantEquipmentType);
			// Disposing the package flushes the new part and relationship to the file and closes
			// it.
			if (package is IDisposable) ((IDisposable)package).Dispose();
		}
		protected static void CopyStream(Stream source, Stream target)
		{
			// Copies in 4096-byte chunks until Read returns 0; the target stream is left open.
			const int bufSize = 0x1000;
			byte[] buf = new byte[bufSize];
			int bytesRead = 0;
			while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
				target.Write(buf, 0, bytesRead);
		}
		protected static PackagePart GetPackagePart(Package package, string relid, string reltype)
		{
			PackagePart part = null;
			PackageRelationship pr = package.GetRelationship(relid);
			// Returns null when the relationship's type differs from reltype; otherwise the target
			// is resolved against the package root to get the part.
			if (pr != null && String.Compare(pr.RelationshipType, reltype) == 0)
			{
				Uri rootUri = new Uri("/", UriKind.Relative);
				Uri partUri = PackUriHelper.ResolvePartUri(rootUri, pr.TargetUri);
				part = package.GetPart(partUri);
				if (partUri is IDisposable) ((IDisposable)partUri).Dispose();
				if (rootUri is IDisposable) ((IDisposable)rootUri).Dispose();
			}
			return part;
		}
		#endregion

		#region Public Properties
		[XmlAttribute]
		public string GUID { get { return m_guid; } set { m_guid = value; } }
		[XmlAttribute]
		public string Type { get { return m_Type; } set { m_Type = value; } }
		[XmlAttribute]
		public string SubType { get { return m_SubType; } set { m_SubType = value; } }
		[XmlAttribute]
		public string PartType { get { return m_PartType; } set { m_PartType = value; } }
		[XmlAttribute]
		public string PartSubType { get { return m_PartSubType; } set { m_PartSubType = value; } }
		[XmlAttribute]
		public string LengthUnit { get { return m_LengthUnit; } set { m_LengthUnit = value; } }
		[XmlIgnore]
		public int EUnit
		{
			get
			{
				// A NominalDiameter with value 0 is built only to read the enum form of the stored
				// unit name.
				NominalDiameter nd = new NominalDiameter(m_LengthUnit, 0.0);
				return (int)nd.EUnits;
			}
			set
			{
				// Converts the enum back to a unit name and stores it through LengthUnit, so the
				// string field remains the one source of truth.
				NominalDiameter nd = new NominalDiameter();
				nd.EUnits = (Units)value;
				LengthUnit = nd.Units;
			}
		}
		[XmlIgnore]
		public string PackageFileName { get {return m_PackageFileName;} set { m_PackageFileName = value;}}
		[XmlAttribute]
		public double Elevation { get { return m_Elevation; } set { m_Elevation = value; } }
		/// <summary>
		/// The collection properties have no setters; XmlSerializer fills them through the getters
		/// while reading, and the constructors ensure they are never null at that point.
		/// </summary>
		public ParameterList Parameters
		{
			get { return m_Params; }
		}
		public List<CategoryInfo> Categories
		{
			get { return m_Categs; }
		}
		public PropertyList PartProperties
		{
			get { return m_Properties; }
		}
		public List<NozzleInfo> Nozzles
		{
			get { return m_Nozzles; }
		}
		[XmlIgnore()]
		public string EquipmentTag
		{
			get
			{
				// Tag lives in the part properties. The getter returns an empty string when no Tag
				// property exists, and the setter then does nothing.
				PropertyInfo pi = PartProperties["Tag"];
				if (pi != null)
					return pi.Value;
				return string.Empty;
			}
			set
			{
				PropertyInfo pi = PartProperties["Tag"];
				if (pi != null)
					pi.Value = value;
			}
		}
		#endregion
		#region Serialization
		/// <summary>
		/// Save this instance into xml file.
		/// </summary>
		/// <param name="filename"></param>
		public void ToXmlFile(string filename)
		{
			// The file is created or overwritten, and the writer is closed after serializing.
			StreamWriter stream = new StreamWriter(filename);
			ToXmlStreamWriter(stream);
			stream.Close();
			if (stream is IDisposable) ((IDisposable)stream).Dispose();
		}
		/// <summary>
		/// Save this instance into xml stream.
		/// </summary>
		/// <param name="stream"></param>
		public void ToXmlStream(Stream stream)
		{
			// Disposing the writer flushes it and also closes the caller's stream; SavePackage and
			// ToBinaryStream are written with that in mind.
			StreamWriter writer = new StreamWriter(stream);
			ToXmlStreamWriter(writer);
			if (writer is IDisposable) ((IDisposable)writer).Dispose();
		}
		/// <summary>
		/// Save this instance into xml stream.
		/// </summary>
		/// <param name="writer"></param>
		public void ToXmlStreamWriter(StreamWriter writer)
		{
			// The serializer is built once and then reused for every later serialization.
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(GetType());
			}
			s_serializer.Serialize(writer, this);
		}
		/// <summary>
		/// Create an instance of this class from xml file.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static EquipmentType FromXmlFile(string filename)
		{
			StreamReader stream = new StreamReader(filename);
			EquipmentType at = null;
			// The reader is closed even when deserialization throws.
			try { at = FromXmlStreamReader(stream); }
			finally { stream.Close(); }
			if (stream is IDisposable) ((IDisposable)stream).Dispose();
			return at;
		}
		/// <summary>
		/// Create an instance of this class from xml stream.
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static EquipmentType FromXmlStream(Stream stream)
		{
			StreamReader reader = new StreamReader(stream);
			EquipmentType at = null;
			// Closing the reader also closes the stream passed in, so a caller cannot read from it
			// afterwards.
			try { at = FromXmlStreamReader(reader); }
			finally { reader.Close(); }
			if (reader is IDisposable) ((IDisposable)reader).Dispose();
			return at;
		}
		/// <summary>
		/// Save the instance into compressed binary file.
		/// </summary>
		/// <param name="filename"></param>
		public void ToBinaryFile(string filename)
		{
			FileStream stream = File.Create(filename);
			ToBinaryStream(stream);
			stream.Close();
			if (stream is IDisposable) ((IDisposable)stream).Dispose();
		}
		/// <summary>
		/// Save the instance into compressed binary stream.
		/// </summary>
		/// <param name="stream"></param>
		public void ToBinaryStream(Stream stream)
		{
			// leaveOpen is true, so the caller's stream stays open after ToXmlStream closes the
			// gzip stream, which also writes the gzip trailer.
			GZipStream gzip = new GZipStream(stream, CompressionMode.Compress, true);
			ToXmlStream(gzip);
			if (gzip is IDisposable) ((IDisposable)gzip).Dispose();
		}
		/// <summary>
		/// Create an instance of this class from compressed binary stream.
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static EquipmentType FromBinaryStream(Stream stream)
		{
			// leaveOpen keeps the caller's stream usable after FromXmlStream closes the
			// decompressor.
			GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress, true);
			EquipmentType at = FromXmlStream(gzip);
			if (gzip is IDisposable) ((IDisposable)gzip).Dispose();
			return at;
		}
		/// <summary>
		/// Save the details of this equipment part to the registry.
		/// </summary>
		/// <param name="gsec">The configuration Section to write to</param>
		public void ToRegistry(IConfigurationSection gsec)
		{
			// Writes everything under a subsection named by the GUID: LengthUnit, then Properties
			// without Tag and hidden entries, then Parameters, Categories and Nozzles. With two
			// categories, subsections "0" and "1" are written, each with "__Name__" and its
			// parameters, followed by Count = 2.
			IConfigurationSection vsec = gsec.CreateSubsection(GUID);
			vsec.WriteProperty("LengthUnit", LengthUnit);
			IConfigurationSection psec = vsec.CreateSubsection("Properties");
			foreach (PropertyInfo pi in PartProperties)
				if (!pi.Name.Equals("Tag") && !pi.IsHidden())
					psec.WriteProperty(pi.Name, pi.Value);
			// Each subsection is disposed as soon as its values are written, before the next one
			// is created.
			if (psec != null) ((IDisposable)psec).Dispose();
			IConfigurationSection csec = vsec.CreateSubsection("Parameters");
			foreach (ParameterInfo pi in Parameters)
				csec.WriteProperty(pi.Name, pi.Value);
			if (csec != null) ((IDisposable)csec).Dispose();
			IConfigurationSection sec = vsec.CreateSubsection("Categories");
			int count = 0;
			foreach (CategoryInfo ci in Categories)
			{
				IConfigurationSection s = sec.CreateSubsection(count++.ToString());
				s.WriteProperty("__Name__", ci.Name);
				foreach (ParameterInfo pi in ci.Parameters)
					s.WriteProperty(pi.Name, pi.Value);
				if (s != null) ((IDisposable)s).Dispose();
			}
			sec.WriteProperty("Count", count);
			if (sec != null) ((IDisposable)sec).Dispose();
			IConfigurationSection esec = vsec.CreateSubsection("Nozzles");
			int ecount = 0;
			foreach (NozzleInfo ni in Nozzles)
			{
				IConfigurationSection s = esec.CreateSubsection(ecount++.ToString());
				s.WriteProperty("__Name__", ni.Name);
				IConfigurationSection s2 = s.CreateSubsection("Parameters");
				foreach (ParameterInfo pi in ni.Parameters)
					s2.WriteProperty(pi.Name, pi.Value);
				if (s2 != null) ((IDisposable)s2).Dispose();
				IConfigurationSection s1 = s.CreateSubsection("Properties");
				foreach (PropertyInfo pi in ni.PortProperties)
				{
					// SizeRecordId is written even when hidden; any other property is skipped when
					// it is Tag or hidden.
					if (pi.Name == "SizeRecordId" || (pi.Name != "Tag" && !pi.IsHidden()))
						s1.WriteProperty(pi.Name, pi.Value);
				}
				if (s1 != null) ((IDisposable)s1).Dispose();
				if (s != null) ((IDisposable)s).Dispose();
			}
			esec.WriteProperty("Count", ecount);
			if (esec != null) ((IDisposable)esec).Dispose();
			if (vsec != null) ((IDisposable)vsec).Dispose();
		}

		#endregion
		#region BaseInfo Implmentation
		public override object Clone()
		{
			// Cloning goes through the copy constructor, so the result is a deep copy of the
			// lists.
			return new EquipmentType(this);
		}
		#endregion
		#region Scaling
		/// <summary>
		/// Scales the type by the given parameter.
		/// It recursively scales all the categories and
		/// nozzles in this EquipmentType.
		/// </summary>
		/// <param name="scale">The scale of the new part family member relative to 1</param>
		public void Scale(double scale)
		{
			// Only parameters are scaled (own, category and nozzle); part and nozzle properties
			// are left as they are.
			Parameters.Scale(scale);
			foreach (CategoryInfo c in Categories)
			{
				c.Parameters.Scale(scale);
			}
			foreach (NozzleInfo n in Nozzles)
			{
				n.Parameters.Scale(scale);
			}
		}
		/// <summary>
		/// Scales the type to the current project length unit.
		/// </summary>
		/// <returns>The scale.</returns>
		public double ScaleToProject()
		{
			double scale;
			// A factor of 1 skips scaling. The unit is switched to the project unit in every case,
			// and the factor is returned so callers can apply it elsewhere.
			Units pu = Module1.AcPp3dGetCurrentLinearUnit();
			scale = NominalDiameter.GetScale((Units)EUnit, pu);
			if (scale != 1.0)
				Scale(scale);
			EUnit = (int)pu;
			return scale;
		}
		#endregion
		#region Template stuff
		/// <summary>
		/// Returns a template object for the current instance.
		/// </summary>
		/// <returns>The partially filled template object.</returns>
		public EquipmentType MakeTemplate()
		{
			// The template keeps identity, type codes, name, elevation, unit and template forms of
			// the lists. PartSubType, display name and package path are not carried over.
			EquipmentType tmplt = new EquipmentType();
			tmplt.m_guid = m_guid;
			tmplt.m_PartType = m_PartType;
			tmplt.m_Type = m_Type;
			tmplt.m_SubType = m_SubType;
			tmplt.m_Name = m_Name;
			tmplt.m_Elevation = m_Elevation;
			tmplt.m_LengthUnit = m_LengthUnit;
			tmplt.m_Params = m_Params.MakeTemplate();
			tmplt.m_Properties = m_Properties.MakeTemplate();
			foreach (CategoryInfo ci in m_Categs)
				tmplt.m_Categs.Add(ci.MakeTemplate());
			foreach (NozzleInfo ni in m_Nozzles)
				tmplt.m_Nozzles.Add(ni.MakeTemplate());
			return tmplt;
		}
		/// <summary>
		/// Merges all the information from the provided template into the instance.
		/// </summary>
		/// <param name="tmplt">The template object that has been loaded with the template information; in other words, from an XML file.</param>
		public void MergeTemplate(EquipmentType tmplt, DataLinksManager dlm, bool bInteractive)
		{
			// Unit, parameters and part properties are merged for every type code; categories,
			// nozzles and elevation depend on the branch below.
			m_LengthUnit = tmplt.m_LengthUnit;
			m_Params.MergeTemplate(tmplt.m_Params);
			m_Properties.MergeTemplate(tmplt.m_Properties);
			if (isFabricatedEquipment())
			{
				m_Categs.Clear();
				// For fabricated types, categories and nozzles are rebuilt from the template; any
				// existing entries are discarded.
				EquipmentPrimitives pitv = EquipmentPrimitives.GetPrimitives();
				foreach (CategoryInfo tci in tmplt.m_Categs)
				{
					// Known category names start from a clone of the primitive definition, so the
					// shared catalog entry is not changed; unknown names get a blank category.
					CategoryInfo ci = pitv[tci.Name];
					if (ci == null)
						ci = new CategoryInfo(tci.Name, tci.DisplayName, tci.Tooltip);
					else
						ci = (CategoryInfo)ci.Clone();
					ci.MergeTemplate(tci);
					m_Categs.Add(ci);
				}
				m_Nozzles.Clear();
				foreach (NozzleInfo tni in tmplt.m_Nozzles)
				{
					NozzleInfo ni = new NozzleInfo(tni.Name, tni.DisplayName, tni.Tooltip, tni.PortIndex);
					// Each nozzle gets fresh properties from the data links manager. Its parameter
					// list is then seeded with the template's LOC value when the template has one.
					ni.initPropertyList(dlm, true);
					PropertyInfo l = tni.Parameters["LOC"];
					if (l == null)
							ni.initParameterList(true, bInteractive);
					else
							ni.initParameterList(true, bInteractive, l.Value.ToString());
					ni.MergeTemplate(tni);
					m_Nozzles.Add(ni);
				}
				m_Elevation = tmplt.m_Elevation;
			}
			else
			{
				// For other types, nothing is added or removed. Each template entry merges into
				// the first matching existing entry (category by Equals, nozzle by Name), and
				// entries with no match are ignored.
				foreach (CategoryInfo tci in tmplt.m_Categs)
				{
					foreach (CategoryInfo ci in m_Categs)
						if (tci.Equals(ci))
						{
							ci.MergeTemplate(tci);
							break;
						}
				}
				foreach (NozzleInfo tni in tmplt.m_Nozzles)
				{
					foreach (NozzleInfo ni in m_Nozzles)
						if (tni.Name.Equals(ni.Name))
						{
							ni.MergeTemplate(tni);
							break;
						}
				}

			}

		}
	
		public void InitTooltips()
		{
			// Only non-fabricated types are handled. Tooltip is set to empty first, so later calls
			// return at once, even when no metadata was found.
			if (isNonFabricatedEquipment() && Tooltip == null)
			{
				Tooltip = string.Empty;
				PnP3dACPScript script;
				PnP3dContentManager cm = PnP3dContentManager.getContentManager();
				if (cm != null)
				{
					PnP3dACPAdapter adapter = cm.findAdapterByContentDomain("P3D") as PnP3dACPAdapter;
					if (adapter != null)
					{
						script = adapter.getMetaData(Name);
						if (script != null)
						{
							foreach (PnP3dACPParam param in script.Params)
							{
								// Parameter search order is the type's own list, then each
								// category, then each nozzle; the first match wins.
								ParameterInfo pi = Parameters[param.ParamName];
								if (pi == null)
								{
									foreach (CategoryInfo ci in Categories)
									{
										pi = ci.Parameters[param.ParamName];
										if (pi != null)
											break;
									}
								}
								if (pi == null)
								{
									foreach (NozzleInfo ni in Nozzles)
									{
										pi = ni.Parameters[param.ParamName];
										if (pi != null)
											break;
									}
								}
								if (pi != null)
								{
									// Hidden parameters keep their display name but still receive
									// the long tooltip.
									if (!pi.IsHidden())
										pi.DisplayName = param.ShortTip;
									pi.Tooltip = param.LongTip;
								}
							}
						}
					}
				}
			}
		}
		#endregion
	}
	public partial class NozzleJig : IDisposable
	{
		/// <summary>
		/// Native pointer to the nozzle-move command; GetImp and Jig both reinterpret it as that
		/// command type.
		/// </summary>
		private IntPtr m_cmd;

		public unsafe AcPp3dEquipmentNozzleMoveCmd* GetImp()
		{
			return (AcPp3dEquipmentNozzleMoveCmd*)m_cmd.ToPointer();
		}

		public unsafe PromptStatus Jig(int portindex, string focusedParameter)
		{
			void* ptr = m_cmd.ToPointer();
			PromptStatus result = PromptStatus.OK;
			// kModeless maps to Modeless and kCancel to Cancel; every other drag status, including
			// a normal finish, yields OK.
			AcEdJig.DragStatus status = Module1.bcm((AcPp3dEquipmentNozzleMoveCmd*)ptr, portindex, focusedParameter);
			if (status == AcEdJig.DragStatus.kModeless)
			{
				result = PromptStatus.Modeless;
			}
			else if (status == AcEdJig.DragStatus.kCancel)
			{
				result = PromptStatus.Cancel;
			}
			return result;
		}

		public void Dispose()
		{
			// Releases resources through Dispose(true) and then stops the finalizer from running a
			// second cleanup.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
