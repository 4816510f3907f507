/*
 * Converts between managed strings and native UTF-16 buffers, using Marshal to copy text into
 * unmanaged memory and native helpers to build AcString objects.
 */
using System;
using System.Runtime.InteropServices;

namespace Autodesk.ZenlaTro.PnP3dTagUtil
{
    public class PnP3dTagFormat
    {
        protected unsafe static AcString* SysStrToAcStr(string sysStr)
        {
            System.IntPtr ptrSysStr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(sysStr);
            char* pBuf = (char*)ptrSysStr.ToPointer();
            void* pptr = Module1.acutNew(16); //memory size: estimate.
            // acStrCopy copies the text, so the HGlobal buffer from StringToHGlobalUni is freed after it.
            AcString* acStr = Module1.acStrCopy((AcString*)pptr, pBuf);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrSysStr);
            return acStr;
        }

        protected unsafe static string PtrAChToSysStr(char* ptrACh) 
        {
            // Copies a null-terminated native string into a new managed string.
            return new string(ptrACh);
        }

        protected unsafe static Char* SysStrToPtrACh(string sysStr)
        {
            // The returned pointer owns a Marshal HGlobal buffer, which the caller must free with
            // Marshal.FreeHGlobal.
            System.IntPtr ptrSysStr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(sysStr);
            return (char*)ptrSysStr.ToPointer();
        }

    }
}
