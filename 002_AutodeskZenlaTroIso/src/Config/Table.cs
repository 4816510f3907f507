using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Object representing a table scheme
    /// </summary>
    [Serializable]
    public class TableScheme
    {
        /// <summary>
        /// The type of table represented by this scheme
        /// </summary>
        [XmlAttribute]
        public TableType TableType { get; set; }

        /// <summary>
        /// The name of this table type
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The name of the template to use
        /// </summary>
        [XmlAttribute]
        public string TemplateName { get; set; }

        /// <summary>
        /// Stored and serialized as given, defaulting to empty.
        /// </summary>
        [XmlAttribute]
        public string TableLayoutName { get; set; }

        /// <summary>
        /// The direction the table will push from it's upper left hand corner
        /// </summary>
        [XmlIgnore]
        public TableDirection TableDirection { get; set; }

        /// <summary>
        /// Where the table should start drawing from
        /// </summary>
        [XmlIgnore]
        public double[] StartPoint { get; set; }

        /// <summary>
        /// Where the table should start inserting the block
        /// </summary>
        [XmlIgnore]
        public double[] TableStartPoint { get; set; }

        /// <summary>
        /// Whether to include the title in the table
        /// </summary>
        [XmlAttribute]
        public bool TitleVisible { get; set; }
        /// <summary>
        /// Whether to include the header in the table
        /// </summary>
        [XmlAttribute]
        public bool HeaderVisible { get; set; }

        /// <summary>
        /// The maximum height of the table (must include the title/header
        /// </summary>
        [XmlIgnore]
        public double MaxHeight { get; set; }
        /// <summary>
        /// The vertical spacing between adjacent rows
        /// </summary>
        [XmlAttribute]
        public double InternalSpacing { get; set; }
        /// <summary>
        /// When false, InternalSpacing is omitted from the XML output.
        /// </summary>
        [XmlIgnore]
        public bool InternalSpacingSpecified { get; set; }

        /// <summary>
        /// The vertical spacing between adjacent rows
        /// </summary>
        [XmlAttribute]
        public double Spacing { get; set; }
        [XmlIgnore]
        public bool SpacingSpecified { get; set; }

        /// <summary>
        /// The name of the table segment to append to this one, ignored if
        /// the table is at the end of the chain
        /// </summary>
        [XmlAttribute]
        public string CombinationName { get; set; }
        [XmlIgnore]
        public bool CombinationNameSpecified { get; set; }

        /// <summary>
        /// Both collections are exposed read-only so XmlSerializer fills the existing instances,
        /// which must already exist when deserializing.
        /// </summary>
        private Collection<IsoColumnMapping> _columnMappings;
        private Collection<IsoTableTemplate> _templates;

        /// <summary>
        /// Serialized as a child element. It is never null after either constructor.
        /// </summary>
        public AutoColumnWidth AutoWidth { get; set; }
        [XmlIgnore]
        public bool AutoWidthSpecified { get; set; }

        public IsoTableGrouping Grouping { get; set; }
        [XmlIgnore]
        public bool GroupingSpecified { get; set; }

        /// <summary>
        /// The column mappings for this table type
        /// </summary>
        [XmlArray, XmlArrayItem("ColumnMapping")]
        public Collection<IsoColumnMapping> ColumnMappings
        {
            get { return _columnMappings; }
        }
        [XmlIgnore]
        public bool ColumnMappingsSpecified { get; set; }

        /// <summary>
        /// The templates to use for this table type
        /// </summary>
        [XmlArray, XmlArrayItem("Template")]
        public Collection<IsoTableTemplate> Templates
        {
            get { return _templates; }
        }
        [XmlIgnore]
        public bool TemplatesSpecified { get; set; }


        public ExportSettings ExportToFile { get; set; }
        [XmlIgnore]
        public bool ExportToFileSpecified { get; set; }

        /// <summary>
        /// Defaults describe a BOM table drawn downward from the origin with title and header shown
        /// and a maximum height of 100.
        /// </summary>
        public TableScheme()
        {
            this.TableType = TableType.BOM;
            this.Name = "BOM";
            this.TemplateName = string.Empty;
            this.TableLayoutName = string.Empty;
            this.TableDirection = TableDirection.Down;
            this.StartPoint = new double[2];
            this.TableStartPoint = new double[2];
            this.TitleVisible = true;
            this.HeaderVisible = true;
            this.MaxHeight = 100;
            this.InternalSpacing = 0;
            this.Spacing = 0;
            this.CombinationName = string.Empty;
            this.AutoWidth = new AutoColumnWidth();
            this.Grouping = new IsoTableGrouping();

            this._columnMappings = new Collection<IsoColumnMapping>();
            this._templates = new Collection<IsoTableTemplate>();
            this.ExportToFile = new ExportSettings();
        }
        /// <summary>
        /// Collections and child settings are cloned, but StartPoint and TableStartPoint arrays are
        /// shared with the source, so changing an element changes both.
        /// </summary>
        public TableScheme(TableScheme ts)
        {
            this.AutoWidth = ts.AutoWidth.Clone();
            this.AutoWidthSpecified = ts.AutoWidthSpecified;
            this._columnMappings = new Collection<IsoColumnMapping>(ts.ColumnMappings.Select(cm => cm.Clone()).ToList());
            this.ColumnMappingsSpecified = ts.ColumnMappingsSpecified;
            this.CombinationName = ts.CombinationName;
            this.CombinationNameSpecified = ts.CombinationNameSpecified;
            this._templates = new Collection<IsoTableTemplate>(ts.Templates.Select(t => t.Clone()).ToList());
            this.TemplatesSpecified = ts.TemplatesSpecified;
            this.ExportToFile = ts.ExportToFile.Clone();
            this.ExportToFileSpecified = ts.ExportToFileSpecified;
            this.Grouping = ts.Grouping.Clone();
            this.GroupingSpecified = ts.GroupingSpecified;
            this.HeaderVisible = ts.HeaderVisible;
            this.InternalSpacing = ts.InternalSpacing;
            this.InternalSpacingSpecified = ts.InternalSpacingSpecified;
            this.MaxHeight = ts.MaxHeight;
            this.Name = ts.Name;
            this.Spacing = ts.Spacing;
            this.SpacingSpecified = ts.SpacingSpecified;
            this.StartPoint = ts.StartPoint;
            this.TableDirection = ts.TableDirection;
            this.TableLayoutName = ts.TableLayoutName;
            this.TableStartPoint = ts.TableStartPoint;
            this.TableType = ts.TableType;
            this.TemplateName = ts.TemplateName;
            this.TitleVisible = ts.TitleVisible;
        }

        public TableScheme Clone()
        {
            return new TableScheme(this);
        }
        


    }

    /// <summary>
    /// Object representing a Column Mapping
    /// This is a mapping to an ITable automation column,
    /// this is all used in the automation code
    /// </summary>
    [Serializable]
    public class IsoColumnMapping
    {
        /// <summary>
        /// The name of the column
        /// </summary>
        [XmlAttribute]
        public string HeaderName { get; set; }
        [XmlAttribute]
        public string HeaderRefName { get; set; }
        [XmlIgnore]
        public bool HeaderRefNameSpecified { get; set; }

        /// <summary>
        /// The default label to give the column of index
        /// </summary>
        [XmlAttribute]
        public string Label { get; set; }

        /// <summary>
        /// Empty strings, not null, so comparisons and output need no null checks.
        /// </summary>
        public IsoColumnMapping()
        {
            this.HeaderName = string.Empty;
            this.HeaderRefName = string.Empty;
            this.Label = string.Empty;
        }
        /// <summary>
        /// Copies the Specified flag so that a cloned mapping serializes HeaderRefName the same
        /// way.
        /// </summary>
        public IsoColumnMapping(IsoColumnMapping cm)
        {
            this.HeaderName = cm.HeaderName;
            this.HeaderRefName = cm.HeaderRefName;
            this.HeaderRefNameSpecified = cm.HeaderRefNameSpecified;
            this.Label = cm.Label;
        }
        public IsoColumnMapping Clone()
        {
            return new IsoColumnMapping(this);
        }
    }


    /// <summary>
    /// Object representing table templates
    /// Templates are basically a chain of column schemes
    /// </summary>
    [Serializable]
    public class IsoTableTemplate
    {
        /// <summary>
        /// The name of this template
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The layout option to use with this template
        /// </summary>
        [XmlAttribute]
        public LayoutOption LayoutOption { get; set; }

        /// <summary>
        /// The columns comprising this template
        /// </summary>
        [XmlArray, XmlArrayItem("ColumnScheme")]
        public Collection<IsoColumnScheme> ColumnSchemes
        {
            get { return _columns; }
        }
        private Collection<IsoColumnScheme> _columns;

        /// <summary>
        /// The column collection is created here because its property has no setter for the
        /// serializer.
        /// </summary>
        public IsoTableTemplate()
        {
            this.Name = string.Empty;
            this.LayoutOption = LayoutOption.Simple;
            _columns = new Collection<IsoColumnScheme>();
        }
        public IsoTableTemplate(IsoTableTemplate tt)
        {
            this.Name = tt.Name;
            // Each column scheme is cloned, so templates copied from a shared scheme can be edited
            // independently.
            _columns = new Collection<IsoColumnScheme>(tt.ColumnSchemes.Select(cs => cs.Clone()).ToList());
            this.LayoutOption = tt.LayoutOption;
        }
        public IsoTableTemplate Clone()
        {
            return new IsoTableTemplate(this);
        }
    }
    /// <summary>
    /// Object representing a column specification
    /// </summary>
    [Serializable]
    public class IsoColumnGroup
    {

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Name defaults to empty instead of null.
        /// </summary>
        public IsoColumnGroup()
        {
            this.Name = string.Empty;
        }
        public IsoColumnGroup(IsoColumnGroup cg)
        {
            this.Name = cg.Name;
        }
        public IsoColumnGroup Clone()
        {
            return new IsoColumnGroup(this);
        }
    }
}
