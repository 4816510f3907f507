/*
 * Wraps one catalog part (CurrentPart) and derives editable views of it on demand: a property list
 * read from the part's fields and its first port, a parameter list parsed from the part's geometry
 * definition string and filtered by the script metadata of the matching content adapter, and
 * sizing images from the "P3D" adapter. Static helpers find the placeholder and custom-parts spec
 * files (.pspc) for a Metric or Imperial project and open them as repositories. Other helpers turn
 * native data-links and object-id pointers into managed objects, so a database row can be tested
 * for being a placeholder or custom part. The PartType, Parameters, PartProperties and Image
 * getters fill their fields from m_part on first read and keep them afterwards. A part should
 * therefore be set before those getters are used.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Runtime.InteropServices;


using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGeo = Autodesk.AutoCAD.Geometry;

using Autodesk.ZenlaTro.P3dProjectParts;
using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.ProjectManager;
using Autodesk.ZenlaTro.ACPUtils;
using Autodesk.ZenlaTro.PartsRepository;
using Autodesk.ZenlaTro.PnP3dContentMgd;
using Autodesk.ZenlaTro.DataObjects;

namespace Autodesk.ZenlaTro.PnP3dPlaceholderUtil
{
    public partial class PlaceholderType : BaseInfo
    {
        #region Constructors

        /// <summary>
        /// Deep copy of another placeholder type. Every reference field except m_part is cloned,
        /// and a null field in the source stays null in the copy; the catalog part itself is
        /// shared, not copied.
        /// </summary>
        public PlaceholderType(PlaceholderType other) : base(other)
        {
            m_Parameters = (null == other.m_Parameters) ? null : (ParameterList)other.m_Parameters.Clone();
            m_Properties = (null == other.m_Properties) ? null : (PropertyList)other.m_Properties.Clone();
            m_part = other.m_part;
            m_PartType = (null == other.m_PartType) ? null : (string)other.m_PartType.Clone();
            Unit = (null == other.Unit) ? null : (string)other.Unit.Clone();
            // Bitmap.Clone returns a separate bitmap object, so disposing one copy's cached image
            // leaves the other copy's image intact.
            m_Image = (null == other.m_Image) ? null : (Bitmap)other.m_Image.Clone();
            m_scriptName = (null == other.m_scriptName) ? null : (string)other.m_scriptName.Clone();
            m_PartDisplayName= (null == other.m_PartDisplayName) ? null : (string)other.m_PartDisplayName.Clone();
        }

        /// <summary>
        /// Every field starts null, which each lazy getter reads as "not built yet". PartType's
        /// getter then reads m_part, so CurrentPart has to be set before the type is needed.
        /// </summary>
        public PlaceholderType()
        {
            m_Parameters = null;
            m_Properties = null;
            m_part = null;
            m_PartType = null;
            Unit = null;
            m_Image = null;
            m_scriptName = null;
            m_PartDisplayName = null;
        }

        #endregion

        #region Static Functions

        /// <summary>
        /// A missing configuration instance gives an empty string, and GetCustomPartsRepository
        /// treats that as "no repository".
        /// </summary>
        static public string CustomPartSpecsFolderPath()
        { 
            // could not use DataLinksManager due to this function will be called from AddIn
            PnP3dContentConfig pnpConfig = PnP3dContentConfig.GetInstance();
            if (null == pnpConfig)
            {
                return string.Empty;
            }

            return (pnpConfig.CPackCommon.CustomPartsSepcsFolderPath);
        }
    
        /// <summary>
        /// Returns null when no project is open or the project has no "Piping" part; otherwise
        /// returns that part's spec sheets directory.
        /// </summary>
        static public string ProjectSpecFolderPath()
        {
            PlantProject pPrj = PlantApplication.CurrentProject;
            if (null == pPrj)
            {
                return null;
            }
          
            PipingProject project = (PipingProject)pPrj.ProjectParts["Piping"];
            if (null == project)
            {
                return null;
            }
         
            return project.SpecSheetsDirectory;
        }
    
        /// <summary>
        /// The `as` cast yields null both when no adapter is registered for "P3D" and when the
        /// registered one is not a PnP3dACPAdapter, so callers have to check for null.
        /// </summary>
        static public PnP3dACPAdapter GetACPAdapter()
        {
            PnP3dContentManager contentManager = PnP3dContentManager.getContentManager();
            if (null == contentManager)
            {
                return null;
            }
            return contentManager.findAdapterByContentDomain("P3D") as PnP3dACPAdapter;
        }
	
        /// <summary>
        /// Falls back to Metric when the Piping project part is unavailable, so callers always get
        /// a unit system.
        /// </summary>
        static public ProjectUnitsType GetProjectUnitsType()
        {
            Project prj = PlantApplication.ProjectPart("Piping");
            if (null == prj)
            {
                return ProjectUnitsType.Metric; 
            }
            return ((PipingProject)prj).ProjectUnitsType;
        }

        /// <summary>
        /// The comparison ignores case, so "metric" or "METRIC" picks the metric name. Any other
        /// value, including "Imperial", an empty string or null, picks the imperial name.
        /// </summary>
        static public string GetPlaceholderSpecName(string PrjType)
        {   
            if (String.Compare("Metric", PrjType, true) == 0)
            {
                return "PlaceHolder Metric";
            }

            return "PlaceHolder Imperial";
         }
	
        /// <summary>
        /// Same rule as GetPlaceholderSpecName: only a case-insensitive "Metric" gives the metric
        /// name.
        /// </summary>
        static public string GetCustomPartsSpecName(string PrjType)
        {   
            if (String.Compare("Metric", PrjType, true) == 0)
            {
          	    return "CustomParts Metric";
            }

            return "CustomParts Imperial";
        }

        /// <summary>
        /// Opens the placeholder spec from the current project's spec sheets directory. For
        /// example, "Metric" with directory D opens "D\PlaceHolder Metric.pspc". It returns null
        /// for an empty type, when no project or Piping part exists, or when Open throws, because
        /// that exception is swallowed.
        /// </summary>
        static public PartsRepository.PartsRepository GetPlaceholderRepository(string ProjectType)
        {
            if (string.IsNullOrEmpty(ProjectType))
            {
                return null;
            }
            
            PartsRepository.PartsRepository sp;
            String specName = GetPlaceholderSpecName(ProjectType);
            specName = specName + ".pspc";

            sp = null;

            PipingProject project = null;
            PlantProject pPrj = PlantApplication.CurrentProject;
            if (null == pPrj)
            {
                return null;
            }

            project = (PipingProject)(pPrj.ProjectParts["Piping"]);
            if (null == project)
            {
                return null;
            }

            if (null == sp)
            {
                string strPath = project.SpecSheetsDirectory + "\\" + specName;

                    
                try
                {
                    sp = PartsRepository.PartsRepository.Open(strPath);
                }
                catch (Exception)
                { }
            }
            return sp;
        }

        /// <summary>
        /// Unlike the placeholder spec, this path comes from the content configuration rather than
        /// from the current project, so no open project is needed. Any exception, including one
        /// from Open, makes the method return null.
        /// </summary>
        static public PartsRepository.PartsRepository GetCustomPartsRepository(string ProjectType)
        {
            string specName;
            string specsFolderPath = null;
            PartsRepository.PartsRepository p;
            try
            {
                if (string.IsNullOrEmpty(ProjectType))
                {
                    return null;
                }

	            specName = GetCustomPartsSpecName(ProjectType);
                specName = specName + ".pspc";
            
                p = null;
	
                specsFolderPath = CustomPartSpecsFolderPath();
                if (string.IsNullOrEmpty(specsFolderPath))
                {
                    return null;
                }

                string specPath = specsFolderPath + "\\" + specName;
                p = PartsRepository.PartsRepository.Open(specPath);
                return p;
            }
            catch(Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// The native call returns a pointer that is read as a GCHandle to the managed PnPDatabase.
        /// The method reads the handle's Target, frees the handle and then returns the object.
        /// </summary>
        public static unsafe PnPDatabase GetPnPDatabase(AcPpDataLinksManager* pDLM)
        {
            GCHandle handle;
            IntPtr ptr;
            void* pdb = NativeDataLinks.GetPnPDatabaseHandle(pDLM);

            ptr = new IntPtr(pdb);
            handle = (System.Runtime.InteropServices.GCHandle)(ptr);
            PnPDatabase retPnP = (PnPDatabase)handle.Target;
            handle.Free();
            return retPnP;
        }

        /// <summary>
        /// Fetches the row by id from the database behind the current data links manager and passes
        /// it to RowContains with the "Placeholder" tag.
        /// </summary>
        static public unsafe bool isPartPlaceholder(int rowId)
        {
            PnPDataRow row = GetPnPDatabase(getDataLinkManager()).GetRow(rowId);
            return RowContains(row, "Placeholder");
        }

        /// <summary>
        /// Same lookup as isPartPlaceholder, but it tests the row for the "Custom" tag.
        /// </summary>
        static public unsafe bool isPartCustomPart(int rowId)
        {
            PnPDataRow row = GetPnPDatabase(getDataLinkManager()).GetRow(rowId);
            return RowContains(row, "Custom");
        }

        /// <summary>
        /// Reads the first 8 bytes of the native AcDbObjectId as a 64-bit value and wraps that
        /// value as a managed ObjectId.
        /// </summary>
        static public unsafe AcDb.ObjectId AcDbObjectIdToObjectId(AcDbObjectId* objId)
        {
            IntPtr ptr = new IntPtr(*((long*)objId));
            AcDb.ObjectId netId = new AcDb.ObjectId(ptr);
           
            return netId;
        }

        /// <summary>
        /// Looks the property up in the port string table under tableName, which RetrieveProperties
        /// passes as the part type. If no reader exists or the lookup gives null or empty, it
        /// returns propName itself. For example, ("Flange", "NominalDiameter") with no localized
        /// entry returns "NominalDiameter".
        /// </summary>
        static public string FindPropertyDisplayName(string tableName, string propName)
        {
            string propDisplayName = null;
            Project project = PlantApplication.ProjectPart("Piping");
            propDisplayName = null;

            AppStringTableReader stReader = project.OwnerPlantProject.GetStringTableReader();

            if (stReader == null)
                return propName;

            stReader.FindLocalizedString(
                AppStringTableReader.StringTableType.StringTableTypePortTable, tableName, propName, ref propDisplayName); 
            

            if (string.IsNullOrEmpty(propDisplayName))
            {
                propDisplayName = propName;
            }

            return propDisplayName;
        }
	

        #endregion Static Functions
    
        #region Instance Functions
        /// <summary>
        /// Does nothing when no part is set, so m_Properties keeps its previous value. Otherwise it
        /// builds a new list in a fixed order: fourteen catalog fields of the part, then EndType
        /// and MatchingPipeOd from the first port. Each property gets the same Value and
        /// DefaultValue, so it starts out unchanged. Its display name is localized against
        /// PartType.
        /// </summary>
        public void RetrieveProperties()
        {
            if (null != m_part)
            {
                // Replaces any existing list, so calling this again throws away edits made through
                // PartProperties.
                m_Properties = new PropertyList();

                PropertyInfo property;
                PropertyInfo propertyEndType;
                PropertyInfo property1;
                PropertyInfo property2;
                PropertyInfo property3;
                PropertyInfo property4;
                PropertyInfo property5;
                PropertyInfo property6;
                PropertyInfo property7;
                PropertyInfo property8;
                PropertyInfo property9;
                PropertyInfo property10;
                PropertyInfo property11;
                PropertyInfo property12;
                PropertyInfo property13;
                PropertyInfo property14;

                Port port;
                string strValue = "";

                // Each entry is built the same way: it is created with empty strings, then gets
                // the part field's ToString() as both value and default, and a localized display
                // name.
                property14 = new PropertyInfo("PartSizeLongDesc", strValue, strValue, strValue);
                property14.Value = m_part["PartSizeLongDesc"].ToString();
                property14.DefaultValue = m_part["PartSizeLongDesc"].ToString();
                property14.DisplayName = FindPropertyDisplayName(this.PartType, "PartSizeLongDesc");
                m_Properties.Add(property14);

                strValue = "";
                property13 = new PropertyInfo("PnPClassName", strValue, strValue, strValue);
                property13.Value = m_part["PnPClassName"].ToString();
                property13.DefaultValue = m_part["PnPClassName"].ToString();
                property13.DisplayName = FindPropertyDisplayName(this.PartType, "PnPClassName");
                m_Properties.Add(property13);


                strValue = "";
                property12 = new PropertyInfo("PnPID", strValue, strValue, strValue);
                property12.Value = m_part["PnPID"].ToString();
                property12.DefaultValue = m_part["PnPID"].ToString();
                property12.DisplayName = FindPropertyDisplayName(this.PartType, "PnPID");
                m_Properties.Add(property12);


                strValue = "";
                property11 = new PropertyInfo("PartFamilyId", strValue, strValue, strValue);
                property11.Value = m_part["PartFamilyId"].ToString();
                property11.DefaultValue = m_part["PartFamilyId"].ToString();
                property11.DisplayName = FindPropertyDisplayName(this.PartType, "PartFamilyId");
                m_Properties.Add(property11);

                strValue = "";
                property10 = new PropertyInfo("NominalDiameter", strValue, strValue, strValue);
                property10.Value = m_part["NominalDiameter"].ToString();
                property10.DefaultValue = m_part["NominalDiameter"].ToString();
                property10.DisplayName = FindPropertyDisplayName(this.PartType, "NominalDiameter");
                m_Properties.Add(property10);


                strValue = "";
                property9 = new PropertyInfo("NominalUnit", strValue, strValue, strValue);
                property9.Value = m_part["NominalUnit"].ToString();
                property9.DefaultValue = m_part["NominalUnit"].ToString();
                property9.DisplayName = FindPropertyDisplayName(this.PartType, "NominalUnit");
                m_Properties.Add(property9);

                strValue = "";
                property8 = new PropertyInfo("Material", strValue, strValue, strValue);
                property8.Value = m_part["Material"].ToString();
                property8.DefaultValue = m_part["Material"].ToString();
                property8.DisplayName = FindPropertyDisplayName(this.PartType, "Material");
                m_Properties.Add(property8);
          
                strValue = "";
                property7 = new PropertyInfo("MaterialCode", strValue, strValue, strValue);
                property7.Value = m_part["MaterialCode"].ToString();
                property7.DefaultValue = m_part["MaterialCode"].ToString();
                property7.DisplayName = FindPropertyDisplayName(this.PartType, "MaterialCode");
                m_Properties.Add(property7);

                strValue = "";
                property6 = new PropertyInfo("PressureClass", strValue, strValue, strValue);
                property6.Value = m_part["PressureClass"].ToString();
                property6.DefaultValue = m_part["PressureClass"].ToString();
                property6.DisplayName = FindPropertyDisplayName(this.PartType, "PressureClass");
                m_Properties.Add(property6);

                strValue = "";
                property = new PropertyInfo("SizeRecordId", strValue, strValue, strValue);
                property.Value = m_part["SizeRecordId"].ToString();
                property.DefaultValue = m_part["SizeRecordId"].ToString();
                property.DisplayName = FindPropertyDisplayName(this.PartType, "SizeRecordId");
                m_Properties.Add(property);

                strValue = "";
                property5 = new PropertyInfo("ContentGeometryTemplate", strValue, strValue, strValue);
                property5.Value = m_part["ContentGeometryTemplate"].ToString();
                property5.DefaultValue = m_part["ContentGeometryTemplate"].ToString();
                property5.DisplayName = FindPropertyDisplayName(this.PartType, "ContentGeometryTemplate");
                m_Properties.Add(property5);

                strValue = "";
                property4 = new PropertyInfo("ContentDomain", strValue, strValue, strValue);
                property4.Value = m_part["ContentDomain"].ToString();
                property4.DefaultValue = m_part["ContentDomain"].ToString();
                property4.DisplayName = FindPropertyDisplayName(this.PartType, "ContentDomain");
                m_Properties.Add(property4);

                strValue = "";
                property3 = new PropertyInfo("Manufacturer", strValue, strValue, strValue);
                property3.Value = m_part["Manufacturer"].ToString();
                property3.DefaultValue = m_part["Manufacturer"].ToString();
                property3.DisplayName = FindPropertyDisplayName(this.PartType, "Manufacturer");
                m_Properties.Add(property3);

                strValue = "";
                property2 = new PropertyInfo("PartFamilyLongDesc", strValue, strValue, strValue);
                property2.Value = m_part["PartFamilyLongDesc"].ToString();
                property2.DefaultValue = m_part["PartFamilyLongDesc"].ToString();
                property2.DisplayName = FindPropertyDisplayName(this.PartType, "PartFamilyLongDesc");
                m_Properties.Add(property2);

                strValue = "";
                // EndType and MatchingPipeOd come only from port 0. A part with no ports gets
                // empty strings for both, and the property is still added.
                propertyEndType = new PropertyInfo("EndType", strValue, strValue, strValue);
                propertyEndType.DisplayName = FindPropertyDisplayName(this.PartType, "EndType");

                if (m_part.Ports.Count> 0)
                {
                    port = (Port)m_part.Ports[0];
                    propertyEndType.Value = port.EndCondition;
                    propertyEndType.DefaultValue = port.EndCondition;
                }
                else
                {
                    propertyEndType.Value = String.Empty;
                    propertyEndType.DefaultValue = String.Empty;
                }
                m_Properties.Add(propertyEndType);

                strValue = "";
                property1 = new PropertyInfo("MatchingPipeOd", strValue, strValue, strValue);
                property1.DisplayName = FindPropertyDisplayName(this.PartType, "MatchingPipeOd");

                if (m_part.Ports.Count > 0)
                {
                    port = (Port)m_part.Ports[0];
                    property1.Value = port["MatchingPipeOd"].ToString();
                    property1.DefaultValue = port["MatchingPipeOd"].ToString();
                }
                else
                {
                    property1.Value = String.Empty;
                    property1.DefaultValue = String.Empty;
                }
                m_Properties.Add(property1);
            } 
                
        }
    
        /// <summary>
        /// Parses the geometry definition, a comma-separated list such as "D=10,L=50,A=90", into
        /// name/value pairs. It then adds one ParameterInfo for each script parameter whose name
        /// appears there, in the script's parameter order. The method returns false when the part,
        /// geometry, definition, adapter or script metadata is missing, or when any exception
        /// occurs.
        /// </summary>
        public bool RetrieveParametersFromSpec()
        {
            try
            {
                if (null == m_part)
                {
                    return false;
                }
                PnP3dContentManager contentManager = new PnP3dContentManager();
                if (null == contentManager)
                {
                    return false;
                }

                PartGeometry _geom = m_part.Geometry;
                if (null == _geom)
                {
                    return false;
                }
                string geomDef = _geom.Definition;
                if (null == geomDef)
                {
                    return false;
                }
            
                // The adapter is chosen by the geometry's own content domain, not the fixed "P3D"
                // domain used by the image getters.
                PnP3dContentAdapter adapter = contentManager.findAdapterByContentDomain(_geom.Domain);
                if (null == adapter)
                {
                    return false;
                }
                P3dACPScript acpScript = adapter.getMetaData(m_part);
                if (null == acpScript)
                {
                    return false;
                }

                if (null == m_Parameters)
                {
                    m_Parameters = new ParameterList();
                }
	
                // The list is cleared before parsing, so a parse error after this point returns
                // false and leaves an empty list rather than the old one.
                m_Parameters.Clear();

                int end = 0;
                string str_temp;
                StringCollection script_t = new StringCollection();
                
                Dictionary<string, string> nameValue = new Dictionary<string,string>();
            
                int i = 0, j=0;
               
            	// i marks the start of the current pair. Each pair that ends in a comma is stored
            	// and i moves past the comma. The pair after the last comma is handled in the
            	// branch where no comma is found. A pair without '=' makes Substring(0, -1) throw,
            	// and so does an empty definition. A repeated name makes Dictionary.Add throw. In
            	// both cases the exception is caught and the method returns false.
            	while (true)
	            {
                    end = geomDef.IndexOf(',', i);
                    if (-1 == end) //last 
                    {
                        str_temp = geomDef.Substring(i, geomDef.Length-i);
                        j = str_temp.IndexOf('=');
                        nameValue.Add(
                            str_temp.Substring(0, j),
                            str_temp.Substring(j+1, str_temp.Length-j-1)
                                      );
                        
                        // For Pipe parts, OF and L are dropped, so they never become parameters
                        // even when the script declares them. With "D=10,L=50", only D can be
                        // kept.
                        if (0 == String.Compare(m_part.PartType, "Pipe", true))
                        { //process for old geometry definition
                            if (nameValue.ContainsKey("OF"))
                            {
                                nameValue.Remove("OF");
                            }
                            if (nameValue.ContainsKey("L"))
                            {
                                nameValue.Remove("L");
                            }
                        }

                        foreach (PnP3dACPParam param1 in acpScript.Params)
                        {
                            if (nameValue.ContainsKey(param1.ParamName))
                            {
                                ParameterInfo parameterInfo = new ParameterInfo();
                                parameterInfo.Name = param1.ParamName;
                                parameterInfo.Value = nameValue[param1.ParamName];
                                // The current value comes from the part's definition string, and
                                // the default comes from the script metadata.
                                parameterInfo.DefaultValue = param1.DefaultValue;
                                parameterInfo.Tooltip = param1.LongTip;
                                // Type codes, compared ignoring case: LENGTH gives "d", LENGTH0
                                // gives "d0", ANGLE gives "a". Any other type falls back to "d".
                                if (0 == String.Compare(param1.ParamType, "LENGTH", true))
                                {
                                    parameterInfo.Type = "d";
                                }
                                else if (0 == String.Compare(param1.ParamType, "LENGTH0", true))
                                {
                                    parameterInfo.Type = "d0";
                                }
                                else if (0 == String.Compare(param1.ParamType, "ANGLE", true))
                                {
                                    parameterInfo.Type = "a";
                                }
                                else
                                {
                                    parameterInfo.Type = "d";
                                }
                                m_Parameters.Add(parameterInfo);
                            }
                        }
                        return true;
                    }
                    else
                    {
                        str_temp = geomDef.Substring(i, end-i);
                        j = str_temp.IndexOf('=');
                        nameValue.Add(
                            str_temp.Substring(0, j),
                            str_temp.Substring(j+1, str_temp.Length-j-1)
                                      ); 
                        i = end+1;
                    }
	            }
             
            }

            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string for a null or empty list; otherwise returns whatever
        /// ParameterList.ToString produces.
        /// </summary>
        public string GetStringedParameters()
        {
            if ((null == m_Parameters) || (0 == m_Parameters.Count))
            {
                return string.Empty;
            }

            return (m_Parameters.ToString());
        }
    
        /// <summary>
        /// Copies the parameters into a new list and appends ",__unique__=1" to that list's string
        /// form. For example, a list that prints as "D=10,A=90" gives "D=10,A=90,__unique__=1". The
        /// Dispose call runs only if ParameterList implements IDisposable.
        /// </summary>
        public string ToDefinitionString()
        {
            ParameterList newPara = new ParameterList();

            newPara.AddRange(m_Parameters);

            string ret = newPara.ToString() + ",__unique__=1";

            if (newPara is IDisposable)
            {
                ((IDisposable)newPara).Dispose();
            }

            return ret;
        }

        #endregion Instance Functions

        #region Abstract, Virtual Functions

        /// <summary>
        /// Returns a copy made by the copy constructor, so the clone shares the catalog part but
        /// has its own lists, strings and image.
        /// </summary>
        public override object Clone()
        {
            return new PlaceholderType(this);
        }

        #endregion Abstract, Virtual Functions
    
        #region Properties

        /// <summary>
        /// Looked up by PartType on every read and not cached, unlike Image. Returns null when
        /// there is no content manager or "P3D" adapter.
        /// </summary>
        public Bitmap SizingImage
        {
            get
            {
                PnP3dContentManager contentManager = PnP3dContentManager.getContentManager();
                if (null != contentManager)
                {
                    PnP3dACPAdapter adapter = contentManager.findAdapterByContentDomain("P3D") as PnP3dACPAdapter;
                    if (null != adapter)
                    {
                        return adapter.getSizingImage(this.PartType);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the cached bitmap once one has been loaded. Otherwise a Pipe type (ignoring
        /// case) sets the script name to "CPP", which ScriptName then also shows. Without a script
        /// name the getter returns null. A failed lookup leaves m_Image null, so the next read
        /// tries again. The check reads m_PartType directly, so a type that has not been set is not
        /// taken from the part here.
        /// </summary>
        public System.Drawing.Bitmap Image
        {
            get
            {
                if (null != m_Image)
                {
                    return m_Image;
                }
            
                if (0 == String.Compare(m_PartType, "Pipe", true))
                {
                    m_scriptName = "CPP";
                }

                if (string.IsNullOrEmpty(m_scriptName))
                {
                    return null;
                }

                PnP3dContentManager contentManager = PnP3dContentManager.getContentManager();
                if (null != contentManager)
                {
                    PnP3dACPAdapter adapter = contentManager.findAdapterByContentDomain("P3D") as PnP3dACPAdapter;
                    if (null != adapter)
                    {
                        m_Image = adapter.getImage(m_scriptName, PnP3dContentAdapter.imageType.Sizing);
                    }
                }
                return m_Image;
            }
        }

        /// <summary>
        /// The first read parses the spec. If that fails before the list is created, the getter
        /// keeps returning null and retries on each read. Assigning null also makes the next read
        /// parse again.
        /// </summary>
        public ParameterList Parameters
        {
            get 
            {
                if (null == m_Parameters)
                {
                    RetrieveParametersFromSpec();
                }
              
                return m_Parameters;
            }
            set 
            {
                m_Parameters = value;
            }
        }

        /// <summary>
        /// Built from the current part on the first read. If no part is set it stays null, and
        /// later reads try again.
        /// </summary>
        public PropertyList PartProperties
        {
            get
            {
                if (null == m_Properties)
                {
                    RetrieveProperties();
                }

                return m_Properties;
            }
            set
            {
                m_Properties = value;
            }
        }

        /// <summary>
        /// Setting a new part does not reset cached properties, parameters, type or image; they
        /// keep describing the earlier part until reset through their setters.
        /// </summary>
        public PartsRepository.Part CurrentPart
        {
            get
            {
                return m_part;
            }
            set
            {
                m_part = value;
            }
        }

        /// <summary>
        /// When no type was assigned, the getter takes it from m_part once and caches it. A later
        /// change of CurrentPart therefore does not change it.
        /// </summary>
        public string PartType
        {
            get
            {
                if (null == m_PartType)
                {
                    m_PartType = m_part.PartType;                    
                }

                return m_PartType;
            }
            set
            {
                m_PartType = value;
            }
        }
    
        public string PartDisplayName
        {
            get
            {
                return m_PartDisplayName;
            }
            set
            {
                m_PartDisplayName = value;
            } 
        }
                   
        /// <summary>
        /// Read-only here. Image sets it to "CPP" for Pipe parts, and the copy constructor copies
        /// it.
        /// </summary>
        public string ScriptName
        {
            get
            {
                return m_scriptName;
            }
            
        }
        #endregion Properties
        #region private member fields -
        /// <summary>
        /// These fields hold the lazily built values; null means "not built yet" for the getters
        /// above.
        /// </summary>
        protected PropertyList m_Properties;
        protected ParameterList m_Parameters;
        protected string m_PartType;
        protected string m_PartDisplayName;
        protected PartsRepository.Part m_part;
        protected string m_scriptName;
        protected Bitmap m_Image;
        public string Unit;
        #endregion

    }
}
