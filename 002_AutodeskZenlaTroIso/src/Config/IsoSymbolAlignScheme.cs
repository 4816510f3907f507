using System;
using System.Xml.Serialization;

using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
    /// This class specifies the scheme for Symbol Alignment
    /// </summary>
    public class IsoSymbolAlignScheme : IFilterDefinition, INamedItem {
        #region properties
        [XmlAttribute]
        public String Name {
            get;
            set;
        }

        [XmlAttribute]
        public String Filter {
            get;
            set;
        }

        /// <summary>
        /// False by default, since the default constructor sets nothing.
        /// </summary>
        [XmlAttribute]
        public bool FlatToView {
            get;
            set;
        }
        #endregion

        #region constructors
        /// <summary>
        /// Default Constructor
        /// </summary>
        public IsoSymbolAlignScheme() {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="obj"></param>
        public IsoSymbolAlignScheme(IsoSymbolAlignScheme obj) {
            this.Name = obj.Name;
            this.Filter = obj.Filter;
            this.FlatToView = obj.FlatToView;
        }
        #endregion
        #region methods
        /// <summary>
        /// Clones IsoSymbolAlignScheme
        /// </summary>
		/// <returns> Cloned copy of the IsoSymbolAlignScheme object</returns>
        public IsoSymbolAlignScheme Clone() {
            return new IsoSymbolAlignScheme(this);
        }
        #endregion
    }
}
