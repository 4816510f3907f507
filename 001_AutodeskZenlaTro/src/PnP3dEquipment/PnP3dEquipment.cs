/*
 * Holds equipment template data that can be saved as XML: a category with its parameter list and
 * outlet count, the connection options of a nozzle, and a nozzle with its parameters, port
 * properties, options and port GUIDs. The classes share one pattern: Clone makes a full copy
 * through the copy constructor, MakeTemplate builds a reduced copy, and MergeTemplate folds a
 * template back into an existing instance. NozzleInfo presents tag, size record, pressure class
 * and facing as string views over its port property list. It also builds tag strings from format
 * fields and resolves its part in a repository, retrying through a table that maps old IDs to new
 * ones. Part data is then passed to a native MakePart overload.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;

using Autodesk.ZenlaTro.PnPCommonDbx;
using Autodesk.ZenlaTro.DataObjects;
using Autodesk.ZenlaTro.ACPUtils;
using Autodesk.ZenlaTro.PartsRepository;
using Autodesk.ZenlaTro.PnP3dContentMgd;

namespace Autodesk.ZenlaTro.PnP3dEquipment
{
    /// <summary>
    /// Extends BaseInfo with a parameter list and an outlet count; XmlType with IncludeInSchema set
    /// to false keeps the type out of generated XML schemas.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlType("CategoryInfo", IncludeInSchema = false)]
    public class CategoryInfo : BaseInfo
    {
        public CategoryInfo(CategoryInfo other)
            : base(other)
        {
            m_Outlets = other.m_Outlets;
            // The parameter list is cloned, so changing the copy's parameters leaves the source
            // unchanged.
            m_Params = (ParameterList)other.m_Params.Clone();
            m_Script = other.m_Script;
        }

        public CategoryInfo(string name, string displayName, string tooltip)
            : base(name, displayName, tooltip)
        {
            m_Params = new ParameterList();
            m_Outlets = 0;
            m_Script = null;
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it creates an empty parameter list
        /// so Parameters is not null after construction.
        /// </summary>
        public CategoryInfo()
        {
            m_Params = new ParameterList();
            m_Outlets = 0;
            m_Script = null;
        }

        public ParameterList Parameters
        {
            get
            {
                return m_Params;
            }
        }

        /// <summary>
        /// Finds the parameter by its position in enumeration order, so index 2 sets the third
        /// parameter; a negative index or one past the end changes nothing.
        /// </summary>
        public void SetParameter(int index, string value)
        {
            int i = 0;
            foreach (ParameterInfo pi in m_Params)
            {
                if (index == i)
                {
                    pi.Data = value;
                    break;
                }
                ++i;
            }
        }

        /// <summary>
        /// Compares names with case-sensitive ordinal Equals and sets only the first match; an
        /// unknown name is ignored.
        /// </summary>
        public void SetParameter(string name, string value)
        {
            foreach (ParameterInfo pi in m_Params)
            {
                if (pi.Name.Equals(name))
                {
                    pi.Data = value;
                    break;
                }
            }
        }

        [XmlAttribute]
        public int NumberOfOutlets
        {
            get
            {
                return m_Outlets;
            }
            set
            {
                m_Outlets = value;
            }
        }

        public override object Clone()
        {
            return new CategoryInfo(this);
        }

        /// <summary>
        /// Builds a reduced copy: display name and tooltip are null, the outlet count is kept, and
        /// parameters come from ParameterList.MakeTemplate.
        /// </summary>
        public CategoryInfo MakeTemplate()
        {
            CategoryInfo ci = new CategoryInfo(m_Name, null, null);
            ci.m_Outlets = m_Outlets;
            ci.m_Params = m_Params.MakeTemplate();
            return ci;
        }

        public void MergeTemplate(CategoryInfo tmplt)
        {
            // Keeps the larger outlet count, so merging never lowers it: 2 here and 4 in the
            // template gives 4, while 5 and 4 stays 5.
            int i = (tmplt.m_Outlets > m_Outlets) ? tmplt.m_Outlets : m_Outlets;
            m_Outlets = i;
            m_Params.MergeTemplate(tmplt.m_Params);
        }

        /// <summary>
        /// Does its work only while the tooltip is null; it sets the tooltip to empty first, so
        /// later calls skip the lookup even when no metadata is found.
        /// </summary>
        public void InitTooltips()
        {
            if (m_Tooltip == null)
            {
                m_Tooltip = string.Empty;
                PnP3dContentManager mgr = PnP3dContentManager.getContentManager();
                if (mgr != null)
                {
                    // Metadata comes from the adapter for the P3D content domain; if the manager,
                    // the adapter or the script is missing, parameter labels stay as they are.
                    PnP3dACPAdapter adapter = mgr.findAdapterByContentDomain("P3D") as PnP3dACPAdapter;
                    if (adapter != null)
                    {
                        PnP3dACPScript script = adapter.getMetaData(this.Name);
                        if (script != null)
                        {
                                foreach (PnP3dACPParam param in script.Params)
                                {
                                    // Script parameters with no entry in this category's list are
                                    // skipped; a match takes the short tip as its display name and
                                    // the long tip as its tooltip.
                                    ParameterInfo pi = this.Parameters[param.ParamName];
                                    if (pi != null)
                                    {
                                        pi.DisplayName = param.ShortTip;
                                        pi.Tooltip = param.LongTip;
                                    }
                                }
                        }
                    }
                }
            }
        }

        protected ParameterList m_Params;
        protected int m_Outlets;
        protected PnP3dACPScript m_Script;
    }

    /// <summary>
    /// Describes one connection option for a nozzle; end type, part types and insert method are
    /// written as XML attributes and the display name as an element.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlType("NozzleType", IncludeInSchema = false)]
    public class NozzleType : ICloneable
    {
        public NozzleType(NozzleType other)
        {
            m_DisplayName = other.m_DisplayName;
            m_EndType = other.m_EndType;
            m_InsertMethod = other.m_InsertMethod;
            m_PartSubType = other.m_PartSubType;
            m_PartType = other.m_PartType;
        }

        public NozzleType()
        {
        }

        [XmlAttribute]
        public string EndType
        {
            get
            {
                return m_EndType;
            }
            set
            {
                m_EndType = value;
            }
        }

        [XmlAttribute]
        public string PartType
        {
            get
            {
                return m_PartType;
            }
            set
            {
                m_PartType = value;
            }
        }

        [XmlAttribute]
        public string PartSubType
        {
            get
            {
                return m_PartSubType;
            }
            set
            {
                m_PartSubType = value;
            }
        }

        [XmlAttribute]
        public int InsertMethod
        {
            get
            {
                return m_InsertMethod;
            }
            set
            {
                m_InsertMethod = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return m_DisplayName;
            }
            set
            {
                m_DisplayName = value;
            }
        }

        /// <summary>
        /// The copy constructor copies all five fields, including the display name.
        /// </summary>
        public virtual object Clone()
        {
            return new NozzleType(this);
        }

        /// <summary>
        /// Copies every field except the display name, which stays null in the template.
        /// </summary>
        public NozzleType MakeTemplate()
        {
            NozzleType nt = new NozzleType();
            nt.m_EndType = m_EndType;
            nt.m_InsertMethod = m_InsertMethod;
            nt.m_PartSubType = m_PartSubType;
            nt.m_PartType = m_PartType;
            return nt;
        }

        /// <summary>
        /// Overwrites the four fields other than the display name, so this instance keeps its own
        /// label.
        /// </summary>
        public void MergeTemplate(NozzleType tmplt)
        {
            m_EndType = tmplt.m_EndType;
            m_InsertMethod = tmplt.m_InsertMethod;
            m_PartSubType = tmplt.m_PartSubType;
            m_PartType = tmplt.m_PartType;
        }

        protected string m_EndType;
        protected string m_PartType;
        protected string m_PartSubType;
        protected string m_DisplayName;
        protected int m_InsertMethod;
    }

    [Serializable]
    [System.Xml.Serialization.XmlType("NozzleInfo", IncludeInSchema = false)]
    public partial class NozzleInfo : BaseInfo
    {
        /// <summary>
        /// Reads a port property by key and returns an empty string when no property has that key.
        /// </summary>
        protected string safeGet(string key)
        {
            PropertyInfo pi = PortProperties[key];
            return (pi != null) ? pi.Value : string.Empty;
        }

        /// <summary>
        /// Writes only if the property already exists, so the setters built on this can never add a
        /// new key to PortProperties.
        /// </summary>
        protected void safeSet(string key, string value)
        {
            PropertyInfo pi = PortProperties[key];
            if (pi != null)
            {
                pi.Value = value;
            }
        }

        public NozzleInfo(NozzleInfo other)
            : base(other)
        {
            m_EndType = other.m_EndType;
            m_PortName = other.m_PortName;
            m_PortIndex = other.m_PortIndex;
            m_PartSubType = other.m_PartSubType;
            // Parameters, properties and each nozzle type are cloned, and the port GUIDs go into a
            // new list, so the copy shares no list with the source.
            m_Params = (ParameterList)other.m_Params.Clone();
            m_Properties = (PropertyList)other.m_Properties.Clone();

            m_NozzleTypes = new List<NozzleType>();
            foreach (NozzleType nt in other.m_NozzleTypes)
            {
                m_NozzleTypes.Add((NozzleType)nt.Clone());
            }
            m_PortGUIDs = new List<string>();
            foreach (string s in other.PortGUIDs)
            {
                m_PortGUIDs.Add(s);
            }
        }

        public NozzleInfo(string name, string displayName, string tooltip, int index)
            : base(name, displayName, tooltip)
        {
            m_Params = new ParameterList();
            m_NozzleTypes = new List<NozzleType>();
            m_Properties = new PropertyList();
            m_PortIndex = index;
            m_PortGUIDs = new List<string>();
        }

        /// <summary>
        /// Used by XML deserialization; all four lists are created so none of the list properties
        /// is null.
        /// </summary>
        public NozzleInfo()
        {
            m_Params = new ParameterList();
            m_NozzleTypes = new List<NozzleType>();
            m_Properties = new PropertyList();
            m_PortGUIDs = new List<string>();
        }

        public void initParameterList(bool bFabricated, bool bInteractive)
        {
            // Passes null as the third argument of the three-argument overload.
            initParameterList(bFabricated, bInteractive, null);
        }

        /// <summary>
        /// Resets the port properties whose names are both default-value fields for the Nozzle
        /// class and property names in the nozzle tag format, then clears Tag.
        /// </summary>
        public void resetTagRelatedProperties(Autodesk.ZenlaTro.DataLinks.DataLinksManager dlm)
        {
            StringCollection fieldNames = null;
            StringCollection defaultValues = null;
            //retrieve nozzle tag related fields
            dlm.GetDefaultValuesForAllProperties("Nozzle", ref fieldNames, ref defaultValues);
            FormatField[] formatFields = RetrieveNozzleTagFields(dlm, Autodesk.ZenlaTro.DataLinks.PpObjectId.Null,
                null);

            //reset info
            int i;
            int len = fieldNames.Count;
            for (i = 0; i < len; i++)
            {
                string s = fieldNames[i];
                // Each default-value field is checked against every format field, so the cost
                // grows with the product of the two counts.
                for (int j = 0; j < formatFields.Length; j++)
                {
                    FormatField formatField = formatFields[j];
                    if (s == formatField.msPropertyName)
                    {
                        PropertyInfo pi = m_Properties[s];
                        if (pi != null)
                        {
                            // A null default is stored as an empty string; a field with no
                            // matching port property is skipped.
                            pi.Value = defaultValues[i] ?? "";
                        }
                    }
                }
            }
            // Tag is cleared even when it is not among the format fields.
            PropertyInfo tag = m_Properties["Tag"];
            if (tag != null)
            {
                tag.Value = string.Empty;
            }
        }

        [XmlAttribute]
        public string PortName
        {
            get { return m_PortName; }
            set { m_PortName = value; }
        }

        [XmlAttribute]
        public int PortIndex
        {
            get
            {
                return m_PortIndex;
            }
            set
            {
                m_PortIndex = value;
            }
        }

        /// <summary>
        /// Returns the properties of the nozzle.
        /// </summary>
        public PropertyList PortProperties
        {
            get
            {
                return m_Properties;
            }
        }

        [XmlAttribute]
        public string EndType
        {
            get
            {
                return m_EndType;
            }
            set
            {
                m_EndType = value;
            }
        }

        /// <summary>
        /// Left out of XML because it only reads and writes the Tag entry of PortProperties.
        /// </summary>
        [XmlIgnore]
        public string NozzleTag
        {
            get
            {
                return safeGet("Tag"); ;
            }
            set
            {
                safeSet("Tag", value);
            }
        }

        [XmlIgnore]
        public string PartSizeRecordId
        {
            get
            {
                return safeGet("SizeRecordId");
            }
            set
            {
                safeSet("SizeRecordId", value);
            }
        }

        [XmlIgnore]
        public string PressureClass
        {
            get
            {
                return safeGet("PressureClass");
            }
            set
            {
                safeSet("PressureClass", value);
            }
        }

        [XmlIgnore]
        public string Facing
        {
            get
            {
                return safeGet("Facing");
            }
            set
            {
                safeSet("Facing", value);
            }
        }

        /// <summary>
        /// Joins each non-null format field's value and its delimiter in order; values N and 101
        /// with delimiters '-' and empty give N-101. When bRetrieve is true, a field whose source
        /// is a property also writes its value into the port property of that name.
        /// </summary>
        public string MakeNozzleTag(Autodesk.ZenlaTro.DataLinks.DataLinksManager dlm, Autodesk.ZenlaTro.DataLinks.PpObjectId id, bool bRetrieve)
        {
            FormatField[] fields = RetrieveNozzleTagFields(dlm, id, NozzleTag);
            PropertyList eqProp = PortProperties;

            //make a new Tag
            string strTag = string.Empty;

            string sPropertyName = null;
            FormatField field;

            for (int j = 0; j < fields.Length; j++)
            {
                field = fields[j];
                if (null != field)
                {
                    // Reset for each field so that a field not sourced from a property does not
                    // reuse the previous field's property name.
                    sPropertyName = null;
                    if (field.meSource == Autodesk.ZenlaTro.PnPCommonDbx.FormatSource.fsProperty)
                    {
                        sPropertyName = field.msPropertyName;
                    }

                    //Assemble as normal.
                    strTag += field.msValue;
                    strTag += field.msDelimiter;
                    if (null != sPropertyName)
                    {
                        PropertyInfo info = eqProp[sPropertyName];
                        if (null != info && bRetrieve)
                        {
                            info.Value = field.msValue;
                        }
                    }
                }
            }

            return strTag;
        }

        [XmlIgnore]
        public string NozzleEndType
        {
            get
            {
                return safeGet("EndType");
            }
        }

        [XmlIgnore]
        public string LongDescription
        {
            get
            {
                return safeGet("PartSizeLongDesc");
            }
        }

        /// <summary>
        /// This property can only be set: it writes the value as invariant-culture text to the LOC
        /// parameter, so 3 becomes 3 in any locale, and it does nothing if LOC is absent.
        /// </summary>
        [XmlIgnore]
        public int LocationIndex
        {
            set
            {
                PropertyInfo pi = Parameters["LOC"];
                if (pi != null)
                {
                    int i = value;
                    pi.Value = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        [XmlAttribute]
        public string PartSubType
        {
            get
            {
                return m_PartSubType;
            }
            set
            {
                m_PartSubType = value;
            }
        }

        public ParameterList Parameters
        {
            get
            {
                return m_Params;
            }
        }

        public List<NozzleType> NozzleTypes
        {
            get
            {
                return m_NozzleTypes;
            }
        }

        [XmlIgnore]
        public List<string> PortGUIDs
        {
            get
            {
                return m_PortGUIDs;
            }
        }

        /// <summary>
        /// Overrides the default Clone method.
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            return new NozzleInfo(this);
        }

        /// <summary>
        /// The template keeps name, display name, port index, end type, port name and subtype, plus
        /// template versions of the parameters and properties; its tooltip is null and its
        /// nozzle-type and port-GUID lists start empty.
        /// </summary>
        public NozzleInfo MakeTemplate()
        {
            NozzleInfo ni = new NozzleInfo(m_Name, m_DisplayName, null, m_PortIndex);
            ni.m_EndType = m_EndType;
            ni.m_PortName = m_PortName;
            ni.m_PartSubType = m_PartSubType;
            ni.m_Params = m_Params.MakeTemplate();
            ni.m_Properties = m_Properties.MakeTemplate();
            return ni;
        }

        /// <summary>
        /// Replaces end type, port name and subtype and merges parameters and properties; port
        /// index, nozzle types and port GUIDs keep their current values.
        /// </summary>
        public void MergeTemplate(NozzleInfo tmplt)
        {
            m_EndType = tmplt.m_EndType;
            m_PortName = tmplt.m_PortName;
            m_PartSubType = tmplt.m_PartSubType;
            m_Params.MergeTemplate(tmplt.m_Params);
            m_Properties.MergeTemplate(tmplt.m_Properties);
        }

        /// <summary>
        /// Looks the part up by its size record ID; an empty ID or a single '.' counts as none and
        /// returns null.
        /// </summary>
        public Part FindPart(PartsRepository.PartsRepository rep)
        {
            string sSizeRecordId = PartSizeRecordId;
            PartsRepository.Part retVal = null;
            if (false == string.IsNullOrEmpty(sSizeRecordId) && sSizeRecordId != ".")
            {
                retVal = (Autodesk.ZenlaTro.PartsRepository.Part)rep.FindPart(sSizeRecordId);
                if (null == retVal)
                {
                    //only replace GUID if we can find sizerecordid in MigratePartSizeRecordIds
                    PnPDatabase db = rep.Database;
                    // This table maps old size record IDs to new ones; if the database has no such
                    // table, the result stays null.
                    string sTableName = "MigratePartSizeRecordIds";
                    if (db.Tables.Contains(sTableName))
                    {
                        PnPSelectFilter filter = db.Tables[sTableName].PrepareFilter("OldPartSizeRecordId=:GUID");
                        Autodesk.ZenlaTro.DataObjects.PnPFilterParameter param = filter.Parameters["GUID"];
                        param.ParamType = typeof(Guid);
                        // The ID is parsed as a GUID here, so it must be in GUID form or the Guid
                        // constructor throws FormatException.
                        param.Value = new Guid(sSizeRecordId);
                        PnPRow[] rows = filter.Execute((PnPRowIdArray)null, false);
                        if (rows.Length > 0)
                        {
                            // Only the first matching row is used.
                            string sNewPSI = rows[0]["NewPartSizeRecordId"].ToString();
                            Guid newPSIGUID = new Guid(sNewPSI);
                            retVal = (Part)rep.FindPart(newPSIGUID);
                            if (null != retVal)
                            {
                                // Stores the new ID in the SizeRecordId property, so the next
                                // lookup finds the part directly; nothing is stored if that
                                // property is absent.
                                PartSizeRecordId = sNewPSI;
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads units, scale, port count and geometry from the managed part and passes them with
        /// the native pointers to the eight-argument MakePart overload.
        /// </summary>
        public unsafe void MakePart(AcPp3dNonSpecPart* part, Part mgdPart, AcPpDataLinksManager* pDLM)
        {
            // These defaults apply when mgdPart is null: inches, scale 1, two ports and empty
            // geometry strings.
            PartsRepository.Units linUnits = PartsRepository.Units.Inches;
            double scale = 1.0;
            int portCount = 2;
            string geomStr = string.Empty;
            string geomName = string.Empty;

            if (mgdPart != null)
            {
                linUnits = mgdPart.LinearUnit;
                // The scale converts from the part's linear unit to the current linear unit.
                scale = NominalDiameter.GetScale(linUnits, Module1.AcPp3dGetCurrentLinearUnit());
                portCount = mgdPart.Ports.Count;
                geomStr = mgdPart.Geometry.Definition;
                geomName = mgdPart.Geometry.Name;
            }

            // The unit enum is passed as its integer value.
            MakePart(part, mgdPart, pDLM, geomName, geomStr, portCount, scale, (int)linUnits);
        }

        protected int m_PortIndex;
        protected string m_PortName;
        protected string m_EndType;
        protected string m_PartSubType;
        protected List<NozzleType> m_NozzleTypes;
        protected ParameterList m_Params;
        protected PropertyList m_Properties;
        /// <summary>
        /// Port GUIDs are not written to XML because PortGUIDs is marked XmlIgnore, but they are
        /// copied when the nozzle is cloned.
        /// </summary>
        protected List<string> m_PortGUIDs;
    }
}
