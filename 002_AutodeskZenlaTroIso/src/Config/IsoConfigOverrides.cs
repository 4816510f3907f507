using System;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// This class is used for overriding
    /// iso configurations in command line
    /// </summary>
    public class IsoConfigOverrides
    {
        #region Public Variables
        /// <summary>
        /// Files Config
        /// </summary>
        public IsoFileConfig Files { get; set; }

        /// <summary>
        /// Name of View Scheme to use. The scheme with this name will
        /// be used in this run
        /// </summary>
        public string ViewSchemeName { get; set; }

        /// <summary>
        /// BOM Export settings
        /// </summary>
        public ExportSettings BOM { get; set; }

        /// <summary>
        /// CutPieceList export settings
        /// </summary>
        public ExportSettings CutPieceList { get; set; }

        /// <summary>
        /// WeldList export settings
        /// </summary>
        public ExportSettings WeldList { get; set; }

        /// <summary>
        /// SpoolList export settings
        /// </summary>
        public ExportSettings SpoolList { get; set; }

        /// <summary>
        /// Disable Auto-Split
        /// </summary>
        public bool DisableAutoSplit { get; set; }

        /// <summary>
        /// Ignore iso annotations
        /// </summary>
        public bool IgnoreIsoAnnotations { get; set; }

        /// <summary>
        /// A360 Folder urn - used with cloud generation.
        /// </summary>
        public string StyleFolderURN { get; set; }

        /// <summary>
        /// A360 Drawing Folder urn - used with cloud generation
        /// </summary>
        public string A360DrawingFolderUrn { get; set; }

        /// <summary>
        /// Flag to determine Local or Cloud Generation
        /// </summary>
        public bool GenerateInCloud { get; set; }

        /// <summary>
        /// Current project or Host Project Identity (Stored in xml on upload).
        /// PnPProjectId aka=Host Project.
        /// </summary>
        public string ProjectId { get; set; }

        /// <summary>
        /// Name of iso style being used as the style
        /// </summary>
        public string IsoStyle { get; set; }

        /// <summary>
        /// Unit type we are using to output (metric/imperial)
        /// </summary>
        public string UnitType { get; set; }

        /// <summary>
        /// Specific Output directory for this run.
        /// </summary>
        public string OutputDir { get; set; }

        /// <summary>
        /// Ignore break points in the model and go straight for the main run.
        /// </summary>
        public bool IgnoreBreakPointsInModel { get; set; }

        /// <summary>
        /// Create DWF 
        /// </summary>
        public bool CreateDWF { get; set; }

        /// <summary>
        /// Indicate whether or not we should split the drawing on property change such as diameter change.
        /// We need the ability to turn this off for certain projects.
        /// </summary>
        public bool SplitOnPropertyChange { get; set; }

        /// <summary>
        /// Offset Location x
        /// </summary>
        public double OffsetLocationX { get; set; }

        /// <summary>
        /// Offset Location y
        /// </summary>
        public double OffsetLocationY { get; set; }

        /// <summary>
        /// Offset Location z
        /// </summary>
        public double OffsetLocationZ { get; set; }

        /// <summary>
        /// Offset Rotation
        /// </summary>
        public double OffsetRotation { get; set; }

        /// <summary>
        /// Flag to indicate whether to log to a unique log file (default)
        /// or append to the 'pnpiso.log' file.
        /// </summary>
        public bool AppendToLogFile { get; set; }

        /// <summary>
        /// Flag to indicate whether to overwrite existing output (dwg, pdf, pcf...).
        /// 'null' indicates that it was not specified.
        /// </summary>
        public bool? OverwriteIfExisting { get; set; }

        /// <summary>
        /// Congestion Level
        /// </summary>
        public double CongestionLevel { get; set; }

        /// <summary>
        /// Name of Project Folder
        /// (Later: A360 Project GUID)
        /// </summary>
        public string ProjectFloder { get; set; }

        /// <summary>
        /// A360 PlantProject Id.
        /// </summary>
        public string PlantProjectId { get; set; }

        /// <summary>
        /// A360 Host Project Id.
        /// </summary>
        public string HostProjectId { get; set; }

        /// <summary>
        /// User Name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// User Id
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Name of the A360 shared config file.
        /// </summary>
        public string CloudSharedConfigFile { get; set; }

        /// <summary>
        /// When set to true to output single pcf file per drawing.
        /// </summary>
        public bool PCFPerDrawing { get; set; }

        /// <summary>
        /// This property indicates to the pnpIso core what type of iso the client is trying to create.
        /// </summary>
        public string IsoCreationMode { get; set; } = "ProductionIso";

        #endregion
        #region Public Methods

        /// <summary>
        /// Empty construtor
        /// </summary>
        public IsoConfigOverrides()
        {
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public IsoConfigOverrides(IsoConfigOverrides obj)
        {
            // Each reference member is cloned only when present, so a null in the source stays
            // null in the copy instead of throwing.
            if (obj.Files != null)
            {
                this.Files = obj.Files.Clone();
            }
            ViewSchemeName = obj.ViewSchemeName;
            if (obj.BOM != null)
            {
                BOM = obj.BOM.Clone();
            }
            if (obj.CutPieceList != null)
            {
                CutPieceList = obj.CutPieceList.Clone();
            }
            if (obj.WeldList != null)
            {
                WeldList = obj.WeldList.Clone();
            }
            if (obj.SpoolList != null)
            {
                SpoolList = obj.SpoolList.Clone();
            }

            // AppendToLogFile, A360DrawingFolderUrn, GenerateInCloud, UnitType, ProjectFloder,
            // UserName, UserId and CloudSharedConfigFile are copied as well.
            DisableAutoSplit = obj.DisableAutoSplit;
            AppendToLogFile = obj.AppendToLogFile;
            A360DrawingFolderUrn = obj.A360DrawingFolderUrn;
            GenerateInCloud = obj.GenerateInCloud;
            UnitType = obj.UnitType;
            ProjectFloder = obj.ProjectFloder;
            UserName = obj.UserName;
            UserId = obj.UserId;
            CloudSharedConfigFile = obj.CloudSharedConfigFile;
            OverwriteIfExisting = obj.OverwriteIfExisting;
            CongestionLevel = obj.CongestionLevel;
            IgnoreIsoAnnotations = obj.IgnoreIsoAnnotations;
            StyleFolderURN = obj.StyleFolderURN;
            ProjectId = obj.ProjectId;
            IsoStyle = obj.IsoStyle;
            PlantProjectId = obj.PlantProjectId;
            HostProjectId = obj.HostProjectId;
            OutputDir = obj.OutputDir;
            IgnoreBreakPointsInModel = obj.IgnoreBreakPointsInModel;
            CreateDWF = obj.CreateDWF;
            SplitOnPropertyChange = obj.SplitOnPropertyChange;
            OffsetLocationX = obj.OffsetLocationX;
            OffsetLocationY = obj.OffsetLocationY;
            OffsetLocationZ = obj.OffsetLocationZ;
            OffsetRotation = obj.OffsetRotation;
            IsoCreationMode = obj.IsoCreationMode;
            PCFPerDrawing = obj.PCFPerDrawing;
        }
        /// <summary>
        /// Overlays these overrides on top of existing config
        /// </summary>
        /// <param name="config">Iso Configuration to overwrite</param>
        public void OverlayOn(IsoConfigDefinition config)
        {
            // The config must not be null; its Files, View, Table, Split, AdvancedDefault and
            // Output members are read without null checks.
            if (config == null)
            {
                throw new System.ArgumentNullException("config");
            }
            if (Files != null)
            {
                config.Files.Merge(Files);
            }
            // An empty or null scheme name leaves the configured view scheme unchanged.
            if (!string.IsNullOrEmpty(ViewSchemeName))
            {
                config.View.Scheme = ViewSchemeName;
            }
            // Each table override applies to every table scheme of its type, and a null override
            // leaves those schemes untouched.
            var tableConfig = config.Table;
            Overlay(BOM, Autodesk.ZenlaTro.Iso.Data.TableType.BOM, tableConfig);
            Overlay(CutPieceList, Autodesk.ZenlaTro.Iso.Data.TableType.CutPieceList, tableConfig);
            Overlay(WeldList, Autodesk.ZenlaTro.Iso.Data.TableType.WeldList, tableConfig);
            Overlay(SpoolList, Autodesk.ZenlaTro.Iso.Data.TableType.SpoolList, tableConfig);
            // DisableAutoSplit always rewrites both flags, so leaving it false switches congestion
            // splitting on even when the config had it off.
            if (DisableAutoSplit)
            {
                config.Split.Auto.DisableAutoSplit = true;
                config.Split.Auto.SplitOnCongestion = false;
            }
            else
            {
                config.Split.Auto.DisableAutoSplit = false;
                config.Split.Auto.SplitOnCongestion = true;
                // A congestion level of 0 means none was given; the configured level stays as it
                // was.
                if (CongestionLevel != 0)
                {
                    config.Split.Auto.CongestionLevel = CongestionLevel;
                }
            }

            // The advanced settings are overwritten without condition, so unset overrides write
            // false or 0.0 over whatever the config held.
            OverlayAdvancedConfig(config.AdvancedDefault);

            // A null OverwriteIfExisting means it was not specified, and the configured Overwrite
            // setting stays.
            if (OverwriteIfExisting != null)
            {
                config.Output.Overwrite = OverwriteIfExisting.Value;
            }
            // Unlike OverwriteIfExisting, this flag has no unset state, so it always overwrites
            // the configured value.
            config.Output.EnablePCFPerDrawing = this.PCFPerDrawing;
        }

        /// <summary>
        /// Every field here is copied unconditionally, so this object's defaults win over the
        /// existing config.
        /// </summary>
        private void OverlayAdvancedConfig(IsoAdvancedDefaultConfig config)
        {
            config.IgnoreIsoAnnotations = IgnoreIsoAnnotations;
            config.IgnoreBreakPointsInModel = IgnoreBreakPointsInModel;
            config.CreateDWF = CreateDWF;
            config.SplitOnPropertyChange = SplitOnPropertyChange;
            config.OffsetLocationX = OffsetLocationX;
            config.OffsetLocationY = OffsetLocationY;
            config.OffsetLocationZ = OffsetLocationZ;
            config.OffsetRotation = OffsetRotation;
        }
        private static void Overlay(ExportSettings overlay, Autodesk.ZenlaTro.Iso.Data.TableType type, IsoTableConfig config)
        {
            // A null override means no export change for this table type.
            if (overlay == null)
            {
                return;
            }
            // This is a lazy query over the live scheme list; each matching scheme's ExportToFile
            // is changed in place.
            var schemesOfType = config.TableSchemes.Where((TableScheme s) => s.TableType == type);
            foreach (var schemeOfType in schemesOfType)
            {
                var export = schemeOfType.ExportToFile;
                // Only the export flag and file type are changed; other export settings on the
                // scheme are kept.
                export.Export = overlay.Export;
                export.ExportFileType = overlay.ExportFileType;
            }
        }

        #endregion
        #region Overriden methods

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Only another IsoConfigOverrides can be equal; a null or other type gives false.
            IsoConfigOverrides overrides = obj as IsoConfigOverrides;
            if (overrides == null)
            {
                return false;
            }
            // Equality covers only the listed members; AppendToLogFile, the cloud and user
            // members, UnitType and ProjectFloder are left out, so objects differing only in those
            // compare equal.
            return (
                (
                    (
                        (
                            (
                                (
                                    ((Files == null) ? (overrides.Files == null) : Files.Equals(overrides.Files)) &&
                                    IgnoreIsoAnnotations == overrides.IgnoreIsoAnnotations &&
                                     ViewSchemeName == overrides.ViewSchemeName &&
                                     DisableAutoSplit == overrides.DisableAutoSplit &&
                                     StyleFolderURN == overrides.StyleFolderURN &&
                                     ProjectId == overrides.ProjectId &&
                                     IsoStyle == overrides.IsoStyle &&
                                     OutputDir == overrides.OutputDir &&
                                     IgnoreBreakPointsInModel == overrides.IgnoreBreakPointsInModel &&
                                     CreateDWF == overrides.CreateDWF &&
                                     SplitOnPropertyChange == overrides.SplitOnPropertyChange &&
                                     OffsetLocationX == overrides.OffsetLocationX &&
                                     OffsetLocationY == overrides.OffsetLocationY &&
                                     OffsetLocationZ == overrides.OffsetLocationZ &&
                                     OffsetRotation == overrides.OffsetRotation
                                ) &&
                                OverwriteIfExisting == overrides.OverwriteIfExisting &&
                                CongestionLevel == overrides.CongestionLevel &&
                                PlantProjectId == overrides.PlantProjectId &&
                                HostProjectId == overrides.HostProjectId &&
                                PCFPerDrawing == overrides.PCFPerDrawing &&
                                IsoCreationMode == overrides.IsoCreationMode
                            ) &&
                            ((BOM == null) ? (overrides.BOM == null) : BOM.Equals(overrides.BOM))
                        ) &&
                        ((CutPieceList == null) ? (overrides.CutPieceList == null) : CutPieceList.Equals(overrides.CutPieceList))
                    ) &&
                    ((WeldList == null) ? (overrides.WeldList == null) : WeldList.Equals(overrides.WeldList))
                ) &&
                ((SpoolList == null) ? (overrides.SpoolList == null) : SpoolList.Equals(overrides.SpoolList))
            );
        }

        /// <summary>
        /// Returns a hash code for this instance
        /// </summary>
        public override int GetHashCode()
        {
            // The hash comes from ToString, which formats only a subset of the members Equals
            // compares, so equal objects get equal hashes, while objects differing only elsewhere
            // share a hash.
            return this.ToString().GetHashCode();
        }

        /// <summary>
        /// Converts the value of this instance to a System.String.
        /// </summary>
        /// <returns>System.String</returns>
        public override string ToString()
        {
            // The arguments fill format slots {0} to {10} of the resource string in this order, so
            // reordering them changes the output text.
            return string.Format(Autodesk.ZenlaTro.Iso.Properties.Resources.ToStringIsoConfigOverrides, 
                                 ViewSchemeName, BOM, CutPieceList, WeldList, SpoolList, DisableAutoSplit, 
                                 CongestionLevel, OverwriteIfExisting, Files, IgnoreIsoAnnotations, 
                                 StyleFolderURN);
        }

        /// <summary>
        /// Does a deep copy
        /// </summary>
        public virtual IsoConfigOverrides Clone()
        {
            return new IsoConfigOverrides(this);
        }
        #endregion
    }
}
