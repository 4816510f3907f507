/*
 * Holds a component annotation scheme that is read from and written to XML: a filter string, a
 * list of field names and a placement. Clone and the subclasses make copies through the copy
 * constructor. The XmlInclude attributes let the serializer handle the map, pulled-pipe and
 * end-connection subclasses wherever this type is expected.
 */
namespace Autodesk.ZenlaTro.Iso.Config
{
  using Autodesk.ZenlaTro.Iso.Core;
  using Autodesk.ZenlaTro.Iso.Data;
  using log4net;
  using System;
  using System.Collections.ObjectModel;
  using System.Xml.Serialization;

  [Serializable]
  [XmlRoot("ComponentScheme")]
  [XmlInclude(typeof(IsoMapAnnoScheme))]
  [XmlInclude(typeof(IsoPulledPipeAnnoScheme))]
  [XmlInclude(typeof(IsoAnnoEndConnectionScheme))]
  public class IsoCompAnnoScheme : IsoAnnoScheme, IFilterDefinition
  {
    public IsoCompAnnoScheme()
    {
      _fields = new Collection<String>();
      // Along is the default placement, but PlacementSpecified stays false, so the XML serializer
      // leaves Placement out on write until the flag is set.
      Placement = Placement.Along;
    }

    public IsoCompAnnoScheme(IsoCompAnnoScheme obj)
      : base(obj)
    {
      if (obj == null)
        throw new ArgumentNullException();

      Filter = obj.Filter;

      // The copied names go into a new list, so adding to or removing from the clone's fields
      // leaves the source's list unchanged.
      _fields = new Collection<String>();

      foreach (String f in obj.Fields)
        _fields.Add(f);

      Placement = obj.Placement;
      PlacementSpecified = obj.PlacementSpecified;
    }

    #region IFilterDefinition Members

    /// <summary>
    /// Filters the requirements to be able to assign value to the properties
    /// </summary>

    [XmlAttribute]
    public String Filter { get; set; }

    /// <summary>
    /// The fields of the annotation
    /// </summary>

    [XmlAttribute]
    public Collection<String> Fields
    {
      get { return _fields; }
      set { _fields = value; }
    }

    #endregion

    #region IsoAnnoScheme Member

    [XmlAttribute]
    public Placement Placement { get; set; }

    [XmlIgnore]
    public bool PlacementSpecified { get; set; }

    /// <summary>
    /// Clones the annotation scheme object
    /// </summary>
    /// <returns></returns>

    public override IsoAnnoScheme Clone()
    {
      return new IsoCompAnnoScheme(this);
    }
    #endregion

    private Collection<String> _fields;
  }
}
