/*
 * Describes an annotation scheme for a group of components: the component names, a field, mate
 * options and two lists of formats, all mapped to XML attributes and arrays. Clone goes through
 * the copy constructor, which builds new lists so the copy can be edited without touching the
 * source.
 */
namespace Autodesk.ZenlaTro.Iso.Config
{
  using Autodesk.ZenlaTro.Iso.Data;
  using System;
  using System.Collections.ObjectModel;
  using System.Xml.Serialization;

  [Serializable]
  [XmlRoot("GroupScheme")]
  public class IsoGroupAnnoScheme : IsoAnnoScheme
  {
    public IsoGroupAnnoScheme()
    {
      _comps = new Collection<String>();
      // No mate is included by default and all three lists start empty, so a scheme read from XML
      // with no content still has non-null collections.
      IncludeMate = false;
      _formats = new Collection<IsoAnnoFormat>();
      _gformats = new Collection<IsoGroupFormat>();
    }

    public IsoGroupAnnoScheme(IsoGroupAnnoScheme obj)
      : base(obj)
    {
      if (obj == null)
        throw new ArgumentNullException();

      _comps = new Collection<String>();

      foreach (String comp in obj.Components)
        _comps.Add(comp);

      _formats = new Collection<IsoAnnoFormat>();
      // Each format is cloned rather than shared, so editing a format on the copy does not alter
      // the source. Component names are strings and are copied as they are.
      foreach (IsoAnnoFormat f in obj.Formats)
        _formats.Add(f.Clone());

      _gformats = new Collection<IsoGroupFormat>();
      foreach (IsoGroupFormat f in obj.GroupFormats)
        _gformats.Add(f.Clone());

      Field = obj.Field;
      IncludeMate = obj.IncludeMate;
      MateComponent = obj.MateComponent;
      MateAnnoStyle = obj.MateAnnoStyle;
      MateTag = obj.MateTag;
      MultipleBlocks = obj.MultipleBlocks;
    }

    #region Properties

    [XmlAttribute]
    public Collection<String> Components { get { return _comps; } }
    [XmlAttribute]
    public String Field { get; set; }
    [XmlAttribute]
    public Boolean IncludeMate { get; set; }
    [XmlAttribute]
    public String MateComponent { get; set; }
    /// <summary>
    /// This property has no setter, so the XML serializer adds the items it reads to the list
    /// created by the constructor.
    /// </summary>
    [XmlArray("Formats")]
    [XmlArrayItem("Format", typeof(IsoAnnoFormat))]
    public Collection<IsoAnnoFormat> Formats { get { return _formats; } }
    [XmlArray("GroupFormats")]
    [XmlArrayItem("GroupFormat", typeof(IsoGroupFormat))]
    public Collection<IsoGroupFormat> GroupFormats { get { return _gformats; } }
    [XmlAttribute]
    public String MateTag { get; set; }
    [XmlAttribute]
    public String MateAnnoStyle { get; set; }
    [XmlAttribute]
    public bool MultipleBlocks { get; set; }
    #endregion

    #region IsoAnnoScheme
    public override IsoAnnoScheme Clone()
    {
      return new IsoGroupAnnoScheme(this);
    }
    #endregion

    private Collection<String> _comps;
    private Collection<IsoAnnoFormat> _formats;
    private Collection<IsoGroupFormat> _gformats;
  }
}
