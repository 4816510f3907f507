using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// contains common implementions which are used by the linker classes
    /// </summary>
    public abstract class LinkerBase
    {
        // Source models
        private List<IsoModel> m_models;
        // important member vars; they are initialized in InitializeMappingDict
        private Dictionary<IsoComponent, IsoModel> m_compInModelMappingDict;
        /// <summary>
        /// Built by InitializeMappingDict; both maps are null until that runs, and lookups through
        /// them throw before it.
        /// </summary>
        private Dictionary<IsoModel, List<IsoComponent>> m_modelReferCompsMappingDict;


        public List<IsoModel> Models
        {
            get { return m_models; }
            set { m_models = value; }
        }

        /// Following are very important member vars
        /// the dictionary maps from all components in models to their corresponding parent model.
        public Dictionary<IsoComponent, IsoModel> CompInModelMappingDict
        {
            get { return m_compInModelMappingDict; }
        }

        /// the dictionary maps from all models to referenced components;
        /// so it's easy to query all referenced components which are refered by all endconnections in current model;
        public Dictionary<IsoModel, List<IsoComponent>> ModelReferCompsMappingDict
        {
            get { return m_modelReferCompsMappingDict; }
        }

        // Constructors
        public LinkerBase(List<IsoModel> models)
        {
            m_models = models;
        }

        /// Initialize several member vars.
        protected void InitializeMappingDict()
        {
            m_compInModelMappingDict = new Dictionary<IsoComponent, IsoModel>();
            m_modelReferCompsMappingDict = new Dictionary<IsoModel, List<IsoComponent>>();

            if (Models == null)
                return;

            #region initialize the mapping dict
            foreach (IsoModel model in Models)
            {
                IEnumerable<EndConnection> endConnections = GetAllEndConnections(model);

                List<IsoComponent> compReferredList = new List<IsoComponent>();
                foreach (var ec in endConnections)
                {
                    IsoComponent refComp = null;
                    // Pipe end connections use RefComp; others count only when they have no symbol
                    // name, taking the from or to component by ReferenceFrom.
                    if (Util.IsEndConnectionPipe(ec))
                    {
                        refComp = ec.RefComp;
                    }
                    else if (string.IsNullOrEmpty(ec.SymbolName))
                    {
                        refComp = ec.ReferenceFrom ? ec.ReferenceFromComponent : ec.ReferenceToComponent;
                    }

                    if (refComp != null)
                    {
                        compReferredList.Add(refComp);
                    }
                }
                // Throws if Models holds the same model twice, since Dictionary.Add rejects a
                // duplicate key.
                ModelReferCompsMappingDict.Add(model, compReferredList);
            }

            foreach (var modelCompsList in ModelReferCompsMappingDict)
            {
                IsoModel modelTheCompsBelong = modelCompsList.Key;
                foreach (var comp in modelCompsList.Value)
                {
                    // A component referenced from several models is mapped once, to the model
                    // found on first encounter; later ones are skipped.
                    if (this.CompInModelMappingDict.ContainsKey(comp))
                        continue;

                    IsoModel corresponsModel = Util.OnIsoComponentFindModel(Models, comp, modelTheCompsBelong);
                    // Components with no owning model are left out, so later ContainsKey checks
                    // treat them as unreferenced.
                    if (corresponsModel != null)
                    {
                        CompInModelMappingDict.Add(comp, corresponsModel);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Fetch all endconnections from an isomodel
        /// </summary>
        /// <param name="isoModel">isomodel to be processed</param>
        /// <returns></returns>
        protected static IEnumerable<EndConnection> GetAllEndConnections(IsoModel isoModel)
        {
            // Deferred query; it is re-evaluated each time it is enumerated.
            var returnValue =
                from comp in isoModel.Components
                where comp.Model is EndConnection
                select comp.Model as EndConnection;

            return returnValue;
        }

        /// <summary>
        /// Fetch endconnections without split mark.
        /// </summary>
        /// <param name="isoModel">isomodel to be processed</param>
        /// <returns></returns>
        protected static IEnumerable<EndConnection> GetEndConnectionsWithoutSplitMark(IsoModel isoModel)
        {
            var returnValue = GetAllEndConnections(isoModel);
            // Count forces one enumeration; an empty sequence returns as is rather than null.
            if (returnValue == null || returnValue.Count() == 0)
                return returnValue;

            // retrieve ENDCs without SplitMark or with empty SplitMark;
            var ret = from ec in returnValue where Util.IsEndConnectionWithoutSplitMark(ec) select ec;

            return ret;
        }

        /// <summary>
        /// whether any ENDC of model1 refers to a component of model2.
        /// </summary>
        protected bool CheckReference(IsoModel model1, IsoModel model2, bool bReferFrom)
        {
            // Both models are required; null throws before any lookup.
            if (model1 == null || model2 == null)
            {
                throw new ArgumentNullException();
            }

            IEnumerable<EndConnection> endConnections = GetEndConnectionsWithoutSplitMark(model1);

            foreach (var ec in endConnections)
            {
                // bReferFrom picks which side of each end connection is followed; split-marked
                // connections are ignored.
                IsoComponent refComp = bReferFrom ? ec.ReferenceFromComponent : ec.ReferenceToComponent;
                if (refComp != null && this.CompInModelMappingDict.ContainsKey(refComp) && CompInModelMappingDict[refComp] == model2)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// whether endcondition of model2 refers model1 through Pipe Line
        /// </summary>
        protected bool CheckEndConditionPipeLine(IsoModel model1, IsoModel modelWithPipeLineEC)
        {
            if (model1 == null || modelWithPipeLineEC == null)
            {
                throw new ArgumentNullException();
            }
            // Unlike CheckReference, split marks are not filtered here; only pipe end connections
            // are examined.
            IEnumerable<EndConnection> endConnections = GetAllEndConnections(modelWithPipeLineEC);

            foreach (var ec in endConnections)
            {
                if (Util.IsEndConnectionPipe(ec))
                {
                    IsoComponent refComp = ec.RefComp;
                    if (refComp != null && this.CompInModelMappingDict.ContainsKey(refComp) && CompInModelMappingDict[refComp] == model1)
                    {
                        return true;
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Adjust branch order so that the branch connected to the main branch is moved to the beginning of the list
        /// </summary>
        protected void AdjustModelBranchesOrder(IsoModel pioneerModel, List<IsoModel> models)
        {
            // there's no need to sort ordering if there's less than 2 models;
            if (models.Count <= 1)
                return;

            IsoModel theModelConnectsToMainBranch = FindModelConnectToMainBranch(pioneerModel, models);

            if (theModelConnectsToMainBranch != null)
            {
                // Moves the found model to index 0 and keeps the relative order of the rest; the
                // list is changed in place.
                models.Remove(theModelConnectsToMainBranch);
                models.Insert(0, theModelConnectsToMainBranch);
            }
        }


        private IsoModel FindModelConnectToMainBranch(IsoModel pioneerModel, List<IsoModel> models)
        {
            // Collects the components that the mapping assigns to the pioneer model.
            List<IsoComponent> allRefedComponentsInPioneerModel = new List<IsoComponent>();

            foreach (var item in this.CompInModelMappingDict)
            {
                if (item.Value == pioneerModel)
                    allRefedComponentsInPioneerModel.Add(item.Key);
            }

            // find components that are referred by any endconnection and are on the main branch
            List<IsoComponent> refedComponentsInPioneerModelAndOnMainBranch = new List<IsoComponent>();
            foreach (var comp in allRefedComponentsInPioneerModel)
            {
                bool bRefedByENDC = false;
                try
                {
                    // First throws when no non end-connection component matches, and the catch
                    // treats that as not on the main branch, so such components are skipped.
                    IsoComponent comp_in_pioneermodel =
                           pioneerModel.Components.First(c =>
                               (!(Util.IsEndConnection(c.Model))) &&
                               FuzzyComponentComparer.Default.Equals(comp, c));

                    if (comp_in_pioneermodel != null)
                        bRefedByENDC = SplitUtilities.IsComponentOnMainBranch(pioneerModel, comp_in_pioneermodel);
                }
                catch { }

                if (bRefedByENDC)
                    refedComponentsInPioneerModelAndOnMainBranch.Add(comp);
            }

            // Compare all refed_com_list of all adjacent model with common_list, the model that first 
            // meets the equal condition is the model to be searched for.
            foreach (var modelCompsList in this.ModelReferCompsMappingDict)
            {
                // The first model of the given list, in dictionary enumeration order, with any shared
                // main-branch component wins; the pioneer model itself is not excluded if it is a key.
                var comm_list = modelCompsList.Value.Intersect(refedComponentsInPioneerModelAndOnMainBranch);
                if (models.Contains(modelCompsList.Key) && comm_list.Count() > 0)
                {
                    return modelCompsList.Key;
                }
            }


            // Null when nothing matches, leaving the order unchanged.
            return null;
        }
    }
}
