/*
 * A peptide with its fixed-modification state and protein membership, built either from a bare
 * sequence or from a DatabasePeptide record. ApplyFixedModifications rebuilds the state from
 * scratch and sets the mass to the bare sequence mass plus that state's delta.
 * SetVariableModifications then adds a variable state's delta to this mass to form a
 * ModifiedPeptide.
 */
using System.Collections.Generic;
using BaseLib.Mol;
using MsLib.Data.ModPep;
using MsLib.Search;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// A peptide sequence with its fixed modifications and the proteins it occurs in.
    /// </summary>
    public class Peptide
    {
        public string Sequence { get; private set; }
        public double MonoIsotopicMass { get; private set; }
        public List<int> ProteinIndices { get; set; }
        public bool IsProteinNterm { get; private set; }
        public bool IsProteinCterm { get; private set; }
        public PeptideModificationState FixedModifications { get; private set; }

        public Peptide(string sequence)
        {
            Sequence = sequence;
            ProteinIndices = new List<int>();
            MonoIsotopicMass = AminoAcids.CalcMonoisotopicMass(sequence);
            FixedModifications = new PeptideModificationState(sequence.Length);
        }

        /// <summary>
        /// Takes the mass of the database peptide, which already holds the fixed modifications.
        /// </summary>
        public Peptide(DatabasePeptide dp, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod)
        {
            Sequence = dp.Sequence;
            MonoIsotopicMass = dp.MonoisotopicMass;
            // Copies the protein list, so adding proteins here leaves the database record
            // unchanged.
            ProteinIndices = new List<int>(dp.ProteinIndices);
            IsProteinNterm = dp.IsProteinNterm;
            IsProteinCterm = dp.IsProteinCterm;
            FixedModifications = AndromedaScore.FillFixedModifications(Sequence, fmods, ntermMod, ctermMod);
        }

        public void AddProtein(int proteinIndex, bool isNterm, bool isCterm)
        {
            if (!ProteinIndices.Contains(proteinIndex))
            {
                ProteinIndices.Add(proteinIndex);
            }
            IsProteinNterm |= isNterm;
            IsProteinCterm |= isCterm;
        }

        public void ApplyFixedModifications(Modification[] mods)
        {
            // A fresh state drops any earlier fixed modifications. Because only free places are
            // filled, the order of mods decides which one wins when two target the same place.
            FixedModifications = new PeptideModificationState(Sequence.Length);
            FixedModifications.ApplyFixedModifications(mods, Sequence, IsProteinNterm, IsProteinCterm);
            MonoIsotopicMass = AminoAcids.CalcMonoisotopicMass(Sequence) + FixedModifications.GetDeltaMass();
        }

        public ModifiedPeptide SetVariableModifications(PeptideModificationState varMods, int peptideIndex)
        {
            // Only the variable delta is added, because MonoIsotopicMass already includes the
            // fixed modifications.
            ModifiedPeptide result = new ModifiedPeptide(MonoIsotopicMass + varMods.GetDeltaMass(), peptideIndex, Sequence.Length);
            // Cloned so that later changes to varMods do not reach the result.
            result.modifications = varMods.Clone();
            return result;
        }
    }
}
