using System;
using System.Text;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.ObjectModel;

using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
    /// An area definition
    /// </summary>
    public class IsoTitleBlockArea {
        #region fields
        private Double[] _origin;
        #endregion

        #region properties
        /// <summary>
        /// The intended use of this area
        /// </summary>
        [XmlAttribute]
        public AreaType AreaType {
            get;
            set;
        }

        /// <summary>
        /// The coordinates of the area origin
        /// </summary>
        [XmlAttribute]
        public Double[] Origin {
            // Returns a copy, so callers cannot change the stored coordinates through the returned
            // array.
            get {
                if (this._origin == null) {
                    return null;
                }
                return (double[])this._origin.Clone();
            }
            set {
                // Stores the given array without copying it. Later changes to that array show
                // through here.
                this._origin = value;
            }
        }

        /// <summary>
        /// Width
        /// </summary>
        [XmlAttribute]
        public double Width {
            get;
            set;
        }

        /// <summary>
        /// Height
        /// </summary>
        [XmlAttribute]
        public double Height {
            get;
            set;
        }
        #endregion
        
        #region constructors
        /// <summary>
		/// Default Constructor
        /// </summary>
        public IsoTitleBlockArea() {
            this.AreaType = AreaType.Draw;
            // A two-element array, that is the 2D point (0, 0).
            this.Origin = new double[2];
            this.Width = 10;
            this.Height = 10;
        }

        /// <summary>
		/// Copy Constructor
        /// </summary>
		/// <param name="obj"></param>
        public IsoTitleBlockArea(IsoTitleBlockArea obj) {
            if (obj == null) { throw new ArgumentNullException(); }
            this.AreaType = obj.AreaType;
            // Goes through the getter, so the copy owns its own origin array.
            this.Origin = obj.Origin;
            this.Width = obj.Width;
            this.Height = obj.Height;
        }
        #endregion

        #region methods
        /// <summary>
		/// Clones IsoTitleBlockArea
        /// </summary>
        public virtual IsoTitleBlockArea Clone() {
            return new IsoTitleBlockArea(this);
        }

        /// <summary>
        /// Compare an object to this instance
        /// </summary>
		/// <param name="obj"></param>
        public virtual bool Equals(IsoTitleBlockArea obj) {
			var item = obj as IsoTitleBlockArea;
			if (obj == null || item == null) { return false; }
            var itemOrigin = item.Origin;
            var origin = this.Origin;
            bool sameOrigin = itemOrigin == null ? origin == null : origin != null && itemOrigin.SequenceEqual(origin);
            return item.AreaType == this.AreaType && sameOrigin && Util.FuzzyEqual(item.Width, this.Width) && Util.FuzzyEqual(item.Height, this.Height);
        }

        /// <summary>
        /// Gets a hash code
        /// </summary>
        /// <seealso cref="System.Object.GetHashCode"/>
        public override int GetHashCode() {
            var sb = new StringBuilder();
            sb.Append(this.AreaType);
            // Appending an array adds its type name, not its values, so the origin does not change
            // the hash.
            sb.Append(this.Origin);
            sb.Append(this.Width);
            sb.Append(this.Height);
            return sb.ToString().GetHashCode();
        }
        #endregion
    }
    
    /// <summary>
    /// This class introduces the title block areas info.
    /// </summary>
    public class IsoTitleBlockAreas {
        #region properties
        /// <summary>
        /// Gets the drawing areas. 
        /// </summary>
        [XmlArrayItem("DrawingArea")]
        public Collection<IsoTitleBlockArea> DrawingAreas {
            get {
                return this._drawingareas;
            }
        }

        /// <summary>
        /// Gets the table areas.
        /// </summary>
        [XmlArrayItem("TableArea")]
        public Collection<IsoTitleBlockArea> TableAreas {
            get {
                return this._tableareas;
            }
        }

        Collection<IsoTitleBlockArea> _drawingareas;
        Collection<IsoTitleBlockArea> _tableareas;
        #endregion

        #region constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public IsoTitleBlockAreas() {
            this._drawingareas = new Collection<IsoTitleBlockArea>();
            this._tableareas = new Collection<IsoTitleBlockArea>();
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public IsoTitleBlockAreas(IsoTitleBlockAreas obj) {
            if (obj == null) { 
                throw new ArgumentNullException();
            }
            // New lists, but they hold the same area objects as the source. Editing an area
            // changes both owners.
            this._drawingareas = new Collection<IsoTitleBlockArea>(obj.DrawingAreas);
            this._tableareas = new Collection<IsoTitleBlockArea>(obj.TableAreas);
        }
        #endregion

        #region methods

        /// <summary>
        /// Clones IsoTitleBlockAreas
        /// </summary>
        public virtual IsoTitleBlockAreas Clone() {
            return new IsoTitleBlockAreas(this);
        }

        /// <summary>
        /// Gets default area.
        /// </summary>
        public static Point2dCollection GetNoConstraintsDrawingAreaRectangle() {
            // Returns an empty collection; an empty result means no constraint.
            Point2dCollection area = new Point2dCollection();
            return area;
        }

        /// <summary>
        /// Gets default area.
        /// </summary>
        public static Point2dCollection GetDrawingAreaPolygon() {
            // Returns an empty polygon every time.
            Point2dCollection area = new Point2dCollection();
            return area;
        }

        #endregion
    }

}
