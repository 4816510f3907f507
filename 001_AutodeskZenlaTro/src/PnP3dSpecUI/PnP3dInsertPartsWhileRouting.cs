/*
 * Converts the value returned by Module1.byk into a boolean for managed callers.
 */
using System;

namespace Autodesk.ZenlaTro.PnP3dSpecUI
{
    public class PnP3dInsertPartsWhileRouting
    {
        public static bool IsPipeRoutingActive()
        {
            return Convert.ToBoolean(Module1.byk());
        }
    }

}
