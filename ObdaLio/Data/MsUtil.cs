using System.IO;
using System.Text;
using BaseLib.Mol;
using MsLib.Data.Peptide;

namespace ObdaLio.Data
{
    public static partial class MsUtil
    {
        /// <summary>
        /// The sequence between underscores with each modification's abbreviation in parentheses
        /// after its residue, N-terminal ones after the leading and C-terminal ones before the
        /// trailing underscore, e.g. "_(ac)PEPM(ox)TIDE_".
        /// </summary>
        public static string GetModifiedSequence(string sequence, PeptideModificationState mods)
        {
            StringBuilder sb = new StringBuilder("_");
            AppendModification(sb, mods.NTermModification);
            for (int i = 0; i < sequence.Length; i++)
            {
                sb.Append(sequence[i]);
                AppendModification(sb, mods.GetModificationAt(i));
            }
            AppendModification(sb, mods.CTermModification);
            return sb.Append('_').ToString();
        }

        private static void AppendModification(StringBuilder sb, ushort mod)
        {
            if (mod != ushort.MaxValue)
            {
                sb.Append('(').Append(Tables.ModificationList[mod].Abbreviation).Append(')');
            }
        }

        /// <summary>
        /// The prefix of the positive layer's intermediate files, as RunLayer.BasePath forms it:
        /// folder\name\p0\name for folder\name.raw.
        /// </summary>
        public static string CalcBasePathPos(this string rawFilePath)
        {
            string name = Path.GetFileNameWithoutExtension(rawFilePath);
            return Path.Combine(Path.GetDirectoryName(rawFilePath), name, "p0", name);
        }

        /// <summary>Replaces the characters that a Windows file name may not hold by '_'.</summary>
        public static string ReplaceBadCharacters(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(c < 32 || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }
    }
}
