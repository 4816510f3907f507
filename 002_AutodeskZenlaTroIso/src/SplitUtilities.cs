using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using QuikGraph.Algorithms;
using QuikGraph.Algorithms.ConnectedComponents;
using QuikGraph;

namespace Autodesk.ZenlaTro.Iso
{
    public static class SplitUtilities
    {
        public static bool IsComponentOnMainBranch(IsoModel model, IsoComponent component)
        {
            if ((model == null) || (component == null))
            {
                return false;
            }

            IsoComponent terminalComponent = null;
            // Only the yes/no answer is used; the terminal component is discarded.
            return SpoolSplitter.IsMainBranch(model, component, out terminalComponent);
        }

        public static List<List<IsoComponent>> GetComponentsOnLoops(IsoModel model)
        {
            if (model == null)
            {
                // An empty list, not null, is returned for a missing model, so callers can iterate
                // without a null check.
                return new List<List<IsoComponent>>();
            }

            IEnumerable<Connection<IsoComponent>> loopConnections = SplitterBase.FindLoopsInModel(model);
            if (loopConnections == null)
            {
                return new List<List<IsoComponent>>();
            }

            BidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph = new BidirectionalGraph<IsoComponent, Relation<IsoComponent>>();
            // Adding the edges also adds their end components as vertices, so the graph holds only
            // components that lie on loops.
            graph.AddVerticesAndEdgeRange(loopConnections);

            return GetSeparateComponentsFromGraph(graph);
        }

        public static List<IsoComponent> GetAllComponentsOnLoops(IsoModel model)
        {
            List<IsoComponent> components = new List<IsoComponent>();
            if (model == null)
            {
                return components;
            }

            IEnumerable<Connection<IsoComponent>> loopConnections = SplitterBase.FindLoopsInModel(model);
            if ((loopConnections != null) && (loopConnections.Count() > 0))
            {
                // Each loop connection contributes both of its ends. Distinct then removes
                // components shared by neighbouring connections.
                components.AddRange(loopConnections.Select(connection => connection.Source));
                components.AddRange(loopConnections.Select(connection => connection.Target));
                return components.Distinct().ToList();
            }

            return components;
        }

        public static bool HasLoopAcrossPlanes(IsoModel model)
        {
            if (model == null)
            {
                return false;
            }

            List<IsoComponent> components = GetAllComponentsOnLoops(model);
            if ((components == null) || (components.Count <= 0))
            {
                return false;
            }

            // Get all pipe components
            IEnumerable<IsoComponent> pipeComponents = components.Where(component => component.Model is Pipe);
            // Fewer than three pipes cannot show two planes, because the test needs a third
            // non-parallel direction to compare against the first plane.
            if ((pipeComponents == null) || (pipeComponents.Count() < 3))
            {
                return false;
            }

            Autodesk.AutoCAD.Geometry.Vector3d pipeVector1 = new Autodesk.AutoCAD.Geometry.Vector3d(0.0, 0.0, 0.0);
            bool assignedVector1 = false;

            Autodesk.AutoCAD.Geometry.Vector3d pipeVector2 = new Autodesk.AutoCAD.Geometry.Vector3d(0.0, 0.0, 0.0);
            bool assignedVector2 = false;
            Autodesk.AutoCAD.Geometry.Vector3d crossProduct12 = new Autodesk.AutoCAD.Geometry.Vector3d(0.0, 0.0, 0.0);

            // From those pipe components, get 3 vectors, pipe1 vector, pipe 2 vector which is not parallel to pipe 1, and 
            // then get the third vector (both roughly in the same plane), and find alternate, not parallel and not in same plane,
            // then we are done.  If we have such differences in vectors then loop is across planes
            foreach (IsoComponent pipeComponent in pipeComponents)
            {
                Component representationModel = pipeComponent.Model;
                // The filter above keeps only components whose Model is a Pipe, so this cast does
                // not yield null here.
                Pipe pipeComponentRep = representationModel as Pipe;
                Autodesk.AutoCAD.Geometry.Point3d start = pipeComponentRep.Start.Point;
                Autodesk.AutoCAD.Geometry.Point3d end = pipeComponentRep.End.Point;
                // Direction is start minus end, but only parallelism is tested below, so which way
                // a pipe runs does not change the result.
                Autodesk.AutoCAD.Geometry.Vector3d pipeVector = (start - end);

                if (!assignedVector1)
                {
                    pipeVector1 = pipeVector;
                    assignedVector1 = true;
                }
                else
                {
                    // A pipe parallel to the first direction adds no new information and is
                    // skipped.
                    bool parallelPrevVector1 = pipeVector.IsParallelTo(pipeVector1);
                    if (!parallelPrevVector1)
                    {
                        // Set 2nd vector
                        if (!assignedVector2)
                        {
                            // Only the first non-parallel pipe becomes the second direction. Every
                            // later pipe is compared against this fixed pair.
                            pipeVector2 = pipeVector;
                            assignedVector2 = true;

                            // Let's set the CrossProduct12
                            crossProduct12 = pipeVector1.CrossProduct(pipeVector2);
                        }
                        else
                        {
                            bool parallelPrevVector2 = pipeVector.IsParallelTo(pipeVector2);
                            if (!parallelPrevVector2)
                            {
                                // Calculate and see if it is different from the CrossProduct12, if so we have loop across planes                             
                                Autodesk.AutoCAD.Geometry.Vector3d crossProduct = pipeVector.CrossProduct(pipeVector2);
                                bool parallelPrevCrossProduct = crossProduct.IsParallelTo(crossProduct12);
                                // For example, with pipes along X and Y, a third pipe along Z
                                // gives Z×Y = (-1,0,0), which is not parallel to (0,0,1), so the
                                // method returns true. Another pipe along X gives X×Y = (0,0,1)
                                // and does not count.
                                if (!parallelPrevCrossProduct)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets groups of components that can only be attached to each other in a close loop.
        /// </summary>
        /// <param name="graph">Graph of model connections</param>
        /// <returns>Returns list of list of components. Contains more than one list only if model has different loops</returns>
        public static List<List<IsoComponent>> GetSeparateComponentsFromGraph(IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph)
        {
            if (graph == null)
            {
                return new List<List<IsoComponent>>();
            }

            // Connected components are computed on an undirected view, so the direction of a
            // connection never splits one loop into two groups.
            var undirected = new UndirectedBidirectionalGraph<IsoComponent, Relation<IsoComponent>>(graph);
            var cc = new ConnectedComponentsAlgorithm<IsoComponent, Relation<IsoComponent>>(undirected);
            cc.Compute();

            List<List<IsoComponent>> componentListList = new List<List<IsoComponent>>(cc.ComponentCount);
            for (int i = 0; i < cc.ComponentCount; ++i)
            {
                List<IsoComponent> componentList = new List<IsoComponent>();
                // Components maps each vertex to a group index from 0 to ComponentCount - 1, and
                // each index is gathered in its own pass.
                foreach (var kvp in cc.Components.Where(c => c.Value == i))
                {
                    componentList.Add(kvp.Key);
                }

                if (componentList.Count > 0)
                {
                    componentListList.Add(componentList);
                }
            }

            return componentListList;
        }

        /// <summary>
        /// Checks if the  given component is on loop.
        /// </summary>
        /// <param name="model">The model to check on.</param>
        /// <param name="component">The component to check for.</param>
        /// <returns>True if the component is on a loop, false otherwise.</returns>
        public static bool IsComponentOnLoop(IsoModel model, IsoComponent component)
        {
            if ((model == null) || (component == null))
            {
                return false;
            }

            // Matching is done by Id, not by object reference.
            return IsComponentOnLoop(model, component.Id);
        }

        /// <summary>
        /// Checks if the component is on loop based on its component id.
        /// </summary>
        /// <param name="model">The model to check on.</param>
        /// <param name="compId">The component to check for.</param>
        /// <returns>True if the component is on a loop, false otherwise.</returns>
        public static bool IsComponentOnLoop(IsoModel model, long compId)
        {
            if (model == null)
            {
                return false;
            }

            // Loops are found again on every call. Callers that test many components repeat the
            // whole loop search each time.
            List<IsoComponent> components = GetAllComponentsOnLoops(model);
            if ((components == null) || (components.Count <= 0))
            {
                return false;
            }

            foreach (IsoComponent component in components)
            {
                if (component.Id == compId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets a list of components within a loop of the given component.
        /// </summary>
        /// <param name="model">Model containing the component.</param>
        /// <param name="component">Component for which loop is needed.</param>
        /// <returns>List of components. Returns empty list if component is not on loop or any other exception.</returns>
        public static List<IsoComponent> GetLoop(IsoModel model, IsoComponent component)
        {
            List<IsoComponent> loop = new List<IsoComponent>();
            if ((model == null) || (component == null))
            {
                return loop;
            }

            // Components that are not on any loop leave early with the empty list.
            if (!IsComponentOnLoop(model, component))
            {
                return loop;
            }

            // need to see if this component is in the loop
            List<List<IsoComponent>> componentsOnLoops = GetComponentsOnLoops(model);
            foreach (List<IsoComponent> onLoop in componentsOnLoops)
            {
                // if this component is on the said loop, then return that only
                if (onLoop.Contains(component))
                {
                    // The group list itself is returned, not a copy.
                    loop = onLoop;
                    break;
                }
            }
            return loop;
        }

        /// <summary>
        /// Gets groups of components that can only be attached to each other in a close loop.
        /// </summary>
        /// <param name="graph">Graph of model connections</param>
        /// <returns>Returns list of list of components. Contains more than one list only if model has different loops</returns>
        public static List<List<IsoComponent>> GetSeperatedGroups(IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph)
        {
            var undirected = new UndirectedBidirectionalGraph<IsoComponent, Relation<IsoComponent>>(graph);
            var cc = new ConnectedComponentsAlgorithm<IsoComponent, Relation<IsoComponent>>(undirected);
            cc.Compute();
            // Fewer than two groups returns null, not an empty list, so callers must check for
            // null before iterating.
            if (cc.ComponentCount < 2)
            {
                // nothing to split
                return null;
            }

            // Same grouping as GetSeparateComponentsFromGraph, but this method is only reached
            // when there are at least two groups.
            List<List<IsoComponent>> componentListList = new List<List<IsoComponent>>(cc.ComponentCount);
            for (int i = 0; i < cc.ComponentCount; ++i)
            {
                List<IsoComponent> componentList = new List<IsoComponent>();
                foreach (var kvp in cc.Components.Where(c => c.Value == i))
                {
                    componentList.Add(kvp.Key);
                }

                if (componentList.Count > 0)
                {
                    componentListList.Add(componentList);
                }
            }

            return componentListList;
        }

        /// <summary>
        /// This will test a given point agains component connection points to see if this point is one
        /// of the point on the components.
        /// </summary>
        /// <param name="point">point to check on</param>
        /// <param name="model">the model to check with</param>
        /// <returns>return true if the point is contained on that model, false otherwise</returns>
        public static bool IsPointOnModel(Autodesk.AutoCAD.Geometry.Point3d point, IsoModel model)
        {
            List<IsoComponent> pipes = new List<IsoComponent>();
            // Existing and continuation components are filtered out through Model, while the
            // geometry below is read from Representation.
            pipes.AddRange(model.Components.Where(isoComp => isoComp.Model is PipeRunComponent && !((PipeRunComponent)isoComp.Model).Existing && !((PipeRunComponent)isoComp.Model).Continuation));
            foreach (IsoComponent pipeIso in pipes)
            {
                Component pipeModel = pipeIso.Representation;
                if (pipeModel is Pipe)
                {
                    Pipe p = (Pipe)pipeModel;
                    Autodesk.AutoCAD.Geometry.Point3d start = p.Start.Point;
                    Autodesk.AutoCAD.Geometry.Point3d end = p.End.Point;

                    // A point lies on the pipe segment when its distances to both ends add up to
                    // the segment length. For start (0,0,0), end (10,0,0) and point (4,0,0): 4 + 6
                    // = 10, so true. For (4,3,0): 5 + 6.7 > 10, so false.
                    bool isEqual = Util.FuzzyEqual(point.DistanceTo(start) + point.DistanceTo(end), start.DistanceTo(end));
                    if (isEqual)
                    {
                        return true;
                    }
                }
                else if (pipeModel is Fitting)
                {
                    Fitting f = (Fitting)pipeModel;
                    IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> points = f.GetConnectionPoints();
                    foreach (Autodesk.AutoCAD.Geometry.Point3d p in points)
                    {
                        // For fittings only the connection points match; a point inside the
                        // fitting body does not count.
                        if (Util.FuzzyZero(point.DistanceTo(p)))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the given model has loopback.
        /// </summary>
        /// <param name="model">The model to check.</param>
        /// <returns>True if model has a loopback, false otherwise.</returns>
        public static bool HasLoop(IsoModel model)
        {
            IEnumerable<Connection<IsoComponent>> loopConnections = SplitterBase.FindLoopsInModel(model);
            if ((loopConnections != null) && (loopConnections.Count() > 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a list of branch fitting components within a loop for the given model.
        /// </summary>
        /// <param name="model">Model in which to look into.</param>
        /// <returns>Empty list if there are no branch fitting components within a loop.</returns>
        public static IEnumerable<IsoComponent> GetBranchFittingsInLoop(IsoModel model)
        {
            if (model == null)
            {
                return new List<IsoComponent>();
            }

            List<IsoComponent> allComponents = new List<IsoComponent>();
            List<List<IsoComponent>> componentsOnLoops = GetComponentsOnLoops(model);
            foreach (List<IsoComponent> onLoop in componentsOnLoops)
            {
                allComponents.AddRange(onLoop);
            }

            allComponents.Distinct();

            // Only three- and four-port fittings count as branch fittings. The result is evaluated
            // lazily.
            return allComponents.Where(component => (component.Model is ThreePortFitting) || (component.Model is FourPortFitting));
        }

        /// <summary>
        /// Returns a list of components that are taps on a loop for the given model.
        /// </summary>
        /// <param name="model">Model to check.</param>
        /// <returns>Empty list if there are no tap components within a loop.</returns>
        public static IEnumerable<IsoComponent> GetTapWeldConnectorsOnLoop(IsoModel model)
        {
            if (model == null)
            {
                return new List<IsoComponent>();
            }

            IEnumerable<IsoComponent> tapWeldConnectors = model.Components.Where(component => Util.IsTapWeld(component, model));
            if ((tapWeldConnectors == null) || (tapWeldConnectors.Count() <= 0))
            {
                return new List<IsoComponent>();
            }

            List<IsoComponent> connectors = new List<IsoComponent>();
            List<IsoComponent> allComponents = new List<IsoComponent>();
            List<List<IsoComponent>> componentsOnLoops = GetComponentsOnLoops(model);
            foreach (List<IsoComponent> onLoop in componentsOnLoops)
            {
                allComponents.AddRange(onLoop);
            }

            allComponents.Distinct();

            foreach (IsoComponent tapConnector in tapWeldConnectors)
            {
                IEnumerable<IsoComponent> connectedToCompList = model.FindRelated(RelationType.ConnectsTo, tapConnector);
                foreach (IsoComponent connectedTo in connectedToCompList)
                {
                    // A tap counts as soon as any one of the components connected to it lies on a
                    // loop. The break stops further checks for that tap.
                    if (allComponents.Contains(connectedTo))
                    {
                        connectors.Add(tapConnector);
                        break;
                    }
                }
            }

            // Distinct drops duplicate taps from the list.
            return connectors.Distinct();
        }

        /// <summary>
        /// Returns a list of points that can be used as split points.  These points are points in Fitting 
        /// components that are at the loop that are aren't yet created for a representation model.
        /// </summary>
        /// <param name="model">Model to get the list of points for.</param>
        /// <returns>Empty list if there are no appropriate points to split a loop.</returns>
        public static IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> GetPotentialLoopSplitPoints(IsoModel model)
        {
            if (model == null)
            {
                return new List<Autodesk.AutoCAD.Geometry.Point3d>();
            }
            List<Autodesk.AutoCAD.Geometry.Point3d> points = new List<Autodesk.AutoCAD.Geometry.Point3d>();
            IEnumerable<IsoComponent> fittings = GetBranchFittingsInLoop(model);
            List<Autodesk.AutoCAD.Geometry.Point3d> listFittingPoints = new List<Autodesk.AutoCAD.Geometry.Point3d>();
            foreach (IsoComponent component in fittings)
            {
                Fitting fitting = component.Representation as Fitting;
                if (fitting != null)
                {
                    // Every port of the branch fitting is a candidate, including ports that lead
                    // off the loop.
                    IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> fittingPoints = fitting.GetConnectionPoints();
                    foreach (Autodesk.AutoCAD.Geometry.Point3d fittingPoint in fittingPoints)
                    {
                        listFittingPoints.Add(fittingPoint);
                    }
                }
            }

            // Get model points within loop
            IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> modelPoints = SplitterBase.GetPointsInLoops(model, ModelType.Representation);

            // Remove common
            IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> modelPotentialFittingPoints = listFittingPoints.Except(modelPoints);
            points.AddRange(modelPotentialFittingPoints);

            // Handle taps, the points where tap welds connect to the loop are potential branch fitting locations.
            IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> tapPoints = GetPotentialSplitPointFromTapWeldBranchOnLoop(model);
            points.AddRange(tapPoints);

            // Distinct on Point3d uses exact equality, so points that differ by a rounding error
            // both remain.
            return points.Distinct();
        }

        /// <summary>
        /// Gets potential split points on a loop where a tap weld meets the loop.  The point is the location
        /// where we want to have potential branch fitting if this location is not already represented as a component.
        /// </summary>
        /// <param name="model">Model to check.</param>
        /// <returns>List of points that are potential split points.  Empty list if there are no split point.</returns>
        public static IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> GetPotentialSplitPointFromTapWeldBranchOnLoop(IsoModel model)
        {
            List<Autodesk.AutoCAD.Geometry.Point3d> tapLocations = new List<Autodesk.AutoCAD.Geometry.Point3d>();
            if (model == null)
            {
                return tapLocations;
            }

            IEnumerable<IsoComponent> tapComponents = model.Components.Where(component => Util.IsTapWeld(component, model));
            if ((tapComponents == null) || (tapComponents.Count() <= 0))
            {
                return tapLocations;
            }

            foreach (IsoComponent tap in tapComponents)
            {
                IEnumerable<IsoComponent> componentRelated = model.FindRelated(RelationType.ConnectsTo, tap);
                if ((componentRelated != null) && (componentRelated.Count() > 0))
                {
                    // This holds the related components that are on a loop. loopCon below keeps
                    // the related components for which IsComponentOnLoop is false.
                    IEnumerable<IsoComponent> notOnLoop = componentRelated.Where(comp => IsComponentOnLoop(model, comp));
                    // The tap is only considered when at least one of its neighbours is on a loop.
                    if ((notOnLoop != null) && (notOnLoop.Count() > 0))
                    {
                        // possible connections
                        IEnumerable<IsoComponent> loopCon = componentRelated.Except(notOnLoop);
                        foreach (IsoComponent lc in loopCon)
                        {
                            IEnumerable<Relation<IsoComponent>> relC = model.FindRelations(RelationType.ConnectsTo, tap, lc);
                            if ((relC != null) && (relC.Count() > 0))
                            {
                                // Only the first ConnectsTo relation between the tap and the
                                // component is used.
                                Connection<IsoComponent> c = relC.First() as Connection<IsoComponent>;
                                // The point is taken from the tap side of the connection in
                                // representation coordinates, and Value is read without a check.
                                IsoPoint3d tapPoint = c.GetSourcePoint(ModelType.Representation).Value;
                                Autodesk.AutoCAD.Geometry.Point3d tp = tapPoint.Point;
                                tapLocations.Add(tp);

                            }
                        }
                    }
                }
            }

            return tapLocations;
        }

        /// <summary>
        /// Check if the provided models would meet a minimum fabrication criteria if they were
        /// split into two models.
        /// </summary>
        /// <param name="models">list of models to split.</param>
        /// <returns>Returns true if the two models would have at least 7 fabrication items, false if fabrication items are less.</returns>
        public static bool CheckMinCompCriteriaForLoopSplit(IEnumerable<IsoModel> models)
        {
            // The check needs exactly two models, one for each half of the split; any other count
            // returns false.
            if ((models == null) || (models.Count() != 2))
            {
                return false;
            }

            // Get the number of fabreications from both models
            // If either of them is less than 7, then we will return false;
            int firstMCount = models.ElementAt(0).Components.Count(a => (a.Representation is Fitting || a.Representation is Pipe) && 
                !Util.IsContinuationComponent(a) && !Util.IsConnector(a.Representation) && 
                !Util.IsEndConnection(a.Representation) && !Util.IsGasket(a.Representation) && !Util.IsBolt(a.Representation));
            int secondMCount = models.ElementAt(1).Components.Count(a => (a.Representation is Fitting || a.Representation is Pipe) && 
                !Util.IsContinuationComponent(a) && !Util.IsConnector(a.Representation) && 
                !Util.IsEndConnection(a.Representation) && !Util.IsGasket(a.Representation) && !Util.IsBolt(a.Representation));
            // Both halves need at least 7 items. Counts of 7 and 12 pass, while 6 and 20 fail.
            if ((firstMCount < 7) || (secondMCount < 7))
            {
                return false;
            }
            return true;
        }


    }
}
