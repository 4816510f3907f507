using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Data;
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using QuikGraph;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Interface for factories that create <see cref="Component"/> objects.
    /// </summary>
    /// <typeparam name="T">Type to accept as source material</typeparam>
    public interface IComponentFactory<T>
    {
        /// <summary>
        /// Create a <see cref="Component"/> out of the source object.
        /// </summary>
        /// <param name="input">Source object</param>
        /// <returns>Component out of the source object</returns>
        Component CreateComponent( T input );
    }

    /// <summary>
    /// Interface for component graph operations
    /// </summary>
    public interface IComponentGraph<T>
    {
        /// <summary>
        /// Returns an unordered list of components in the graph.
        /// </summary>
        IEnumerable<T> Components { get; }
        
        /// <summary>
        /// Returns an unordered list of relations in the graph.
        /// </summary>
        IEnumerable<Relation<T>> Relations { get; }
        
        #region Add / Remove / Containment checks for Components (Vertexes) and Relations (Edges)
        
        /// <summary>
        /// Add and Remove report through their bool result whether the graph changed; the Range
        /// variants return a count.
        /// </summary>
        bool Add(T component);
        int AddRange(IEnumerable<T> components);
        bool Remove(T component);
        bool Contains(T component);

        /// <summary>
        /// The overload with point names also records which named end points the relation joins.
        /// </summary>
        bool Relate(RelationType type, T source, T target);
        bool Relate(RelationType type, T source, T target, string sourcePointName, string targetPointName);
        bool Unrelate(RelationType type, T source, T target);

        bool AddRelation(Relation<T> relation);
        bool RemoveRelation(Relation<T> relation);
        int AddRelationRange(IEnumerable<Relation<T>> relations);
        
        #endregion

        #region Find operations

        IEnumerable<T> Find(RelationType type);
        IEnumerable<T> FindRelated( RelationType type, T component );
        IEnumerable<T> FindRelatedTo(RelationType type, T component);
        IEnumerable<T> FindRelatedFrom(RelationType type, T component);
        /// <summary>
        /// Returns both directions in one call, with relatedTo and relatedFrom as outputs.
        /// </summary>
        bool Find(RelationType type, T component, out IEnumerable<T> relatedTo, out IEnumerable<T> relatedFrom);

        IEnumerable<Relation<T>> FindRelations(RelationType type);
        IEnumerable<Relation<T>> FindRelations( RelationType type, T component );
        IEnumerable<Relation<T>> FindRelations( T source, T target );
        IEnumerable<Relation<T>> FindRelations( RelationType type, T x, T y );

        IEnumerable<Relation<T>> ToRelations( RelationType type, T component);
        IEnumerable<Relation<T>> FromRelations(RelationType type, T component);

        #endregion

        #region Utility

        int RelationCount( RelationType type );
        bool HasToRelations(RelationType type, T component);
        bool HasFromRelations(RelationType type, T component);
        
        /// <summary>
        /// Exposes a QuickGraph bidirectional view that holds only the relations of the given type.
        /// </summary>
        IBidirectionalGraph<T, Relation<T>> GetGraph(RelationType type);

        #endregion
    }
}
