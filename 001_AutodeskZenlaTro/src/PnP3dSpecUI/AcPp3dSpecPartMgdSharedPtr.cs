using System;

namespace Autodesk.ZenlaTro.PnP3dSpecUI
{
    partial class AcPp3dSpecPartMgdSharedPtr
    {
        ~AcPp3dSpecPartMgdSharedPtr()
        {
            Dispose(false);
        }

        /// <summary>
        /// Drops the holder's reference to the native spec part, on either path, once.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (m_nativePtr != null)
            {
                Module1.AcPp3dSpecPartRelease(m_nativePtr);
                m_nativePtr = null;
            }
        }
    }
}
