/*
 * Records which modification index sits on each residue and on the two termini of a peptide.
 * Nearly every query goes through AllIndices, which yields the occupied places in order: N
 * terminus, then residues left to right, then C terminus. Filter copies the state, keeping only
 * the places a predicate accepts, and cloning and label separation are built on it. ToString and
 * Write each have a matching parser, and mass and label type come from Tables.ModificationList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// Modification index per residue and at both termini; ushort.MaxValue marks a free place.
    /// </summary>
    public class PeptideModificationState : IDisposable
    {
        public ushort[] Modifications { get; set; }
        public ushort NTermModification { get; set; }
        public ushort CTermModification { get; set; }

        public PeptideModificationState(int length)
        {
            Modifications = new ushort[length];
            for (int i = 0; i < length; i++)
            {
                Modifications[i] = ushort.MaxValue;
            }
            NTermModification = ushort.MaxValue;
            CTermModification = ushort.MaxValue;
        }

        /// <summary>
        /// Parses the text of ToString: N-terminal, residues, C-terminal, comma-separated.
        /// </summary>
        public PeptideModificationState(string s)
        {
            // The first value is the N terminus, the last is the C terminus, and the rest are
            // residues. For example, "7,3,65535,65535" gives N-terminal 7, residues [3, free] and
            // a free C terminus. Fewer than two values makes the residue array length negative,
            // which throws.
            ushort[] v = s.Split(',').Select(ushort.Parse).ToArray();
            NTermModification = v[0];
            CTermModification = v[v.Length - 1];
            Modifications = new ushort[v.Length - 2];
            Array.Copy(v, 1, Modifications, 0, Modifications.Length);
        }

        public override string ToString()
        {
            // For example, N-terminal 5, residues [free, 2] and a free C terminus give
            // "5,65535,2,65535", which the string constructor reads back unchanged.
            return NTermModification + "," + string.Concat(Modifications.Select(m => m + ",")) + CTermModification;
        }

        public int Length
        {
            get { return Modifications.Length; }
        }

        /// <summary>Number of modified places, termini included.</summary>
        public int Count
        {
            // Counts places, not distinct modifications: the same modification on two residues
            // counts 2.
            get { return AllIndices().Count(); }
        }

        /// <summary>Number of modified places whose modification is not a label.</summary>
        public int CountNonlabel
        {
            get { return AllIndices().Count(m => !IsLabel(m)); }
        }

        private IEnumerable<ushort> AllIndices()
        {
            if (NTermModification != ushort.MaxValue)
            {
                yield return NTermModification;
            }
            foreach (ushort m in Modifications)
            {
                if (m != ushort.MaxValue)
                {
                    yield return m;
                }
            }
            if (CTermModification != ushort.MaxValue)
            {
                yield return CTermModification;
            }
        }

        private static bool IsLabel(ushort m)
        {
            return Tables.ModificationList[m].ModificationType == ModificationType.Label;
        }

        public ushort GetModificationAt(int i)
        {
            return Modifications[i];
        }

        public void SetModificationAt(int i, ushort mod)
        {
            Modifications[i] = mod;
        }

        public PeptideModificationState Clone()
        {
            return Filter(m => true);
        }

        private PeptideModificationState Filter(Func<ushort, bool> keep)
        {
            // The result starts with every place free, and only places that are occupied and
            // accepted are copied into it.
            PeptideModificationState result = new PeptideModificationState(Length);
            for (int i = 0; i < Length; i++)
            {
                if (Modifications[i] != ushort.MaxValue && keep(Modifications[i]))
                {
                    result.Modifications[i] = Modifications[i];
                }
            }
            if (NTermModification != ushort.MaxValue && keep(NTermModification))
            {
                result.NTermModification = NTermModification;
            }
            if (CTermModification != ushort.MaxValue && keep(CTermModification))
            {
                result.CTermModification = CTermModification;
            }
            return result;
        }

        /// <summary>The state without label modifications.</summary>
        public PeptideModificationState GetTrueModifications()
        {
            return Filter(m => !IsLabel(m));
        }

        public PeptideModificationState RemoveLabelModifications()
        {
            return GetTrueModifications();
        }

        /// <summary>Only the label modifications that are not among the given fixed ones.</summary>
        public PeptideModificationState GetLabelModifications(ushort[] fixedMods, string sequence)
        {
            // When fixedMods is null, every label is kept.
            return Filter(m => IsLabel(m) && (fixedMods == null || Array.IndexOf(fixedMods, m) < 0));
        }

        /// <summary>Residues in reverse order, termini swapped.</summary>
        public PeptideModificationState Revert()
        {
            // For example, residues [1, free, 2] with N-terminal 4 become [2, free, 1] with
            // N-terminal free and C-terminal 4.
            PeptideModificationState result = new PeptideModificationState(Length);
            for (int i = 0; i < Length; i++)
            {
                result.Modifications[i] = Modifications[Length - 1 - i];
            }
            result.NTermModification = CTermModification;
            result.CTermModification = NTermModification;
            return result;
        }

        /// <summary>
        /// Puts each fixed modification on every free place it applies to; protein-terminal ones
        /// only where the peptide is at that protein terminus.
        /// </summary>
        public void ApplyFixedModifications(Modification[] mods, string sequence, bool isNterm, bool isCterm)
        {
            // The first modification to reach a free place keeps it, so the order of mods matters.
            foreach (Modification mod in mods)
            {
                if (mod.IsInternal)
                {
                    for (int i = 0; i < sequence.Length; i++)
                    {
                        // A residue matches if it equals any of the modification's residue
                        // letters.
                        if (Modifications[i] == ushort.MaxValue && Enumerable.Range(0, mod.AaCount).Any(j => mod.GetAaAt(j) == sequence[i]))
                        {
                            Modifications[i] = mod.Index;
                        }
                    }
                }
                else if (mod.IsNterminal)
                {
                    if (NTermModification == ushort.MaxValue && (!mod.IsProteinTerminal || isNterm))
                    {
                        NTermModification = mod.Index;
                    }
                }
                else if (CTermModification == ushort.MaxValue && (!mod.IsProteinTerminal || isCterm))
                {
                    CTermModification = mod.Index;
                }
            }
        }

        /// <summary>
        /// Fills residues only; both termini stay free, as do residues that have no entry in fmods.
        /// </summary>
        public static PeptideModificationState FillFixedModifications(string sequence, IDictionary<char, ushort> fmods)
        {
            PeptideModificationState result = new PeptideModificationState(sequence.Length);
            for (int i = 0; i < sequence.Length; i++)
            {
                if (fmods.ContainsKey(sequence[i]))
                {
                    result.Modifications[i] = fmods[sequence[i]];
                }
            }
            return result;
        }

        /// <summary>Distinct residue modifications.</summary>
        public ushort[] GetAllInternalModifications()
        {
            // Values come in order of first appearance.
            return Modifications.Where(m => m != ushort.MaxValue).Distinct().ToArray();
        }

        /// <summary>Distinct modifications, termini included.</summary>
        public ushort[] GetAllModifications()
        {
            return AllIndices().Distinct().ToArray();
        }

        /// <summary>Counts of each non-label modification and the residue it sits on.</summary>
        public Dictionary<Tuple<ushort, char>, int> CountNonlabels(string sequence)
        {
            Dictionary<Tuple<ushort, char>, int> result = new Dictionary<Tuple<ushort, char>, int>();
            // Keys pair a modification with its residue; both termini use '-', so N- and
            // C-terminal counts share a key.
            Action<ushort, char> add = (m, c) =>
            {
                if (m == ushort.MaxValue || IsLabel(m))
                {
                    return;
                }
                Tuple<ushort, char> key = new Tuple<ushort, char>(m, c);
                result[key] = result.ContainsKey(key) ? result[key] + 1 : 1;
            };
            add(NTermModification, '-');
            for (int i = 0; i < Length; i++)
            {
                add(Modifications[i], sequence[i]);
            }
            add(CTermModification, '-');
            return result;
        }

        public double GetDeltaMass()
        {
            // Adds one delta per occupied place, so a modification on two residues is counted
            // twice.
            return AllIndices().Sum(m => Tables.ModificationList[m].DeltaMass);
        }

        public PeptideModificationCounts ProjectToCounts()
        {
            // The sorted dictionary gives the ascending index order that
            // PeptideModificationCounts.Equals relies on. Each count is cast to ushort.
            SortedDictionary<ushort, ushort> counts = new SortedDictionary<ushort, ushort>();
            foreach (ushort m in AllIndices())
            {
                counts[m] = (ushort)(counts.ContainsKey(m) ? counts[m] + 1 : 1);
            }
            return new PeptideModificationCounts(counts.Keys.ToArray(), counts.Values.ToArray());
        }

        public static PeptideModificationState Read(BinaryReader reader)
        {
            // Mirrors Write: length, then residues, then the N terminus, then the C terminus.
            int n = reader.ReadInt32();
            PeptideModificationState result = new PeptideModificationState(n);
            for (int i = 0; i < n; i++)
            {
                result.Modifications[i] = reader.ReadUInt16();
            }
            result.NTermModification = reader.ReadUInt16();
            result.CTermModification = reader.ReadUInt16();
            return result;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Length);
            foreach (ushort m in Modifications)
            {
                writer.Write(m);
            }
            writer.Write(NTermModification);
            writer.Write(CTermModification);
        }

        public override bool Equals(object obj)
        {
            PeptideModificationState other = obj as PeptideModificationState;
            return other != null && other.NTermModification == NTermModification && other.CTermModification == CTermModification &&
                   other.Modifications.SequenceEqual(Modifications);
        }

        public override int GetHashCode()
        {
            // Combines the termini and then the residues in order, which keeps it consistent with
            // Equals.
            int h = NTermModification * 31 + CTermModification;
            foreach (ushort m in Modifications)
            {
                h = h * 31 + m;
            }
            return h;
        }

        public void Dispose()
        {
            // Only the residue array is cleared; the terminal values stay as they were.
            Modifications = null;
        }
    }
}
