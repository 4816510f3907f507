/*
 * Accumulates placement statistics for one branch, identified by its start and end points: total
 * severity, the number of annotations counted and conflict counts by kind. Annotations are fed in
 * one at a time through the internal Add overloads, or whole records are merged through the public
 * one. CombinedBranchStats pairs two lists of records by matching endpoints and merges each pair,
 * so two search attempts can be compared branch by branch, most severe first.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Helper class to record statistics about branches and match them between
    /// final results for comparing different search attempts.
    /// </summary>
    public class WSBranchStats : IEquatable<WSBranchStats>, IEquatable<Tuple<Point3d, Point3d>>
    {
        public WSBranchStats(Point3d start, Point3d end)
        {
            Start = start;
            End = end;
        }

        public double MeanSeverity
        {
            get
            {
                // No annotations gives 0 instead of dividing by zero; e.g. CombinedSeverity 7 over
                // 2 annotations gives 3.5, the cast keeping the fraction.
                if (AnnotationsPlaced > 0)
                {
                    return (double)CombinedSeverity / AnnotationsPlaced;
                }
                return 0;
            }
        }

        internal void Add(WSAnnotationDataCache data)
        {
            if (data == null) { return; }
            CombinedSeverity += data.Severity;
            AnnotationsPlaced++;
            // Severity and count are added even without intersection data, so an annotation can be
            // counted with zero conflicts.
            if (data.FailedData.intersections != null)
            {
                ComponentConflicts += data.FailedData.intersections.Components;
                AnnotationConflicts += data.FailedData.intersections.Annotations;
                MainLineConflicts += data.FailedData.intersections.Mainlines;
                LeaderConflicts += data.FailedData.intersections.Leaders;
                ExtensionLineConflicts += data.FailedData.intersections.Extlines;
            }
        }

        internal void Add(WSIntersections inters, int severity)
        {
            // Unlike the cache overload, a null argument here skips the severity and count as
            // well.
            if (inters == null) { return; }
            CombinedSeverity += severity;
            AnnotationsPlaced++;
            ComponentConflicts += inters.Components;
            AnnotationConflicts += inters.Annotations;
            MainLineConflicts += inters.Mainlines;
            LeaderConflicts += inters.Leaders;
            ExtensionLineConflicts += inters.Extlines;
        }

        public void Add(WSBranchStats other)
        {
            // Merges counters only; Start and End are left as they are.
            CombinedSeverity += other.CombinedSeverity;
            AnnotationsPlaced += other.AnnotationsPlaced;
            ComponentConflicts += other.ComponentConflicts;
            AnnotationConflicts += other.AnnotationConflicts;
            MainLineConflicts += other.MainLineConflicts;
            LeaderConflicts += other.LeaderConflicts;
            ExtensionLineConflicts += other.ExtensionLineConflicts;
        }

        public override int GetHashCode()
        {
            // Only Start is hashed, which stays consistent with the equality below since equal
            // records share Start.
            return Start.GetHashCode();
        }

        bool IEquatable<WSBranchStats>.Equals(WSBranchStats other)
        {
            return (Start == other.Start && End == other.End);
        }

        bool IEquatable<Tuple<Point3d, Point3d>>.Equals(Tuple<Point3d, Point3d> other)
        {
            return (Start == other.Item1 && End == other.Item2);
        }

        public static List<WSBranchStats> CombinedBranchStats(List<WSBranchStats> stats1, List<WSBranchStats> stats2)
        {
            List<WSBranchStats> combined_stats = new List<WSBranchStats>();
            foreach (WSBranchStats branch_stats1 in stats1)
            {
                foreach (WSBranchStats branch_stats2 in stats2)
                {
                    // Only branches found in both lists survive: each stats1 entry merges with its
                    // first endpoint match in stats2, and unmatched entries are dropped.
                    if (branch_stats1.Start == branch_stats2.Start && branch_stats1.End == branch_stats2.End)
                    {
                        WSBranchStats combined = new WSBranchStats(branch_stats1.Start, branch_stats1.End);
                        combined.Add(branch_stats1);
                        combined.Add(branch_stats2);
                        combined_stats.Add(combined);
                        break;
                    }
                }
            }
            // Highest CombinedSeverity first.
            combined_stats.Sort((a, b) => (b.CombinedSeverity - a.CombinedSeverity));
            return combined_stats;
        }

        public Point3d Start;
        public Point3d End;
        public int CombinedSeverity;
        public int AnnotationsPlaced;
        public int MainLineConflicts;
        public int LeaderConflicts;
        public int AnnotationConflicts;
        public int ComponentConflicts;
        public int ExtensionLineConflicts;
    }
}
