using System;
using System.Xml.Serialization;
using QuikGraph;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Typed graph edge whose Type is the QuickGraph tag.
    /// </summary>
    public class Relation<T> : TaggedEdge<T, RelationType>
    {
        /// <summary>
        /// Gets or sets the relation type
        /// </summary>
        public RelationType Type
        {
            get { return base.Tag; }
            set { base.Tag = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="reltype"></param>
        public Relation(T source, T target, RelationType reltype) : base(source, target, reltype)
        {
        }
        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="obj"></param>
        public Relation(Relation<T> obj) : base(obj.Source,obj.Target,obj.Tag)
        {
        }

        /// <summary>
        /// create a copy of this relation
        /// </summary>
        /// <returns></returns>
        public virtual Relation<T> Clone()
        {
            // The copy is shallow: source and target are shared, not cloned.
            return new Relation<T>(this);
        }
    }
}
