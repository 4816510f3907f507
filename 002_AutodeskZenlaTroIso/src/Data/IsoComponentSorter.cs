/*
 * Orders components by ascending Id, so Id 3 sorts before Id 8.
 */
using System.Collections.Generic;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class IsoComponentSorter : IComparer<IsoComponent>
    {
        public int Compare(IsoComponent a, IsoComponent b)
        {
            return a.Id.CompareTo(b.Id);
        }
    }
}
