using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using MsLib.Data;
using MsLib.Data.Peptide;
using MsLib.Data.ModPep;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Util;
using MsLib.Work;

namespace MsLib.Search
{
    public static class DigestionUtil
    {
        public static int GetNcleave(Enzyme[] enzymes, String sequence, out bool consecutive)
        {
            int[] indices = CleavageIndices(sequence, enzymes);
            consecutive = GetConsecutive(sequence, indices);

            return indices.Length;
        }

        // consecutive means consecutive misscleavage
        private static bool GetConsecutive(String s, IList<int> indices)
        {
            // Adjacent cuts leave a single-residue peptide: a cut at 1 isolates residue 0, a cut
            // at Length-1 isolates the last residue, and two cuts differing by 1 isolate one inner
            // residue.
            if (indices.Count == 0)
            {
                return false;
            }
            else if (indices[0] == 1)
            {
                return true; // Nterminal side
            }
            else if (s.Length - indices[indices.Count - 1] == 1)
            {
                return true; // Cterminal side
            }

            for (int i = 1; i < indices.Count; i++)
            {
                if (indices[i] - indices[i - 1] == 1)
                {
                    return true; // Internal part
                }
            }

            return false;
        }

        public static int[] CleavageIndices(String s, Enzyme[] enzymes)
		{
            if (enzymes.Length == 0)
			{
				return new int[0];
			}
            else if (enzymes.Length == 1)
			{
				return CleavageIndices(s, enzymes[0]);
			}
            
            int[][] indices = new int[enzymes.Length][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = CleavageIndices(s, enzymes[i]);
            }
            
            // Sites from several enzymes are pooled, with duplicates removed, so each position
            // counts once as a cleavage site.
            return ArrayUtils.UniqueValues(ArrayUtils.Concat(indices));
        }

        public static int[] CleavageIndices(String s, Enzyme enzyme)
        {
            List<int> indices = new List<int>();
            // A cut index i+1 means the cut lies between residues i and i+1, so values always fall
            // in 1..Length-1 and never at a terminus.
            for (int i = 0; i < s.Length - 1; i++)
            {
                if (enzyme.Cleaves(s[i], s[i + 1]))
                {
					indices.Add(i + 1);
                }
            }

            // Values are collected in increasing order of i; UniqueValues is relied on to give the
            // sorted order the digest loops need when several enzymes are merged.
            return ArrayUtils.UniqueValues(indices.ToArray());
        }

        // proteinIndex is the index of the protein in the ProteinSet
        // from which the sequence comes. For various purposes, settings this is
        // helpful but can be left at 0 elsewhere.
        public static Peptide[] Digest(String sequence, int maxMissedSites, Enzyme[] enzymes, int proteinIndex, bool cutNtermMet)
        {
            int[] indices = CleavageIndices(sequence, enzymes);

            // One digest pass is made for each missed-cleavage level from 0 to maxMissedSites
            // inclusive, and the results are concatenated in that order.
            Peptide[][] peptides = new Peptide[maxMissedSites + 1][];

            for (int m = 0; m <= maxMissedSites; m++)
            {
                peptides[m] = Digest(sequence, indices, m, proteinIndex, cutNtermMet);
            }

            return ArrayUtils.Concat(peptides);
        }

        ///////////////////////////////////////////////////
        // non-specific / limit cleavage digestion methods
        ///////////////////////////////////////////////////


        // to validate a peptide, return T if <YET> to return F at any point in the method
        public static bool ValidPeptide(String pep)
        {
            foreach (char a in pep)
            {
                if (AminoAcids.SingleLetterAas.IndexOf(a) == -1)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ValidPeptide2(String pep, int minPepLen, int maxPepLen)
        {
            // 65535 is a hard ceiling independent of maxPepLen, in line with the truncation done
            // in Digest.
            if (pep.Length > 65535 || pep.Length > maxPepLen)
            {
                return false;
            }

            if (pep.Length < minPepLen)
            {
                return false;
            }

            foreach (char a in pep)
            {
                if (AminoAcids.SingleLetterAas.IndexOf(a) == -1)
                {
                    return false;
                }
            }
            return true;
        }

        #region digestion

        //counts peptides for a given protein sequence; SIMPLE
        // since no dictionary is made, we only need to know the sequences at this point. no modifications yet.
        // fixed modifications are allowed because all peptides need to get modified.
        public static int CountPeptides(String sequence, Enzyme[] enzymes, Modification[] fixedMods, int minLen, int maxLen)
        {
            String[] seqs = GetPeptideSequences(sequence, enzymes, fixedMods);
            int n = 0;

            foreach (String seq in seqs)
            {
                int s = seq.Length;
                if (s >= minLen && s <= maxLen)
                {
                    n++;
                }
            }

            return n;
        }

        // Just the sequences, with terminal peptides included
        // Fixed modifications may need to be taken into account for peaks to appear where they ought to.
        public static string[] GetPeptideSequences(String sequence, Enzyme[] enzymes, Modification[] fixedMods)
        {
            // Only fully cleaved peptides (0 missed sites) are used, without Met removal, so the
            // count covers unique cut-to-cut pieces.
            Peptide[] peps = Digest(sequence, 0, enzymes, 0, false);
            String[] seqs = new String[peps.Length];

            for (int i = 0; i < peps.Length; i++)
            {
                Peptide pep = peps[i];
                pep.ApplyFixedModifications(fixedMods);
                seqs[i] = pep.Sequence;
            }
			
            return seqs;
        }

        // return array of peptide sequences
        public static string[] DigestToSequences(String sequence, int maxMissedSites, Enzyme[] enzymes)
        {
            // proteinIndex is not used in this method
            Peptide[] peps = Digest(sequence, maxMissedSites, enzymes, 1, true);
            String[] seqs = new String[peps.Length];

            for (int i = 0; i < seqs.Length; i++)
            {
                seqs[i] = peps[i].Sequence;
            }
            // Sorted so that callers can compare or binary-search the result.
            Array.Sort(seqs);
            return seqs;
        }

        internal static void Digest(Protein p, EnzymeMode enzymeMode, int minPepLen, int maxPepLen, int missedCleavages, Enzyme[] enzymes, Action<String, bool, bool, int> addPeptide)
        {
            // Sequences are cut to 65535 residues, the same cap ValidPeptide2 applies to peptide
            // length, so offsets passed to addPeptide stay below 65536.
            String s = p.Sequence;

            if (s.Length > 65535)
            {
                s = s.Substring(0, 65535);
            }
            switch (enzymeMode)
            {
            case EnzymeMode.Unspecific:
                DigestUnspecific(s, minPepLen, maxPepLen, addPeptide);
                break;
            case EnzymeMode.Specific:
                DigestSpecific(s, minPepLen, maxPepLen, missedCleavages, enzymes, addPeptide);
                break;
            default:
                DigestSemiSpecific(s, minPepLen, maxPepLen, missedCleavages, enzymes, enzymeMode, addPeptide);
                break;
            }
        }

        // This method specifically applies the DigestUnspecific method to a digestion method
        public static void DigestUnspecific(String protSequence, int minPepLen, int maxPepLen, Action<String, bool, bool, int> addPeptide)
        {
            // Every substring with length in [minPepLen, maxPepLen] is emitted. For a sequence of
            // length 5 with min 2 and max 3 that gives starts 0..3, i.e. 4 + 3 = 7 peptides.
            for (int start = 0; start <= protSequence.Length - minPepLen; start++)
            {
                for (int endInc = Math.Min(protSequence.Length - start, maxPepLen),
                     len = minPepLen; len <= endInc; ++len)
                {
                    String pepSeq = protSequence.Substring(start, len);

                    // A peptide starting right after a leading M still counts as protein
                    // N-terminal, matching the Met-removal variants emitted by the specific
                    // digests.
                    bool isNterm = start == 0 || start == 1 && protSequence[0] == 'M';
                    bool isCterm = (start + len) == protSequence.Length;

                    addPeptide(pepSeq, isNterm, isCterm, start);
                }
            }
        }

        // This method specifically applies the digestionDispatch method to a digestion method
        public static void DigestSpecific(String protSequence, int minPepLen, int maxPepLen, int maxMissedSites, Enzyme[] enzymes, Action<String, bool, bool, int> addPeptide)
        {
            int[] indices = CleavageIndices(protSequence, enzymes);

            for (int m = 0; m <= maxMissedSites; m++)
            {
                    DigestSpecific(protSequence, indices, m, minPepLen, maxPepLen, addPeptide);
            }
        }

        // This method specifically applies the digestionDispatch method to a digestion method
        public static void DigestSemiSpecific(String protSequence, int minPepLen, int maxPepLen, int maxMissedSites, Enzyme[] enzymes, EnzymeMode enzymeMode, Action<String, bool, bool, int> addPeptide)
        {
            int[] indices = CleavageIndices(protSequence, enzymes);
            // A set is used because a semi-specific truncation can be produced from several parent
            // peptides and missed-cleavage levels, and each (sequence, offset, termini) entry must
            // reach addPeptide only once.
            HashSet<TmpPep> peps = new HashSet<TmpPep>();

            for (int m = 0; m <= maxMissedSites; m++)
            {
                DigestSemiSpecific(protSequence, indices, m, peps, minPepLen, maxPepLen, enzymeMode);
            }

            foreach (TmpPep pep in peps)
            {
                addPeptide(pep.Sequence, pep.IsNterm, pep.IsCterm, pep.Offset);
            }
        }

        #region tmp 2015-07-03

        /// <summary>
        /// Cleavage indices are cut positions; with missedSites = m each peptide spans from one cut
        /// to the cut m positions later. For example, s = "AAKBBKCC" with indices {3,6}: m = 0
        /// gives "AAK", "BBK", "CC"; m = 1 gives "AAKBBK", "BBKCC"; m = 2 gives the whole sequence.
        /// </summary>
        private static Peptide[] Digest(String s, IList<int> indices, int missedSites, int proteinIndex, bool cutNtermMet)
        {
            // indices is the cleavage sites of the protein
            // each index is basically how many amino acids are in each peptide, excluding nterm and cterm peptides
            // Number of peptides with missed sites can be calculated
            int n = indices.Count;

            // missedsites counts the number of missed cleavage sites
            // n is the number of total cleavage sites
            // for each new missedsite, total number of peptides created decreases by 1
            // c-terminal peptide AND n-terminal peptide is created even if there are 0 miscleavage sites
            // therefore, total number of peptides created (minus acetylated peptide) is n - missedSites + 1
            List<Peptide> list = new List<Peptide>();

            // n < missedsites, out of range
            if (n < missedSites)
            {
				
            }
            // when n == missedSites, # of peptides created == 1
            // n < missedSites is handled
            // n > missedSites in the else statement
            else if (n == missedSites)  // 1 peptide
            {
                // With exactly missedSites cuts the whole protein is the only peptide and it is
                // both N- and C-terminal. With fewer cuts nothing is produced at all.
                if (ValidPeptide(s))
                {
                    Peptide p = new Peptide(s);
                    p.AddProtein(proteinIndex, true, true);
                    list.Add(p);

                    // The extra copy without the leading M is still flagged as N-terminal, since
                    // it represents the same protein start after initiator Met removal.
                    if (cutNtermMet && s.StartsWith("M") == true && s.Length > 1)
                    {
                        String s2 = s.Substring(1);
                        Peptide p2 = new Peptide(s2);
                        p2.AddProtein(proteinIndex, true, true);
                        list.Add(p2);
                    }
                }
            }
            else
            {
                // 0 to indices[missedsites] is the n-terminal peptide
                // this peptide will always be created
                // therefore, one peptide can be accurately added, even if the other peptide is invalid
                // same principle applies to c-terminal peptide
                // therefore, 2 is added to initial peptides created
                // Cleavage sites are made up of AMINO ACIDS CHAINS
                // Protein sequence is made up of AMINO ACID CHAINS
                // Every individual peptide is made up of AMINO ACID CHAINS
                // index is how the program makes sense of this
                String s2 = s.Substring(0, indices[missedSites]);
                if (ValidPeptide(s2))
                {
                    Peptide p = new Peptide(s2);
                    p.AddProtein(proteinIndex, true, false);
                    list.Add(p);

                    if (cutNtermMet && s2.StartsWith("M") == true && s2.Length > 1)
                    {
                        String s3 = s2.Substring(1);
                        Peptide p2 = new Peptide(s3);
                        p2.AddProtein(proteinIndex, true, false);
                        list.Add(p2);
                    }
                }
				
                // indices.Length - missedSites is the last inner peptide created when being put together with the C-terminal peptide
                // therefore, number of peptides that will be added is < n - missedSites
                // n - missedSites - 1 is the total number of peptides
                for (int i = 1; i < n - missedSites; i++)
                {
                    // Inner peptide i runs from cut i-1 to cut i+missedSites. The loop bound n -
                    // missedSites keeps i+missedSites at most n-1, inside indices.
                    s2 = s.Substring(indices[i - 1], indices[i + missedSites] - indices[i - 1]);
                    if (ValidPeptide(s2))
                    {
                        Peptide p = new Peptide(s2);
                        p.AddProtein(proteinIndex, false, false);
                        list.Add(p);
                    }
                }

                // indices.Length - 1 - missedSites is the n+1th peptide
                s2 = s.Substring(indices[n - 1 - missedSites], s.Length - indices[n - 1 - missedSites]);
                if (ValidPeptide(s2))
                {
                    Peptide p = new Peptide(s2);
                    p.AddProtein(proteinIndex, false, true);
                    list.Add(p);


                }
            }

            return list.ToArray();
        }
		
        // Handles limit digest runs specifically
        private static void DigestSpecific(String protSequence, IList<int> indices, int missedSites, int minPepLen, int maxPepLen, Action<String, bool, bool, int> addPeptide)
        {
            // indices is the cleavage sites of the protein
            // each index is basically how many amino acids are in each peptide, excluding nterm and cterm peptides
            // Number of peptides with missed sites can be calculated
            int n = indices.Count;

            // missedsites counts the number of missed cleavage sites
            // n is the number of total cleavage sites
            // for each new missedsite, total number of peptides created decreases by 1
            // c-terminal peptide AND n-terminal peptide is created even if there are 0 miscleavage sites
            // therefore, total number of peptides created (minus acetylated peptide) is n - missedSites + 1

            // n < missedsites, out of range
            if (n < missedSites)
            {
            }
            // when n == missedSites, # of peptides created == 1
            // n < missedSites is handled
            // n > missedSites in the else statement
            else if (n == missedSites)  // 1 peptide
            {
                if (ValidPeptide2(protSequence, minPepLen, maxPepLen))
                {
                    addPeptide(protSequence, true, true, 0);

                    // Unlike the Peptide-returning Digest, Met removal here is unconditional and
                    // its length is not rechecked against minPepLen or maxPepLen; the offset is 1
                    // because the peptide begins at the second residue.
                    if (protSequence.StartsWith("M") == true && protSequence.Length > 1)
                    {
                        addPeptide(protSequence.Substring(1), true, true, 1);
                    }
                }
            }
            else
            {
                // 0 to indices[missedsites] is the n-terminal peptide
                // this peptide will always be created
                // therefore, one peptide can be accurately added, even if the other peptide is invalid
                // same principle applies to c-terminal peptide
                // therefore, 2 is added to initial peptides created
                // Cleavage sites are made up of AMINO ACIDS CHAINS
                // Protein sequence is made up of AMINO ACID CHAINS
                // Every individual peptide is made up of AMINO ACID CHAINS
                // index is how the program makes sense of this
                String s = protSequence.Substring(0, indices[missedSites]);
                if (ValidPeptide2(s, minPepLen, maxPepLen))
                {
                    addPeptide(s, true, false, 0);

                    // The check is on protSequence, which has the same first residue as s because
                    // s starts at 0.
                    if (protSequence.StartsWith("M") == true && s.Length > 1)
                    {
                        addPeptide(s.Substring(1), true, false, 1);
                    }
                }

                // indices.Length - missedSites is the last inner peptide created when being put together with the C-terminal peptide
                // therefore, number of peptides that will be added is < n - missedSites
                // n - missedSites - 1 is the total number of peptides

                for (int i = 1; i < n - missedSites; i++)
                {
                    s = protSequence.Substring(indices[i - 1], indices[i + missedSites] - indices[i - 1]);
                    if (ValidPeptide2(s, minPepLen, maxPepLen)) 
                    {
                        // The offset passed on is the peptide's start position in the (possibly
                        // truncated) protein sequence.
                        addPeptide(s, false, false, indices[i - 1]);
                    }
                }

                // indices.Length - 1 - missedSites is the n+1th peptide
                s = protSequence.Substring(indices[n - 1 - missedSites], protSequence.Length - indices[n - 1 - missedSites]);
                if (ValidPeptide2(s, minPepLen, maxPepLen))
                {
                    addPeptide(s, false, true, indices[n - 1 - missedSites]);
                }
            }
        }

        private static void DigestSemiSpecific(String protSequence, IList<int> indices, int missedSites, ISet<TmpPep> peps, int minPepLen, int maxPepLen, EnzymeMode enzymeMode)
        {
            // indices is the cleavage sites of the protein
            // each index is basically how many amino acids are in each peptide, excluding nterm and cterm peptides
            // Number of peptides with missed sites can be calculated
            int n = indices.Count;

            // missedsites counts the number of missed cleavage sites
            // n is the number of total cleavage sites
            // for each new missedsite, total number of peptides created decreases by 1
            // c-terminal peptide AND n-terminal peptide is created even if there are 0 miscleavage sites
            // therefore, total number of peptides created (minus acetylated peptide) is n - missedSites + 1

            // n < missedsites, out of range
            if (n < missedSites)
            {
            }
            // when n == missedSites, # of peptides created == 1
            // n < missedSites is handled
            // n > missedSites in the else statement
            else if (n == missedSites)  // 1 peptide
            {
                if (ValidPeptide2(protSequence, minPepLen, maxPepLen))
                {
                    Add(protSequence, peps, 0, minPepLen, true, true, enzymeMode);

                    if (protSequence.StartsWith("M") == true && protSequence.Length > 1)
                    {
                        Add(protSequence.Substring(1), peps, 1, minPepLen, true, true, enzymeMode);
                    }
                }
            }
            else
            {
                // 0 to indices[missedsites] is the n-terminal peptide
                // this peptide will always be created
                // therefore, one peptide can be accurately added, even if the other peptide is invalid
                // same principle applies to c-terminal peptide
                // therefore, 2 is added to initial peptides created
                // Cleavage sites are made up of AMINO ACIDS CHAINS
                // Protein sequence is made up of AMINO ACID CHAINS
                // Every individual peptide is made up of AMINO ACID CHAINS
                // index is how the program makes sense of this
                String s = protSequence.Substring(0, indices[missedSites]);
                if (ValidPeptide2(s, minPepLen, maxPepLen))
                {
                    Add(s, peps, 0, minPepLen, true, false, enzymeMode);

                    if (protSequence.StartsWith("M") == true && s.Length > 1)
                    {
                        Add(s.Substring(1), peps, 1, minPepLen, true, false, enzymeMode);
                    }
                }

                // indices.Length - missedSites is the last inner peptide created when being put together with the C-terminal peptide
                // therefore, number of peptides that will be added is < n - missedSites
                // n - missedSites - 1 is the total number of peptides
                for (int i = 1; i < n - missedSites; i++)
                {
                    s = protSequence.Substring(indices[i - 1], indices[i + missedSites] - indices[i - 1]);
                    if (ValidPeptide2(s, minPepLen, maxPepLen))
                    {

                        Add(s, peps, indices[i - 1], minPepLen, false, false, enzymeMode);
                    }
                }

                // indices.Length - 1 - missedSites is the n+1th peptide
                s = protSequence.Substring(indices[n - 1 - missedSites], protSequence.Length - indices[n - 1 - missedSites]);
                if (ValidPeptide2(s, minPepLen, maxPepLen))
                {
                    Add(s, peps, indices[n - 1 - missedSites], minPepLen, false, true, enzymeMode);
                }
            }
        }
        /// <summary>
        /// Adds the peptide itself, then, depending on the mode, every N-side truncation (a
        /// C-terminal overhang kept, start moved right) and every C-side truncation down to
        /// minPepLen residues. A truncated end can no longer be a protein terminus, so that flag is
        /// cleared.
        /// </summary>
        private static void Add(String s, ISet<TmpPep> peps, int offset, int minPepLen, bool isNterm, bool isCterm, EnzymeMode enzymeMode)
        {
            TmpPep tmp = new TmpPep(s, offset, isNterm, isCterm);
            if (peps.Contains(tmp) == false)
            {
                peps.Add(tmp);
            }

            // semi-specific needs c-terminal overhangs
            for (int i = 1; i <= s.Length - minPepLen; i++)
            {
                if (enzymeMode == EnzymeMode.SemiSpecificNterm || enzymeMode == EnzymeMode.Semispecific)
                {
                    // Dropping i residues from the front moves the start offset by i while the
                    // C-terminal status is kept.
                    tmp = new TmpPep(s.Substring(i), offset + i, false, isCterm);
                    if (peps.Contains(tmp) == false)
                    {
                        peps.Add(tmp);
                    }
                }
                // semi-specific needs n-terminal overhangs
                if (enzymeMode == EnzymeMode.SemiSpecificCterm || enzymeMode == EnzymeMode.Semispecific)
                {
                    tmp = new TmpPep(s.Substring(0, s.Length - i), offset, isNterm, false);
                    if (peps.Contains(tmp) == false)
                    {
                        peps.Add(tmp);
                    }
                }
            }
        }
        #endregion
        #endregion
        #region merge files



        // merge files of peptides
        public static void MergeFilesPeptide(String name1, String name2, string folderName, int index)
        {
            int i1 = -1, i2 = -1;

            // make lists
            List<DatabasePeptide> l1 = new List<DatabasePeptide>();
            List<DatabasePeptide> l2 = new List<DatabasePeptide>();

            BinaryReader r1 = FileUtils.GetBinaryReader(name1);
            BinaryReader r2 = FileUtils.GetBinaryReader(name2);

            String name = folderName + "\\tempi" + index;
            BinaryWriter writer = FileUtils.GetBinaryWriter(name);

            // get the next peptides from the selected files
            DatabasePeptide pep1 = GetNextPeptide(r1, l1, ref i1, 2000000);
            DatabasePeptide pep2 = GetNextPeptide(r2, l2, ref i2, 2000000);
            while (true)
            {
                if (pep1 == null && pep2 == null)
                {
                    break;
                }
                else if (pep1 == null)
                {
                    pep2.Write(writer);
                    pep2 = GetNextPeptide(r2, l2, ref i2, 2000000);
                    continue;
                }
                else if (pep2 == null)
                {
                    pep1.Write(writer);
                    pep1 = GetNextPeptide(r1, l1, ref i1, 2000000);
                    continue;
                }
                else
                {
                    // Equality is tested on Sequence while ordering uses Key, so the merge assumes
                    // that equal keys mean equal sequences and that each file is sorted by Key.
                    if (pep1.Sequence.Equals(pep2.Sequence))
                    {
                        // Combine adds pep2's proteins into pep1 and returns pep1, so the written
                        // entry is pep1 carrying the union of both protein lists.
                        DatabasePeptide pep = Combine(new DatabasePeptide[] { pep1, pep2 });
                        pep.Write(writer);
                        pep1 = GetNextPeptide(r1, l1, ref i1, 2000000);
                        pep2 = GetNextPeptide(r2, l2, ref i2, 2000000);
                    }
                    else if (pep1.Key.CompareTo(pep2.Key) < 0)
                    {
                        pep1.Write(writer);
                        pep1 = GetNextPeptide(r1, l1, ref i1, 2000000);
                        continue;
                    }
                    else
                    {
                        pep2.Write(writer);
                        pep2 = GetNextPeptide(r2, l2, ref i2, 2000000);
                        continue;
                    }
                }
            }

            writer.Close();
            r1.Close();
            r2.Close();
            // Deletion is retried every 200 ms until the file is gone, so a file that stays locked
            // keeps this loop spinning; any exception from Delete is swallowed on each attempt.
            while (File.Exists(name1))
            {
                try
                {
                    File.Delete(name1);
                }
                catch (Exception)
                {
                }
                Thread.Sleep(200);
            }
            while (File.Exists(name2))
            {
                try
                {
                    File.Delete(name2);
                }
                catch (Exception)
                {
                }
                Thread.Sleep(200);
            }
            // The output can only take name1 once the old name1 file is gone, which is why the
            // delete loops above must finish first.
            File.Move(name, name1);
        }
        #endregion

        // used when studying peptides in merge files
        private static DatabasePeptide GetNextPeptide(BinaryReader reader, IList<DatabasePeptide> list, ref int index, int max)
        {
            // Peptides are buffered in blocks of up to max entries. index walks through the buffer
            // and a new block is read only once the buffer is used up, which keeps memory bounded
            // on large files.
            index++;
            if (index < list.Count)
            {
                return list[index];
            }

            list.Clear();
            while (list.Count < max)
            {
                DatabasePeptide pep = DatabasePeptide.Read(reader);

                if (pep == null)
                {
                    break;
                }

                list.Add(pep);
            }
            if (list.Count > 0)
            {
                index = 0;
                return list[0];
            }

            // The stream is exhausted here. index is reset to -1 so that a further call reads
            // again and keeps returning null.
            index = -1;
            return null;
        }

        #region proteome decombining prep.
        // masses of fixed modifications per amino acid and at the termini
        static public Dictionary<char, double> GetModMasses(IEnumerable<Modification> fmods, out double nterm, out double cterm)
        {
            // terminal modifications
            nterm = 0;
            cterm = 0;

            Dictionary<char, double> dd = new Dictionary<char, double>();

            foreach (Modification fmod in fmods)
            {
                // terminal aa not accepted
                if (fmod.IsProteinTerminal)
                {
                    // Protein-terminal fixed mods are rejected because this table only knows
                    // residue and peptide-terminal masses.
                    throw new Exception("Protein terminal fixed modifications are not supported.");
                }
                if (fmod.IsInternal)
                {
                    // for every amino acid, fixed modification is assigned
                    for (int i = 0; i < fmod.AaCount; i++)
                    {
                        // only 1 modification for every amino acid
                        if (dd.ContainsKey(fmod.GetAaAt(i)))
                        {
                            // Each residue may carry at most one fixed modification, since the
                            // dictionary holds a single delta mass per residue.
                            throw new Exception("Conflicting fixed modifications.");
                        }
                        dd.Add(fmod.GetAaAt(i), fmod.DeltaMass);
                    }
                }
                else
                {
                    if (fmod.IsNterminal)
                    {
                        // Terminal fixed mods add up, so two N-terminal fixed mods give their
                        // summed delta mass.
                        nterm += fmod.DeltaMass;
                    }
                    else
                    {
                        cterm += fmod.DeltaMass;
                    }
                }
            }
            return dd;
        }

        // combine peptides with the same sequence into one
        static private DatabasePeptide Combine(IList<DatabasePeptide> peptides)
        {
            // Entries after the first are folded into peptides[0] and the first object is returned
            // changed in place.
            if (peptides.Count == 1)
            {
                return peptides[0];
            }

            DatabasePeptide p = peptides[0];
            for (int i = 1; i < peptides.Count; i++)
            {
                DatabasePeptide pep = peptides[i];
                foreach (int prot in pep.ProteinIndices)
                {
                    p.AddProtein(prot, pep.IsProteinNterm, pep.IsProteinCterm);
                }
            }
            return p;
        }
        #endregion
        // multiple processes can be created to calculate ModifiedPeptides a section at a time.
        // main only sets up tmp files to begin calculating.
        #region manage variable modification process
        // Entire SearchCore process:
        // create modified peptides
        // reads list of fasta files
        // determine peptide ID's from enzyme settings
        // create list of peptide sequences
        public static ModifiedPeptideSet ApplyVariableModifications(string[] variableMods, string[][] labelMods, string folder,
            int maxMods, double maxPepMass, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
            string[] fixedMods, int nCores, string searchFolder, string infoFolder, string[] fastaFiles,
            DecoyStrategy decoyStrategy,
            bool includeContaminants, bool equalIl,
            string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
            bool externalCalculations)
        {
            // save variable mod parameters in target file
            WriteTmpParameters(folder + "\\tmpParameters", variableMods, labelMods, maxMods, maxPepMass, hasAddtlVarMods,
                addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl,
                enzymes, enzymeMode, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme);


            // make peptide objs, create peptide sequences
            PeptideListController pep = new PeptideListController(searchFolder);
            ProteinSet pset = pep.GetProteinSet(fastaFiles, decoyStrategy, includeContaminants, equalIl);
            PeptideSet peptideSet = pep.GetPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder, externalCalculations);

            // addtl var mods add modifications to select proteins
            int[][] proteinIndices = null;
            // Get addtl var modifications
            Modification[][] addtlMods = null;
            if (hasAddtlVarMods)
            {
                // Each addtl var mod has set of proteins that it affects
                proteinIndices = new int[addtlVarModProteins.Length][];
                for (int m = 0; m < proteinIndices.Length; m++)
                {
                    // get protein indices for the one modification m in the array of addtlVarModProteins.
                    proteinIndices[m] = GetProteinIndices(addtlVarModProteins[m], pset);
                }

                // get modification information for addtl modifications
                addtlMods = new Modification[addtlVarMods.Length][];
                for (int m = 0; m < addtlMods.Length; m++)
                {
                    addtlMods[m] = new Modification[addtlVarMods[m].Length];
                    for (int m2 = 0; m2 < addtlVarMods[m].Length; m2++)
                    {
                        // retrieve info for the variable modification selected by the user
                        addtlMods[m][m2] = Tables.Modifications[addtlVarMods[m][m2]];
                    }
                }
            }

            // get label information
            Modification[][] labelModifications = labelMods == null ? new Modification[0][] : new Modification[labelMods.Length][];
            for (int i = 0; i < labelModifications.Length; i++)
            {
                labelModifications[i] = new Modification[labelMods[i].Length];
                for (int j = 0; j < labelModifications[i].Length; j++)
                {
                    labelModifications[i][j] = Tables.Modifications[labelMods[i][j]];
                }
            }


            // determine start and end indexes
            long[] startInds, endInds;

            // set start and end index of peptides for each core
            GetStartEnds(out startInds, out endInds, nCores, peptideSet.Count);

            // create tmp files
            ModifyPeptides proc = new ModifyPeptides(infoFolder, startInds, endInds, folder, externalCalculations);
            proc.Start();


            // read the file names of temp files created by all cores, and put them into one list in the saved master parameters file

            // organize non-combined modified peptides
            ModifiedPeptideSet res = new ModifiedPeptideSet(folder, "tmpModPeptides");
            List<String> tempFileNames = new List<String>();

            // use tmp files
            for (int i = 0; i < startInds.Length; i++)
            {
                // names of files output by ApplyVariableModificationsImpl
                // list to hold names of result files
                // read all result file names
                // count number of name of result files
                // check that they are all present
                // call function to read file names
                StreamReader sr = new StreamReader(folder + "\\tmpPeptideFiles" + i);
                string s = sr.ReadLine();
                // The first line holds the count of file names; a mismatch means the worker's list
                // was cut short.
                int n1 = int.Parse(s);

                int n = 0;
                while ((s = sr.ReadLine()) != null)
                {
                    tempFileNames.Add(s); n++;
                }
                if (n != n1)
                {
                    throw new Exception("Wrong number of filenames.");
                }
                sr.Close();
                File.Delete(folder + "\\tmpPeptideFiles" + i);
            }
            res.tempFileNames = tempFileNames;

            File.Delete(folder + "\\tmpParameters");

            // merge sorted tmp files
            res.Finish(nCores, infoFolder, externalCalculations);

            return res;
        }

        // write the param file for tmp parameters
        private static void WriteTmpParameters(String filename, String[] variableMods, String[][] labelMods, int maxMods, double maxPepMass, bool hasAddtlVarMods, String[][] addtlVarMods, String[][] addtlVarModProteins, String[] fixedMods, int nCores, String searchFolder, string infoFolder, String[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, String[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
        {
            // Empty arrays are written as the literal "null" so the reader can tell them apart;
            // labelMods and the others must be non-null here, since Length is read first.
            if (labelMods.Length == 0)
            {
                labelMods = null;
            }
            if (addtlVarMods.Length == 0)
            {
                addtlVarMods = null;
            }
            if (addtlVarModProteins.Length == 0)
            {
                addtlVarModProteins = null;
            }

            StreamWriter s = new StreamWriter(filename);
            s.WriteLine(StringUtils.Concat(",", variableMods));
            s.WriteLine(labelMods != null ? StringUtils.Concat(";", ",", labelMods) : "null");
            s.WriteLine(maxMods);
            s.WriteLine(maxPepMass);
            s.WriteLine(hasAddtlVarMods);
            s.WriteLine(addtlVarMods != null ? StringUtils.Concat(";", ",", addtlVarMods) : "null");
            s.WriteLine(addtlVarModProteins != null ? StringUtils.Concat(";", ",", addtlVarModProteins) : "null");
            s.WriteLine(StringUtils.Concat(",", fixedMods));
            s.WriteLine(nCores);
            s.WriteLine(searchFolder);
            s.WriteLine(infoFolder);
            s.WriteLine(StringUtils.Concat(",", fastaFiles));
            // Line order must match the reads in ApplyVariableModificationsImpl exactly, since the
            // file is parsed positionally.
            s.WriteLine(AndromedaParams.DecoyModeStringFromStrategy(decoyStrategy));
            s.WriteLine(decoyStrategy == null ? "" : decoyStrategy.SpecialAas);
            s.WriteLine(includeContaminants);
            s.WriteLine(equalIl);
            s.WriteLine(StringUtils.Concat(",", enzymes));
            s.WriteLine(AndromedaParams.EnzymeModeToString(enzymeMode));
            s.WriteLine(maxMissedCleavages);
            s.WriteLine(minPepLenNoEnzyme);
            s.WriteLine(maxPepLenNoEnzyme);
            s.Close();
        }

        // get index numbers
        // uses nCores + count to determine the size of the index
        private static void GetStartEnds(out long[] startInds, out long[] endInds, int nCores, long count)
        {
            // starts and ends for internal for-loops
            if (count <= nCores)
            {
                startInds = new long[count];
                endInds = new long[count];
                for (int i = 0; i < count; i++)
                {
                    startInds[i] = i;
                    endInds[i] = i + 1;
                }
            }
            else
            {
                startInds = new long[nCores];
                endInds = new long[nCores];
                for (int i = 0; i < nCores; i++)
                {
                    startInds[i] = (long)Math.Round((((double)i) / nCores) * count);
                    endInds[i] = (long)Math.Round(((double)i + 1) / nCores * count);
                }
            }
        }

        // Determine modified peptide objects from peptide sequences
        // for the peptides in the range from fromInd to toInd
        public static void ApplyVariableModificationsImpl(String folder, long fromInd, long toInd,
            long index, bool externalCalculations)
        {
            // read the tempParameters file saved for the current iteration of the core's workload
            // use this information to write parameters for temp files generated in method
            StreamReader sr = new StreamReader(folder + "\\tmpParameters");
            String s1 = sr.ReadLine();
            String[] variableMods = s1.Length == 0 ? new String[0] : s1.Split(new[] { ',' });
            String[][] labelMods = StringUtils.Split(';', ',', sr.ReadLine()); 
            int maxMods = int.Parse(sr.ReadLine());
            double maxPepMass = double.Parse(sr.ReadLine());
            bool hasAddtlVarMods = bool.Parse(sr.ReadLine());
            String[][] addtlVarMods = StringUtils.Split(';', ',', sr.ReadLine());
            String[][] proteins = StringUtils.Split(';', ',', sr.ReadLine());
            String fixedMod = sr.ReadLine().Trim();
            String[] fixedMods = fixedMod.Length == 0 ? new String[0] : fixedMod.Split(new[] { ',' }); ;
            int nCores = int.Parse(sr.ReadLine());
            String folder1 = sr.ReadLine();
            String infoFolder = sr.ReadLine();
            String fasta = sr.ReadLine().Trim();
            String[] fastaFiles = fasta.Length == 0 ? new String[0] : fasta.Split(new[] { ',' }); ;
            DecoyMode decoyMode = AndromedaParams.StringToDecoyMode(sr.ReadLine());
            string specialAas = sr.ReadLine();
            bool includeContaminants = bool.Parse(sr.ReadLine());
            bool equalIl = bool.Parse(sr.ReadLine());
            String e = sr.ReadLine();
            String[] enzymes = e.Length == 0 ? new String[0] : e.Split(new[] { ',' });
            String e1 = sr.ReadLine();
            EnzymeMode enzymeMode = AndromedaParams.StringToEnzymeMode(e1);
            int maxMissedCleavages = int.Parse(sr.ReadLine());
            int minPepLenNoEnzyme = int.Parse(sr.ReadLine());
            int maxPepLenNoEnzyme = int.Parse(sr.ReadLine());
            sr.Close();

            // read existing tmp files
            PeptideListController pep = new PeptideListController(folder1);
            ProteinSet pset = pep.GetProteinSet(fastaFiles, ProteinSet.GetDecoyStrategy(decoyMode, specialAas), includeContaminants, equalIl);
            PeptideSet peptideSet = pep.GetPeptideSet(folder1, fastaFiles, ProteinSet.GetDecoyStrategy(decoyMode, specialAas), includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder, externalCalculations);

            // call to determine masses for specific amino acids
            Dictionary<char, double> conflictMods = MolUtil.GetConflictingModMasses(fixedMods);
            Modification nTerminalGroup;
            Modification cTerminalGroup;
            // get specific N-term and C-term modification data
            MolUtil.GetTerminalModifications(fixedMods, out nTerminalGroup, out cTerminalGroup);

            // The reader is positioned once, and each loop pass reads the next peptide in order,
            // so i matches the peptide's index in the set.
            peptideSet.PositionAt(fromInd);

            // from tmp file
            // Addtl Variable Modifications
            int[][] proteinIndices = null;
            Modification[] varMods = new Modification[variableMods.Length];

            // get variable modification data
            for (int i = 0; i < varMods.Length; i++)
            {
                if (!Tables.Modifications.ContainsKey(variableMods[i]))
                {
                    throw new Exception("Cannot find the variable modification: " + variableMods[i]);
                }
                varMods[i] = Tables.Modifications[variableMods[i]];
            }

            Modification[][] addtlMods = null;
            if (hasAddtlVarMods)
            {
                proteinIndices = new int[proteins.Length][];
                // map proteins to indices
                for (int i = 0; i < proteinIndices.Length; i++)
                {
                    proteinIndices[i] = GetProteinIndices(proteins[i], pset);
                }

                // get additional variable modification data
                addtlMods = new Modification[addtlVarMods.Length][];
                for (int i = 0; i < addtlMods.Length; i++)
                {
                    addtlMods[i] = new Modification[addtlVarMods[i].Length];
                    for (int j = 0; j < addtlVarMods[i].Length; j++)
                    {
                        // retrieve info for the variable modification selected by the user
                        addtlMods[i][j] = Tables.Modifications[addtlVarMods[i][j]];
                    }
                }
            }

            // set up empty labeled modification arrays
            Modification[][] labelModifications = labelMods == null ? new Modification[0][] : new Modification[labelMods.Length][];
            // set minimum # of labeled modification arrays
            for (int i = 0; i < labelModifications.Length; i++)
            {
                labelModifications[i] = new Modification[labelMods[i].Length];
                // set minimum number of modifications per modification array
                for (int j = 0; j < labelModifications[i].Length; j++)
                {
                    // retrieve info for the variable modification selected by the user
                    labelModifications[i][j] = Tables.Modifications[labelMods[i][j]];
                }
            }

            // creates dependent modification array for labeled modifications
            bool hasDependentMods;
            Modification[][][] dependentMods = CreateDependentMods(labelModifications, varMods, out hasDependentMods);

            // create set of modified peptides
            ModifiedPeptideSet set = new ModifiedPeptideSet(folder, "tmpModPeptides" + index + "_");

            for (long i = fromInd; i < toInd; i++)
            {
                DatabasePeptide p = DatabasePeptide.Read(peptideSet.dataReader);

                // Peptides of listed proteins get the extra mods on top of the global ones, and
                // dependent mods are rebuilt per peptide because they depend on the mod list.
                Modification[] mods = varMods;
                if (hasAddtlVarMods)
                {
                    List<Modification> allMods = new List<Modification>();
                    allMods.AddRange(varMods);
                    for (int j = 0; j < proteinIndices.Length; j++)
                    {
                        if (ProteinMatch(p.ProteinIndices, proteinIndices[j]))
                        {
                            allMods.AddRange(addtlMods[j]);
                        }
                    }
                    mods = allMods.ToArray();
                    dependentMods = CreateDependentMods(labelModifications, mods, out hasDependentMods);
                }

                // multiple mods per peptide
                IList<DatabaseModifiedPeptide> modPeps = p.ApplyVariableModifications(mods, labelModifications,
                    hasDependentMods, dependentMods, (int)i, maxMods, conflictMods,
                    nTerminalGroup, cTerminalGroup);
                // Modified forms heavier than maxPepMass are dropped here rather than during
                // enumeration.
                foreach (DatabaseModifiedPeptide modPep in modPeps.Where(m => m.mass <= maxPepMass))
                {
                    set.Add(modPep);
                }
            }
            set.Finish2();

            // write the names of all finished temp files generated in the core to a file
            StreamWriter sw = new StreamWriter(folder + "\\tmpPeptideFiles" + index);
            sw.WriteLine(set.tempFileNames.Count);
            foreach (String name in set.tempFileNames)
            {
                sw.WriteLine(name);
            }
            sw.Flush();
            sw.Close();
            // The pause follows writing the index file, before the worker returns.
            Thread.Sleep(500);
        }

        // DependentMods: determine if modifications areused only when another selected modification occurs
        internal static Modification[][][] CreateDependentMods(IList<Modification[]> lMods, Modification[] vMods, out bool hasDependentMods)
        {
            hasDependentMods = false;

            Modification[][][] res = new Modification[lMods.Count][][];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = new Modification[lMods[i].Length][];

                for (int j = 0; j < res[i].Length; j++)
                {
                    res[i][j] = CreateDependentMods(lMods[i][j], vMods);

                    if (res[i][j].Length > 0)
                    {
                        hasDependentMods = true;
                    }
                }
            }
            return res;
        }

        // Create dependent mods
        private static Modification[] CreateDependentMods(Modification labelMod, IEnumerable<Modification> varMods)
        {
            // Isotopic labels get no dependent mods. Other labels depend on variable mods at the
            // same site kind: C-terminal, N-terminal, or the first listed residue.
            if (labelMod.IsIsotopicLabel)
            {
                return new Modification[0];
            }
            else if (labelMod.IsCterminal)
            {
                return GetCterminalMods(varMods);
            }
            else if (labelMod.IsNterminal)
            {
                return GetNterminalMods(varMods);
            }
            else if (labelMod.Sites.Length > 0)
            {
                return GetInternalMods(varMods, labelMod.Sites[0].Aa);
            }
            return new Modification[0];
        }

        // DepMods
        private static Modification[] GetInternalMods(IEnumerable<Modification> varMods, char aa)
        {
            List<Modification> mods = new List<Modification>();

            foreach (Modification varMod in varMods)
            {
                if (varMod.IsInternal)
                {
                    if (Contains(varMod.Sites, aa))
                    {
                        mods.Add(varMod);
                    }
                }
            }

            return mods.ToArray();
        }

        // DepMods
        private static bool Contains(IEnumerable<ModificationSite> sites, char aa)
        {
            foreach (ModificationSite site in sites)
            {
                if (site.Aa == aa)
                {
                    return true;
                }
            }
            return false;
        }

        // DepMods
        private static Modification[] GetNterminalMods(IEnumerable<Modification> varMods)
        {
            List<Modification> mods = new List<Modification>();

            foreach (Modification varMod in varMods)
            {
                if (varMod.IsNterminal)
                {
                    mods.Add(varMod);
                }
            }

            return mods.ToArray();
        }

        // DepMods
        private static Modification[] GetCterminalMods(IEnumerable<Modification> varMods)
        {
            List<Modification> mods = new List<Modification>();

            foreach (Modification varMod in varMods)
            {
                if (varMod.IsCterminal)
                {
                    mods.Add(varMod);
                }
            }

            return mods.ToArray();
        }

        // Get the protein indices of a modification's set of proteins from the set of proteins
        private static int[] GetProteinIndices(String[] proteins, ProteinSet proteinSet)
        {
            List<int> indices = new List<int>();

            // for all proteins in proteinSet
            for (int j = 0; j < proteinSet.Count; j++)
            {
                // original accession
                String s = proteinSet.GetName(j);
                // strip the decoy prefix
                if (proteinSet.Get(j).Decoy)
                {
                    // Decoy names carry a "REV__" prefix that is removed so that decoys match the
                    // same protein list as their targets.
                    s = s.Substring(ProteinSet.decoyPrefix.Length);
                }

                // if that protein's name is in the list of proteins to search
                if (Array.BinarySearch(proteins, s) >= 0)
                {
                    indices.Add(j);
                }
            }

            // return array of indices for those proteins in the proteinSet
            return indices.ToArray();
        }

        // Determine if those indices in particular have an ID that belongs to the list of included proteins of the variable mod
        private static bool ProteinMatch(IEnumerable<int> indices, int[] proteinIndices)
        {
            foreach (int index in indices)
            {
                // proteinIndices comes from GetProteinIndices in increasing j, so it is sorted as
                // BinarySearch requires.
                if (Array.BinarySearch(proteinIndices, index) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
        
        // merge two sorted temp files of modified peptides
        public static void MergeFilesModPep(String name1, String name2, string folderName, int index)
        {
            int i1 = -1, i2 = -1;

            List<DatabaseModifiedPeptide> l1 = new List<DatabaseModifiedPeptide>();
            List<DatabaseModifiedPeptide> l2 = new List<DatabaseModifiedPeptide>();

            BinaryReader r1 = FileUtils.GetBinaryReader(name1);
            BinaryReader r2 = FileUtils.GetBinaryReader(name2);

            String name = folderName + "\\tempi" + index;
            BinaryWriter writer = FileUtils.GetBinaryWriter(name);
			
            DatabaseModifiedPeptide pep1 = GetNextModPep(r1, l1, ref i1, 4000000);
            DatabaseModifiedPeptide pep2 = GetNextModPep(r2, l2, ref i2, 4000000);
            while (true)
            {
                if (pep1 == null && pep2 == null)
                {
                    break;
                }
                else if (pep1 == null)
                {
                    pep2.Write(writer);
                    pep2 = GetNextModPep(r2, l2, ref i2, 4000000);
                    continue;
                }
                else if (pep2 == null)
                {
                    pep1.Write(writer);
                    pep1 = GetNextModPep(r1, l1, ref i1, 4000000);
                    continue;
                }
                else
                {
                    // whichever modified peptide has the smaller mass is written first
                    if (pep1.mass == pep2.mass)
                    {
                        pep1.Write(writer);
                        pep2.Write(writer);
                        
                        pep1 = GetNextModPep(r1, l1, ref i1, 4000000);
                        pep2 = GetNextModPep(r2, l2, ref i2, 4000000);
                    }
                    else if (pep1.mass < pep2.mass)
                    {
                        pep1.Write(writer);
                        pep1 = GetNextModPep(r1, l1, ref i1, 4000000);
                        continue;
                    }
                    else
                    {
                        pep2.Write(writer);
                        pep2 = GetNextModPep(r2, l2, ref i2, 4000000);
                        continue;
                    }
                }
            }
            writer.Close();
            r1.Close();
            r2.Close();
            // Unlike MergeFilesPeptide there is no retry here, so a failure to delete either input
            // surfaces as an exception before the rename.
            File.Delete(name1);
            File.Delete(name2);
            
            // rename file
            File.Move(name, name1);
        }
		
        // called from merge files ModPep
        private static DatabaseModifiedPeptide GetNextModPep(BinaryReader reader, IList<DatabaseModifiedPeptide> list, ref int index, int max)
        {
            index++;
            // return the next buffered peptide
            if (index < list.Count)
            {
                return list[index];
            }
            list.Clear();
            
			// read the next block of peptides from the file
            DatabaseModifiedPeptide peptide;
            // Same block buffering as GetNextPeptide: up to max entries are read per refill, and
            // -1 is returned as index once the reader yields null.
            while (list.Count < max && (peptide = DatabaseModifiedPeptide.Read(reader)) != null)
            {
                list.Add(peptide);
            }
            if (list.Count > 0)
            {
                index = 0;
                return list[0];
            }

            index = -1;
            return null;
        }
		
		
		// create internal indices
        internal static IList<int> GetIndices(IList<DatabaseModifiedPeptide> peptides, double smallest)
        {
            List<int> indices = new List<int>();
            for (int i = 0; i < peptides.Count; i++)
            {
                if (peptides[i] != null && peptides[i].mass == smallest)
                {
                    indices.Add(i);
                }
            }
            return indices;
        }

        internal static double GetSmallest(IEnumerable<DatabaseModifiedPeptide> peptides)
        {
            // NaN marks an all-null or empty input; any comparison with NaN is false, so
            // GetIndices then finds nothing.
            double smallest = double.NaN;
            foreach (DatabaseModifiedPeptide p in peptides.Where(p => p != null))
            {
                if (double.IsNaN(smallest))
                {
                    smallest = p.mass;
                }
                else if (smallest > p.mass)
                {
                    smallest = p.mass;
                }
            }
            return smallest;
        }

    }
}
