/*
 * Holds one database entry's accession, description, sequence, taxonomy and decoy and contaminant
 * flags, which only this assembly can set. Length and MolecularWeight are computed from Sequence
 * on every access. Digest passes the entry to DigestionUtil, which reports each peptide through
 * the callback.
 */
using System;
using BaseLib.Mol;
using MsLib.Search;

namespace MsLib.Data.Protein
{
    /// <summary>
    /// One entry of the protein database.
    /// </summary>
    public class Protein
    {
        public string Accession { get; internal set; }
        public string Description { get; internal set; }
        public string Sequence { get; internal set; }
        public string TaxonomyId { get; internal set; }
        public bool Decoy { get; internal set; }
        public bool Contaminant { get; internal set; }

        public int Length
        {
            get { return Sequence.Length; }
        }

        public double MolecularWeight
        {
            get { return AminoAcids.CalcMonoisotopicMass(Sequence); }
        }

        public void Digest(EnzymeMode enzymeMode, int minLen, int maxLen, int missedCleavages, Enzyme[] enzymes, Action<string, bool, bool, int> addPeptide)
        {
            DigestionUtil.Digest(this, enzymeMode, minLen, maxLen, missedCleavages, enzymes, addPeptide);
        }
    }
}
