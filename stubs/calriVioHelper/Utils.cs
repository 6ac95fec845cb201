// Stand-in for the maker's calriVioHelper library (not to be had): compares the iOS versions of a clone.
using System;

namespace calriVioHelper
{
    public static class Utils
    {
        /// <summary>null when a version can't be read, true when the source's iOS is higher than the target's.</summary>
        public static bool? CheckCloneIsHighToLow(string sourceVersion, string targetVersion)
        {
            Version source, target;
            if (!Version.TryParse(sourceVersion, out source) || !Version.TryParse(targetVersion, out target))
                return null;
            return source > target;
        }
    }
}
