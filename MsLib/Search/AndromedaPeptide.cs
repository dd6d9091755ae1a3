/*
 * Holds one scored peptide match: sequence, precursor mass and mass deviation, charge, score, PEP,
 * modification state and indexes into a ProteinSet. Instances are built from a tab-separated text
 * line or from a binary stream, and Write emits fields in the same order the binary constructor
 * reads them. Methods check residue counts, decide decoy membership through the protein set,
 * resolve label indexes through MsmsHit, and order peptides by score, then by mass deviation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;

namespace MsLib.Search
{
    public class AndromedaPeptide : IDisposable, IComparable
    {
        public double Mass { get; private set; }

        public int Charge { get; private set; }

        public string Sequence { get; private set; }

        public int[] ProteinIndex { get; private set; }

        public float DeltaMass { get; set; }

        public double Pep { get; set; }

        public float Score { get; set; }

        public PeptideModificationState Modifications { get; set; }


        /// <summary>
        /// Columns 0 to 6 hold sequence, score, mass, mass deviation, modification string, quoted
        /// protein ids and charge. Pep is not read from the line and starts at 1.
        /// </summary>
        public AndromedaPeptide(string line, ProteinSet proteinSet)
        {
            Pep = 1;
            string[] words = line.Split('\t');
            Sequence = words[0];
            Score = (float) double.Parse(words[1]);
            Mass = double.Parse(words[2]);
            DeltaMass = (float) double.Parse(words[3]);
            Modifications = new PeptideModificationState(words[4]);
            // Drops the first and last character of column 5 and splits on the
            // quote-semicolon-quote separator, so a field written as "A";"B" yields the ids A and
            // B.
            string[] ids = words[5].Substring(1, words[5].Length - 2).Split(new[] {"\";\""}, StringSplitOptions.None);
            ProteinIndex = new int[ids.Length];
            // Without a protein set the indexes stay 0, so every id points at protein 0.
            if (proteinSet != null)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    ProteinIndex[i] = proteinSet.GetIndex(ids[i]);
                }
            }
            Charge = int.Parse(words[6]);
        }


        /// <summary>
        /// Reads fields in exactly the order Write emits them, so changing one side requires
        /// changing the other.
        /// </summary>
        public AndromedaPeptide(BinaryReader reader)
        {
            Mass = reader.ReadDouble();
            DeltaMass = reader.ReadSingle();
            Charge = reader.ReadInt32();
            Sequence = reader.ReadString();
            Modifications = Data.Peptide.PeptideModificationState.Read(reader);
            Score = reader.ReadSingle();
            Pep = reader.ReadDouble();
            int nprots = reader.ReadInt32();
            ProteinIndex = new int[nprots];
            for (int i = 0; i < nprots; i++)
            {
                ProteinIndex[i] = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Relative deviation in parts per million. For example, DeltaMass 0.002 at Mass 1000 gives
        /// 2 ppm.
        /// </summary>
        public double MassErrorPpm
        {
            get { return DeltaMass/Mass*1e6; }
        }

        public PeptideModificationState GetTrueModifications()
        {
            return Modifications.GetTrueModifications();
        }


        public void Write(BinaryWriter writer)
        {
            writer.Write(Mass);
            writer.Write(DeltaMass);
            writer.Write(Charge);
            writer.Write(Sequence);
            // A missing state is replaced by a fresh one sized to the sequence and kept on the
            // instance, so the stream always carries a state for the reader to parse.
            if (Modifications == null)
            {
                Modifications = new PeptideModificationState(Sequence.Length);
            }
            Modifications.Write(writer);
            writer.Write(Score);
            writer.Write(Pep);
            int nprots = ProteinIndex.Length;
            writer.Write(nprots);
            for (int i = 0; i < nprots; i++)
            {
                writer.Write(ProteinIndex[i]);
            }
        }

        /// <summary>
        /// aa and count are parallel arrays. Each residue not in conflictingAas must occur exactly
        /// count[i] times; for PEPK, residues P and K with counts 2 and 1 fit.
        /// </summary>
        public bool FitsAaCounts(char[] aa, int[] count, HashSet<char> conflictingAas)
        {
            for (int i = 0; i < aa.Length; i++)
            {
                if (conflictingAas.Contains(aa[i])) continue;
                if (!FitsAaCount(aa[i], count[i])) return false;
            }
            return true;
        }

        private bool FitsAaCount(char aa, int count)
        {
            return count == GetAaCount(aa);
        }

        private int GetAaCount(char aa)
        {
            int c = 0;
            foreach (char cc in Sequence)
            {
                if (cc == aa)
                {
                    c++;
                }
            }
            return c;
        }


        public bool IsForward(ProteinSet proteinSet)
        {
            return HasAForwardHit(proteinSet);
        }

        /// <summary>
        /// If any of the hits is not a decoy also returns true
        /// </summary>
        public bool HasAForwardHit(ProteinSet proteinSet)
        {
            foreach (int t in ProteinIndex)
            {
                if (!proteinSet.Get(t).Decoy)
                {
                    return true;
                }
            }
            return false;
        }

        public string[] GetProteinIds(ProteinSet proteinSet)
        {
            string[] ids = new string[ProteinIndex.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = proteinSet.GetName(ProteinIndex[i]);
            }
            return ids;
        }

        /// <summary>
        /// Tries the given residues in order and returns the first label index MsmsHit reports,
        /// then falls back to the N-terminal and then the C-terminal label. It returns -1 when none
        /// matches.
        /// </summary>
        public int CalcLabelIndex(char[] aas, byte multiplicity, string[][] labels)
        {
            foreach (char aa in aas)
            {
                int index = MsmsHit.CalcLabelIndex(aa, Modifications, Sequence, multiplicity, labels);
                if (index != -1)
                {
                    return index;
                }
            }
            int indexNterm = MsmsHit.CalcLabelIndexNterm(Modifications, multiplicity, labels);
            if (indexNterm >= 0)
            {
                return indexNterm;
            }
            int indexCterm = MsmsHit.CalcLabelIndexCterm(Modifications, multiplicity, labels);
            if (indexCterm >= 0)
            {
                return indexCterm;
            }
            return -1;
        }

        /// <summary>
        /// After this, any call that reads Sequence, Modifications or ProteinIndex will throw.
        /// </summary>
        public void Dispose()
        {
            Sequence = null;
            if (Modifications != null)
            {
                Modifications.Dispose();
                Modifications = null;
            }
            ProteinIndex = null;
        }

        /// <summary>
        /// Rejects the peptide when any single modification count exceeds 7.
        /// </summary>
        public bool ValidModifications()
        {
            PeptideModificationCounts tMods = Modifications.ProjectToCounts();
            foreach (ushort modCount in tMods.ModificationCounts)
            {
                if (modCount > 7)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sums the unmodified residue mass, the variable-modification delta and one
        /// fixed-modification delta per residue.
        /// </summary>
        public static double CalcMonoisotopicMass(string sequence, PeptideModificationState varMod, Modification[] fixMod)
        {
            double sum = AminoAcids.CalcMonoisotopicMass(sequence);
            sum += varMod.GetDeltaMass();
            foreach (char c in sequence)
            {
                sum += GetDeltaFixed(c, fixMod);
            }
            return sum;
        }

        /// <summary>
        /// Only the first modification listing the residue counts, so a residue covered by two
        /// fixed modifications gets one delta. It returns 0 when none applies.
        /// </summary>
        private static double GetDeltaFixed(char c, IEnumerable<Modification> mod)
        {
            foreach (Modification m in mod)
            {
                for (int i = 0; i < m.AaCount; i++)
                {
                    if (c == m.GetAaAt(i))
                    {
                        return m.DeltaMass;
                    }
                }
            }
            return 0;
        }

        public int CompareTo(object obj)
        {
            return CompareTo((AndromedaPeptide) obj);
        }

        /// <summary>
        /// A higher Score sorts first. Equal scores put the smaller signed DeltaMass first.
        /// </summary>
        private int CompareTo(AndromedaPeptide pep)
        {
            if (Score > pep.Score)
            {
                return -1;
            }
            if (Score < pep.Score)
            {
                return 1;
            }
            if (DeltaMass > pep.DeltaMass)
            {
                return 1;
            }
            if (DeltaMass < pep.DeltaMass)
            {
                return -1;
            }
            return 0;
        }

        public override string ToString()
        {
            return Sequence + ";" + Score + ";" + Charge;
        }
    }
}
