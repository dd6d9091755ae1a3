using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using MsLib.Search;

namespace ObdaLio.Forms
{
    /// <summary>
    /// Helpers of the label choice in the multiplet controls.
    /// </summary>
    public static class BigMultipletControl
    {
        /// <summary>
        /// For each label the indices of the other labels it excludes within one labelling state:
        /// those on a common site (e.g. Lys4 and Lys8, or two N-terminal labels). Labels without
        /// such partners have no entry.
        /// </summary>
        public static Dictionary<int, int[]> CreateDeselectionMap(LabelModification[] labels)
        {
            Dictionary<int, int[]> map = new Dictionary<int, int[]>();
            for (int i = 0; i < labels.Length; i++)
            {
                int[] conflicts = Enumerable.Range(0, labels.Length)
                    .Where(j => j != i && Conflict(labels[i].Modification, labels[j].Modification)).ToArray();
                if (conflicts.Length > 0)
                {
                    map.Add(i, conflicts);
                }
            }
            return map;
        }

        private static bool Conflict(Modification a, Modification b)
        {
            return a.IsNterminal == b.IsNterminal && a.IsCterminal == b.IsCterminal &&
                   Enumerable.Range(0, a.AaCount).Any(k => b.HasAa(a.GetAaAt(k)));
        }
    }
}
