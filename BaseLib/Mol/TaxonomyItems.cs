using System.Collections.Generic;
using System.IO;
using BaseLib.Util;

namespace BaseLib.Mol
{
    /// <summary>
    /// The taxa of conf/taxonomy.txt (lines "taxonomy id TAB scientific name") by taxonomy id.
    /// </summary>
    public static class TaxonomyItems
    {
        public static readonly Dictionary<int, TaxonomyItem> taxId2Item = Read();

        private static Dictionary<int, TaxonomyItem> Read()
        {
            var result = new Dictionary<int, TaxonomyItem>();
            foreach (string line in File.ReadAllLines(Path.Combine(FileUtils.GetConfigPath(), "taxonomy.txt")))
            {
                string[] w = line.Split('\t');
                result.Add(int.Parse(w[0]), new TaxonomyItem(w[1]));
            }
            return result;
        }
    }
}
