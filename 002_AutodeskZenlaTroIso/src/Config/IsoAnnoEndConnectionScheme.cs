/*
 * Declares the end-connection annotation scheme, which adds nothing to its base scheme except a
 * clone that builds a new instance of its own type through the copy constructor, serialized under
 * the XML root EndConnectionScheme.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// IsoAnnoEndConnectionScheme Class - inherits from IsoCompAnnoScheme Class
    /// </summary>
    [System.Serializable()]
    [XmlRoot("EndConnectionScheme")]
    public class IsoAnnoEndConnectionScheme : IsoCompAnnoScheme
    {
        public IsoAnnoEndConnectionScheme()
        {
        }
        public IsoAnnoEndConnectionScheme(IsoAnnoEndConnectionScheme anno)
            : base(anno)
        {
        }
        public override IsoAnnoScheme Clone()
        {
            return new IsoAnnoEndConnectionScheme(this);
        }
    }
}
