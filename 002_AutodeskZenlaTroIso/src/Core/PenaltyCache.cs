using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Penalty results keyed by annotation ID.
    /// </summary>
    public class PenaltyCache : Dictionary<long, IntersectEvaluateResults>
    {
        public PenaltyCache()
        { }
    }

    /// <summary>
    /// Holds the shared cache of penalty results per annotation.
    /// </summary>
    public class PenaltyCacheSingleton
    {
        private PenaltyCache m_penalty_cache;

        /// <summary>
        /// Constructor.
        /// </summary>
        private PenaltyCacheSingleton()
        {
            // The instance always holds a cache, so lookups never see null.
            Clear();
        }

        /// <summary>
        /// Resets the cached penalty results
        /// </summary>
        public void Clear()
        {
            m_penalty_cache = new PenaltyCache();
        }

        /// <summary>
        /// Reports only whether an entry exists; an entry may hold a null result.
        /// </summary>
        public bool Contains(long annotationId)
        {
            return m_penalty_cache.ContainsKey(annotationId);
        }

        public bool Get(long annotationId, out IntersectEvaluateResults results)
        {
            results = null;

            if (m_penalty_cache.TryGetValue(annotationId, out results))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies this annotation's entry into the given cache; false and no change if it has none.
        /// </summary>
        public bool Fill(long annotationId, PenaltyCache penalty_cache)
        {
            IntersectEvaluateResults results = null;

            if (m_penalty_cache.TryGetValue(annotationId, out results))
            {
                penalty_cache[annotationId] = results;

                return true;
            }

            return false;
        }


        /// <summary>
        /// copies the cached results of the annotation's contributors into the given cache
        /// </summary>
        /// <param name="annotationId">annotation ID whose contributors are copied</param>
        /// <param name="penalty_cache">cache to fill</param>
        public bool FillContributors(long annotationId, PenaltyCache penalty_cache)
        {
            bool filled = false;
            IntersectEvaluateResults results = null;

            if (m_penalty_cache.TryGetValue(annotationId, out results) && results != null)
            {
                foreach (long contributor_id in results.Contributors)
                {
                    filled |= Fill(contributor_id, penalty_cache);
                }
            }

            return filled;
        }

        /// <summary>
        /// Adds or replaces the penalty results of an annotation.
        /// </summary>
        /// <param name="annotationId">annotation ID</param>
        /// <param name="entry">penalty results</param>
        public void Add(long annotationId, IntersectEvaluateResults entry)
        {
            // Overwrites any existing entry for the same ID.
            m_penalty_cache[annotationId] = entry;
        }

        /// <summary>
        /// removes annotation from dictionary
        /// </summary>
        /// <param name="annotationId">annotation ID of removed annotation</param>
        public void Remove(long annotationId)
        {
            if (m_penalty_cache.ContainsKey(annotationId))
            {
                m_penalty_cache.Remove(annotationId);
            }
        }

        /// <summary>
        /// removes the contributors of the annotation from dictionary
        /// </summary>
        /// <param name="annotationId">annotation ID whose contributors are removed</param>
        public void RemoveContributors(long annotationId)
        {
            IntersectEvaluateResults results = null;

            if (m_penalty_cache.TryGetValue(annotationId, out results) && results != null)
            {
                foreach (long contributor_id in results.Contributors)
                {
                    Remove(contributor_id);
                }
            }
        }


        /// <summary>
        /// Singleton instance 
        /// </summary>
        public static PenaltyCacheSingleton Instance = new PenaltyCacheSingleton();
    }
}
