/*
 * Stores one peptide record for the database: its sequence, its monoisotopic mass, the indices of
 * the proteins it occurs in, and whether it sits at a protein N or C terminus. AddProtein merges
 * repeated occurrences into one record. Read and Write move records through a binary stream, and
 * Read returns null at the end so callers can loop until null. ApplyVariableModifications expands
 * the peptide into labelled and variably modified forms and returns one DatabaseModifiedPeptide
 * for each distinct mass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using MsLib.Data.ModPep;
using MsLib.Search;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// Record of the peptide database: sequence, mass with fixed modifications, proteins.
    /// </summary>
    public class DatabasePeptide
    {
        public string Sequence { get; private set; }
        public double MonoisotopicMass { get; private set; }
        public List<int> ProteinIndices { get; private set; }
        public bool IsProteinNterm { get; private set; }
        public bool IsProteinCterm { get; private set; }

        public DatabasePeptide(string sequence, int proteinIndex, bool isNterm, bool isCterm)
        {
            Sequence = sequence;
            ProteinIndices = new List<int>();
            // The mass starts from the bare sequence; ApplyFixedModifications replaces it later.
            MonoisotopicMass = AminoAcids.CalcMonoisotopicMass(sequence);
            AddProtein(proteinIndex, isNterm, isCterm);
        }

        private DatabasePeptide()
        {
        }

        /// <summary>
        /// The key pairs mass and sequence, so it changes once ApplyFixedModifications has replaced
        /// the mass.
        /// </summary>
        public PeptideSetKey Key
        {
            get { return new PeptideSetKey(MonoisotopicMass, Sequence); }
        }

        /// <summary>
        /// A protein index that is already present is not added again. The terminus flags are
        /// OR'ed, so once true they stay true.
        /// </summary>
        public void AddProtein(int proteinIndex, bool isNterm, bool isCterm)
        {
            if (!ProteinIndices.Contains(proteinIndex))
            {
                ProteinIndices.Add(proteinIndex);
            }
            IsProteinNterm |= isNterm;
            IsProteinCterm |= isCterm;
        }

        public void ApplyFixedModifications(double ntermMass, double ctermMass, Dictionary<char, double> aaMasses, string sequence)
        {
            // The mass is rebuilt from the sequence argument, both terminal masses, and the fixed
            // mass for each matching residue. For example, if C maps to 57.0 and the sequence has
            // two C, then 114.0 is added.
            double m = AminoAcids.CalcMonoisotopicMass(sequence) + ntermMass + ctermMass;
            foreach (char c in sequence)
            {
                if (aaMasses.ContainsKey(c))
                {
                    m += aaMasses[c];
                }
            }
            MonoisotopicMass = m;
        }

        /// <summary>Returns null at the end of the stream.</summary>
        public static DatabasePeptide Read(BinaryReader reader)
        {
            // Detects the end by comparing position with length, so the stream must support
            // Position and Length.
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
            {
                return null;
            }
            DatabasePeptide p = new DatabasePeptide {Sequence = reader.ReadString(), MonoisotopicMass = reader.ReadDouble()};
            // Bit 1 holds the N-terminal flag and bit 2 the C-terminal flag, packed the same way
            // Write packs them.
            byte flags = reader.ReadByte();
            p.IsProteinNterm = (flags & 1) != 0;
            p.IsProteinCterm = (flags & 2) != 0;
            int n = reader.ReadInt32();
            p.ProteinIndices = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                p.ProteinIndices.Add(reader.ReadInt32());
            }
            return p;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Sequence);
            writer.Write(MonoisotopicMass);
            writer.Write((byte)((IsProteinNterm ? 1 : 0) | (IsProteinCterm ? 2 : 0)));
            writer.Write(ProteinIndices.Count);
            foreach (int i in ProteinIndices)
            {
                writer.Write(i);
            }
        }

        /// <summary>
        /// All masses of labelled and variably modified forms with at most maxMods variable
        /// modifications. The forms are built in the order and with the arithmetic that
        /// AndromedaScore.GetModPep uses to reconstruct them from the mass, so the masses match.
        /// </summary>
        public IList<DatabaseModifiedPeptide> ApplyVariableModifications(Modification[] varMods, Modification[][] labelMods, bool hasDependentMods,
            Modification[][][] dependentMods, int peptideIndex, int maxMods, Dictionary<char, double> conflictMods, Modification nTermGroup, Modification cTermGroup)
        {
            // Starts from the unmodified form. Seeding the mass set with the base mass means the
            // result always contains it.
            ModifiedPeptide[] peps = {new ModifiedPeptide(MonoisotopicMass, peptideIndex, Sequence.Length)};
            HashSet<double> masses = new HashSet<double> {MonoisotopicMass};
            if (labelMods != null && labelMods.Length > 0)
            {
                peps = AndromedaScore.ApplyLabelModifications(peps, labelMods, hasDependentMods, dependentMods, Sequence, IsProteinNterm, IsProteinCterm);
            }
            // Sorted so that Array.BinarySearch in ApplyVariableModification can find residues.
            char[] fixedAas = conflictMods.Keys.OrderBy(c => c).ToArray();
            List<ModifiedPeptide> list = new List<ModifiedPeptide>(peps);
            // The cap counts places on top of the most labelled form. For example, if labels
            // occupy 2 places and maxMods is 3, forms with up to 5 occupied places are kept.
            int nlabel = list.Max(p => p.modifications.Count);
            // Each variable modification is applied to every form left by the earlier ones, so the
            // modifications combine. Trimming to the cap after each step keeps the list from
            // growing past it.
            foreach (Modification mod in varMods)
            {
                List<ModifiedPeptide> next = new List<ModifiedPeptide>();
                foreach (ModifiedPeptide p in list)
                {
                    next.AddRange(ApplyVariableModification(p, mod, fixedAas, conflictMods, nTermGroup, cTermGroup)
                        .Where(x => x.modifications.Count <= maxMods + nlabel));
                }
                list = next;
            }
            foreach (ModifiedPeptide p in list)
            {
                masses.Add(p.mass);
            }
            // Each distinct mass becomes one entry; which forms produced that mass is not kept.
            return masses.Select(m => new DatabaseModifiedPeptide(peptideIndex, m)).ToList();
        }

        /// <summary>
        /// Returns the input form together with every new form built from it.
        /// </summary>
        private List<ModifiedPeptide> ApplyVariableModification(ModifiedPeptide peptide, Modification mod, char[] fixedAas,
            Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            ModificationPosition pos = mod.Position;
            List<ModifiedPeptide> ret = new List<ModifiedPeptide> {peptide};
            string sequence = Sequence;
            if (mod.IsInternal)
            {
                double otherNtermMod = 0;
                double otherCtermMod = 0;
                // For a modification that creates a new terminus, the mass of the terminal
                // modification on that side is added per placed copy, using the value from
                // OtherTermMass.
                if (mod.NewTerminusType == NewTerminusType.Nterm)
                {
                    otherNtermMod = OtherTermMass(fixedNtermMod, peptide.modifications.NTermModification);
                }
                else if (mod.NewTerminusType == NewTerminusType.Cterm)
                {
                    otherCtermMod = OtherTermMass(fixedCtermMod, peptide.modifications.CTermModification);
                }
                for (int i = 0; i < mod.AaCount; i++)
                {
                    char aa = mod.GetAaAt(i);
                    // The fixed-modification mass of this residue is subtracted per placed copy;
                    // it is 0 when the residue has no fixed modification.
                    double fixedMass = Array.BinarySearch(fixedAas, aa) >= 0 ? fixedMasses[aa] : 0;
                    List<ModifiedPeptide> mods = new List<ModifiedPeptide>();
                    foreach (ModifiedPeptide t in ret)
                    {
                        List<int> positions = new List<int>();
                        for (int j = 0; j < sequence.Length; j++)
                        {
                            // NotNterm and NotTerm skip the first residue, and NotCterm and
                            // NotTerm skip the last.
                            if (j == 0 && (pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) ||
                                j == sequence.Length - 1 && (pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm))
                            {
                                continue;
                            }
                            if (sequence[j] == aa && t.modifications.GetModificationAt(j) == ushort.MaxValue)
                            {
                                positions.Add(j);
                            }
                        }
                        // k copies go on the first k candidate positions, not on every subset of
                        // them. For example, positions [2, 5, 7] give forms on {2}, {2, 5} and {2,
                        // 5, 7}, with the mass raised by k times the per-site delta.
                        for (int k = 1; k <= positions.Count; k++)
                        {
                            ModifiedPeptide p = (ModifiedPeptide)t.Clone();
                            p.mass += k * (mod.DeltaMass + otherNtermMod + otherCtermMod - fixedMass);
                            for (int l = 0; l < k; l++)
                            {
                                p.modifications.SetModificationAt(positions[l], mod.Index);
                            }
                            mods.Add(p);
                        }
                    }
                    // New forms are added only after the loop over ret, so for the next residue
                    // letter of the same modification they also serve as starting points.
                    ret.AddRange(mods);
                }
            }
            if (pos == ModificationPosition.AnyNterm || pos == ModificationPosition.ProteinNterm && IsProteinNterm)
            {
                // ToList takes a snapshot before AddRange, because a List cannot be changed while
                // it is being enumerated. A form is cloned only if its terminus is free and the
                // end residue matches a site, or a site is '-'.
                ret.AddRange(ret.Where(t => t.modifications.NTermModification == ushort.MaxValue && FitsTerm(mod, sequence[0])).ToList()
                    .Select(t => TermClone(t, mod, true)));
            }
            if (pos == ModificationPosition.AnyCterm || pos == ModificationPosition.ProteinCterm && IsProteinCterm)
            {
                ret.AddRange(ret.Where(t => t.modifications.CTermModification == ushort.MaxValue && FitsTerm(mod, sequence[sequence.Length - 1])).ToList()
                    .Select(t => TermClone(t, mod, false)));
            }
            return ret;
        }

        /// <summary>
        /// A fixed terminal modification takes precedence. Otherwise the delta of an existing
        /// terminal modification that is not Standard is used, and otherwise 0.
        /// </summary>
        private static double OtherTermMass(Modification fixedTermMod, ushort termMod)
        {
            if (fixedTermMod != null)
            {
                return fixedTermMod.DeltaMass;
            }
            return termMod != ushort.MaxValue && Tables.ModificationList[termMod].ModificationType != ModificationType.Standard
                ? Tables.ModificationList[termMod].DeltaMass : 0;
        }

        private static ModifiedPeptide TermClone(ModifiedPeptide t, Modification mod, bool nterm)
        {
            ModifiedPeptide p = (ModifiedPeptide)t.Clone();
            p.mass += mod.DeltaMass;
            if (nterm)
            {
                p.modifications.NTermModification = mod.Index;
            }
            else
            {
                p.modifications.CTermModification = mod.Index;
            }
            return p;
        }

        private static bool FitsTerm(Modification mod, char c)
        {
            return mod.Sites.Any(site => site.Aa == '-' || site.Aa == c);
        }
    }
}
