/*
 * Describes a property breaker annotation scheme serialized under the XML root
 * PropertyBreakerScheme. It adds a filter, a field and default annotation, leader and style tag
 * names to the base annotation scheme. The default constructor turns EnableMultiple on and sets
 * WordWrapLimit to -1. Clone overrides the base Clone to return this type through the copy
 * constructor, which copies the base part first and then this type's own fields.
 */
using System;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [Serializable]
    [XmlRoot("PropertyBreakerScheme")]
    public class IsoPropBreakerAnnoScheme : IsoAnnoScheme, IFilterDefinition
    {
        [XmlAttribute]
        public string Filter { get; set; }
        [XmlAttribute]
        public string Field { get; set; }
        [XmlAttribute]
        public string DefaultAnnotationStyle { get; set; }
        [XmlAttribute]
        public string DefaultLeaderStyle { get; set; }
        [XmlAttribute]
        public string DefaultStyleTag { get; set; }
        [XmlAttribute]
        public int WordWrapLimit { get; set; }
        [XmlAttribute]
        public bool EnableMultiple { get; set; }



        public IsoPropBreakerAnnoScheme()
            : base()
        {
            this.EnableMultiple = true;
            this.WordWrapLimit = -1;
        }
        public IsoPropBreakerAnnoScheme(IsoPropBreakerAnnoScheme obj)
            : base(obj)
        {
            if (obj == null)
                throw new ArgumentNullException();

            Filter = obj.Filter;
            Field = obj.Field;
            WordWrapLimit = obj.WordWrapLimit;
            EnableMultiple = obj.EnableMultiple;

            this.DefaultAnnotationStyle = obj.DefaultAnnotationStyle;
            this.DefaultStyleTag = obj.DefaultStyleTag;
            this.DefaultLeaderStyle = obj.DefaultLeaderStyle;
        }

        public override IsoAnnoScheme Clone()
        {
            return new IsoPropBreakerAnnoScheme(this);
        }

    }
}
