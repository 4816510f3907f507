/*
 * Decides whether two IsoComponents match. Their Model objects must share OrigClassName or both be
 * Connectors. Then, under MoreFuzzy, their Ids must be equal; otherwise the endpoint counts must
 * match and each Model endpoint must have a tolerant IsEqualTo match among the other's endpoints.
 * Unless GeometricOnly is set, the same class and endpoint checks then run on Representation. Both
 * arguments, and their Model and Representation, must be non-null.
 */
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class FuzzyComponentComparer : IEqualityComparer<IsoComponent>
    {
        public static FuzzyComponentComparer Default { get; private set; }

        /// <summary>
        /// MoreFuzzy and GeometricOnly are static, so Default and every instance share them. Keep
        /// them unchanged while a hashed collection built with this comparer is in use, since they
        /// change both Equals and GetHashCode.
        /// </summary>
        public static bool MoreFuzzy { get; set; }

        public static bool GeometricOnly { get; set; }

        static FuzzyComponentComparer()
        {
            Default = new FuzzyComponentComparer();
        }

        public bool Equals(IsoComponent x, IsoComponent y)
        {
            var xModel = x.Model;
            var yModel = y.Model;

            if (xModel.OrigClassName != yModel.OrigClassName
                && !((xModel as Connector != null) && yModel as Connector != null))
                return false;

            if (MoreFuzzy)
                return x.Id == y.Id;

            var xModelEndpoints = xModel.GetEndPoints();
            var yModelEndpoints = yModel.GetEndPoints();

            if(xModelEndpoints.Count != yModelEndpoints.Count)
                return false;

            foreach(var kvp in xModelEndpoints)
            {
                if(!yModelEndpoints.Any(kvp2 => kvp2.Value.IsEqualTo(kvp.Value)))
                    return false;
            }

            // early out for run components
            if (GeometricOnly)
                return true;

            var xRepresentation = x.Representation;
            var yRepresentation = y.Representation;

            if (xRepresentation.OrigClassName != yRepresentation.OrigClassName
                && !((xRepresentation as Connector != null) && yRepresentation as Connector != null))
                return false;

            var xRepresentationEndpoints = xRepresentation.GetEndPoints();
            var yRepresentationEndpoints = yRepresentation.GetEndPoints();

            if (xRepresentationEndpoints.Count != yRepresentationEndpoints.Count)
                return false;

            foreach (var kvp in xRepresentationEndpoints)
            {
                if (!yRepresentationEndpoints.Any(kvp2 => kvp2.Value.IsEqualTo(kvp.Value)))
                    return false;
            }
            return true;
        }

        public int GetHashCode(IsoComponent obj)
        {
            // Only values that Equals requires to match exactly can feed the hash.
            if (MoreFuzzy)
                return obj.Id.GetHashCode();
            // Example: two pipes with 2 endpoints each share hash 2 and go on to Equals, while a
            // 3-endpoint tee hashes to 3 and is never compared with them.
            return obj.Model.GetEndPoints().Count;
        }
    }
}    
