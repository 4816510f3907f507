/*
 * Shares one fixed-seed Random, so runs repeat the same number sequence.
 */
using System;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public static class RandomSingleton
    {
        private static int RANDOM_SEED = 100;
        public static Random Instance = new Random(RANDOM_SEED);
    }
}
