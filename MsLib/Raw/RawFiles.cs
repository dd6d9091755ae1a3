using System.Collections.Generic;
using System.Linq;

namespace MsLib.Raw
{
    public static class RawFiles
    {
        /// <summary>
        /// Suffixes of all readers, file- and folder-based, e.g. ".raw" and ".d".
        /// </summary>
        public static IEnumerable<string> GetExtensions()
        {
            return RawFileUtil.GetRawFiles(false).Concat(RawFileUtil.GetRawFiles(true)).Select(r => r.Suffix);
        }
    }
}
