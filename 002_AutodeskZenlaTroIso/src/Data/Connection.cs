using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Provides a specialized marker class for connection relations.
    /// </summary>
    /// <remarks>
    /// Use this class to instruct users of your graphs to use connections instead of relations when traversing
    /// the graph.
    /// </remarks>
    public class Connection<T> : Relation<T> where T : IsoComponent 
    {
        #region Public constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Autodesk.ZenlaTro.Iso.Data.Connection{T}"/> class.
        /// </summary>
        /// <param name="source">Source vertex.</param>
        /// <param name="target">Target vertex.</param>
        /// <param name="sourcePointName">Name of the source connection point.</param>
        /// <param name="targetPointName">Name of the target connection point.</param>
        /// <param name="reltype">The relationship</param>
        public Connection(T source, T target,
            string sourcePointName, string targetPointName, RelationType reltype)
            : base(source, target, reltype)
        {
            // Both names are required because GetSourcePoint and GetTargetPoint look points up by
            // name.
            if (string.IsNullOrEmpty(sourcePointName))
            {
                throw new ArgumentNullException("sourcePointName", "The source connection point name cannot be empty or null.");
            }
            if (string.IsNullOrEmpty(targetPointName))
            {
                throw new ArgumentNullException("targetPointName", "The target connection point name cannot be empty or null.");
            }

            this.SourcePointName = sourcePointName;
            this.TargetPointName = targetPointName;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="Autodesk.ZenlaTro.Iso.Data.Connection{T}"/> class.
        /// </summary>
        /// <param name="obj">The Connection object.</param>
        public Connection(Connection<T> obj) : base(obj.Source, obj.Target, obj.Type)
        {
            this.SourcePointName = obj.SourcePointName;
            this.TargetPointName = obj.TargetPointName;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the source connection point name.
        /// </summary>
        /// <value>The source connection point name.</value>
        public string SourcePointName { get; set; }

        /// <summary>
        /// Gets the target connection point name.
        /// </summary>
        /// <value>The target connection point name.</value>
        public string TargetPointName { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Determines whether the specified connection point name is valid.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <param name="component">The component.</param>
        /// <returns><c>true</c> if valid; otherwise <c>false</c>.</returns>
        public static bool IsConnectionPointValid(string name, ModelType type, IsoComponent component)
        {
            if (component == null)
            {
                throw new ArgumentNullException();
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException();
            }
            // Valid only if some connection point of the given model type has exactly this name,
            // compared case-sensitively.
            IEnumerable<IsoPoint3d> points = component[type].ConnectionPoints;

            IEnumerable<IsoPoint3d> t = points.Where(delegate(IsoPoint3d p)
            {
                return p.Name == name;
            });

            return t.Count() != 0;
        }

        /// <summary>
        /// Determines whether the specified connection point name is valid.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="component">The component.</param>
        /// <returns><c>true</c> if valid; otherwise <c>false</c>.</returns>
        public static bool IsConnectionPointValid(string name, IsoComponent component)
        {
            // The name must exist in both the geometric and the representation model.
            return IsConnectionPointValid(name, ModelType.Geometric, component) &&
                IsConnectionPointValid(name, ModelType.Representation, component);
        }
        /// <summary>
        /// Gets the source point.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The source connection point.</returns>
        public IsoPoint3d? GetSourcePoint(ModelType type)
        {
            if (Source == null)
            {
                throw new InvalidOperationException();
            }
            // First throws InvalidOperationException if no point has SourcePointName.
            return Source[type].ConnectionPoints.First(delegate(IsoPoint3d p)
            {
                return p.Name == this.SourcePointName;
            });
        }

        /// <summary>
        /// Gets the target point.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The target connection point.</returns>
        public IsoPoint3d? GetTargetPoint(ModelType type)
        {
            if (Target == null)
            {
                throw new InvalidOperationException();
            }
            // First throws InvalidOperationException if no point has TargetPointName.
            return Target[type].ConnectionPoints.First(delegate(IsoPoint3d p)
            {
                return p.Name == this.TargetPointName;
            });
        }

        /// <summary>
        /// Implement the Clone method.
        /// </summary>
        /// <returns>The clone object.</returns>
        public override Relation<T> Clone()
        {
            return new Connection<T>(this);
        }

        #endregion
    }
}
