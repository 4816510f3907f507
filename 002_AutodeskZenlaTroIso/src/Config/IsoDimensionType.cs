using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// A filter component used by a dimension type.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(DimensionAnchorPoint))]
    public class DimensionComponent : Core.IFilterDefinition
    {
        /// <summary>
        /// The name of a discipline by which this <code>DimensionComponent</code>
        /// instance is filtered.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Whether this <code>DimensionComponent</code> instance is enabled.
        /// </summary>
        [XmlAttribute]
        public bool Enabled { get; set; }

        /// <summary>
        /// This property holds the filter or connector class name depending on
        /// the parent context.
        /// </summary>
        [XmlAttribute]
        public string Filter { get; set; }

        /// <summary>
        /// Whether or not the filter type is global to all subclasses of objects
        /// or not.
        /// </summary>
        [XmlAttribute]
        public bool Global { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "Global" element was set.
        /// </summary>
        [XmlIgnore]
        public bool GlobalSpecified { get; set; }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">Filter definition that needs to be copied</param>
        public DimensionComponent(DimensionComponent obj)
        {
            this.Filter = obj.Filter;
            this.Enabled = obj.Enabled;
            this.Name = obj.Name;
            this.Global = obj.Global;
            this.GlobalSpecified = obj.GlobalSpecified;
        }

        /// <summary>
        /// Default constructor for this class that initializes
        /// <code>Enabled</code> and <code>Global</code>.
        /// </summary>
        public DimensionComponent()
        {
            // A new component is enabled by default, so it takes effect unless the XML sets
            // Enabled to false.
            this.Enabled = true;
            this.Global = false;
        }

        /// <summary>
        /// Clone operator for making a true copy of this object.
        /// </summary>
        /// <returns>
        /// A clone of this instance of <code>DimensionComponent</code>.
        /// </returns>
        public DimensionComponent Clone()
        {
            return new DimensionComponent(this);
        }
    }

    /// <summary>
    /// An anchor point of a dimension type.
    /// </summary>
    [Serializable]
    public class DimensionAnchorPoint : DimensionComponent
    {
        /// <summary>
        /// This property holds the setting regarding whether this instance is considered
        /// locating or non-locating.
        /// </summary>
        [XmlAttribute]
        public bool IsLocatingPoint { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "IsLocatingPoint" element was set.
        /// </summary>
        [XmlIgnore]
        public bool IsLocatingPointSpecified { get; set; }

        /// <summary>
        /// This property holds the <code>ConnectionType</code> by which the instance of
        /// <code>IPlacePoint</code> is filtered.
        /// </summary>
        [XmlAttribute]
        public string ConnectionType { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "ConnectionType" element was set.
        /// </summary>
        [XmlIgnore]
        public bool ConnectionTypeSpecified { get; set; }

        /// <summary>
        /// This property that holds a list of <code>EndPoint</code> objects.
        /// </summary>
        public List<EndPoint> EndPoints { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "EndPoints" element was set.
        /// </summary>
        [XmlIgnore]
        public bool EndPointsSpecified { get; set; }

        /// <summary>
        /// The default constructor for this class which initializes the following:
        /// <code>ConnectionType</code>, <code>IsLocatingPoint</code>
        /// and <code>EndPoints</code>.
        /// </summary>
        public DimensionAnchorPoint()
        {
            // EndPoints starts as an empty list so the copy constructor and callers can enumerate
            // it without a null check.
            this.EndPoints = new List<EndPoint>();
            this.IsLocatingPoint = false;
            this.ConnectionType = string.Empty;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">The object this instance should be copied from.</param>
        public DimensionAnchorPoint(DimensionAnchorPoint obj) : base((DimensionComponent)obj)
        {
            // This builds a new list holding the same EndPoint references, so the list is separate
            // but its items are shared with the source.
            this.EndPoints = new List<EndPoint>(obj.EndPoints.Select<EndPoint, EndPoint>((EndPoint e) => e));
            this.IsLocatingPoint = obj.IsLocatingPoint;
            this.ConnectionType = obj.ConnectionType;
            this.IsLocatingPointSpecified = obj.IsLocatingPointSpecified;
            this.ConnectionTypeSpecified = obj.ConnectionTypeSpecified;
            this.EndPointsSpecified = obj.EndPointsSpecified;
        }

        /// <summary>
        /// Clone operator for making a true copy of this object.
        /// </summary>
        /// <returns>
        /// A clone of this instance of <code>DimensionAnchorPoint</code>.
        /// </returns>
        public new DimensionAnchorPoint Clone()
        {
            return new DimensionAnchorPoint(this);
        }
    }

    /// <summary>
    /// An anchor point placed where a property changes.
    /// </summary>
    [Serializable]
    public class PropertyChangeAnchorPoint : DimensionComponent
    {
        /// <summary>
        /// This property holds the property that is to be checked for changes.
        /// </summary>
        [XmlAttribute]
        public string PropertyName { get; set; }

        /// <summary>
        /// The default constructor for this class that initializes the following:
        /// <code>PropertyName</code>.
        /// </summary>
        public PropertyChangeAnchorPoint()
        {
            // Enabled is true and Global false by default, since the base default constructor runs
            // first.
            this.PropertyName = string.Empty;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">The object this instance should be copied from.</param>
        public PropertyChangeAnchorPoint(PropertyChangeAnchorPoint obj) : base((DimensionComponent)obj)
        {
            this.PropertyName = obj.PropertyName;
        }

        /// <summary>
        /// Clone operator for making a true copy of this object.
        /// </summary>
        /// <returns>
        /// A clone of this instance of <code>PropertyChangeAnchorPoint</code>.
        /// </returns>
        public new PropertyChangeAnchorPoint Clone()
        {
            return new PropertyChangeAnchorPoint(this);
        }
    }

    /// <summary>
    /// This class represents a type of dimension described in the Iso Style. either standard or custom.
    /// </summary>
    [Serializable]
    public class IsoDimensionType
    {
        #region Public Properties

        /// <summary>
        /// The name of a discipline by which this <code>IsoDimensionType</code>
        /// instance is filtered.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// This property specifies whether branches are dimensioned.
        /// </summary>
        [XmlAttribute]
        public bool DimensionBranch { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "DimensionBranch" element was set.
        /// </summary>
        [XmlIgnore]
        public bool DimensionBranchSpecified { get; set; }

        /// <summary>
        /// This property specifies whether the space (pnpLocatingBranchSpace) is added when there are any in
        /// line fittings on branch.
        /// </summary>
        [XmlAttribute]
        public bool DimensionOnlyInlineFittingBranch { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "DimensionOnlyInlineFittingBranch" element was set.
        /// </summary>
        [XmlIgnore]
        public bool DimensionOnlyInlineFittingBranchSpecified { get; set; }

        /// <summary>
        /// This property specifies whether we should use branch as a reference point or
        /// anything except the main run.
        /// </summary>
        [XmlAttribute("UseBranchAsReferencePoint")]
        public bool UseBranchAsRefPoint { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "UseBranchAsReferencePoint" element was set.
        /// </summary>
        [XmlIgnore]
        public bool UseBranchAsRefPointSpecified { get; set; }

        /// <summary>
        /// Whether this <code>IsoDimensionType</code> instance is enabled.
        /// </summary>
        [XmlAttribute]
        public bool Enabled { get; set; }

        /// <summary>
        /// This property holds the stack order of dimensions of this type
        /// and its two manipulation points.
        /// </summary>
        [XmlAttribute]
        public int StackOrder { get; set; }

        /// <summary>
        /// This property specifies whether spaces cannot be returned parallel
        /// to the snapping point strings.
        /// </summary>
        [XmlAttribute]
        public bool Constrained { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "Constrained" element was set.
        /// </summary>
        [XmlIgnore]
        public bool ConstrainedSpecified { get; set; }

        /// <summary>
        /// Filters used to exclude dimensions of this type.
        /// </summary>
        [XmlArrayItem("Exclusion")]
        public List<DimensionComponent> Exclusions { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "Exclusions" element was set.
        /// </summary>
        [XmlIgnore]
        public bool ExclusionsSpecified { get; set; }

        /// <summary>
        /// List of anchor points to anchor the dimensions of this type.
        /// </summary>
        public List<PropertyChangeAnchorPoint> PropertyChangeAnchorPoints { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "PropertyChangeAnchorPoints" element was set.
        /// </summary>
        [XmlIgnore]
        public bool PropertyChangeAnchorPointsSpecified { get; set; }

        /// <summary>
        /// This property specifies whether we should show fitting to fitting gasket dimensions.
        /// </summary>
        [XmlAttribute]
        public bool FittingToFittingGasketDimension { get; set; }


        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "FittingToFittingGasketDimension" element was set.
        /// </summary>
        [XmlIgnore]
        public bool FittingToFittingGasketDimensionSpecified { get; set; }

        /// <summary>
        /// List of anchor points to anchor the dimensions of this type.
        /// </summary>
        [XmlArrayItem("AnchorPoint")]
        public List<DimensionAnchorPoint> AnchorPoints { get; set; }

        /// <summary>
        /// This property is set to true or false depending on whether the
        /// "AnchorPoints" element was set.
        /// </summary>
        [XmlIgnore]
        public bool AnchorPointsSpecified { get; set; }

        /// <summary>
        /// This property holds only those anchor points that have <code>
        /// Enabled</code> set to true and which is to be applied.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<DimensionAnchorPoint> AnchorPointsToApply
        {
            // This filters lazily, so Enabled changes made after the getter returns still show up
            // when the result is enumerated.
            get { return AnchorPoints.Where<DimensionAnchorPoint>((DimensionAnchorPoint a) => a.Enabled); }
        }

        /// <summary>
        /// This property holds only filters that have <code>
        /// Enabled</code> set to true and which is to be applied.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<DimensionComponent> ExclusionsToApply
        {
            // This throws if XML or a caller has set Exclusions to null.
            get { return Exclusions.Where<DimensionComponent>((DimensionComponent a) => a.Enabled); }
        }

        /// <summary>
        /// This property holds only anchor points that have <code>
        /// Enabled</code> set to true and which is to be applied.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<PropertyChangeAnchorPoint> PropertyChangeAnchorPointsToApply
        {
            get { return PropertyChangeAnchorPoints.Where<PropertyChangeAnchorPoint>((PropertyChangeAnchorPoint a) => a.Enabled); }
        }

        #endregion
        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public IsoDimensionType()
        {
            // A new dimension type is disabled and constrained, with stack order 1, until the XML
            // says otherwise.
            this.Name = string.Empty;
            this.Enabled = false;
            this.StackOrder = 1;
            this.Constrained = true;
            // The lists start empty so the copy constructor and the ToApply getters can enumerate
            // them without null checks.
            this.Exclusions = new List<DimensionComponent>();
            this.AnchorPoints = new List<DimensionAnchorPoint>();
            this.PropertyChangeAnchorPoints = new List<PropertyChangeAnchorPoint>();
            this.FittingToFittingGasketDimension = false;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">The object this instance should be copied from.</param>
        public IsoDimensionType(IsoDimensionType obj)
        {
            this.Name = obj.Name;
            this.Enabled = obj.Enabled;
            this.StackOrder = obj.StackOrder;
            this.Constrained = obj.Constrained;
            this.ConstrainedSpecified = obj.ConstrainedSpecified;
            this.DimensionBranch = obj.DimensionBranch;
            this.DimensionOnlyInlineFittingBranch = obj.DimensionOnlyInlineFittingBranch;
            this.UseBranchAsRefPoint = obj.UseBranchAsRefPoint;
            this.FittingToFittingGasketDimension = obj.FittingToFittingGasketDimension;
            this.FittingToFittingGasketDimensionSpecified = obj.FittingToFittingGasketDimensionSpecified;

            // A DimensionAnchorPoint held in Exclusions is cloned as one, keeping its anchor-point data.
            this.Exclusions = new List<DimensionComponent>(obj.Exclusions.Select<DimensionComponent, DimensionComponent>(
                                                                (DimensionComponent r) => r is DimensionAnchorPoint ? ((DimensionAnchorPoint)r).Clone() : r.Clone()));
            this.ExclusionsSpecified = obj.ExclusionsSpecified;

            // The new Clone on DimensionAnchorPoint is used here because the lambda's parameter is
            // typed DimensionAnchorPoint.
            this.AnchorPoints = new List<DimensionAnchorPoint>(obj.AnchorPoints.Select<DimensionAnchorPoint, DimensionAnchorPoint>(
                                                                    (DimensionAnchorPoint p) => p.Clone()));

            this.PropertyChangeAnchorPoints = new List<PropertyChangeAnchorPoint>(obj.PropertyChangeAnchorPoints.Select<PropertyChangeAnchorPoint, PropertyChangeAnchorPoint>(
                                                                (PropertyChangeAnchorPoint p) => p.Clone()));
            this.PropertyChangeAnchorPointsSpecified = obj.PropertyChangeAnchorPointsSpecified;

            this.DimensionBranchSpecified = obj.DimensionBranchSpecified;
            this.DimensionOnlyInlineFittingBranchSpecified = obj.DimensionOnlyInlineFittingBranchSpecified;
            this.UseBranchAsRefPointSpecified = obj.UseBranchAsRefPointSpecified;
            this.AnchorPointsSpecified = obj.AnchorPointsSpecified;
        }

        #endregion
        /// <summary>
        /// Clone operator for making a true copy of this object.
        /// </summary>
        /// <returns>
        /// A clone of this instance of <code>IsoDimensionType</code>.
        /// </returns>
        public IsoDimensionType Clone()
        {
            return new IsoDimensionType(this);
        }

        /// <summary>
        /// Determines whether this type of dimension is non-locating or not.
        /// Checking the points which are locating or added in order to know there is 
        /// more than one point which is locating or not.
        /// </summary>
        /// <returns>
        /// A boolean indicating whether this is non-locating (false) or locating (true).
        /// </returns>
        public bool IsLocatingType()
        {
            // The type is locating if any anchor point is locating or any property-change anchor
            // point exists, whether enabled or not. For example, 0 locating points and 1
            // property-change point give 1 > 0, so it is locating.
            return (this.AnchorPoints.Count<DimensionAnchorPoint>((DimensionAnchorPoint a) => a.IsLocatingPoint) + this.PropertyChangeAnchorPoints.Count > 0);
        }
    }
}
