/*
 * Describes a data list for XML serialization. An abstract base carries the name, row filter and
 * index, and XmlInclude registers two concrete forms that the serializer can create. The general
 * form is a single table with columns, labels, precisions and a sort, and the composite form holds
 * several general tables as groups. Tables gives callers one view over both forms.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [XmlInclude(typeof(IsoGeneralDataListConfig))]
    [XmlInclude(typeof(IsoCompositeDataListConfig))]
    public abstract class IsoDataListConfig
    {
        #region Properties
        [XmlAttribute]
        public string Name { get; set; }

        public RowFilter RowFilter { get; set; }

        public IsoIndexConfig Index { get; set; }

        [XmlIgnore]
        public bool IndexSpecified { get; set; }

        [XmlAttribute]
        public bool AllowDuplicates { get; set; }

        [XmlIgnore]
        public bool AllowDuplicatesSpecified { get; set; }

        [XmlAttribute]
        public bool IgnoreThemes { get; set; }

        [XmlIgnore]
        public bool IgnoreThemesSpecified { get; set; }

        /// <summary>
        /// Not serialized; each subclass derives it from its own data.
        /// </summary>
        [XmlIgnore]
        public abstract IEnumerable<IsoGeneralDataListConfig> Tables { get; }
        #endregion

        #region Construction
        /// <summary>
        /// Runs before each subclass constructor, so a subclass can replace these defaults; the
        /// composite form keeps the empty row filter.
        /// </summary>
        protected IsoDataListConfig()
        {
            RowFilter = new RowFilter(string.Empty);
            Name = "Materials";
            Index = new IsoIndexConfig();
        }
        #endregion
    }

    public class IsoGeneralDataListConfig : IsoDataListConfig
    {
        private Collection<IsoDataColumn> _columns;

        [XmlAttribute]
        public string Delimiter { get; set; }

        [XmlIgnore]
        public bool DelimiterSpecified { get; set; }

        [XmlIgnore]
        public string DispName { get; set; }

        [XmlArrayItem("Label")]
        public Collection<IsoLabel> Labels { get; set; }

        [XmlIgnore]
        public bool LabelsSpecified { get; set; }

        /// <summary>
        /// Get-only, so XmlSerializer adds columns to the instance the constructor creates. Labels
        /// and Precisions have setters and stay null until they are set.
        /// </summary>
        [XmlArrayItem("Column")]
        public Collection<IsoDataColumn> Columns
        {
            get { return _columns; }
        }

        [XmlIgnore]
        public bool ColumnsSpecified { get; set; }

        [XmlArrayItem("Precision")]
        public Collection<IsoPrecision> Precisions { get; set; }

        public IsoDataSort Sort { get; set; }

        [XmlIgnore]
        public bool SortSpecified { get; set; }

        [XmlAttribute]
        public bool UseAlternateUnitsStyle { get; set; }

        [XmlIgnore]
        public bool UseAlternateUnitsStyleSpecified { get; set; }

        [XmlIgnore]
        public override IEnumerable<IsoGeneralDataListConfig> Tables
        {
            // A one-element array holding this instance, so a general list counts as exactly one
            // table.
            get { return new[] {this}; }
        }

        /// <summary>
        /// The base constructor has already run, and the empty filter it set is replaced below.
        /// General tables therefore filter on Existing = false unless the XML supplies another
        /// RowFilter.
        /// </summary>
        public IsoGeneralDataListConfig()
            : base()
        {
            Delimiter = " ";
            _columns = new Collection<IsoDataColumn>();
            Sort = new IsoDataSort(string.Empty);

            //
            // Make "Existing = FALSE" the default filter for all tables.
            // If this filter interferes with the output, then the "complication(s)"
            // should be identified and handled on a case by case basis.
            //
            RowFilter = new RowFilter("Existing = false");
        }
    }

    public class IsoCompositeDataListConfig : IsoDataListConfig
    {
        private Collection<IsoGeneralDataListConfig> _groups;

        [XmlArrayItem("Group")]
        public Collection<IsoGeneralDataListConfig> Groups
        {
            get { return _groups; }
        }

        [XmlIgnore]
        public override IEnumerable<IsoGeneralDataListConfig> Tables
        {
            // Returns the live Groups collection, so later changes to Groups show through Tables;
            // a composite with no groups yields no tables.
            get { return Groups; }
        }

        public IsoCompositeDataListConfig()
            : base()
        {
            _groups = new Collection<IsoGeneralDataListConfig>();
        }
    }
}
