using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.IO;
using Autodesk.ZenlaTro.Iso.Properties;
using QuikGraph;
using QuikGraph.Algorithms.Search;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NameValueCollection = System.Collections.Specialized.NameValueCollection;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class BasicIsoModelSplitter : ControlledService
    {
        /// <summary>
        /// Limits for the configured continuation count, applied in CreateSplitMark.
        /// </summary>
        private const uint InternalMaxContinuationComponents = 7;
        private const uint InternalMinContinuationComponents = 1;
        public const string CONTINUATION = "CONTINUATION";
        private BackupConn _backupConn;
        private IsoModel _smModel;
        private IsoModel _smOtherModel;
        private uint _maxContComps;
        private uint _totalCount;
        private List<String>  congestionSplitPointInfos = new List<string>();
        public List<String>  CongestionSplitPointInfos
        {
            get { return congestionSplitPointInfos; }
            set { congestionSplitPointInfos = value; }
        }

        /// <summary>
        /// Static and shared across instances and threads.
        /// </summary>
        private static List<Point3d[]> breakPointPairs = new List<Point3d[]>();
        public static List<Point3d[]> BreakPointPairs
        {
            get { return breakPointPairs; }
            set { breakPointPairs = value; }
        }

        

        public BasicIsoModelSplitter(Controller controller) : base(controller)
        {
            _backupConn = new BackupConn();
            Init();
        }

        public static IEnumerable<IsoModel> SpoolSplit(IsoModel model, Spools spools)
        {
            if (model.IsNull() || spools.IsNull())
            {
                throw new ArgumentNullException();
            }

            // Each spool starts from a clone, and the components claimed by spools are removed
            // from modelclone as the loop goes.
            IsoModel modelclone = model.Clone();
            var result = new List<IsoModel>();

            //Clones the MAIN model
            foreach (var spool in spools.Items)
            {
                IsoModel spoolmodel = modelclone.Clone();
                int i = 0;
                int j = 0;
                //Iterating throughts the 'IsoComponent'com
                while (i < spoolmodel.Components.Count())
                {
                    var comp = spoolmodel.Components.ElementAt(i);
                    //Checks the 'spool' contains the  IsoComponent
                    if (!spool.Components.Any(c => FuzzyComponentComparer.Default.Equals(c, comp)))
                    {
                        //The IsoComponent doesnt belong to the 'Spool'---
                        if (comp.Model is Annotation || comp.Representation is Annotation)
                        {
                            //When IsoComponent is an 'Annotation' verfies wether IsoComponent first associates with
                            //'IsoComponent' which is NOT included to the current 'Spool'.
                            //If so,the 'IsoComponent' is not removed from the 'Spool , just skipped pointer.
                            //And the 'IsoComponent' is also removed to maintain the length of the 'spoolmodel'which must
                            //equal to 'Spool'.
                            var relateds = spoolmodel.FindRelated(RelationType.Annotates, comp);
                            // An annotation related to something is kept in the spool, and the
                            // matching clone entry is removed instead.
                            if (relateds.Count() != 0)
                            {
                                var mc = modelclone.Components.ElementAt(j);
                                modelclone.Remove(mc);
                                ++i;
                                continue;
                            }
                        }
                        //Remove 'IsoComponent' from 'Spool'
                        spoolmodel.Remove(comp);
                        // j tracks the position in modelclone. It advances only when modelclone
                        // keeps its element.
                        ++j;
                    }
                    else
                    {
                        //The 'IsoComponent' belogns to the 'Spool'--
                        //Make sure the next 'IsoComponent ->sc ' corresponds to the next relative position
                        //as 'IsoComponent->sc' to the 'spoolmodel'---- 'modelclone' donot remain as 'IsoComponent->sc
                        var mc = modelclone.Components.ElementAt(j);
                        modelclone.Remove(mc);
                        i++;
                    }
                }

                //Derive and assign the spool number to be from the propery value of Model instead of the incremental one
                //SpoolSplit().
                var spoolSplitConfig = model.Controller.Config.Settings.Split.Spool;

                // The spool number attribute is taken from the model property only with
                // property-change splitting and the matching option. The first distinct non-empty
                // value is used.
                if (spoolSplitConfig.SpoolSplitMethod == SpoolSplitMethod.OnPropertyChange &&
                    spoolSplitConfig.SpoolNameFormat.SpoolNumber.UseModelPropertyAsSpoolNumber)
                {
                    string propName = spoolSplitConfig.PropertyChange;
                    var mattribs = spool.Components.Select(isoc => new { isoc, prop = isoc.Model.Attributes[propName] })
                        .Where(a => !String.IsNullOrEmpty(a.prop)).Select(a=> a.prop);
                    //Refer CheckSpoolSplitKeyValuesAreSame()[ie the validation function for nulll and uniqueness]
                    //and assume we have valid non-null model key property value.
                    if (mattribs.Count() != 0)
                    {
                        var uniquenames = mattribs.Distinct();
                        //Even though function is trivial[since its unique]
                        var keyname = spoolSplitConfig.SpoolNameFormat.SpoolNumber.ModelPropertyForSpoolNumber;
                        modelclone.Attributes[keyname] = spoolmodel.Attributes[keyname] = uniquenames.First();
                    }
                }

                spoolmodel.FileName = Util.GenerateFileName(spoolmodel, (uint)spool.SpoolNumber);
                spoolmodel.DrawingName = Util.GenerateDrawingName(spoolmodel, (uint)spool.SpoolNumber);
                SetOutputModelDataFromInputModel(spoolmodel, modelclone);
                spoolmodel.Spool = true;
                spoolmodel.SpoolNumber = spool.SpoolNumber;
                result.Add(spoolmodel);
            }

            // The models are flagged as split when there are several spools, or when one spool
            // does not cover all the pipe-run components.
            var do_split = (result.Count() > 1) || (result.Count == 1 && !(result.First().Components.Count(c => c.Model is PipeRunComponent) == model.Components.Count(c => c.Model is PipeRunComponent)));
            if (do_split)
            {
                result.ForEach(c => c.IsSplitModel = true);
            }
            return result;
        }

       // BT-08905: Overload is provided for wiping the 'DynamicConnnectionPoint'
        public IEnumerable<IsoModel> Split(IsoModel input, IEnumerable<Point3d> splitPoints)
        {
            if (input.IsNull() || splitPoints.IsNull())
            {
                throw new ArgumentNullException();
            }
            //BT-08905
            //Ensure dynamic connection points are removed by default.'Split' during construction
            input.ResetDataFields();
            IsoModel model = input.Clone();
            var output = new List<IsoModel> { model };

            // With no split points, a single clone of the input is returned.
            if (splitPoints.Count() == 0) 
            {
                return output;
            }
            bool splitWithoutBreak = false;
            for (int i = 0; i < splitPoints.Count(); i++)
            {
                var pt = splitPoints.ElementAt(i);
                // Set when the next point lay in no model. That point is then skipped without a
                // split, and the flag clears.
                if (splitWithoutBreak)
                {
                    splitWithoutBreak = false;
                }
                else
                {
                    IsoModel output1, output2;
                    bool retvalue = SplitModel(model, pt, out output1, out output2);
                    var models = new List<IsoModel>();
                    if (retvalue)
                    {
                        if (!output1.IsNull())
                        {
                            models.Add(output1);
                            output1.GlobalAttributes = model.GlobalAttributes;
                            output1.PipelienReferenceAttributes = model.PipelienReferenceAttributes;
                        }
                        if (!output2.IsNull())
                        {
                            models.Add(output2);
                            output2.GlobalAttributes = model.GlobalAttributes;
                            output2.PipelienReferenceAttributes = model.PipelienReferenceAttributes;
                        }
                    }
                    else
                    {
                        models.Add(model);
                    }

                    // The split model is replaced in place by its pieces, so the output keeps its
                    // order. If the model is not in the list, the pieces are appended.
                    int index = output.IndexOf(model);
                    if (index >= 0)
                    {
                        output.RemoveAt(index);
                    }
                    else
                    {
                        index = output.Count;
                    }

                    foreach (var modelTmp in models)
                    {
                        output.Insert(index++, modelTmp);
                    }
                }

                if (i == splitPoints.Count() - 1)
                {
                    break;
                }

                var ptNext = splitPoints.ElementAt(i + 1);
                IsoModel modelNextPt = null;
                // The next point is split in whichever current piece contains it. Otherwise the
                // current model is checked, and if it does not contain the point, the next
                // iteration is skipped.
                bool hasModelContainingNextPt = FindModelContainSplitPoint(output, ptNext, out modelNextPt);
                if (!hasModelContainingNextPt)
                {
                    modelNextPt = model;
                    bool containsNextPt = DoesModelContainSplitPoint(modelNextPt, ptNext);
                    if (!containsNextPt)
                    {
                        splitWithoutBreak = true;
                        continue;
                    }
                }

                model = modelNextPt;
            }

            // output always holds at least one model here, so the null return is not reached by
            // the shown paths.
            if (output.Count == 0)
            {
                return null;
            }

            return output;
        }

        private static bool DoesModelContainSplitPoint(IsoModel model, Point3d splitPoint)
        {
            IsoComponent _unused1, _unused2; // Out parameter to FindSplitPointInInputGraph.
            return FindSplitPointInInputGraph(model, splitPoint, true, out _unused1, out _unused2);
        }

        private static bool FindModelContainSplitPoint(List<IsoModel> models, Point3d splitPoint, out IsoModel modelWithPoint)
        {
            var found = false;
            modelWithPoint = null;
            foreach (var model in models)
            {
                found = DoesModelContainSplitPoint(model, splitPoint);
                if (found)
                {
                    modelWithPoint = model;
                    break;
                }
            }
            return found;
        }

        // Remove the representation connection from the 2D graph, the representation mark will
        // be added later (SM-tool integration), here only the symbol is added
        // output1 - contains the end tangent point; output2 - contains the start tangent point
        public IEnumerable<IsoModel> Split(IsoModel input, Point3d splitPoint)
        {
            if (input.IsNull())
            {
                throw new ArgumentNullException();
            }
            //BT-08905
            //Ensure dynamic connection points are removed by default.'Split' during construction
            input.ResetDataFields();

            IsoModel output1, output2;
            List<IsoModel> retList = null;
            // Returns null when the point is not found or the split fails, and otherwise returns
            // one or two models.
            if(SplitModel(input.Clone(), splitPoint, out output1, out output2))
            {
                retList = new List<IsoModel>();
                if (output1 != null)
                {
                    retList.Add(output1);
                }
                if (output2 != null)
                {
                    retList.Add(output2);
                }
            }
            return retList;
        }

        

        #region SM-tool integration

        // Create  N Children Sets with 1 End Symbol & M Conn Symbol
        private bool CreateSplitMarks(IsoModel model1, IsoModel model2, bool isFullySeparated = true)
        {
            // Needs a backed-up connection from BackupConnection and at least one model. Otherwise
            // it logs an error and does nothing.
            if (_backupConn.IsEmpty || (model1.IsNull() && model2.IsNull()))
            {
                _log.Message(LogLevel.Error, Resources.SplitMarkCreationError);
                return false;
            }

            var isoc1 = _backupConn.Connection.Source;
            var isoc2 = _backupConn.Connection.Target;

            _smModel = null;
            _smOtherModel = null;

            // The source and target can be found in the same model, as when SplitModel passes the
            // input with null because it is still connected.
            if (!model1.IsNull())
            {
                if (model1.Components.Contains(isoc1))
                {
                    _smModel = model1;
                }
                if (model1.Components.Contains(isoc2))
                {
                    _smOtherModel = model1;
                }
            }
            if (!model2.IsNull())
            {
                if (model2.Components.Contains(isoc1))
                {
                    _smModel = model2;
                }
                if (model2.Components.Contains(isoc2))
                {
                    _smOtherModel = model2;
                }
            }

            if (_smModel.IsNull() || _smOtherModel.IsNull())
            {
                _backupConn.Clear();
                _log.Message(LogLevel.Error, Resources.SplitMarkCreationError);
                return false;
            }

            // The first mark goes into the model that holds the source. The swap then makes the
            // target's model the marked model for the second mark.
            CreateSplitMark(isoc1, _backupConn.Connection, true, isFullySeparated);
            Util.Swap(ref _smModel, ref _smOtherModel);
            CreateSplitMark(isoc2, _backupConn.Connection, false, isFullySeparated);
            // The split point is recorded as "sourceId;targetId", either in the congestion list or
            // in the XML file map.
            if (this.IsCongestionSplit)
                congestionSplitPointInfos.Add(string.Format("{0};{1}", _backupConn.Connection.Source.Id, _backupConn.Connection.Target.Id));
            else
                XMLFileMapUtil.AddSplitPointInfo(string.Format("{0};{1}", _backupConn.Connection.Source.Id, _backupConn.Connection.Target.Id));
            // The backup is cleared only after both marks are made, because CreateSplitMark reads
            // the connection.
            _backupConn.Clear();
            return true;
        }

        public bool IsCongestionSplit { get; set; }

        #endregion
   
        // The input was failed to verify the relations of the output
        // This operation tries to maintain the linear order when dividing with split point
        // This function tries to break the line on the input
        // - Breaking creates two models: one from the start of the model to the break and
        //   the other from the break to the end
        // - The 2D graph must be disconnected at the break, but the connection must be
        //   retained 
        private bool SplitModel(IsoModel input, Point3d splitPoint, out IsoModel output1, out IsoModel output2)
        {
            if (input.IsNull())
            {
                throw new ArgumentNullException();
            }
            output1 = null;
            output2 = null;
            if (input.Components.Count() == 0)
            {
                return false;
            }
            IsoComponent isocomp1, isocomp2;
            if (!FindSplitPointInInputGraph(input, splitPoint, false, out isocomp1, out isocomp2))
            {
                return false;
            }

            // The connection at the split is removed from the graph before reachability is tested.
            // Without this, the two sides would always stay connected.
            BackupConnection(input, ref isocomp1, ref isocomp2);

            // Output 1 will contain the vertices that can be reached from the starting node
            // It is possible that the original model is fine and we don't need to get the outputs
            var inGraph = input.GetGraph(RelationType.ConnectsTo);
            // attempt to perform a DFS on the starting node and color it
            if (IsNondirectionalReachable(inGraph, isocomp1, isocomp2))
            {
                // No need to split because the input satisfies the 'linear' condition
                output1 = input;
                CreateSplitMarks(output1, null, false);
                return true;
            }

            output1 = new IsoModel(input.Controller);
            output2 = new IsoModel(input.Controller);

            SplitOutput1Graph(input, inGraph, output1, isocomp1);
            // Output 2 will contain the remaining vertices
            SplitOutput2Graph(input, output1, output2);

            // If the split pieces fail verification, the input is returned as output1 and the
            // backup is discarded with no marks.
            if (SplitterBase.VerifyModelsAfterSplit(new IsoModel[] { output1, output2 }) == false)
            {
                output1 = input;
                output2 = null;
                _backupConn.Clear();
                return false;
            }

            // Loop through each component
            // If it also shows up in input for other relation types, add to the appropriate output
            SplitOtherObjects(input, output1, output2);
            CreateSplitMarks(output1, output2);

            // BT-08905: Ensure dynamic connection points are removed by default. 'Split' and 'SetOutputModelDataFromInputModel'
            SetOutputModelDataFromInputModel(output1, input);
            SetOutputModelDataFromInputModel(output2, input);

            return true;
        }

        private static void SetOutputModelDataFromInputModel(IsoModel output, IsoModel input)
        {
            output.LineNumber = input.LineNumber;
            output.SetAttributes(input.Attributes);
            output.SetMaterials(input.Materials);
            output.Units = new MeasurementSystems(input.Units);
        }

        /// <summary>
        /// Attempt to collect all connected components and their attributes
        /// into output1
        /// </summary>
        private static void SplitOutput1Graph(IsoModel input,
           IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> inGraph,
           IsoModel output1, IsoComponent isocomp1)
        {

            UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>> dfs =
                 CreateUndirectedDFSAlgorithm(inGraph);

            dfs.Compute(isocomp1);

            // Every vertex reached by the DFS (not white) belongs to output1. Unreachable vertices
            // stay white and go to output2.
            foreach (KeyValuePair<IsoComponent, GraphColor> color in dfs.VerticesColors)
            {
                if (color.Value != GraphColor.White)
                {
                    IsoComponent isocomp = color.Key;
                    output1.Add(isocomp);
                    if (input.HasToRelations(RelationType.ConnectsTo, isocomp))
                    {
                        output1.AddRelationRange(input.ToRelations(RelationType.ConnectsTo, isocomp));
                    }
                }
            }
        }

        private static void SplitOtherObjects(IsoModel input, IsoModel output1, IsoModel output2)
        {
            SplitOtherObjects(input, output1);
            SplitOtherObjects(input, output2);
        }

        private static void SplitOtherObjects(IsoModel input, IsoModel output)
        {
            IsoComponent[] components = output.Components.ToArray();
            foreach (var isoc in components)
            {
                foreach (var r in input.FindRelations(RelationType.All, isoc))
                {
                    if ((r.Type & RelationType.ConnectsTo) == 0)
                    {
                        //Fixed in a way that the dimensionloop is properly associated with 'IsoComponent' namely source & target.
                        //Previously ,'IsoComponent' which not has a split point in its model but is 'ReferenceDimensionLoop'related[
                        //last entity of the associating chain]  was also transferred to the 'output' set that should otherwise NOT happen.
                        if (r.Type != RelationType.ReferenceDimensionLoop ||
                         (output.Components.Any(c => c.Id == r.Source.Id) &&
                          output.Components.Any(c => c.Id == r.Target.Id)))
                        {
                            output.AddRelation(r);
                        }
                    }
                }
            }
        }

        private static void SplitOutput2Graph(IsoModel input, IsoModel output1, IsoModel output2)
        {
            var components = input.Find(RelationType.ConnectsTo);
            foreach (var isoc in components)
            {
                // Isolated vertices go to output2 only when output1 does not already hold them.
                if (!input.HasToRelations(RelationType.ConnectsTo, isoc) &&
                    !input.HasFromRelations(RelationType.ConnectsTo, isoc))
                {
                    // For this vertex, it has no relation in the input graph
                    // If it wasn't in the output1 graph, add it to output2 graph
                    if (!output1.Components.Contains(isoc))
                    {
                        output2.Add(isoc);
                    }
                }
                else
                {
                    foreach (var inputOutEdge in input.ToRelations(RelationType.ConnectsTo, isoc))
                    {
                        Relation<IsoComponent> foundEdge = null;
                        if (output1.Contains(isoc))
                        {
                            IEnumerable<Relation<IsoComponent>> r1 =
                                output1.ToRelations(RelationType.ConnectsTo, isoc);
                            // An edge already copied into output1 is not added to output2 again.
                            foundEdge = r1.FirstOrDefault(e => e.Source == inputOutEdge.Source && e.Target == inputOutEdge.Target);
                        }
                        if (foundEdge == null)
                        {
                            Connection<IsoComponent> conn = inputOutEdge as Connection<IsoComponent>;
                            if (conn != null)
                            {
                                output2.Relate(RelationType.ConnectsTo, conn.Source, conn.Target, 
                                    conn.SourcePointName, conn.TargetPointName);
                            }
                            else
                            {
                                output2.Relate(RelationType.ConnectsTo, inputOutEdge.Source, inputOutEdge.Target);
                            }
                        }
                    }
                }
            }
        }

        public static bool FindSplitPointInInputGraph(IsoModel input, Point3d splitPoint, bool infoOnly, out IsoComponent isocomp1, out IsoComponent isocomp2)
        {
            var modelChanged = false;
            return FindSplitPointInInputGraph(input, splitPoint, infoOnly, out isocomp1, out isocomp2, ref modelChanged);
        }

        public static bool FindSplitPointInInputGraph(IsoModel input, Point3d splitPoint, bool infoOnly, out IsoComponent isocomp1, out IsoComponent isocomp2, ref bool modelChanged)
        {
            isocomp1 = null;
            isocomp2 = null;
            IsoComponent isoc1 = null;
            IsoComponent isoc2 = null;
            modelChanged = false;

            // Only non-end-connection pipe-run components that have at least one connection are
            // checked as split candidates.
            foreach (var isoc in input.Find(RelationType.ConnectsTo))
            {
                PipeRunComponent pipe = isoc.Representation as PipeRunComponent;
                if (pipe == null || Util.IsEndConnection(pipe))
                {
                    continue;
                }
                if (!input.HasFromRelations(RelationType.ConnectsTo, isoc) &&
                    !input.HasToRelations(RelationType.ConnectsTo, isoc))
                {
                    continue;
                }

                var pipenr = pipe as Pipe;
                // A connection point at the split point counts for a pipe, or for another
                // component only when it has a connection type.
                if (pipe.ConnectionPoints.Any(p => Point3dComparer.Default.Equals(p, splitPoint)
                    && (!String.IsNullOrEmpty(p.ConnectionType) || pipenr != null)))
                {
                    // infoOnly reports only whether the point exists, without searching for
                    // neighbours or changing the model.
                    if (infoOnly)
                    {
                        return true;
                    }

                    //!Pipe or Pipe with Conn Type Set to start
                    if (!FindConnectedComponentsAtSplitPoint(input, isoc, splitPoint, out isocomp1, out isocomp2))
                    {
                        continue;
                    }
                  
                    #region Indentation fix WOW:397
                    //BT-11007:Comparision Between Equivalent and Identical.
                    //BT-10589: Replace '=='  with 'Equals'
                    //Wow:397 : Bolt and Gasket doesnot come in between any split points
                    //therefore fix is a bit simpler.'Bolt' and  'Gasket' comes after a 'Flange'
                    //tailing others.
                    //Example..elbow and flange if swapped does not matter, the split point has
                    //been identified..however for 'Gasket' and 'Bolt' use the below rule..as for
                    //the purpose of identifying split point upto the 'Flange' is sufficient.
                    //Only isocomp1 comp is treated due to the fact the module uses 
                    //find(RelationType.ConnectsTo) and the swapped isocomp2 components will be 
                    //found latter on
                    if (isocomp1.Representation is Bolt && Util.IsGasket(isocomp2.Representation) ||
                        Util.IsGasket(isocomp1.Representation) && isocomp2.Representation is Bolt )
                    {
                        isoc1 = isocomp1;
                        isoc2 = isocomp2;
                        continue;
                    }

                    if (Util.IsReinforcementPad(isocomp1.Representation) && Util.IsWeld(isocomp2.Representation) ||
                        Util.IsReinforcementPad(isocomp2.Representation) && Util.IsWeld(isocomp1.Representation))
                    {
                        isoc1 = isocomp1;
                        isoc2 = isocomp2;
                        continue;
                    }
                    #endregion Indentation fix

                    //Default Implementation! Exited at Pipe
                    return true;
                }

                // A point strictly inside a pipe, excluding its ends, cuts that pipe in two. A
                // failed cut (null second piece) returns false.
                if (pipenr != null && IsSplitPointOnMiddleOfPipe(pipenr, splitPoint))
                {
                    if (infoOnly)
                    {
                        return true;
                    }
                    isocomp1 = isoc;
                    isocomp2 = SplitAtTheMiddleOfPipe(input, isoc, splitPoint, ModelType.Representation, null);
                    modelChanged = isocomp2 != null;
                    return modelChanged;
                }
            }
            // The fallback pair is used only when no other pair was found.
            if (isocomp1 == null && isocomp2 == null)
            {
                if (isoc1 != null && isoc2 != null)
                {
                    isocomp1 = isoc1;
                    isocomp2 = isoc2;
                }
            }

            return (isocomp1 != null) && (isocomp2 != null);

        }

        /// <summary>
        /// If the connection at this break point exists, it is backed up and removed
        /// After the split, this breaking point may become part of output1 or output2 depending on which
        /// vertex is reachable from the first vertex.
        /// 
        /// If the backup doesn't happen, after splitting, the break point will belong to output1, the output2
        /// wouldn't contain anything about this break point at all.
        /// </summary>
        private void BackupConnection(IComponentGraph<IsoComponent> input, ref IsoComponent iso1, ref IsoComponent iso2)
        {
            var rel = input.FindRelations(iso1, iso2)
                .OfType<Connection<IsoComponent>>();
            var conn = rel?.FirstOrDefault();
            if (!conn.IsNull() && (conn.Type | RelationType.ConnectsTo) == RelationType.ConnectsTo)
            {
                _backupConn.SetConn(conn);
                input.Unrelate(RelationType.ConnectsTo, iso1, iso2);
            }
        }

        private static bool ArePipeStartEndPointInCorrectOrder(IComponentGraph<IsoComponent> model, IsoComponent isoPipe,
            ModelType type)
        {
            var pipe = isoPipe[type];
            var conns = model.FromRelations(RelationType.ConnectsTo, isoPipe).OfType<Connection<IsoComponent>>();
            if (!conns.IsNull() && conns.Count() != 0)
            {
                foreach (Connection<IsoComponent> conn in conns)
                {
                    var outPt = conn.GetSourcePoint(type);
                    if (outPt.HasValue
                        && pipe.Start.Point.IsEqualTo(outPt.Value.Point)
                        )
                    {
                        return true;
                    }
                }
            }
            else
            {
                conns = model.ToRelations(RelationType.ConnectsTo, isoPipe).OfType<Connection<IsoComponent>>();
                if (!conns.IsNull() && conns.Count() != 0)
                {
                    foreach (Connection<IsoComponent> conn in conns)
                    {
                        var inPt = conn.GetSourcePoint(type);
                        if (inPt.HasValue
                            && pipe.End.Point.IsEqualTo(inPt.Value.Point)
                            )
                        {
                            return true;
                        };
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Split Pipe at point
        /// </summary>
        /// <param name="input">Iso Model where the pipe is contained</param>
        /// <param name="isoPipe">Pipe component to split</param>
        /// <param name="splitPoint">Split point</param>
        /// <param name="type">Decides where split points are stored, model or representation</param>
        /// <param name="connConfig">Configuration to create ISO weld, ignored if null</param>
        /// <returns>Original pipe will contain everything up to split point.
        /// Returned value contains everything from before to after split point.
        /// </returns>
        public static IsoComponent SplitAtTheMiddleOfPipe(IsoModel input, IsoComponent isoPipe, Point3d splitPoint, ModelType type, IsoConnectorConfig connConfig)
        {
            if (input.IsNull() || isoPipe.IsNull())
            {
                throw new ArgumentNullException();
            }
            // The clone with a new id becomes the second part of the pipe.
            IsoComponent isoPipe2nd = isoPipe.Clone();
            isoPipe2nd.AssignNewId(); // This will be a new line after split
            Component[] pipes = { isoPipe[ModelType.Geometric], isoPipe[ModelType.Representation] };
            Component[] pipes2 = { isoPipe2nd[ModelType.Geometric], isoPipe2nd[ModelType.Representation] };
            // Index 0 is geometric and 1 is representation. The other model type is then squashed
            // by the same ratio.
            int index = (type == ModelType.Geometric ? 0 : 1);

            var pipeStart = pipes[index].Start.Point;
            var pipeEnd = pipes[index].End.Point;
            var pipeSegment = new LineSegment3d(pipeStart, pipeEnd);
            Connector conn1st = new Connector();
            Connector conn2nd = new Connector();
            Connector[] conns = { conn1st, conn2nd };

            var pipe2ndEndName = pipes[index].End.Name; // element used on 'pipe' at start of 2nd segment
            var pipe1stEndName = pipes[index].Start.Name; // element used on 'pipe' at end of 1st segment

            var isoEnd = pipes2[index].End.Point;
            double squashRatio = 0;

            IsoPoint3d connPoint;
            ModelType otherType;
            Point3d pipeStartPt;
            Point3d? breakPoint;


            // The first pipe end will become what is given and the length will be changed
            if (ArePipeStartEndPointInCorrectOrder(input, isoPipe, type))
            {
                pipes2[index].Start.Point = splitPoint; // the second part of the pipe will start at line3d
                pipes[index].End.Point = splitPoint; // the first part of the pipe will end at the line3d
                connPoint = pipes[index].End;
                var conn1stVector = pipes[index].End - pipes[index].Start;
                // pipes2[index].End is still the original far end, so conn2ndVector is the full
                // length.
                var conn2ndVector = pipes2[index].End - pipes[index].Start;

                if (!Util.FuzzyZero(conn2ndVector.Length))
                {
                    // Ratio of the first-part length to the full length. Example: a 10 m pipe
                    // split at 4 m gives 0.4, and a 5-unit representation then splits at 2.
                    squashRatio = conn1stVector.Length / conn2ndVector.Length;
                }
            }
            else
            {
                // The other pipe end will become what is given and the length will be changed
                isoEnd = pipes2[index].Start.Point;
                pipes2[index].End.Point = splitPoint; // the second part of the pipe will END the pipe at line3d
                pipes[index].Start.Point = splitPoint; // the first part of the pipe will START the pipe at the line3d
                connPoint = pipes[index].Start;
                Util.Swap(ref pipe2ndEndName, ref pipe1stEndName);
                var conn1stVector = pipes[index].Start - pipes[index].End;
                var conn2ndVector = pipes2[index].Start - pipes[index].End;

                if (!Util.FuzzyZero(conn2ndVector.Length))
                {
                    squashRatio = conn1stVector.Length / conn2ndVector.Length;
                }
            }

            conns[index].Start = conns[index].End = connPoint;
            conns[index].Start.ConnectionType = conns[index].End.ConnectionType = null;
            index = 1 - index;
            otherType = (type == ModelType.Geometric ? ModelType.Representation : ModelType.Geometric);
            connPoint = pipes[index].Start;
            pipeStartPt = connPoint.Point;
            // break shift point
            // can be added here, for not only geometric but representation
            breakPoint = GetPairBreakPoint(type, splitPoint);
            // Find end point of other pipe and squash it by the same ratio
            if (ArePipeStartEndPointInCorrectOrder(input, isoPipe, otherType))
            {
                var c2ndV = pipes[index].End - pipes[index].Start;
                if (!Util.FuzzyZero(c2ndV.Length))
                {
                    // A registered break point pair overrides the squash ratio for the other model
                    // type.
                    connPoint.Point = breakPoint.HasValue ? breakPoint.Value :
                        pipes[index].Start + c2ndV * squashRatio;
                }
                // If the other model's split would fall on its start, the cut ends of the first
                // model are restored and null means no split.
                if (connPoint.Point.IsEqualTo(pipeStartPt))
                {
                    pipes[1 - index].Start.Point = pipeStart;
                    pipes[1 - index].End.Point = pipeEnd;
                    return null;
                }

                pipes2[index].Start.Point = connPoint;
                pipes[index].End.Point = connPoint;

                //Rectifies when pipe split is involved with Dim-Str and GA-ISO  
                pipes2[1 - index].Attributes.Remove("END1");
                pipes[1 - index].Attributes.Remove("END2");
                //Rectifies when both pipe split and Split-Symbol Insert is involved.
                pipes2[index].Attributes.Remove("END1");
                pipes[index].Attributes.Remove("END2");
            }
            else
            {
                var cV = pipes[index].Start - pipes[index].End;
                if (!Util.FuzzyZero(cV.Length))
                {
                    connPoint.Point = breakPoint.HasValue ? breakPoint.Value :
                        pipes[index].End + cV * squashRatio;
                }

                if (connPoint.Point.IsEqualTo(pipeStartPt))
                {
                    pipes[1 - index].Start.Point = pipeStart;
                    pipes[1 - index].End.Point = pipeEnd;
                    return null;
                }

                pipes2[index].End.Point = connPoint;
                pipes[index].Start.Point = connPoint;

                //Rectifies when pipe split is involved with Dim-Str and GA-ISO  
                pipes2[1 - index].Attributes.Remove("END2");
                pipes[1 - index].Attributes.Remove("END1");
                //Rectifies when both pipe split and Split-Symbol Insert is involved.
                pipes2[index].Attributes.Remove("END2");
                pipes[index].Attributes.Remove("END1");

            }

            conns[index].Start = conns[index].End = connPoint;
            conns[index].Start.ConnectionType = conns[index].End.ConnectionType = null;

            index = 0; // reset back

            //find relation, if originally, iodModel.ToRelations.Source == comp then
            //new relation will be isoModel.Relate(ConnectsTo, isoPipe2nd, comp
            foreach (var cs in input.ToRelations(RelationType.ConnectsTo, isoPipe).ToArray())
            {
                // Move connections from input to conn2
                var conn = cs as Connection<IsoComponent>;
                if (conn != null)
                {
                    if (pipes[index].DynamicConnectionPoints.Any(p => p.Name == conn.SourcePointName) ||
                        Util.IsEndConnection(cs.Target.Model))
                    {
                        var cPt = conn.GetSourcePoint(type).Value.Point;
                        cPt = pipeSegment.GetClosestPointTo(cPt).Point;
                        // Connections on a dynamic point or to an end connection move to the
                        // second part only if they lie between the split and the far end.
                        if (!IsPointOnLineSegment(splitPoint, isoEnd, cPt))
                        {
                            continue;
                        }
                    }
                    // Any other outgoing connection always moves to the second part.
                    input.Relate(RelationType.ConnectsTo, isoPipe2nd, conn.Target, conn.SourcePointName, conn.TargetPointName);

                }
                else
                {
                    input.Relate(RelationType.ConnectsTo, isoPipe2nd, cs.Target);
                }
                input.RemoveRelation(cs);
            }

            foreach (var cs in input.FromRelations(RelationType.ConnectsTo, isoPipe).ToArray())
            {
                Connection<IsoComponent> conn = cs as Connection<IsoComponent>;
                if (conn != null)
                {
                    var cPt = conn.GetTargetPoint(type).Value.Point;
                    cPt = pipeSegment.GetClosestPointTo(cPt).Point;
                    // Incoming connections move only when their point lies on the second part.
                    if (IsPointOnLineSegment(splitPoint, isoEnd, cPt))
                    {
                        input.Relate(RelationType.ConnectsTo, conn.Source, isoPipe2nd, conn.SourcePointName, conn.TargetPointName);
                        input.RemoveRelation(cs);
                    }
                }
            }
            //BT-07524: RemoveRelation invalidates the iterator loop, therefore call removerelation in their out-of-scope(next) loop.
            //As an alternative to split-point-marker,the 'None' option cause the below behavior, non-removal of the Annotates chain
            //could cause wrong dependent creation further down but the chain will be gone away if isoModel is null.
            var foundAnns = input.ToRelations(RelationType.Annotates, isoPipe).ToArray();
            foreach (var ann in foundAnns)
            {
                Component rep = ann.Target[type];
                if (rep is Annotation && IsPointOnLineSegment(splitPoint, isoEnd, rep.Start))
                {
                    input.Relate(RelationType.Annotates, isoPipe2nd, ann.Target);
                    input.RemoveRelation(ann);
                }
            }

            // With a connector config, a weld joins the two parts. Otherwise the parts are
            // connected directly.
            var connectorWeld = CreateIsoWeld(conns, connConfig, input.Controller.Config.Settings);

            // Add Weld Component
            // Fixed for re-associating conn2 - connectorweld another way round.
            if (!connectorWeld.IsNull())
            {
                input.Relate(RelationType.ConnectsTo, isoPipe, connectorWeld, pipe2ndEndName, conns[0].Start.Name);
                input.Relate(RelationType.ConnectsTo, connectorWeld, isoPipe2nd, conns[0].End.Name, pipe1stEndName);
            }
            else
            {
                input.Relate(RelationType.ConnectsTo, isoPipe, isoPipe2nd, pipe2ndEndName, pipe1stEndName);
            }
            // Dynamic points without a matching connection after the split are removed from both
            // parts.
            CleanupDynamicPoints(isoPipe, input);
            CleanupDynamicPoints(isoPipe2nd, input);
            pipeSegment.Dispose();
            return isoPipe2nd;
        }

        private static IsoComponent CreateIsoWeld(Connector[] welds, IsoConnectorConfig connConfig, IsoConfigDefinition config)
        {
            // A null config means no weld.
            if (connConfig.IsNull())
            {
                return null;
            }
            IsoComponent isocomp = null;
            double makeupLength = config.Geometry.MakeupLength;
            //Similiar to FIXSPLITWELD,but leave the connector length as zero, does not make a differences
            //as the symbol given is a weld symobl.
            //NOTE: MAKEUPWELD symbol should be defined in the axs else symbol won't be added.
            //Therefore the fix is again effective  to FIXSPLITWELD config only.

            foreach (var w in welds)
            {
                w.ClassName = connConfig.ConnectorTypeName;
                w.OrigClassName = w.ClassName;
                w.SymbolName = connConfig.SymbolName;

                if (connConfig.ConnectorType == ConnectorType.FieldFitWeld)
                {
                    w.AdditionalLength = makeupLength;
                }

                if (!connConfig.Attributes.IsNull())
                {
                    // Configured attributes replace existing keys of the same name.
                    foreach (string k in connConfig.Attributes.AllKeys)
                    {
                        w.Attributes.Remove(k);
                    }
                    w.Attributes.Add(connConfig.Attributes);
                }
                if (!connConfig.ConnectionType.IsNull())
                {
                    w.Start.ConnectionType = w.End.ConnectionType = connConfig.ConnectionType;
                }
                // The point names are cleared, so SetDefaults can assign its own.
                w.Start.Name = null;
                w.End.Name = null;

                w.SetDefaults(config);
            }
            isocomp = new IsoComponent(welds[0], welds[1]);
            isocomp.Config = config.DefaultTheme;
            return isocomp;
        }

        private static void CleanupDynamicPoints(IsoComponent isoc, IsoModel model)
        {
            var points = model.FindConnections(isoc).Select(p => p.SourcePointName);
            isoc.Model.DynamicConnectionPoints.RemoveAll(p => !points.Contains(p.Name));
            isoc.Representation.DynamicConnectionPoints.RemoveAll(p => !points.Contains(p.Name));
        }

        /// <summary>
        /// Count the number of vertices that are reachable nondirectionally from
        /// the isosource
        /// </summary>
        /// <returns></returns>
        public static int CountVertexNumberNondirectionalConnectToComponent(IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph, IsoComponent isosource)
        {

            if (((object)graph) == null || ((object)isosource) == null)
            {
                throw new ArgumentNullException();
            }


            UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>> dfs =
                 CreateUndirectedDFSAlgorithm(graph);
            dfs.Compute(isosource);

            int count = 0;

            foreach (IsoComponent isocomp in graph.Vertices)
            {
                if (dfs.VerticesColors[isocomp] != GraphColor.White)
                {
                    var modelcomp = isocomp.Model;
                    if (modelcomp is PipeRunComponent && !modelcomp.Start.Point.IsEqualTo(modelcomp.End.Point))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        static bool IsNondirectionalReachable(IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph, IsoComponent isosource, IsoComponent isotarget)
        {

            UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>> dfs =
                 CreateUndirectedDFSAlgorithm(graph);
            dfs.Compute(isosource);

            return dfs.VerticesColors[isotarget] != GraphColor.White;

        }

        /// <summary>
        /// Create a nondirectional depth-first-search algorithm based on the given graph
        /// </summary>
        /// <param name="graph"></param>
        /// <returns></returns>
        public static UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>> 
            CreateUndirectedDFSAlgorithm(IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> graph)
        {
            // create a undirected bidectional graph
            var g = new UndirectedBidirectionalGraph<IsoComponent, Relation<IsoComponent>>(graph);
            return new UndirectedDepthFirstSearchAlgorithm<IsoComponent, Relation<IsoComponent>>(g);
        }

        private static bool IsSplitPointOnMiddleOfPipe(Pipe pipe, Point3d splitpoint)
        {
            var pipeStart = pipe.Start;
            var pipeEnd = pipe.End;
            return IsPointOnLineSegment(pipeStart, pipeEnd, splitpoint) &&
                   !Util.FuzzyZero(splitpoint.DistanceTo(pipeEnd)) &&
                   !Util.FuzzyZero(splitpoint.DistanceTo(pipeStart));

        }

        public static bool IsPointOnLineSegment(Point3d startPt, Point3d endPt, Point3d pt)
        {
            // Collinear within tolerance when the two distances add up to the length. Example: 3 +
            // 7 = 10 for a 10-unit segment.
            return Util.FuzzyEqual(pt.DistanceTo(startPt) + pt.DistanceTo(endPt), startPt.DistanceTo(endPt));
        }

        public static bool IsPointOnLineSegment(Component comp, Point3d pt)
        {
            var pipeComp = comp as Pipe;
            if (pipeComp == null)
            {
                return false;
            }
            return IsPointOnLineSegment(pipeComp.Start, pipeComp.End, pt);
        }
        

        
        // if comp1 and comp2 as pipe, extend comp2 end the  point
        // this is for the pipe 1003 split, comp1 is continuation,comp2 is not
        // should be use ConnectionPoints, not the Model.Start.Point
        public static Point3d? GetPointOnLineSegment(Component comp1, Point3d pt, Component comp2)
        {
            if (comp1 == null || comp2 == null)
            {
                return null;
            }
            if (!IsPointOnLineSegment(comp1, pt))
            {
                return null;
            }
            Point3d? pt1 = null;
            if (comp1.DynamicConnectionPoints.Count() == 0)
            {
                pt1 = CalculateBreakupPoint(comp1.Start, comp1.End, pt, comp2.Start, comp2.End);
            }
            else
            {
                var sortedPoints = GetSortedDynamicPoints(comp1);
                var sortedPoints2 = GetSortedDynamicPoints(comp2);
                // The segment between sorted dynamic points that holds the point is mapped to the
                // same segment on comp2. This assumes comp2 has as many dynamic points.
                for (int i = 0; i < sortedPoints.Count - 1; i++)
                {
                    var comp1StartPt = sortedPoints[i];
                    var comp1EndPt = sortedPoints[i + 1];
                    if (IsPointOnLineSegment(comp1StartPt, comp1EndPt, pt))
                    {
                        pt1 = CalculateBreakupPoint(comp1StartPt, comp1EndPt, pt,
                            sortedPoints2[i], sortedPoints2[i + 1]);
                        break;
                    }
                }
            }
            return pt1;
        }

        public static Point3d? GetPairBreakPoint(ModelType type, Point3d pt)
        {

            int index = (type == ModelType.Geometric ? 0 : 1);
            foreach (Point3d[] pts in breakPointPairs)
            {
                // Exact equality, without tolerance, is used to match the registered point.
                if (pts[index] == pt)
                {
                    return pts[1 - index];
                }
            }
            return null;
        }

        private static List<IsoPoint3d> GetSortedDynamicPoints(Component comp)
        {
            var lineSeg = new LineSegment3d(comp.Start, comp.End);
            var sortedPoints = comp.DynamicConnectionPoints.ToList();
            // Points are ordered by their parameter along start to end.
            sortedPoints.Sort((a, b) => Math.Sign(lineSeg.GetParameterOf(a) - lineSeg.GetParameterOf(b)));
            sortedPoints.Insert(0, comp.Start);
            sortedPoints.Add(comp.End);
            return sortedPoints;
        }

        // comp1Start.Point is on the line segment of comp1End.Point and point
        // comp2Start.Point is on the line segment of comp2End.Point and point/
        // the point position on comp1Start.Point to comp1End.Point is roughly the same
        // as the point onto comp2Start.Pt ot comp2End.Pt( 3:4 - 3:4)
        // use the ratio.
        private static Point3d? CalculateBreakupPoint(IsoPoint3d comp1Start, IsoPoint3d comp1End,
            Point3d pt, IsoPoint3d comp2Start, IsoPoint3d comp2End)
        {
            var vec = comp1Start.Point.GetVectorTo(pt);
            Vector3d vec1 = comp1Start.Point.GetVectorTo(comp1End.Point);

            //AsserShould not use the Util.FuzzeyZero here... use Vector3d.IsZero
            //Else Initial Default Attribute dropped hence part-spec-image dropped.
            //Or use Vector3d.IsZeroLength() method from the left vector which called it.
            if(vec.IsZeroLength() || vec1.IsZeroLength())
            {
                return null;
            }

            // Example: a point 3 along a 4-unit segment gives 0.75, which is 0.75 of comp2's
            // segment.
            var squashRatio = vec.Length / vec1.Length;
            vec = comp2Start.Point.GetVectorTo(comp2End.Point);
            vec = vec.MultiplyBy(squashRatio);
            var breakupPoint = comp2Start.Point + vec;
            return breakupPoint;
        }

        private static bool FindConnectedComponentsAtSplitPoint(IComponentGraph<IsoComponent> input, IsoComponent isocomp, Point3d splitPoint, out IsoComponent isocomp1, out IsoComponent isocomp2)
        {
            isocomp1 = null;
            isocomp2 = null;
            IsoModel isoModel = input as IsoModel;
            var outgoingEdges = input.ToRelations(RelationType.ConnectsTo, isocomp);
            foreach (var outgoingEdge in outgoingEdges)
            {
                var isoc = outgoingEdge.Target;
                var pipe = isoc[ModelType.Representation] as PipeRunComponent;
                // Stub-in connections onto a main pipe and end connections are not used as a split
                // pair.
                if (pipe != null && !Util.IsEndConnection(pipe) && !Util.IsStubInMainPipeConnection(outgoingEdge as Connection<IsoComponent>, isoModel))
                {
                    if (pipe.ConnectionPoints.Any(p => Point3dComparer.Default.Equals(p, splitPoint)))
                    {
                        isocomp1 = isocomp;
                        isocomp2 = isoc;
                        return true;
                    }
                }
            }

            var incomingEdges = input.FromRelations(RelationType.ConnectsTo, isocomp);
            foreach (var incomingEdge in incomingEdges)
            {
                var isoc = incomingEdge.Source;
                var pipe = isoc[ModelType.Representation] as PipeRunComponent;
                if (pipe != null && !Util.IsEndConnection(pipe) && !Util.IsStubInMainPipeConnection(incomingEdge as Connection<IsoComponent>, isoModel))
                {
                    if (pipe.ConnectionPoints.Any(p => Point3dComparer.Default.Equals(p, splitPoint)))
                    {
                        isocomp1 = isoc;
                        isocomp2 = isocomp;
                        return true;
                    }
                }
            }

            return (isocomp1 != null) && (isocomp2 != null);
        }
        
        #region SM-tool integration

        private void AddSplitMark(IsoComponent target, Component source, Point3d splitPoint, string symbol, IsoComponent connRef, bool toRef)
        {
            AddSplitMark(target, source, splitPoint, symbol, connRef, toRef, null, null);
        }

        private void AddSplitMark(IsoComponent target, Component source, Point3d splitPoint, string symbol, IsoComponent connRef, bool toRef, Vector3d? direction, Vector3d? normal)
        {
            if (target.IsNull() || source.IsNull())
            {
                throw new ArgumentNullException();
            }
            
            // No need to add the additional dimension line stuff
            if (Util.IsReferenceDimensionStuff(source))
            {
                return;
            }

            bool isPipe = source is Pipe;

            // If the target was already an end connection and it was added in a previous split, update the symbol
            if ((target.Model is EndConnection) && !(Util.IsEndConnectionPipe(target.Model) & isPipe))
            {
                var symbolUpdated = string.IsNullOrEmpty(symbol) ? string.Empty : symbol;
                ((EndConnection)target.Model).SymbolName = symbolUpdated;
                ((EndConnection)target.Representation).SymbolName = symbolUpdated;
                return;
            }
            
            EndConnection end = new EndConnection();
            end.Start.Point = splitPoint;
            end.End.Point = splitPoint;
            end.SplitMark = true;

            end.SetAttributes(source.Attributes);
            // These attributes are removed from the copied source attributes so that they do not
            // tie the mark to the source.
            if (end.Attributes["SUB-COMPONENT"] != null) // it should not block the flow
            {
                end.Attributes.Remove("SUB-COMPONENT");
            }

            if (end.Attributes["PULLEDPIPE-ID"] != null) // it should not block the flow
            {
                end.Attributes.Remove("PULLEDPIPE-ID");
            }

            if (isPipe)
            {
                // For a pipe, the mark's start is placed on the split side.
                if (source.Start.Point == splitPoint)
                {
                    end.Start = source.Start;
                    end.End = source.End;
                }
                else
                {
                    end.Start = source.End;
                    end.End = source.Start;
                }
                var pipeRep = source as PipeRunComponent;
                if (pipeRep != null && pipeRep.Continuation == true)
                {
                    end.BlockText = source.BlockText; // copy the basket number
                }
            }
            if (direction.HasValue && normal.HasValue)
            { 
                // BT-10591:The input 'normal' vector value is not reliable therefore TO BE used vector validations before setting '.normal' vector
                // in case of bogus '.normal' vector value pipe does not exit properly as it is trusted that the 'dynamic connection' is disabled.
                // when siwthed to true
                end.DynamicConnection = true;
                end.NormalVector = normal.Value;
                end.Start.Direction = direction.Value;
                end.End.Direction = direction.Value.Negate();
            }
            else
            {
                end.DynamicConnection = false;
            }
            
            // Make sure both the model and representation ClassName are EndConnection
            // OVERWRITE, the original representations must be removed
            end.ClassName = end.GetType().Name;
            end.OrigClassName = end.ClassName;

            end.SymbolName = string.IsNullOrEmpty(symbol) ? string.Empty : symbol;

            // add digital locks
            end.SetReference(connRef, toRef);
            end.SetDefaults(_smModel.Controller.Config.Settings);
            var connPt = target.Representation.ConnectionPoints.FirstOrDefault(p => Point3dComparer.Default.Equals(splitPoint, p));

            // Add to target graph
            if (String.IsNullOrEmpty(connPt.Name)) // Default Behavior! Should Not Process the Remaining ConnPts
            {
                return;
            }
            var isocomp = new IsoComponent(end);
            _smModel.Relate(RelationType.ConnectsTo, target, isocomp, connPt.Name, end.Start.Name); //Default, Representation
            // If there is dynamic connection point in a component.'EndConnection' should be attached to this 'Components'(Model) 'ConnectionPoint'
            if (!String.IsNullOrEmpty(connPt.Name))
            {
                var connModelPt = target.Model.ConnectionPoints.FirstOrDefault(p => p.Name == connPt.Name);
                //Because the 'EndConn' should retain the model  connPoint for the case where cone, and EndConn
                //are representaion
                if (!String.IsNullOrEmpty(connModelPt.Name))
                {
                    // The mark takes the model connection point of the same name, so the model and
                    // the representation can differ.
                    isocomp.Model.Start.Point = isocomp.Model.End.Point = connModelPt.Point;
                }
            }
        }

        private void AddSplitMarkStubInHelper(IsoComponent endConnIsoComp, IsoModel model, IsoComponent stubInPipe, IsoComponent connedComp, IsoPoint3d splitPoint, Action AddSplitMarkerFtr)
        {
            if (endConnIsoComp.IsNull() || !(endConnIsoComp.Representation is EndConnection))
            {
                return;
            }
            EndConnection endConReprsnt = endConnIsoComp.Representation as EndConnection;
            IsoPoint3d otherPoint = stubInPipe.Representation.ConnectionPoints.FirstOrDefault(p => !Point3dComparer.Default.Equals(splitPoint, p));
            //BT-08968: Use representation to calculate the normal.
            var cenPtC = connedComp.Representation.CenterPoint;
            var vectorC = cenPtC.GetVectorTo(otherPoint);
            var normalC = vectorC.GetNormal();
            // The direction points from the centre of the connected component toward the stub's
            // far point.
            splitPoint.Direction = normalC;
            connedComp.Model.Start.Direction = normalC;
            connedComp.Representation.Start.Direction = normalC;
            connedComp.Model.End.Direction = -connedComp.Model.Start.Direction;
            connedComp.Representation.End.Direction = -connedComp.Representation.Start.Direction;
            // Rotate to the orientation of the stub in component to avoid
            // possible auto-rotation on the Spec Editor side
            var conns = model.FindRelated(RelationType.Branches, stubInPipe);
            // The end connection takes the normal of the branch and turns dynamic so that it can
            // rotate.
            if (conns.Any())
            {
                endConReprsnt.NormalVector = conns.FirstOrDefault().Representation.NormalVector;
                endConReprsnt.DynamicConnection = true; // need dynamic connection to rotate
                var cconns = _smModel.FindRelated(RelationType.Branches, connedComp);
                foreach (IsoComponent isoc in cconns)
                {
                    var comp = ((Branch)isoc.Model).Components
                        .OfType<EndConnection>()
                        .FirstOrDefault(c => c.CenterPoint == connedComp.Model.CenterPoint);
                    if (comp != null)
                    {
                        comp.DynamicConnection = true;
                    }
                }
            }
            // Set the normal to the orientation of the end point and rotate perpendicular
            // to normal from direction of branch pipe
            endConReprsnt.Rotation = endConReprsnt.NormalVector.GetPerpendicularVector()
                                    .GetAngleTo(normalC, endConReprsnt.NormalVector);
            AddSplitMarkerFtr();
        }

        private void AddSplitMark(IsoComponent comp, IsoComponent otherComp, Connection<IsoComponent> connection, bool source, string symbol, IsoComponent connRef, bool toRef)
        {
            // Both components must belong to the connection. Otherwise an ArgumentException naming
            // the argument is thrown.
            if (!FuzzyComponentComparer.Default.Equals(connection.Source, otherComp) &&
                !FuzzyComponentComparer.Default.Equals(connection.Target, otherComp))
            {
                throw new ArgumentException("otherComp");
            }
            if (!FuzzyComponentComparer.Default.Equals(connection.Source, comp) &&
                !FuzzyComponentComparer.Default.Equals(connection.Target, comp))
            {
                throw new ArgumentException("comp");
            }

            // placed above the 'otherModel', instead of 'model' MainPipe.
            // Used  for 'DimensionLoopIso'. And displaying split-symbol on the 'StubInPipe' instead of MainPipe. 
            var sourcePt = FuzzyComponentComparer.Default.Equals(connection.Source, otherComp) ?
                                connection.GetSourcePoint(ModelType.Representation) :
                                connection.GetTargetPoint(ModelType.Representation);
            if (!sourcePt.HasValue)
            {
                return;
            }
            var splitPoint = sourcePt.Value;

            // take on what the connection point was on the other component
            Component otherRep = otherComp.Representation;

            //BT-08958: FIX: A Work-Around Fix, its better to use proper return type from 'DoesContainPoint'
            //instead of using 'Any'...Note: [Util.FuzzeyZero invaldated there are situations where '.DynamicConnectionPoint'
            //are associated with '.Point'(PoinZero). However the ConnPoints are not-associated with 'DynConnPoints' which genrates
            //an incorrect SplitSymbol Insert during 'Split'can anyother.
            if (otherRep.DynamicConnectionPoints.Any(p => p.Name == (source ? connection.TargetPointName : connection.SourcePointName)))
            {
                var reinForcePad = _smModel.FindRelated(RelationType.ConnectsTo, comp).FirstOrDefault(c => Util.IsReinforcementPad(c.Representation));
                if (!reinForcePad.IsNull())
                {
                    SetTempOrientaionforReinformentPad(reinForcePad, _smModel);
                }
                AddSplitMark(comp, otherRep, splitPoint, symbol, connRef, toRef, otherRep.Start.Direction, otherRep.NormalVector);
                AddSplitMark(comp, Util.Reverse(otherRep), splitPoint, symbol, connRef, toRef, otherRep.End.Direction, otherRep.NormalVector);
                return;
            }
            else if (IsDynamicConnector(comp, _smModel))
            {
                var relatedconn = _smModel.FindConnections(comp);
                if (relatedconn.Any(conn => conn.Target.Representation.DynamicConnectionPoints.Any(p => p.Point.IsEqualTo(splitPoint))))
                {
                    var reinForcePad = _smModel.FindRelated(RelationType.ConnectsTo, comp).FirstOrDefault(c => Util.IsReinforcementPad(c.Representation));
                    if (!reinForcePad.IsNull())
                    {
                        SetTempOrientaionforReinformentPad(reinForcePad, _smModel);
                    }
                    AddSplitMark(comp, otherRep, splitPoint, symbol, connRef, toRef, splitPoint.Direction, otherRep.NormalVector);
                    return;
                }
            }
            else
            {
                // BT-07105: We solve the problem of only one direction of split symbol should be allowed. Universal side is the other side.
                // which should not be affected by any change in direction.
                var conns = _smModel.FindConnections(comp);
                var sourceIdList = new List<IsoComponent>();

                // Used for the VPC/MPN in pipe and its related continuation in PL and as well as for the 'fitting(child)' comp lies both 
                // in the 'Comp1' and 'Comp2'.
                // Basically redirects the split-symbol insertion from 'MainPipe' to 'StubInPipe' thus proper orientation of symbol will
                // be with-more-clarity than the other way round.
                foreach (var conn in conns)
                {
                    if (conn.Source != comp)
                    {
                        sourceIdList.Add(conn.Source);
                    }
                    else
                    {
                        sourceIdList.Add(conn.Target);
                    }
                }

                // The stub-in pipe is found by its CONTINUATION attribute, and the mark is then
                // oriented from it.
                IsoComponent stubInPipe = sourceIdList.FirstOrDefault(c => c.Model.Attributes.AllKeys.Contains(CONTINUATION) && c.Model is Pipe);
                IsoComponent connedComp = sourceIdList.FirstOrDefault(c => c != stubInPipe);

                //Validate otherComp similiarly as done for the IsoComponent=MainPipe End/StrtPt Continuation.
                if (comp.Representation is EndConnection && otherComp.Representation.Attributes.AllKeys.Contains(CONTINUATION) && otherComp.Representation is Pipe)
                {
                    stubInPipe = otherComp;
                    connedComp = comp;
                }
                else if (otherComp.Representation is EndConnection && comp.Representation.Attributes.AllKeys.Contains(CONTINUATION) && comp.Representation is Pipe)
                {
                    stubInPipe = comp;
                    connedComp = otherComp;
                }

                // Each case below places the mark on the end connection next to the stub-in where
                // one exists, and otherwise on comp.
                if (stubInPipe != null && connedComp != null)
                {
                    //Weapon 400: Scenario Representation:Fitting-StubIn-->MainPipe...solution: Representation:EndConn-StubIn-->MainPipe
                    if (connedComp.Representation is EndConnection)
                    {
                        AddSplitMarkStubInHelper(connedComp, _smModel, stubInPipe, connedComp, splitPoint, () =>
                        {
                            var reinForcePad = _smModel.FindRelated(RelationType.ConnectsTo, connedComp).FirstOrDefault(c => Util.IsReinforcementPad(c.Representation));
                            if (!reinForcePad.IsNull())
                            {
                                SetTempOrientaionforReinformentPad(reinForcePad, _smModel);
                            }
                            AddSplitMark(connedComp, otherRep, splitPoint, symbol, connRef, toRef, splitPoint.Direction, otherRep.NormalVector);
                        });
                        return;
                    }
                    else if (Util.IsReinforcementPad(connedComp.Representation))
                    {
                        var ConnToEc = conns.FirstOrDefault(conn => conn.Target.Representation is EndConnection);
                        if (ConnToEc != null)  // Scenario:Reinforecemnt Pad -> EndConnection -> StubIn ->MainPipe
                        {
                            var ecComp = ConnToEc.Target;
                            AddSplitMarkStubInHelper(ecComp, _smModel, stubInPipe, connedComp, splitPoint, () =>
                            {
                                //BT-07527: Additional OriWorkAround.Only SplitMarkerFtrImplementation instead of (AddSplitMarkSource,AddSptMarkTgt)
                                //which involves the case RepadOri primarily lost during the last SptMrkInsert followed by another.
                                //Orientation of Rpad only matters when its in the begining of the split, therefore it is separate for both
                                //start and end component of split-marker insert is achieved within the same this context.
                                //Note:(using ModelOri instead of RepOri to let autorotate care the symbol onto the universal side of the bore)
                                SetTempOrientaionforReinformentPad(connedComp, _smModel);
                                AddSplitMark(ecComp, otherRep, splitPoint, symbol, connRef, toRef, splitPoint.Direction, otherRep.NormalVector);
                            });
                            return;

                        }
                        else // Scenario: Reinforecemnt Pad -> StubIn ->MainPipe
                        {
                            AddSplitMark(comp, otherRep, splitPoint, symbol, connRef, toRef, splitPoint.Direction, otherRep.NormalVector);
                            return;
                        }
                    }
                    else if (Util.IsWeld(connedComp.Representation))
                    {
                        var ConnToEc = _smModel.FindRelated(RelationType.ConnectsTo, connedComp).FirstOrDefault(c => c.Representation is EndConnection);
                        if (!ConnToEc.IsNull())  // Scenario:Weld -> EndConnection -> StubIn ->MainPipe
                        {
                            AddSplitMarkStubInHelper(ConnToEc, _smModel, stubInPipe, connedComp, splitPoint, () =>
                            {
                                //(using ModelOri instead of RepOri to let autorotate care the symbol onto the universal side of the bore)
                                var reinForcePad = _smModel.FindRelated(RelationType.ConnectsTo, connedComp).FirstOrDefault(c => Util.IsReinforcementPad(c.Representation));
                                if (!reinForcePad.IsNull())
                                {
                                    SetTempOrientaionforReinformentPad(reinForcePad, _smModel);
                                }
                                AddSplitMark(ConnToEc, otherRep, splitPoint, symbol, connRef, toRef, splitPoint.Direction, otherRep.NormalVector);
                            });
                            return;
                        }
                        else // Scenario: Weld -> StubIn ->MainPipe
                        {
                            AddSplitMark(comp, otherRep, splitPoint, symbol, connRef, toRef, splitPoint.Direction, otherRep.NormalVector);
                            return;
                        }
                    }
                    else
                    {
                        // Scenario - 5a and 6,where the 'fitting ' is not in between 'Main' and 'CONTI'
                        AddSplitMark(comp, otherRep, splitPoint, symbol, connRef, toRef);
                        return;
                    }
                }
                else
                {
                    AddSplitMark(comp, otherRep, splitPoint, symbol, connRef, toRef);
                    return;
                }
            }
        }
        static void SetTempOrientaionforReinformentPad(IsoComponent rpad, IsoModel model)
        {
            if (!Util.IsReinforcementPad(rpad.Representation))
            {
                return;
            }
            var related = model.FindRelated(RelationType.ConnectsTo, rpad, ic => Util.IsPointComponent(ic.Model));

            // Pads between exactly two pipes are oriented, and anything else is left unchanged.
            if (related.Count() != 2 || related.Any(ic => !(ic.Model is Pipe)))
            {
                return;
            }
            var odRelComp = related.FirstOrDefault(n => !n.Model.Start.Point.IsEqualTo(rpad.Model.CenterPoint) && !n.Model.End.Point.IsEqualTo(rpad.Model.CenterPoint));
            var idRelComp = related.FirstOrDefault() == odRelComp ? related.LastOrDefault() : related.FirstOrDefault();
            var rpadRep = (Fitting)rpad.Representation;
            //BT-10258: The orientation of repad is determined from the 'branch' which is perpendicular
            //to 'main + branch' normal. Therefore the same is caliberated and process it to draw the split-symbol.
            var refUniVector = (rpadRep.RepadNormalVector = odRelComp.Representation.XAxis.CrossProduct(idRelComp.Representation.XAxis).GetNormal());
            var anyEnd = rpadRep.CenterPoint.GetVectorTo(idRelComp.Representation.ConnectionPoints.FirstOrDefault(p => !p.Point.IsEqualTo(rpadRep.CenterPoint)));
            rpadRep.RepadRotation = (refUniVector.CrossProduct(refUniVector.GetPerpendicularVector()).GetAngleTo(anyEnd, refUniVector));
        }

        private static bool IsDynamicConnector(IsoComponent connector, IsoModel model)
        {
            if (!(connector.Representation is Connector))
            {
                return false;
            }
            Component rep = connector.Representation;
            // Only a zero-length connector with a dynamic target point counts as dynamic.
            if (!Util.FuzzyZero(rep.Length))
            {
                return false;
            }
            var conns = model.FindConnections(connector);
            return conns.Any(conn => conn.Target.Representation.DynamicConnectionPoints.Any(dPt => dPt.Name == conn.TargetPointName));
        }

        private static bool IsExcludedFromCount(Component comp, bool includeFlanges)
        {
            // Excluded components do not consume the continuation budget. Flanges are counted only
            // when the configuration includes them.
            return (comp is Connector) || (comp is Bolt) || (!includeFlanges && (comp is IFlange))
                || (Util.IsGasket(comp)) || (comp is AnchorFitting) || (comp is EndConnection);
        }

        /// <summary>
        /// Check if all branches in a tree, excluding flanges if specified in config, have no connection to a pipe
        /// </summary>
        /// <param name="otherComp"></param>
        /// <param name="connection"></param>
        /// <param name="continuation"></param>
        /// <returns></returns>
        private bool IsExcludedSingleBranchConnectableToPipe(IsoComponent otherComp, Connection<IsoComponent> connection, bool continuation)
        {
            bool includeFlanges = Controller.Config.Settings.Split.IsoContinuationComponents.IncludeFlanges;
            //extension of scenario II - C,where 'C' represnets the third pipe adjacent to valve
            //Where the 'Initial' and 'IOTUS-> OR ' 'Weld & Flange' 'is  excluded
            Component rep = otherComp.Representation;
            // Follows a single chain through excluded components such as connectors, bolts,
            // gaskets and, optionally, flanges. It stops with false as soon as a node has more
            // than one onward connection.
            do
            {
                var allConnections = GetConnections(otherComp, connection, continuation);

                // Zero or several onward connections mean this is not a single chain leading to a
                // pipe.
                if (allConnections.Count() != 1)
                {
                    return false;
                }
                connection = allConnections.First();
                otherComp = (otherComp == connection.Source ? connection.Target : connection.Source);
                rep = otherComp.Representation;

                if (rep is Pipe)
                {
                    return true;
                }
            }
            while (IsExcludedFromCount(rep, includeFlanges));
            return false;
        }

        // Returns the component to continue from, or null when the continuation stops here
        private IsoComponent AddContinuation(ref IsoComponent comp, Connection<IsoComponent> connection, string symbol,
                                    IsoComponent connRef, bool toRef, int trueCount, ref int count,
                                    ref uint maxComps, List<IsoComponent> newCompList, bool continuation)
        {
            IsoComponent compOut = null;
            IsoComponent compIn = null;
            bool source = FuzzyComponentComparer.Default.Equals(connection.Source, comp);
            IsoComponent otherComp = (source ? connection.Target : connection.Source);

            // On the first step of a non-continuation run, a blank-symbol mark is placed on the
            // near side, unless the other side is already an end connection.
            if (!continuation && (trueCount == 0) && !(otherComp.Representation is EndConnection))
            {
                //Reverse the logic to avoid making end symbol as NONE when default symbol in EC (at axs) as blank
                AddSplitMark(comp, otherComp, connection, source, String.Empty, connRef, toRef);
            }

            if (otherComp.Representation is Pipe)
            {
                // Since its first pipe after continuing, ref must be included
                connRef = (trueCount == 0 ? connRef : null);
                AddSplitMark(comp, otherComp, connection, source, symbol, connRef, toRef);
                // A pipe ends the continuation run. A null return stops AddContinuationComponents
                // from recursing further.
                return null; // Stop onward recursion
            }
            if (!continuation)
            {
                // Add a new End Connection otherwise attached component is greater than maxComponentCount
                if (source)
                {
                    compOut = comp;
                    // The continuation component is cloned with a new id so that the copy placed
                    // in _smModel does not clash with the original in the other model.
                    compIn = otherComp.Clone();
                    compIn.AssignNewId();
                    newCompList.Add(compIn);
                }
                else
                {
                    compIn = comp;
                    compOut = otherComp.Clone();
                    compOut.AssignNewId();
                    newCompList.Add(compOut);
                }
                // Keeps the original connection point names, so the clone attaches at the same
                // points as the original connection.
                _smModel.Relate(RelationType.ConnectsTo, compOut, compIn,
                    connection.SourcePointName, connection.TargetPointName);
            }
            else  // Keep original there is no need to create a new endconnection when the stub-in-pipe is present
            {
                if (source)
                {
                    compOut = comp;
                    compIn = otherComp;
                    newCompList.Add(compIn);
                }
                else
                {
                    compIn = comp;
                    compOut = otherComp;
                    newCompList.Add(compOut);
                }

            }

            // comp now points at the newly attached component, and the next recursion step extends
            // from it.
            comp = (source ? compIn : compOut); // Update last comp to the new EndConnection
            bool includeFlanges = Controller.Config.Settings.Split.IsoContinuationComponents.IncludeFlanges;
            Component rep = otherComp.Representation;
            
            
            // Branch length
            if (!IsExcludedFromCount(rep, includeFlanges) && !(rep is Pipe))
            {
                bool connectableToPipe = false;
                bool isSubComponent = rep is ISubComponent;
                ++_totalCount;
                // Count is incremented before the comparison, so with maxComps 3 the check first
                // trips on the third counted component in this branch.
                if (++count >= maxComps)
                {
                    // At the per-branch limit, the run continues only when a chain of excluded
                    // components leads to a pipe, or when the component is a sub-component.
                    connectableToPipe = IsExcludedSingleBranchConnectableToPipe(otherComp, connection, continuation);
                    if (!connectableToPipe && !isSubComponent)
                    {
                        // If it couldn't find any connection to pipe, and it excluded flanges, continue as normal
                        count = 0;
                        return null;
                    }
                }
                // This is the global limit across all branches of this split mark. _totalCount is
                // reset in CreateSplitMark.
                if ((_totalCount >= _maxContComps) && !connectableToPipe && !isSubComponent)
                {
                    return null;
                }
            }
            
            // Branch count
            int branchCount = (!Util.IsOlet(rep) && rep is ThreePortFitting)
                ? (rep is FourPortFitting) ? 4 : 3 : 0;
            if (branchCount > 0)
            {
                // Shares the remaining continuation budget among the outgoing branches of a tee or
                // cross. Example: max 7, total 1, tee (3 ports): ceil(6/2) = 3 per branch, and the
                // cap becomes 1 + 3*2 = 7.
                maxComps = (uint)Math.Ceiling((_maxContComps - _totalCount)/(double)(branchCount- 1));
                // The overall cap is recomputed from the rounded-up share, so it can grow past the
                // configured value. Example: max 7, total 2, cross (4 ports): ceil(5/3) = 2 per
                // branch, and the cap becomes 2 + 2*3 = 8.
                _maxContComps = _totalCount + (uint)(maxComps * (branchCount - 1));
                count = 0;
            }
            return otherComp;
        }

        public static bool IsContinuationComponent(Component comp)
        {
            if (comp.IsNull())
            {
                throw new ArgumentNullException();
            }
            var dComp = comp as PipeRunComponent;
            return dComp != null && dComp.Continuation;
        }

        /// <summary>
        /// Removes the CONTINUATION attribute of a comp if it's a continuation.   
        /// </summary>
        /// <param name="comp"></param>
        public static void ClearContinuationAttribute(Component comp)
        {
            if (comp.IsNull())
            {
                throw new ArgumentNullException();
            }
            if (IsContinuationComponent(comp))
            {
                comp.Attributes.Remove(CONTINUATION);
            }
        }
        
        private IEnumerable<Connection<IsoComponent>> GetConnections(IsoComponent otherComp, Connection<IsoComponent> connection, bool continuation)
        {
            // The connection we arrived through is excluded, so the walk never steps back.
            var allConnections = _smOtherModel.FindRelations(RelationType.ConnectsTo, otherComp)
                                .OfType<Connection<IsoComponent>>().Except(new[] { connection })
                                .ToList();

            //Buttom-Up(Application execution) Rather than following Top-Bottom methodology..
            //Attempt to convert input scenario into continuation-to-non-cont where pipes-represents continous and non-cont respectively
            //'cont2cont' is then invalidated, as contiuation pipe is routed towards non-cont pipe which is un-processed..So, the segment
            //of the pipe can be configured up-top in config file or it could be just set to NONE in the test case..Only then,could non-cont
            //pipe can be assured splitting into valid set.. 
            if (allConnections.Count != 0 && continuation)
            {
                // In continuation mode, only connections whose two ends are both continuation
                // components are followed.
                allConnections = allConnections.Where(conn => IsContinuationComponent(conn.Source.Model) &&
                                                              IsContinuationComponent(conn.Target.Model)).ToList();                          
            }
            return allConnections;
        }

        private void AddContinuationComponents(IsoComponent comp, Connection<IsoComponent> connection, string symbol, 
            IsoComponent connRef, bool toRef, int trueCount, int count, uint maxComps, List<IsoComponent> newCompList,
             bool continuation, bool isFullySeparated=true)
        {
            IsoComponent otherComp = AddContinuation(ref comp, connection, symbol, connRef, toRef, trueCount, 
                                                        ref count, ref maxComps, newCompList, continuation);
            if (otherComp.IsNull())
            { // No continuation
                return;
            }
            // trueCount counts the depth of the run. Only depth 0 receives the blank near-side
            // mark and the reference.
            ++trueCount;
            var allConnections = GetConnections(otherComp, connection, continuation);
            //BT-05354
            IsoComponent oComp = null;
            foreach (var c in allConnections)
            {
                oComp = (c.Source == otherComp ? c.Target : c.Source);
                // Neighbours that are end connections, by type or by class name, are usually
                // skipped to avoid running into existing split marks.
                if (oComp.Representation is EndConnection || oComp.Representation.ClassName == typeof(EndConnection).Name)
                {
                    if (oComp.Representation is EndConnection)
                    {
                        EndConnection endConn = (EndConnection)oComp.Representation;
                        // An end connection with no symbol is not followed any further.
                        if (String.IsNullOrEmpty(endConn.SymbolName))
                        {
                            continue;
                        }

                        IsoComponent referencedComp = null;
                        if (endConn.ReferenceFrom)
                        {
                            referencedComp = endConn.ReferenceFromComponent;
                        }
                        else
                        {
                            referencedComp = endConn.ReferenceToComponent;
                        }
                        
                        // Stops at an end connection whose referenced component already lies in
                        // the marked model.
                        if (!referencedComp.IsNull() && _smModel.Components.Any(c => FuzzyComponentComparer.Default.Equals(c, referencedComp)))
                        {
                            continue;
                        }
                    }
                    else if (continuation)
                    {
                        continue;
                    }
                    else if (_smModel.Components.Any(c => FuzzyComponentComparer.Default.Equals(c, oComp)))
                    {
                        continue;
                    }
                }
                // Never recurses back into the component we just came from.
                if (!FuzzyComponentComparer.Default.Equals(oComp, comp))
                {
                    if (oComp.Model is ISubComponent)
                    {
                        if (isFullySeparated)
                        {
                            // When fully separated, a non-continuation sub-component that is
                            // already present in the marked model is not copied again.
                            if (_smModel.Components.Any(c => FuzzyComponentComparer.Default.Equals(c, oComp) && !IsContinuationComponent(oComp.Model))) 
                            {
                                continue;
                            }
                        }

                        // Sub-components of a different multi-port valve from those already
                        // collected are not pulled in.
                        if (newCompList.Any(c => c.Model is MultiPortValveSubComponent && ((MultiPortValveSubComponent)c.Model).ParentMPVID != ((MultiPortValveSubComponent)oComp.Model).ParentMPVID))
                        {
                            continue;
                        }
                    }
                    AddContinuationComponents(comp, c, symbol, connRef, toRef, trueCount, 
                                               count, maxComps, newCompList, continuation,isFullySeparated);
                }
            }
        }



        public void CreateSplitMark(IsoModel model, IsoComponent comp, IsoModel otherModel, Connection<IsoComponent> connection, bool toRef, bool continuation = false)
        {
            if (model.IsNull() || otherModel.IsNull() || comp.IsNull() || connection.IsNull())
            {
                return;
            }
            _smModel = model;
            _smOtherModel = otherModel;
            CreateSplitMark(comp, connection, toRef, true, continuation);
        }

        private void CreateSplitMark(IsoComponent comp, Connection<IsoComponent> connection, bool toRef, bool isFullySeparated ,bool continuation = false)
        {
            if (_smModel.IsNull() || _smOtherModel.IsNull())
            {
                throw new ArgumentNullException();   
            }
            
         
            // Fuzzy comparisons use geometry only while marks are built. The flag is static and is
            // reset at the end, so an exception in between leaves it set.
            FuzzyComponentComparer.GeometricOnly = true;

            string symbol = String.Empty;
            var controller = _smModel.Controller;
            if (controller != null && controller.IsInitialized)
            {
                symbol = controller.Config.Settings.Split.Auto.SplitSymbol;
                var symService = controller.Symbol;
                if (symService != null && !String.IsNullOrEmpty(symbol))
                {
                    // An empty symbol is used instead when the configured block is missing.
                    if (symService.FindBlock(symbol).IsNull) // if the symbol doesn't exist, it can threaten the full split process
                    {
                        symbol = String.Empty;
                    }
                }
            }
            //Simiiar to Spec-Ed-Tool, restrict the value to 'Maximum 7' and 'Minimum 1'
            //in order to reflect the same for 'isowriter' and 'iso-viewer'
            _maxContComps = Math.Max(InternalMinContinuationComponents, Math.Min(InternalMaxContinuationComponents, controller.Config.Settings.Split.IsoContinuationComponents.MaxCount));
            var maxComps = _maxContComps;
            // The opposite end of the connection is passed as connRef, which becomes the reference
            // of the first mark.
            IsoComponent otherComp = (comp == connection.Source ? connection.Target : connection.Source);
            List<IsoComponent> newCompList = new List<IsoComponent>();
            
            _totalCount = 0;

            AddContinuationComponents(comp, connection, symbol, otherComp, toRef, 0, 0, maxComps, 
                                      newCompList, continuation,isFullySeparated);

            for (var i = 0; i < newCompList.Count; i++)
            {

                if (newCompList[i].Model is EndConnection)
                {
                    EndConnection endModel = (EndConnection)newCompList[i].Model;
                    EndConnection endRep = (EndConnection)newCompList[i].Representation;

                    // Clears the references on collected end connections. Every other collected
                    // component has its model and representation class renamed to EndConnection.
                    endModel.SetReference(null, true);
                    endRep.SetReference(null, true);
                }
                else
                {
                    // Renames both class names so that copied continuation components are treated
                    // as end connections.
                    newCompList[i].Model.ClassName = newCompList[i].Representation.ClassName = typeof(EndConnection).Name;
                }
            }

            FuzzyComponentComparer.GeometricOnly = false;
        }
        #endregion

        private class BackupConn
        {
            public Connection<IsoComponent> Connection;

            public BackupConn()
            {
                Connection = null;
            }

            public void Clear()
            {
                Connection = null;
            }

            public bool IsEmpty
            {
                get { return Connection.IsNull(); }
            }
            public void SetConn(Connection<IsoComponent> connection)
            {
                // A clone is stored, so later changes to the graph do not alter the backup.
                Connection = (Connection<IsoComponent>)connection.Clone();
            }
        }

      

    }
}
