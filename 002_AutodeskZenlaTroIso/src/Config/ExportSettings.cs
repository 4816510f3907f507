using System;
using System.Xml.Serialization;

using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
    /// Isometrics Export Settings.
    /// </summary>
	[Serializable]
    public class ExportSettings {
        #region Properties
        /// <summary>
        /// Export output.
        /// </summary>
        [XmlAttribute]
        public bool Export {
            get;
            set;
        }

        /// <summary>
        /// Format of the exported output.
        /// </summary>
        [XmlAttribute]
        public ExportFileType ExportFileType {
            get;
            set;
        }

        /// <summary>
        /// Force export even when there is no data.
        /// </summary>
        [XmlAttribute]
        public bool ForceExportOnEmptyData {
            get;
            set;
        }

        /// <summary>
        /// Prefix and suffix for file naming.
        /// </summary>
        public IsoSimpleFileNaming ExportFileNaming {
            get;
            set;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ExportSettings() {
            // Export is off by default. With Export off, the type and naming below are only stored
            // settings.
            Export = false;
            ExportFileType = ExportFileType.CSV;
            ForceExportOnEmptyData = false;
            ExportFileNaming = new IsoSimpleFileNaming();
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ExportSettings(ExportSettings obj) {
            this.Export = obj.Export;
            this.ExportFileType = obj.ExportFileType;
            this.ForceExportOnEmptyData = obj.ForceExportOnEmptyData;
            if (obj.ExportFileNaming != null) this.ExportFileNaming = obj.ExportFileNaming.Clone();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// true if the specified object is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals(object obj) {
            // Any non-ExportSettings, including null, compares unequal.
            ExportSettings iObj = obj as ExportSettings;
            if (iObj == null){
                return false;
            }
            // Naming compares by Prefix and Suffix values, not by reference.
            return this.Export == iObj.Export && this.ExportFileType == iObj.ExportFileType && ForceExportOnEmptyData == iObj.ForceExportOnEmptyData && ExportFileNaming.Equals(iObj.ExportFileNaming);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode() {
            // The hash is derived from the formatted text. It therefore covers the same four
            // values as Equals, naming included through its ToString.
            return this.ToString().GetHashCode();
        }

        /// <summary>
        /// The layout comes from the resource string, which takes Export, type, force flag and
        /// naming as arguments 0 to 3.
        /// </summary>
        public override string ToString() {
            return string.Format(Resources.ToStringIsoExportSettings,
                this.Export, this.ExportFileType,this.ForceExportOnEmptyData, this.ExportFileNaming);
        }

        /// <summary>
        /// Clones IsoExportSettings.
        /// </summary>
        public virtual ExportSettings Clone() {
            return new ExportSettings(this);
        }
        #endregion
    }

    /// <summary>
    /// Simple filename setting.
    /// </summary>
	[Serializable]
    public class IsoSimpleFileNaming {
        #region Properties
        /// <summary>
        /// Prefix
        /// </summary>
        [XmlAttribute]
        public string Prefix {
            get;
            set;
        } 

        /// <summary>
        /// Suffix
        /// </summary>
        [XmlAttribute]
        public string Suffix {
            get;
            set;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public IsoSimpleFileNaming() {
            // Empty rather than null, so file names can be built by concatenation without null
            // checks.
            Prefix = string.Empty;
            Suffix = string.Empty;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public IsoSimpleFileNaming(IsoSimpleFileNaming obj) {
            Prefix = obj.Prefix;
            Suffix = obj.Suffix;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// true if the specified object is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals(object obj) {
            IsoSimpleFileNaming iObj = obj as IsoSimpleFileNaming;
            if (iObj == null) { return false; }
            // Ordinal, case-sensitive string comparison. Two nulls are equal.
            return this.Prefix == iObj.Prefix && this.Suffix == iObj.Suffix;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode() {
            // Consistent with Equals: equal Prefix and Suffix give equal text and so equal hashes.
            return this.ToString().GetHashCode();
        }

        public override string ToString() {
            return string.Format(Resources.ToStringIsoSimpleFileNaming,
                this.Prefix, this.Suffix);
        }

        /// <summary>
        /// Clones IsoSimpleFileNaming.
        /// </summary>
        public virtual IsoSimpleFileNaming Clone() {
            return new IsoSimpleFileNaming(this);
        }
        #endregion
    }
}
