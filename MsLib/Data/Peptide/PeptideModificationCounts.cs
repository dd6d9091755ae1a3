/*
 * A compact summary of a peptide's modifications: parallel arrays of modification index and count,
 * which ProjectToCounts builds in ascending index order. It serializes as the number of pairs
 * followed by each type/count pair. It looks up mass changes and display names in
 * Tables.ModificationList and compares by array content, so it can serve as a dictionary key.
 */
using System;
using System.IO;
using System.Linq;
using BaseLib.Mol;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// Modification composition of a peptide: types in ascending index order and their counts.
    /// </summary>
    public class PeptideModificationCounts : IDisposable
    {
        public ushort[] ModificationTypes { get; private set; }
        public ushort[] ModificationCounts { get; private set; }

        public PeptideModificationCounts(ushort[] types, ushort[] counts)
        {
            ModificationTypes = types;
            ModificationCounts = counts;
        }

        public PeptideModificationCounts(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            ModificationTypes = new ushort[n];
            ModificationCounts = new ushort[n];
            for (int i = 0; i < n; i++)
            {
                ModificationTypes[i] = reader.ReadUInt16();
                ModificationCounts[i] = reader.ReadUInt16();
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(ModificationTypes.Length);
            for (int i = 0; i < ModificationTypes.Length; i++)
            {
                writer.Write(ModificationTypes[i]);
                writer.Write(ModificationCounts[i]);
            }
        }

        public int GetModificationCount(ushort type)
        {
            // A linear search; a type that is not present counts as 0.
            int i = Array.IndexOf(ModificationTypes, type);
            return i < 0 ? 0 : ModificationCounts[i];
        }

        public double DeltaMass
        {
            // For example, types [a, b] with counts [2, 1] give 2·Δa + Δb.
            get { return ModificationTypes.Select((t, i) => Tables.ModificationList[t].DeltaMass * ModificationCounts[i]).Sum(); }
        }

        /// <summary>"Unmodified", or e.g. "2 Oxidation (M),Acetyl (Protein N-term)".</summary>
        public override string ToString()
        {
            return ToString(",");
        }

        public string ToStringSemicolon()
        {
            return ToString(";");
        }

        private string ToString(string separator)
        {
            if (ModificationTypes.Length == 0)
            {
                return "Unmodified";
            }
            // A count is shown in front of a name only when it is above 1.
            return string.Join(separator, ModificationTypes.Select((t, i) =>
                (ModificationCounts[i] > 1 ? ModificationCounts[i] + " " : "") + Tables.ModificationList[t].Name));
        }

        public override bool Equals(object obj)
        {
            PeptideModificationCounts other = obj as PeptideModificationCounts;
            // Compares element by element in order, so the same pairs in a different order are not
            // equal. This is why the ascending index order must hold.
            return other != null && other.ModificationTypes.SequenceEqual(ModificationTypes) &&
                   other.ModificationCounts.SequenceEqual(ModificationCounts);
        }

        public override int GetHashCode()
        {
            // Arrays that are equal in the same order give the same hash, which keeps it
            // consistent with Equals.
            int h = 17;
            for (int i = 0; i < ModificationTypes.Length; i++)
            {
                h = h * 31 + ModificationTypes[i] * 7 + ModificationCounts[i];
            }
            return h;
        }

        public void Dispose()
        {
            ModificationTypes = null;
            ModificationCounts = null;
        }
    }
}
