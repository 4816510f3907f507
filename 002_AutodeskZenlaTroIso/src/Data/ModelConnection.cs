/*
 * Connection relation between two models. It passes source, target and relation type to
 * ModelRelation and keeps no other state, and Clone copies those three values, so the clone refers
 * to the same source and target models.
 */
using System;

namespace Autodesk.ZenlaTro.Iso.Data
{
    ///<summary>
    /// Class ModelConnection
    ///</summary>
    ///<typeparam name="T"></typeparam>
    public class ModelConnection<T> : ModelRelation<T> where T : IsoModel
    {
        #region constructor

        public ModelConnection(T source, T target,
            ModelRelationType reltype)
            : base(source, target, reltype)
        {
        }

        public ModelConnection(ModelConnection<T> obj) : base(obj.Source, obj.Target, obj.Type)
        {
        }
        #endregion

        #region public methods

        ///<summary>
        /// Implement the Clone method.
        ///</summary>
        ///<returns>The clone object.</returns>
        public override ModelRelation<T> Clone()
        {
            return new ModelConnection<T>(this);
        }

        #endregion
    }
}
