using System;
using System.Xml.Serialization;
using QuikGraph;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Same as Relation, but tagged with ModelRelationType.
    /// </summary>
    public class ModelRelation<T> : TaggedEdge<T, ModelRelationType>
    {
        /// <summary>
        /// Gets or sets the relation type
        /// </summary>
        public ModelRelationType Type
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
        public ModelRelation(T source, T target, ModelRelationType reltype) : base(source, target, reltype)
        {
        }
        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="obj"></param>
        public ModelRelation(ModelRelation<T> obj) : base(obj.Source, obj.Target, obj.Tag)
        {
        }

        /// <summary>
        /// create a copy of this relation
        /// </summary>
        /// <returns></returns>
        public virtual ModelRelation<T> Clone()
        {
            // The copy is shallow: source and target are shared, not cloned.
            return new ModelRelation<T>(this);
        }
    }
}
