/*
 * Splits the components of a piping graph into those downstream of, upstream of and level with one
 * chosen pipe. The constructor runs one QuikGraph depth-first search. Its event handlers store
 * each DFS tree as a map from child to tree edge and keep the unused non-tree edges. When a
 * non-tree edge closes a loop through the pipe, they fill Current with that loop, starting at the
 * pipe. Without such a loop, the pipe's tree is split around the pipe, and trees linked to it only
 * by cross edges are added to whichever side they touch. ResetContainers later re-splits a loop
 * around two of its members, reusing the stored trees and cross edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuikGraph;
using QuikGraph.Algorithms.ConnectedComponents;
using QuikGraph.Algorithms.Search;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class PipeResizeAlgorithm
    {
        #region private Fields
        /// <summary>
        /// The component whose neighbours are being classified; the constructor checks that its
        /// Representation is a Pipe and that it is a vertex of the graph.
        /// </summary>
        private IsoComponent pipe;
        /// <summary>
        /// One map per DFS tree, in finishing order, from each reached vertex to the tree edge that
        /// reached it. A tree's root is not a key unless the tree is a single vertex, which maps to
        /// a self relation.
        /// </summary>
        private List<Dictionary<IsoComponent, Relation<IsoComponent>>> trees;
        /// <summary>
        /// Non-tree edges that did not close a loop inside the pipe's tree; later matched against
        /// the trees to place other trees on a side.
        /// </summary>
        private List<Relation<IsoComponent>> crossedges;
        /// <summary>
        /// The map for the DFS tree currently being built; it is copied into trees and cleared when
        /// its root finishes.
        /// </summary>
        private Dictionary<IsoComponent, Relation<IsoComponent>> temp;
        /// <summary>
        /// Index in trees of the tree holding the pipe, or -1 if none. While that tree is still
        /// being built it equals trees.Count, which is how the edge handlers tell they are inside
        /// it.
        /// </summary>
        private int tree = -1;
        /// <summary>
        /// DFS root of the tree in progress; its path is treated as empty because it is not a key
        /// of temp.
        /// </summary>
        private IsoComponent root; 
        #endregion

        #region public Properties
        public List<IsoComponent> UpStream { get; private set; }
        public List<IsoComponent> DownStream { get; private set; }
        /// <summary>
        /// Holds just the pipe when there is no loop, or the loop's vertices in loop order starting
        /// at the pipe.
        /// </summary>
        public List<IsoComponent> Current { get; private set; }
        /// <summary>
        /// Set by the first back, forward or cross edge found to close a loop through the pipe; the
        /// handlers skip loop checks once it is set.
        /// </summary>
        public bool IsWithinLoop { get; private set; } 
        #endregion

        public PipeResizeAlgorithm(IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> g, IsoComponent comp)
        {
            // Both the graph and the component are required; either being null throws before any
            // search runs.
            if (g == null || comp == null)
            {
                throw new ArgumentNullException();
            }

            // Only a Pipe component that is actually a vertex of g can be split around.
            if (!(comp.Representation is Pipe) || !g.Vertices.Contains(comp))
            {
                throw new ArgumentException();
            }

            pipe = comp;

            crossedges = new List<Relation<IsoComponent>>();
            trees = new List<Dictionary<IsoComponent, Relation<IsoComponent>>>();
            temp = new Dictionary<IsoComponent, Relation<IsoComponent>>();
            UpStream = new List<IsoComponent>();
            DownStream = new List<IsoComponent>();
            Current = new List<IsoComponent>();

            IsWithinLoop = false;

            // The handlers share the fields above, so they must all be attached before Compute.
            // Compute roots a new tree at each still-unvisited vertex, calling StartVertex, then
            // edge events, then FinishVertex for that root.
            var dfs = new DepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>>(g);
            dfs.BackEdge += BackEdge;
            dfs.TreeEdge += TreeEdge;
            dfs.ForwardOrCrossEdge += ForwardOrCrossEdge;
            dfs.StartVertex += StartVertex;
            dfs.FinishVertex += FinishVertex;
            dfs.Compute(); // go through the graph nodes

            // Guards against the pipe never being tied to a stored tree; the lists then stay
            // empty.
            if (tree < 0 || tree >= trees.Count) { return; }

            // In the loop case only Current is filled here; the sides are split later by
            // ResetContainers.
            if (!IsWithinLoop)
            {

                // Example: if tree edges r→a, a→p, p→b and r→c (p the pipe) are read in that
                // order, the root r and a go to DownStream, p to Current, b to UpStream (parent p
                // is not downstream), and c to DownStream (parent r is).
                var thetree = trees[tree];
                foreach (var kvp in thetree)
                {
                    // The root is never a key, so it is taken from the first entry's edge source
                    // and placed before any key.
                    if (kvp.Key == thetree.First().Key)
                    {
                        if (kvp.Value.Source != pipe)
                        {
                            DownStream.Add(kvp.Value.Source);
                        }
                        else if (kvp.Value.Source == pipe)
                        {
                            Current.Add(kvp.Value.Source);
                        }

                        // A single-vertex tree's only entry is its root, already placed above, so
                        // adding the key again would duplicate it.
                        if (thetree.Count == 1 && kvp.Key == kvp.Value.Source)
                        {
                            continue;
                        }
                    }

                    // Keys read before the pipe are downstream. After it, a key stays downstream
                    // only if its parent is already downstream; otherwise it is treated as part of
                    // the pipe's side and goes upstream.
                    if (kvp.Key != pipe && Current.Count == 0)
                    {
                        DownStream.Add(kvp.Key);
                    }
                    else if (kvp.Key == pipe)
                    {
                        Current.Add(kvp.Key);
                    }
                    else if (Current.Count > 0)
                    {
                        if (DownStream.Contains(kvp.Value.Source))
                        {
                            DownStream.Add(kvp.Key);
                        }
                        else
                        {
                            UpStream.Add(kvp.Key);
                        }
                    }
                }

                // now for cross edges
                var copy = new List<Relation<IsoComponent>>(crossedges);
                // A copy is passed so the stored cross edges stay intact for a later
                // ResetContainers call.
                ProcessCrossEdges(copy, copy.Count);
            }
        }

        /// <summary>
        /// Places whole other trees on a side through cross edges: an edge with one end already
        /// downstream pulls the tree holding its other end into DownStream, and likewise for
        /// UpStream or Current into UpStream. Each pass removes the edges it could place, and the
        /// rest are retried on the next pass. So a chain of trees, each reached only through the
        /// previous one, is placed within count passes.
        /// </summary>
        private void ProcessCrossEdges(List<Relation<IsoComponent>> ces, int count)
        {
            // Stops when no passes remain or every edge has been placed.
            if (count == 0 || ces.Count == 0) { return; }

            // Starts as a full copy and loses each handled edge, so it ends up holding only the
            // edges for the next pass.
            var toRemove = new List<Relation<IsoComponent>>(ces);
            foreach (var ce in ces)
            {
                bool removeIt = false;
                // The first branch matching either end wins, so an edge with ends on both sides is
                // only used downstream.
                if (DownStream.Contains(ce.Source))
                {
                    Dictionary<IsoComponent, Relation<IsoComponent>> match = null;
                    foreach (var tree in trees)
                    {
                        // Here the loop variable tree shadows the field; this.tree is the index of
                        // the pipe's own tree, which is skipped.
                        if (tree == trees[this.tree])
                        {
                            continue;
                        }
                        if (tree.ContainsKey(ce.Target))
                        {
                            match = tree;
                            break;
                        }
                    }

                    // A tree already placed through an earlier cross edge is not added again.
                    if (match != null && !DownStream.Contains(match.First().Key) && !UpStream.Contains(match.First().Key))
                    {
                        // The other tree's root is added only when it is not also a key, which is
                        // the single-vertex case where the root maps to itself. Without this check
                        // the root would be added twice.
                        if (match.Count > 1 ||
                            (match.Count == 1 && match.First().Value.Source != match.First().Value.Target))
                        {
                            DownStream.Add(match.First().Value.Source);
                        }
                        DownStream.AddRange(match.Keys);
                    }

                    // The edge is dropped even when no new tree matched, because its placed end
                    // means it can never pull in anything later.
                    removeIt = true;
                }
                else if (DownStream.Contains(ce.Target))
                {
                    // Mirror of the branch above for an edge that points into DownStream: the tree
                    // holding its source is added downstream.
                    Dictionary<IsoComponent, Relation<IsoComponent>> match = null;
                    foreach (var tree in trees)
                    {
                        if (tree == trees[this.tree])
                        {
                            continue;
                        }
                        if (tree.ContainsKey(ce.Source))
                        {
                            match = tree;
                            break;
                        }
                    }

                    if (match != null && !DownStream.Contains(match.First().Key) && !UpStream.Contains(match.First().Key))
                    {
                        if (match.Count > 1 ||
                            (match.Count == 1 && match.First().Value.Source != match.First().Value.Target))
                        {
                            DownStream.Add(match.First().Value.Source);
                        }
                        DownStream.AddRange(match.Keys);
                    }

                    removeIt = true;
                }

                else if (UpStream.Contains(ce.Source) || Current.Contains(ce.Source))
                {
                    // Same lookup for edges leaving an upstream or current vertex; the matched
                    // tree goes to UpStream.
                    Dictionary<IsoComponent, Relation<IsoComponent>> match = null;
                    foreach (var tree in trees)
                    {
                        if (tree == trees[this.tree])
                        {
                            continue;
                        }
                        if (tree.ContainsKey(ce.Target))
                        {
                            match = tree;
                            break;
                        }
                    }

                    if (match != null && !DownStream.Contains(match.First().Key) && !UpStream.Contains(match.First().Key))
                    {
                        if (match.Count > 1 || 
                            (match.Count == 1 && match.First().Value.Source != match.First().Value.Target)) 
                        {
                            UpStream.Add(match.First().Value.Source);
                        }
                        UpStream.AddRange(match.Keys);
                    }

                    removeIt = true;
                }
                else if (UpStream.Contains(ce.Target) || Current.Contains(ce.Target))
                {
                    // Mirror case for edges pointing into UpStream or Current; the tree holding
                    // the source goes upstream.
                    Dictionary<IsoComponent, Relation<IsoComponent>> match = null;
                    foreach (var tree in trees)
                    {
                        if (tree == trees[this.tree])
                        {
                            continue;
                        }
                        if (tree.ContainsKey(ce.Source))
                        {
                            match = tree;
                            break;
                        }
                    }

                    if (match != null && !DownStream.Contains(match.First().Key) && !UpStream.Contains(match.First().Key))
                    {
                        if (match.Count > 1 ||
                            (match.Count == 1 && match.First().Value.Source != match.First().Value.Target))
                        {
                            UpStream.Add(match.First().Value.Source);
                        }
                        UpStream.AddRange(match.Keys);
                    }

                    removeIt = true;
                }

                if (removeIt)
                {
                    toRemove.Remove(ce);
                }
            }

            // Recurses on the edges left over; count shrinks by one per pass, which bounds the
            // recursion.
            ProcessCrossEdges(toRemove, --count);
        }

        /// <summary>
        /// Method rearranges the lists around the two given components of the current list
        /// </summary>
        /// <param name="source"> the first component of the current list</param>
        /// <param name="other"> the other component within the current list</param>
        public bool ResetContainers(IsoComponent source, IsoComponent other)
        {
            // Both arguments are required; either being null throws.
            if (source == null || other == null)
            {
                throw new ArgumentNullException();
            }

            // Without a stored pipe tree there is nothing to rebuild, so nothing changes and false
            // is returned.
            if (tree < 0 || tree >= trees.Count) { return false; }

            var sourceindx = Current.IndexOf(source);
            var targetindx = Current.IndexOf(other);

            // Requires source at the head of Current and other at least two places after it and
            // not last, so Current needs four or more entries. For example, [p, x, y, q, z] with
            // other q puts x and y downstream, z upstream, and leaves Current as [p, q].
            if (Current.Contains(source) && Current.Contains(other) && sourceindx == 0 &&
                targetindx > sourceindx + 1 && targetindx < Current.Count - 1)
            {
                // everything between should go into the downstream list
                DownStream.AddRange(Current.GetRange(sourceindx + 1, targetindx - 1));
                // The count is Count - targetindx - 1, which takes every entry after other.
                UpStream.AddRange(Current.GetRange(targetindx + 1, Current.Count - targetindx - 1));
                // remove all of current but the source and other
                Current.RemoveAll(c => c != source && c != other);
            } else
            {
                return false;
            }

            // now find if either path intersects/meets at any point with downstream/upstream
            var thetree = trees[tree];
            // Root-to-vertex edge paths inside the pipe's tree. Past this point the lists have
            // already been rearranged even if false is returned.
            var pathstart = TryGetPath(thetree, source, out var startpathA);
            var pathend = TryGetPath(thetree, other, out var endpathA);
            if (!pathstart || !pathend)
            {
                return false;
            }

            var startpath = startpathA as Relation<IsoComponent>[] ?? startpathA.ToArray();
            var endpath = endpathA as Relation<IsoComponent>[] ?? endpathA.ToArray();
            // Intersect keeps the order of startpath, so this is the shared trunk from the root
            // toward the loop. It stops at the first edge whose source is already on a side.
            var intersection = startpath.Intersect(endpath).TakeWhile(s =>
                !DownStream.Contains(s.Source) && !UpStream.Contains(s.Source));

            // The query is lazy and runs again in Last() and the loop below. Its predicate tests
            // both lists, so swapping them does not change the result.
            if (intersection.Count() > 0)
            {
                List<IsoComponent> thepath = null;
                // When the trunk meets the loop at an upstream vertex, the two sides are swapped
                // so that the trunk always joins DownStream.
                if (UpStream.Contains(intersection.Last().Target))
                {
                    thepath = UpStream;
                    UpStream = DownStream;
                    DownStream = thepath;
                    thepath = null;
                }

                thepath = new List<IsoComponent>();
                foreach (Relation<IsoComponent> r in intersection)
                {
                    thepath.Add(r.Source);
                }

                // Trunk vertices go to the front, ahead of the loop segment already there.
                DownStream.InsertRange(0, thepath);
            }

            // now for the remaining nodes of the tree
            foreach (var kvp in thetree)
            {
                // A single pass in enumeration order: a vertex goes downstream only if its parent
                // was placed downstream earlier; everything else goes upstream.
                if (!Current.Contains(kvp.Key) && !UpStream.Contains(kvp.Key) && !DownStream.Contains(kvp.Key))
                {
                    if (DownStream.Contains(kvp.Value.Source))
                    {
                        DownStream.Add(kvp.Key);
                    }
                    else
                    {
                        UpStream.Add(kvp.Key);
                    }
                }
            }

            // now for cross edges
            var copy = new List<Relation<IsoComponent>>(crossedges);
            // Cross edges are rerun against the new sides from an unmodified copy.
            ProcessCrossEdges(copy, copy.Count);
            return true;
        }

        #region DFS Methods
        // method to try and get a path (kvp list) from a given root node of the tree to any other node within the tree
        // useful to tell what is "below" or "above" any particular point
        private static bool TryGetPath(Dictionary<IsoComponent, Relation<IsoComponent>> tree, 
            IsoComponent source, out IEnumerable<Relation<IsoComponent>> path)
        {
            // Uses QuikGraph's predecessor-map path extension, which returns false for a vertex
            // that is not a key, such as a tree root.
            return tree.TryGetPath(source, out path);
        }

        // Path within the tree being built; the current DFS root has an empty path.
        private bool TryGetTreePath(IsoComponent v, out IEnumerable<Relation<IsoComponent>> path)
        {
            // Handles the root, which temp does not contain as a key, so loop paths can start or
            // end at it.
            if (v == root)
            {
                path = Enumerable.Empty<Relation<IsoComponent>>();
                return true;
            }
            return TryGetPath(temp, v, out path);
        }

        /// <summary>
        /// Performed when the depth first search has finished a vertex
        /// </summary>
        /// <param name="vertex"></param>
        private void FinishVertex(IsoComponent vertex)
        {
            // Only the root's finish completes a tree; finishes of inner vertices change nothing.
            if (root == vertex)
            {
                if (temp.Count > 0)
                {
                    // clone the contents of temp into a new dictionary and add it to the trees list
                    trees.Add(new Dictionary<IsoComponent, Relation<IsoComponent>>(temp));
                }
                else
                {
                    // A tree with no edges would otherwise be lost, so the lone root is stored as
                    // a self relation. If it is the pipe, tree is set to the index the map is
                    // about to take.
                    temp[root] = new Relation<IsoComponent>(root, root, RelationType.ConnectsTo);
                    if (root == pipe)
                    {
                        tree = trees.Count;
                    }
                    trees.Add(new Dictionary<IsoComponent, Relation<IsoComponent>>(temp));
                }
                // Cleared so the next root starts an empty map.
                temp.Clear(); // clear and repeat
            }
        }

        /// <summary>
        /// Performed when the depth first search begins a vertex exploration
        /// </summary>
        /// <param name="vertex"></param>
        private void StartVertex(IsoComponent vertex)
        {
            // Every later tree edge and finish up to this vertex's own finish belongs to the tree
            // rooted here.
            root = vertex; // reset the root variable for the new tree
        }

        /// <summary>
        /// Performed when a back edge is found (highlights a cycle in the graph)
        /// </summary>
        /// <param name="e"></param>
        private void BackEdge(Relation<IsoComponent> e)
        {
            if (!IsWithinLoop)
            {
                // Loops are only looked for while the tree holding the pipe is still being built.
                if (tree == trees.Count)
                {
                    // The target of a back edge is an ancestor of its source, so the target's path
                    // is a prefix of the source's path.
                    var pathstart = TryGetTreePath(e.Source, out var startpathA);
                    var pathend = TryGetTreePath(e.Target, out var endpathA);

                    if (pathstart && pathend)
                    {
                        var startpath = startpathA as Relation<IsoComponent>[] ?? startpathA.ToArray();
                        var endpath = endpathA as Relation<IsoComponent>[] ?? endpathA.ToArray();
                        var thepath = new List<IsoComponent>();
                        // The edges on the source path below the target form the loop. Example:
                        // with tree edges r→A, A→B, B→C and back edge C→A, diff is A→B, B→C and
                        // thepath is A, B, C.
                        var diff = startpath.Except(endpath);
                        if (diff.Count() > 0)
                        {
                            thepath.Add(diff.First().Source);
                        }
                        foreach (var i in diff)
                        {
                            thepath.Add(i.Target);
                        }

                        if (thepath.Contains(pipe))
                        {
                            IsWithinLoop = true;
                            // put the path containing pipe into current
                            Current.AddRange(thepath.SkipWhile(p => p != pipe));
                            // Rotates the loop to start at the pipe: with pipe B the path A, B, C
                            // gives B, C, A.
                            Current.AddRange(thepath.TakeWhile(p => p != pipe));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performed when a forward or cross edge is found (part of the graph not in the tree)
        /// </summary>
        /// <param name="e"></param>
        private void ForwardOrCrossEdge(Relation<IsoComponent> e)
        {
            if (!IsWithinLoop)
            {
                // Only edges whose two ends lie in the tree being built, and that tree holds the
                // pipe, can close a loop with it; other edges fall through to crossedges.
                if (temp.ContainsKey(e.Target) && tree == trees.Count)
                {
                    var pathstart = TryGetTreePath(e.Source, out var startpathA);
                    var pathend = TryGetTreePath(e.Target, out var endpathA);

                    if (pathstart && pathend)
                    {
                        var startpath = startpathA as Relation<IsoComponent>[] ?? startpathA.ToArray();
                        var endpath = endpathA as Relation<IsoComponent>[] ?? endpathA.ToArray();
                        var thepath = new List<IsoComponent>();
                        // For a cross edge, this is the part of the source's path below the branch
                        // point, giving the branch vertex followed by the source's side of the
                        // loop.
                        var diff = startpath.Except(endpath);
                        if (diff.Count() > 0)
                        {
                            thepath.Add(diff.First().Source);
                        }
                        else
                        {
                            // A forward edge leaves an ancestor of its target, which opens the loop.
                            thepath.Add(e.Source);
                        }
                        foreach (var i in diff)
                        {
                            thepath.Add(i.Target);
                        }
                        // The target's side is added bottom-up, closing the loop back toward the
                        // branch. Example: source path r→X, X→S and target path r→X, X→T give X,
                        // S, T.
                        diff = endpath.Except(startpath);
                        foreach (var i in diff.Reverse())
                        {
                            thepath.Add(i.Target);
                        }

                        if (thepath.Contains(pipe))
                        {
                            IsWithinLoop = true;
                            // put the path containing pipe into current
                            Current.AddRange(thepath.SkipWhile(p => p != pipe));
                            // this part of the list is just after the current list heading
                            Current.AddRange(thepath.TakeWhile(p => p != pipe));
                        }
                        // Edges that have both paths are used up here whether or not the pipe is
                        // on the loop, so they are not kept as cross edges.
                        return;
                    }
                }
            }

            // Kept for ProcessCrossEdges.
            crossedges.Add(e);
        }

        /// <summary>
        /// Performed when a tree edge is encountered, i.e., an edge part of the DFS tree
        /// </summary>
        /// <param name="e"></param>
        private void TreeEdge(Relation<IsoComponent> e)
        {
            // Each reached vertex keeps the edge it was reached by, which is the predecessor map
            // TryGetPath walks.
            temp[e.Target] = e;
            // An edge touching the pipe marks the tree in progress as the pipe's tree by pointing
            // tree at the index it will take when stored.
            if (e.Source == pipe || e.Target == pipe)
            {
                tree = trees.Count;
            }
        }
        #endregion
    }
}
