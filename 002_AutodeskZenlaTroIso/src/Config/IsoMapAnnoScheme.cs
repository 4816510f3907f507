/*
 * Extends the component scheme with a field map list that is serialized as FieldMap elements and
 * is copied entry by entry when cloned.
 */
namespace Autodesk.ZenlaTro.Iso.Config
{
  using Autodesk.ZenlaTro.Iso.Data;
  using System;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Xml.Serialization;

  [Serializable]
  [XmlRoot("MapScheme")]
  public class IsoMapAnnoScheme : IsoCompAnnoScheme
  {
    /// <summary>
    /// The base default constructor also runs, so the field names start empty and the placement
    /// starts as Along.
    /// </summary>
    public IsoMapAnnoScheme()
    {
      _fieldMap = new Collection<IsoAnnotationField>();
    }

    [XmlArray("FieldMap")]
    [XmlArrayItem("Field", typeof(IsoAnnotationField))]
    public Collection<IsoAnnotationField> FieldMap { get { return _fieldMap; } }

    public IsoMapAnnoScheme(IsoMapAnnoScheme obj)
      : base(obj)
    {
      if (obj == null)
        throw new ArgumentNullException();

      Filter = obj.Filter;

      _fieldMap = new Collection<IsoAnnotationField>();

      // Each entry goes through the IsoAnnotationField copy constructor, so the clone holds its
      // own new field objects.
      foreach (IsoAnnotationField field in obj.FieldMap.Select(s => new IsoAnnotationField(s)))
        _fieldMap.Add(field);
    }

    #region IsoAnnoScheme Member

    public override IsoAnnoScheme Clone()
    {
      return new IsoMapAnnoScheme(this);
    }
    #endregion

    private Collection<IsoAnnotationField> _fieldMap;
  }
}
