using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Core advanced config class, it will hold the basic settings for
    /// the default theme
    /// </summary>
    [System.Serializable()]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable")]
    public class IsoAdvancedDefaultConfig
    {
        /// <summary>
        /// Required for de-serialization as it creates an instance first
        /// and then de-serializes from a file
        /// </summary>
        public IsoAdvancedDefaultConfig()
        {
            BreakAttributes = new Collection<string>();
            CreateDWF = false;
            OverwriteExisting = false;
            RevisionNumber = "";
            CreatePCF = true;
            // A new instance writes PCF but not DWF and never overwrites. Congestion starts at
            // 50.0, and the unset export flags and offsets default to false and zero.
            SplittingCongestion = 50.0;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">The object to copy</param>
        public IsoAdvancedDefaultConfig(IsoAdvancedDefaultConfig obj)
        {
            if (obj == null)
                throw new ArgumentNullException();
            // copy individual members
            BreakAttributes = new Collection<string>();
            foreach (string item in obj.BreakAttributes)
            {
                BreakAttributes.Add(item);
            }
            CreateDWF = obj.CreateDWF;
            CreatePCF = obj.CreatePCF;
            ExportBOM = obj.ExportBOM;
            ExportCutPiece = obj.ExportCutPiece;
            ExportSpool = obj.ExportSpool;
            ExportWeld = obj.ExportWeld;
            IgnoreBreakPointsInModel = obj.IgnoreBreakPointsInModel;
            IgnoreIsoAnnotations = obj.IgnoreIsoAnnotations;
            ForceOntoOneSheet = obj.ForceOntoOneSheet;
            SplitOnPropertyChange = obj.SplitOnPropertyChange;
            SplittingCongestion = obj.SplittingCongestion;
            ExportFormat = obj.ExportFormat;
            OffsetLocationX = obj.OffsetLocationX;
            OffsetLocationY = obj.OffsetLocationY;
            OffsetLocationZ = obj.OffsetLocationZ;
            OffsetRotation = obj.OffsetRotation;
            RevisionNumber = obj.RevisionNumber;
            IssueDWGs = obj.IssueDWGs;
            OverwriteExisting = obj.OverwriteExisting;
        }

        /// <summary>
        /// Create the PCF flag
        /// </summary>
        [XmlAttribute]
        public bool CreatePCF { get; set; }
        /// <summary>
        /// Export the BOM flag
        /// </summary>
        [XmlAttribute]
        public bool ExportBOM { get; set; }
        /// <summary>
        /// Export cut pieces flag
        /// </summary>
        [XmlAttribute]
        public bool ExportCutPiece { get; set; }
        /// <summary>
        /// Export spools flag
        /// </summary>
        [XmlAttribute]
        public bool ExportSpool { get; set; }
        /// <summary>
        /// Export Weld info flag
        /// </summary>
        [XmlAttribute]
        public bool ExportWeld { get; set; }
        /// <summary>
        /// Ignore Break points in model
        /// </summary>
        [XmlAttribute]
        public bool IgnoreBreakPointsInModel { get; set; }
        /// <summary>
        /// Ignore ISO Annotations on DWG
        /// </summary>
        [XmlAttribute]
        public bool IgnoreIsoAnnotations { get; set; }
        /// <summary>
        /// Force the entire model onto one sheet
        /// </summary>
        [XmlAttribute]
        public bool ForceOntoOneSheet { get; set; }
        /// <summary>
        /// Split isos on property change
        /// </summary>
        [XmlAttribute]
        public bool SplitOnPropertyChange { get; set; }
        /// <summary>
        /// The break attribute to start new isos
        /// </summary>
        [XmlArrayItem("BreakAttributes")]
        public Collection<string> BreakAttributes { get; set; }
        /// <summary>
        /// The split height flag.
        /// </summary>
        [XmlAttribute]
        public double SplittingCongestion { get; set; }
        /// <summary>
        /// The generation format to save the draft iso
        /// </summary>
        [XmlAttribute]
        public int ExportFormat { get; set; }
     
        /// <summary>
        /// The X location offset to place the draft iso from original model
        /// </summary>
        [XmlAttribute]
        public double OffsetLocationX { get; set; }
        /// <summary>
        /// The Y location offset to place the draft iso from original model
        /// </summary>
        [XmlAttribute]
        public double OffsetLocationY { get; set; }
        /// <summary>
        /// The Z location offset to place the draft iso from original model
        /// </summary>
        [XmlAttribute]
        public double OffsetLocationZ { get; set; }
        /// <summary>
        /// The Zaxis rotational offset for the draft iso in degrees
        /// </summary>
        [XmlAttribute]
        public double OffsetRotation { get; set; }
        /// <summary>
        /// The revision number
        /// </summary>
        [XmlAttribute]
        public string RevisionNumber { get; set; }
        /// <summary>
        /// Issue DWGs flag
        /// </summary>
        [XmlAttribute]
        public bool IssueDWGs { get; set; }
        /// <summary>
        /// Overwrite exisiting DWGs flag
        /// </summary>
        [XmlAttribute]
        public bool OverwriteExisting { get; set; }
        /// <summary>
        /// The create ISO DWF flag
        /// </summary>
        [XmlAttribute]
        public bool CreateDWF { get; set; }


        /// <summary>
        /// Clone virtual function that performs cloning as well as children cloning
        /// as specified in the class using it
        /// </summary>
        /// <returns></returns>
        public virtual IsoAdvancedDefaultConfig Clone()
        {
            // Derived configs are expected to override this so that their own members get copied
            // too.
            return new IsoAdvancedDefaultConfig(this);
        }
        /// <summary>
        /// Merge function
        /// </summary>
        /// <param name="overlay">The overlay object to merge with</param>
        public void Merge(IsoAdvancedDefaultConfig overlay)
        {
            // A null overlay is rejected. The only other effect is that BreakAttributes is reset
            // to an empty list, and none of the overlay's values are taken over.
            if (overlay == null)
            { throw new ArgumentNullException(); }
            BreakAttributes = new Collection<string>();
        }
    }
}
