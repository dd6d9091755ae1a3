using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;

namespace Utils.Parser.Misc
{
    /// <summary>
    /// Reads the PhosphoSitePlus site data sets ("Phosphorylation_site_dataset",
    /// "Acetylation_site_dataset", ..., plain or .gz).
    /// </summary>
    public static class PhosphoSitePlus
    {
        /// <summary>
        /// Maps each UniProt accession to its sites "type,position;type,position", the type being the
        /// data set name (e.g. "Phosphorylation") and the position taken from MOD_RSD (e.g. "S19-p").
        /// A folder that does not exist gives an empty map.
        /// </summary>
        public static Dictionary<string, string> ParsePhosphoSite(string folder)
        {
            var result = new Dictionary<string, string>();
            if (!Directory.Exists(folder))
            {
                return result;
            }
            foreach (string file in Directory.GetFiles(folder, "*_site_dataset*"))
            {
                string name = Path.GetFileName(file);
                string type = name.Substring(0, name.IndexOf("_site_dataset", StringComparison.Ordinal));
                using (StreamReader reader = FileUtils.GetReader(file))
                {
                    int accInd = -1;
                    int rsdInd = -1;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] cells = line.Split('\t');
                        if (accInd < 0)
                        {
                            // License text precedes the header line.
                            accInd = Array.IndexOf(cells, "ACC_ID");
                            rsdInd = Array.IndexOf(cells, "MOD_RSD");
                            continue;
                        }
                        if (cells.Length <= Math.Max(accInd, rsdInd))
                        {
                            continue;
                        }
                        string rsd = cells[rsdInd];
                        int dash = rsd.IndexOf('-');
                        string site = type + "," + (dash > 1 ? rsd.Substring(1, dash - 1) : rsd);
                        string acc = cells[accInd];
                        result[acc] = result.ContainsKey(acc) ? result[acc] + ";" + site : site;
                    }
                }
            }
            return result;
        }
    }
}
