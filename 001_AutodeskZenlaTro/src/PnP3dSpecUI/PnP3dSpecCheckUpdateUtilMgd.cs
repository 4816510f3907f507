using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ZenlaTro.PnP3dSpecUI
{
    /// <summary>
    /// Static helpers used by the spec check and spec update UI; they hold no state of their own.
    /// </summary>
    public sealed class PnP3dSpecCheckUpdateUtilMgd
    {
        public static string CurrentSpec
        {
            get
            {
                unsafe
                {
                    // The native buffer is copied into a managed string right away, so later
                    // changes to it do not reach the returned value.
                    Char* pCh = Module1.AcPp3dGetCurrentSpec();
                    return new string(pCh);
                }
            }
        }

        public static bool IsAcadBusy()
        {
            // Only a return value of exactly 1 counts as busy; any other value reads as not busy.
            return Module1.acedIsInputPending() == 1;
        }

        /// <summary>
        /// Returns false for a null drawing, when no piping links manager is available, or when any
        /// exception is thrown, so callers never see an exception from here.
        /// </summary>
        public static bool DrawingCanAccept3dParts(Autodesk.AutoCAD.DatabaseServices.Database dwg)
        {
            try
            {
                if (null == dwg)
                {
                    return false;
                }
                Autodesk.ZenlaTro.DataLinks.DataLinksManager pmlm = Get3dLinksManager();
                if (null == pmlm)
                {
                    return false;
                }
                // A drawing id of -1 means the drawing is not registered with the piping data
                // links, so 3D parts cannot go into it.
                return (pmlm.GetDrawingId(dwg) != -1);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a handle to the 3d parts database of the current project.
        /// If no project is selected or no 3d parts database is attached, returns null.
        /// </summary>
        public static Autodesk.ZenlaTro.DataLinks.DataLinksManager Get3dLinksManager()
        {
            Autodesk.ZenlaTro.ProjectManager.PlantProject pProj = Autodesk.ZenlaTro.PlantInstance.PlantApplication.CurrentProject;
            if (null == pProj)
            {
                return null;
            }
            // The indexer lookup of the "Piping" project part is not guarded, so a project without
            // that part fails here instead of returning null.
            Autodesk.ZenlaTro.DataLinks.DataLinksManager pmlm = pProj.ProjectParts["Piping"].DataLinksManager;
            if (null == pmlm)
            {
                return null;
            }
            return pmlm;
        }

        //Note: WE ALWAYS have to write translation code between ObjectID and ObjectId.
        internal unsafe static Autodesk.AutoCAD.DatabaseServices.ObjectId
            AcDbObjectIdToObjectId(AcDbObjectId* objId)
        {
            // Reads the first 8 bytes of the native id as a 64-bit value and wraps it as the
            // pointer behind the managed ObjectId.
            IntPtr ptrId = new System.IntPtr(*(long*)objId);
            return new Autodesk.AutoCAD.DatabaseServices.ObjectId(ptrId);
        }

        //To reduce memory consumption, the check results are stored into a dictionary.
        //And a few items are in each PnP3dSpecCheckValue.
        //When a new item comes, check whether we've already such entry in checkResults.
        //If not existed, add a new PnP3dSpecCheckValue according to new item.
        internal static void UpdateCheckResults(
            ref Dictionary<PnP3dSpecCheckKey, PnP3dSpecCheckValue> checkResults,
            string partFamilyId,
            string specName,
            string specDescription,
            LongDescType descType,
            PnP3dSpecCheckValueItem newValueItem,
            bool isUpdatePartsEnabled)
        {
            PnP3dSpecCheckValue oldValue = null;
            // Null results, part family id or spec name make the call a no-op, and the new item is
            // dropped.
            if (null != checkResults && null != partFamilyId && null != specName)
            {
                PnP3dSpecCheckKey oldKey = new PnP3dSpecCheckKey(partFamilyId, specName, specDescription);
                oldValue = null;
                if (checkResults.ContainsKey(oldKey))
                {
                    checkResults.TryGetValue(oldKey, out oldValue);
                    // The entry is removed and added back under a newly built key, so the stored
                    // key always carries the latest description passed in.
                    checkResults.Remove(oldKey);
                }

                if (null == oldValue)
                {   //new entry.
                    // The enabled flag and description type only take effect when the entry is
                    // created; later calls for the same key keep the first values.
                    oldValue = new PnP3dSpecCheckValue(isUpdatePartsEnabled, descType);
                }
                oldValue.Items.Add(newValueItem); //at least one item is needed.

                checkResults.Add(oldKey, oldValue);
            }
        }
    }
}
