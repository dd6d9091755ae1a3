/*
 * Models one peptide sequence in one modification state, combining its mass, its modification
 * counts and the evidence records that were matched to it. The binary-reader constructor and Write
 * store the fields in one fixed order, so the two must change together. Most members scan the
 * shared Evidence list on every call. They pick records by subtype and, where raw file indices are
 * given, by file, then hand the resulting arrays to ProteinRatiosAndSignificance or ProteinGroup
 * for intensities, ratios, reporter intensities and MS/MS counts. Score, delta score,
 * combinatorics and mass error all come from the single hit chosen by GetBestPeptideHit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Util;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using BaseLib.Mol;

namespace MsLib.Data.ModPep
{
    /// <summary>
    /// Data class for a sequence peptide with a given modification state. 
    /// </summary>
    public class ModificationSpecificPeptide
    {
        /// <summary>
        /// Passed by callers as the flag for Mult; while it is false, Mult hands back its input
        /// array unchanged.
        /// </summary>
        public const bool weightByBasePeakFraction = false;

        // Fields
        private int modificationSpecificPeptideId;
        /// <summary>
        /// Index of the parent sequence peptide; GetSiteIds uses it to fetch that peptide from the
        /// combined data.
        /// </summary>
        private int peptideId;
        /// <summary>
        /// Monoisotopic mass of the modified form: the base mass plus the delta mass of the
        /// modification counts, fixed at construction or read back from the stream.
        /// </summary>
        private double mass;
        /// <summary>
        /// Modification counts that define this state; HasModification and GetModCount query it,
        /// and ToString prints it.
        /// </summary>
        private PeptideModificationCounts counts;
        /// <summary>
        /// Shared list that every evidence filter, score lookup and average in this class reads; no
        /// derived array is cached, so changes to the list show up on the next call.
        /// </summary>
        private List<AbstractEvidence> evidence;
        private bool reverse;

        // Properties
        /// <summary>
        /// The id of the modification specific peptide. 
        /// Essentially is the index of an array.
        /// </summary>
        public int Id { get => modificationSpecificPeptideId; set => modificationSpecificPeptideId = value; }
        /// <summary>
        /// The id of the sequence peptide.
        /// Essentially is the index of an array.
        /// </summary>
        public int PeptideId { get => peptideId; set => peptideId = value; }
        public double Mass { get => mass; private set => mass = value; }
        public PeptideModificationCounts Counts { get => counts; private set => counts = value; }
        /// <summary>
        /// List of the evidence.
        /// </summary>
        public List<AbstractEvidence> Evidence { get => evidence; private set => evidence = value; }
        /// <summary>
        /// Flag is true if this is a modification specific peptide from the reverse part of the concatenated database search.
        /// </summary>
        public bool Reverse { get => reverse; set => reverse = value; }

        /// <summary>
        /// Rebuilds an instance in exactly the order Write emits: mass, evidence count, each
        /// evidence, counts, id, peptide id, reverse flag. Reordering either side corrupts every
        /// field that follows.
        /// </summary>
        internal ModificationSpecificPeptide(BinaryReader reader)
        {
            Mass = reader.ReadDouble();
            // The count prefix tells the loop how many polymorphic evidence records to read
            // through AbstractEvidence.Read before the counts block starts.
            int numEvidence = reader.ReadInt32();
            Evidence = new List<AbstractEvidence>();
            for (int i = 0; i < numEvidence; i++)
                Evidence.Add(AbstractEvidence.Read(reader));
            Counts = new PeptideModificationCounts(reader);
            Id = reader.ReadInt32();
            PeptideId = reader.ReadInt32();
            Reverse = reader.ReadBoolean();
        }

        /// <summary>
        /// Serializes in the order the reader constructor expects. The evidence count must come
        /// before the records so the reader knows where the counts block begins.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            writer.Write(Mass);
            writer.Write(Evidence.Count);
            foreach (AbstractEvidence ev in Evidence)
                ev.Write(writer);
            Counts.Write(writer);
            writer.Write(Id);
            writer.Write(PeptideId);
            writer.Write(Reverse);
        }

        /// <summary>
        /// Restricts MS/MS evidence to the given raw files first, then lets ProteinGroup count it.
        /// A null set means no file restriction in GetMsmsEvidenceRestricted.
        /// </summary>
        public int GetMsmsCount(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinGroup.GetMsmsCount(GetMsmsEvidenceRestricted(combinedData, rawFileIndices));
        }

        /// <summary>
        /// Derives the mass from the counts. For example, a base mass of 1000.5 with a delta mass
        /// of 15.995 gives 1016.495. Id, PeptideId and Reverse keep their defaults (0, 0, false)
        /// until set.
        /// </summary>
        public ModificationSpecificPeptide(double baseMass, PeptideModificationCounts counts)
        {
            Evidence = new List<AbstractEvidence>();
            this.mass = baseMass + counts.DeltaMass;
            this.counts = counts;
        }

        /// <summary>
        /// Returns true when at least one MS/MS or multiplet secondary-peptide evidence lies in the
        /// given raw files. A null set counts evidence from every file.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices, BasicCombinedData combinedData, bool restrictProteinQuantification)
        {
            AbstractEvidence[] evSet = GetMsmsAndSecpepEvidence(rawFileIndices);
            return evSet.Length > 0;
        }

        /// <summary>
        /// Each typed evidence property below builds a new array on every call, keeping the order
        /// of Evidence. Because the test is an is-check, subclasses of the named type are included
        /// as well.
        /// </summary>
        internal MultipletEvidence[] MultipletEvidence
        {
            get
            {
                List<MultipletEvidence> multipletEvidenceList = new List<MultipletEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is MultipletEvidence)
                        multipletEvidenceList.Add((MultipletEvidence)ev);
                }
                return multipletEvidenceList.ToArray();
            }
        }

        public MultipletMsmsEvidence[] MultipletMsmsEvidence
        {
            get
            {
                List<MultipletMsmsEvidence> multipletEvidenceList = new List<MultipletMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is MultipletMsmsEvidence)
                        multipletEvidenceList.Add((MultipletMsmsEvidence)ev);
                }
                return multipletEvidenceList.ToArray();
            }
        }

        public MultipletDependentEvidence[] MultipletDependentEvidence
        {
            get
            {
                List<MultipletDependentEvidence> multipletEvidenceList = new List<MultipletDependentEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is MultipletDependentEvidence)
                        multipletEvidenceList.Add((MultipletDependentEvidence)ev);
                }
                return multipletEvidenceList.ToArray();
            }
        }

        internal MultipletSecpepEvidence[] MultipletSecpepEvidence
        {
            get
            {
                List<MultipletSecpepEvidence> multipletEvidenceList = new List<MultipletSecpepEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is MultipletSecpepEvidence)
                        multipletEvidenceList.Add((MultipletSecpepEvidence)ev);
                }
                return multipletEvidenceList.ToArray();
            }
        }
        /// <summary>
        /// Collects every evidence implementing IMsmsEvidence. Both GetMsmsEvidenceRestricted and
        /// GetMsmsAndSecpepEvidence start from this array.
        /// </summary>
        internal IMsmsEvidence[] MsmsEvidence
        {
            get
            {
                List<IMsmsEvidence> evList = new List<IMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is IMsmsEvidence)
                        evList.Add((IMsmsEvidence)ev);
                }
                return evList.ToArray();
            }
        }

        public IsotopeMsmsEvidence[] IsotopeMsmsEvidence
        {
            get
            {
                List<IsotopeMsmsEvidence> IsoMsmsEvidenceList = new List<IsotopeMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is IsotopeMsmsEvidence)
                        IsoMsmsEvidenceList.Add((IsotopeMsmsEvidence)ev);
                }
                return IsoMsmsEvidenceList.ToArray();
            }
        }

        public IsotopeDependentEvidence[] IsotopeDependentEvidence
        {
            get
            {
                List<IsotopeDependentEvidence> IsoMsmsEvidenceList = new List<IsotopeDependentEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is IsotopeDependentEvidence)
                        IsoMsmsEvidenceList.Add((IsotopeDependentEvidence)ev);
                }
                return IsoMsmsEvidenceList.ToArray();
            }
        }

        internal PeakMsmsEvidence[] PeakMsmsEvidence
        {
            get
            {
                List<PeakMsmsEvidence> evList = new List<PeakMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is PeakMsmsEvidence)
                        evList.Add((PeakMsmsEvidence)ev);
                }
                return evList.ToArray();
            }
        }

        /// <summary>
        /// Ids are returned in Evidence order and are not sorted, unlike Charges and MsmsIds.
        /// </summary>
        public int[] EvidenceIds
        {
            get
            {
                List<AbstractEvidence> evList = Evidence;
                int[] evidenceIds = new int[evList.Count];
                for (int i = 0; i < evidenceIds.Length; i++)
                    evidenceIds[i] = evList[i].Id;
                return evidenceIds;
            }
        }

        /// <summary>
        /// Flattens the hits of all evidence records in list order. A hit that more than one record
        /// returns appears once per record.
        /// </summary>
        public MsmsHit[] MsmsHits
        {
            get
            {
                List<MsmsHit> hits = new List<MsmsHit>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    foreach (MsmsHit hit in ev.MsmsHits)
                        hits.Add(hit);
                }
                return hits.ToArray();
            }
        }

        /// <summary>
        /// Averages only over evidence that is not peak MS/MS evidence, and falls back to peak
        /// MS/MS evidence when there is nothing else. For example, records at 10.0 and 12.0 plus a
        /// peak record at 30.0 give 11.0. With no evidence at all, 0f/0 gives NaN.
        /// </summary>
        public float RetentionTime
        {
            get
            {
                float rtSum = 0;
                int count = 0;
                foreach (AbstractEvidence ev in Evidence.Where(ev => !(ev is PeakMsmsEvidence)))
                {
                    rtSum += ev.RetentionTime;
                    count++;
                }
                // The fallback runs only when no other evidence contributed, so peak MS/MS times
                // never mix into an average of other records.
                if (count == 0)
                {
                    foreach (PeakMsmsEvidence ev in PeakMsmsEvidence)
                    {
                        rtSum += ev.RetentionTime;
                        count++;
                    }
                }
                return rtSum / count;
            }
        }

        /// <summary>
        /// Same selection and fallback as RetentionTime, but averages the calibrated times. It also
        /// yields NaN when Evidence is empty.
        /// </summary>
        public float CalibratedRetentionTime
        {
            get
            {
                float rtSum = 0;
                int count = 0;
                foreach (AbstractEvidence ev in Evidence.Where(ev => !(ev is PeakMsmsEvidence)))
                {
                    rtSum += ev.CalibratedRetentionTime;
                    count++;
                }
                if (count == 0)
                {
                    foreach (PeakMsmsEvidence ev in PeakMsmsEvidence)
                    {
                        rtSum += ev.CalibratedRetentionTime;
                        count++;
                    }
                }
                return rtSum / count;
            }
        }

        /// <summary>
        /// Collects distinct charges in a set, then sorts them ascending. For example, records with
        /// charges 3, 2, 2 give [2, 3].
        /// </summary>
        public int[] Charges
        {
            get
            {
                HashSet<int> charges = new HashSet<int>();
                foreach (AbstractEvidence ev in Evidence)
                    charges.Add(ev.Charge);
                int[] chargeArray = ArrayUtils.ToArray(charges);
                Array.Sort(chargeArray);
                return chargeArray;
            }
        }

        /// <summary>
        /// Sorts the hit ids ascending but does not remove duplicates, since MsmsHits may repeat a
        /// hit.
        /// </summary>
        public int[] MsmsIds
        {
            get
            {
                MsmsHit[] hitArray = MsmsHits;
                int[] array = new int[hitArray.Length];
                for (int i = 0; i < array.Length; i++)
                    array[i] = hitArray[i].Id;
                Array.Sort(array);
                return array;
            }
        }




        /// <summary>
        /// Returns an array with all MultipletEvidence for this peptide modification state
        /// </summary>
        /// <param name="combinedData"></param>
        /// <returns>MultipletEvidence[]</returns>
        /// 
        public MultipletEvidence[] GetMultipletEvidence(BasicCombinedData combinedData)
        {
            // Scans Evidence directly, so the result matches the MultipletEvidence property.
            List<MultipletEvidence> multipletEvidenceList = new List<MultipletEvidence>();
            foreach (AbstractEvidence ev in Evidence)
            {
                if (ev is MultipletEvidence)
                    multipletEvidenceList.Add((MultipletEvidence)ev);
            }
            return multipletEvidenceList.ToArray();
        }
        /// <summary>
        /// Returns all MultipletEvidence from the raw files with the given indices.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <param name="fileIndices"></param>
        /// <returns></returns>
        /// 
        internal MultipletEvidence[] GetMultipletEvidence(BasicCombinedData combinedData, HashSet<int> fileIndices)
        {
            List<int> indexList = new List<int>();
            MultipletEvidence[] allMultipletEvidence = GetMultipletEvidence(combinedData);
            for (int i = 0; i < allMultipletEvidence.Length; i++)
            {
                MultipletEvidence ev = allMultipletEvidence[i];
                if (fileIndices.Contains(ev.RawFileIndex))
                    indexList.Add(i);
            }
            int[] indices = indexList.ToArray();
            return allMultipletEvidence.SubArray(indices);
        }


        /// <summary>
        /// For a given list of file indices, returns all IsotopeMsmsEvidence which come from
        /// these files.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <param name="fileIndices"></param>
        /// <returns>IsotopeMsmsEvidence[]</returns>
        /// 
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(BasicCombinedData combinedData, ICollection<int> fileIndices)
        {
            List<int> indexList = new List<int>();
            IsotopeMsmsEvidence[] allIsoMsmsEvidence = GetIsotopeMsmsEvidence(combinedData);
            for (int i = 0; i < allIsoMsmsEvidence.Length; i++)
            {
                IsotopeMsmsEvidence ev = allIsoMsmsEvidence[i];
                if (fileIndices.Contains(ev.RawFileIndex))
                    indexList.Add(i);
            }
            int[] indices = indexList.ToArray();
            return allIsoMsmsEvidence.SubArray(indices);
        }

        /// <summary>
        /// For a given list of file indices, returns all requantified IsotopeMsmsEvidence 
        /// which come from these files.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <param name="fileIndices"></param>
        /// <returns>IsotopeMsmsEvidence[]</returns>
        /// 
        private IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence(BasicCombinedData combinedData, ICollection<int> fileIndices)
        {
            List<int> indexList = new List<int>();
            IsotopeMsmsEvidence[] allIsoMsmsEvidence = GetIsotopeMsmsEvidence(combinedData, fileIndices);
            for (int i = 0; i < allIsoMsmsEvidence.Length; i++)
            {
                IsotopeMsmsEvidence ev = allIsoMsmsEvidence[i];
                if (ev.IsRequantified)
                    indexList.Add(i);
            }
            int[] indices = indexList.ToArray();
            return allIsoMsmsEvidence.SubArray(indices);
        }

        /// <summary>
        /// Returns an array with all IsotopeMsmsEvidence for this peptide modification state.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <returns>IsotopeMsmsEvidence[]</returns>
        internal IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(BasicCombinedData combinedData)
        {
            List<IsotopeMsmsEvidence> IsoMsmsEvidenceList = new List<IsotopeMsmsEvidence>();
            foreach (AbstractEvidence ev in Evidence)
            {
                if (ev is IsotopeMsmsEvidence)
                    IsoMsmsEvidenceList.Add((IsotopeMsmsEvidence)ev);
            }
            return IsoMsmsEvidenceList.ToArray();
        }

        /// <summary>
        /// Returns an array with the requantified IsotopeMsmsEvidence 
        /// for this peptide modification state.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <returns>IsotopeMsmsEvidence[]</returns>
        internal IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence(BasicCombinedData combinedData)
        {
            List<int> indexList = new List<int>();
            IsotopeMsmsEvidence[] allIsoMsmsEvidence = GetIsotopeMsmsEvidence(combinedData);
            for (int i = 0; i < allIsoMsmsEvidence.Length; i++)
            {
                IsotopeMsmsEvidence ev = allIsoMsmsEvidence[i];
                if (ev.IsRequantified)
                    indexList.Add(i);
            }
            int[] indices = indexList.ToArray();
            return allIsoMsmsEvidence.SubArray(indices);
        }

        /// <summary>
        /// Takes the smallest PEP over all evidence. For example, 0.02 and 0.005 give 0.005. With
        /// no evidence the MaxValue sentinel remains and 1 is returned instead.
        /// </summary>
        public double GetPep()
        {
            double pep = Double.MaxValue;
            foreach (AbstractEvidence ev in Evidence)
            {
                double candidatePep = ev.GetPep();
                if (candidatePep < pep)
                    pep = candidatePep;
            }
            return pep == double.MaxValue ? 1 : pep;
        }

        /// <summary>
        /// Takes the largest score over all evidence. With no evidence it returns Double.MinValue,
        /// not a neutral value, so callers see that sentinel.
        /// </summary>
        internal double GetBestScore()
        {
            double bestScore = Double.MinValue;
            foreach (AbstractEvidence ev in Evidence)
            {
                double candidateScore = ev.GetScore();
                if (candidateScore > bestScore)
                    bestScore = candidateScore;
            }
            return bestScore;
        }

        /// <summary>
        /// Returns the best scoring MsmsHit of the evidences which has the lowest PEP.
        /// </summary>
        /// <returns>MsmsHit</returns>
        /// 
        public MsmsHit GetBestPeptideHit()
        {
            double pep = Double.MaxValue;
            MsmsHit bestPeptide = null;
            foreach (AbstractEvidence ev in Evidence)
            {
                MsmsHit bestPep = ev.GetBestScoreMsmsHit();
                if (bestPep != null && bestPep.Pep < pep)
                {
                    pep = bestPep.Pep;
                    bestPeptide = bestPep;
                }
            }
            return bestPeptide;
        }

        /// <summary>
        /// Returns the total intensity of all evidences in Channel 1.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <returns>double</returns>
        /// 
        public double GetIntensity0(BasicCombinedData combinedData)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData), GetIsotopeMsmsEvidence(combinedData), 0);
        }

        /// <summary>
        /// Returns the total intensity of all evidences in Channel 2.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <returns>double</returns>
        /// 
        public double GetIntensity1(BasicCombinedData combinedData)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData), GetIsotopeMsmsEvidence(combinedData), 1);
        }

        /// <summary>
        /// Returns the total intensity of all evidences in Channel 3.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <returns>double</returns>
        /// 
        public double GetIntensity2(BasicCombinedData combinedData)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData), GetIsotopeMsmsEvidence(combinedData), 2);
        }

        /// <summary>
        /// File-restricted form: both evidence arrays are filtered by raw file before being summed
        /// for channel 0.
        /// </summary>
        public double GetIntensity0(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData, rawFileIndices), GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 0);
        }

        /// <summary>
        /// File-restricted intensity for channel index 1.
        /// </summary>
        public double GetIntensity1(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData, rawFileIndices), GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 1);
        }

        /// <summary>
        /// File-restricted intensity for channel index 2.
        /// </summary>
        public double GetIntensity2(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData, rawFileIndices), GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 2);
        }

        /// <summary>
        /// Ratio between channels ind1 and ind2 from all multiplet evidence and only the
        /// requantified isotope MS/MS evidence. All outputs are filled by
        /// ProteinRatiosAndSignificance.GetRatio, and the constant 1 is passed through unchanged.
        /// </summary>
        public void GetRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, int ind1, int ind2, bool advancedRatios, 
            out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] meArr = GetMultipletEvidence(combinedData);
            IsotopeMsmsEvidence[] imeArr = GetQuantifiedIsotopeMsmsEvidence(combinedData);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, meArr, imeArr, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, 
                out ratioEstimation);
        }

        /// <summary>
        /// Same as the other overload, but both evidence arrays are first restricted to the given
        /// raw files. The isotope array also drops records that are not requantified.
        /// </summary>
        public void GetRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            HashSet<int> rawFileIndices, int ind1, int ind2, bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] meArr = GetMultipletEvidence(combinedData, rawFileIndices);
            IsotopeMsmsEvidence[] imeArr = GetQuantifiedIsotopeMsmsEvidence(combinedData, rawFileIndices);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, meArr, imeArr, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios,
                out ratioEstimation);
        }

        /// <summary>
        /// Text form is just the modification counts, so two peptides with equal counts print the
        /// same.
        /// </summary>
        public override string ToString()
        {
            return Counts.ToString();
        }

        /// <summary>
        /// Returns the Andromeda score of the best peptide hit.
        /// </summary>
        /// <returns>double</returns>
        /// 
        public double GetAndromedaScore()
        {
            MsmsHit bestPep = GetBestPeptideHit();
            return (bestPep == null) ? Double.NaN : bestPep.Score;
        }

        /// <summary>
        /// Delta score of the same best hit; NaN when there is none.
        /// </summary>
        public double GetAndromedaDelta()
        {
            MsmsHit bestPep = GetBestPeptideHit();
            return (bestPep == null) ? Double.NaN : bestPep.DeltaScore;
        }

        /// <summary>
        /// Combinatorics of the best hit, and 0 when there is none.
        /// </summary>
        internal long GetPtmCombinatorics()
        {
            MsmsHit bestPep = GetBestPeptideHit();
            return (bestPep == null) ? 0 : bestPep.Combinatorics;
        }

        /// <summary>
        /// Reads only the first entry of the best hit's mass error array; NaN when there is no hit.
        /// </summary>
        internal double GetMassErrorPpm()
        {
            MsmsHit bestPeptide = GetBestPeptideHit();
            return (bestPeptide == null) ? Double.NaN : bestPeptide.MassErrorPpmArray[0];
        }

        /// <summary>
        /// True if this modification specific peptide contains at least one modification of the given type.
        /// </summary>
        /// <param name="type">Index of modification state</param>
        /// <returns></returns>
        internal bool HasModification(ushort type)
        {
            return counts.GetModificationCount(type) > 0;
        }

        /// <summary>
        /// Returns the ids of the peptide sites with the given modification state in this modification specific peptide.
        /// </summary>
        /// <param name="type">Index of modification state</param>
        /// <returns></returns>
        public int[] GetSiteIds(int imod, ushort type, BasicCombinedData data)
        {
            return (!HasModification(type)) ? new int[] { } : data.GetPeptideAt(PeptideId).GetSiteIds(imod, data);
        }

        /// <summary>
        /// Helper method which returns an array multiplied by a given factor if the given flag is true, and the array itself otherwise.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="a"></param>
        /// <param name="weightByBasePeakFraction1"></param>
        /// <returns></returns>
        public static float[] Mult(float[] x, float a, bool weightByBasePeakFraction1)
        {
            if (!weightByBasePeakFraction1)
                return x;
            else
            {
                float[] y = new float[x.Length];
                for (int i = 0; i < y.Length; i++)
                    y[i] = x[i] * a;
                return y;
            }
        }

        /// <summary>
        /// Resolves the modification name to its index through Tables.Modifications, then reads the
        /// count for that index.
        /// </summary>
        internal int GetModCount(string mod)
        {
            ushort btype = Tables.Modifications[mod].Index;
            return counts.GetModificationCount(btype);
        }

        internal int GetModCount(ushort us)
        {
            return counts.GetModificationCount(us);
        }

        /// <summary>
        /// Unions the multiplet indices of every evidence record, so shared indices appear once,
        /// then sorts them ascending.
        /// </summary>
        internal int[] GetMultipletIndices()
        {
            HashSet<int> indexSet = new HashSet<int>();
            foreach (int[] ar in Evidence.Select(e => e.GetMultipletIndices()))
                indexSet.UnionWith(ar);
            int[] ind = indexSet.ToArray();
            Array.Sort(ind);
            return ind;
        }

        /// <summary>
        /// Null-checks both members and releases the counts and then each evidence record.
        /// </summary>
        internal void Dispose()
        {
            if (counts != null)
                counts.Dispose();
            if(Evidence!=null)
            {
                foreach (AbstractEvidence ev in Evidence)
                    ev.Dispose();
            }
        }

        /// <summary>
        /// A null collection disables file filtering. The reporter intensity overload without file
        /// indices relies on this by passing null.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(BasicCombinedData combinedData, ICollection<int> fileIndices)
        {
            List<IMsmsEvidence> e = new List<IMsmsEvidence>();
            foreach (IMsmsEvidence ev in MsmsEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                    e.Add(ev);
            }
            return e.ToArray();
        }
        /// <summary>
        /// MS/MS evidence is added before multiplet secondary-peptide evidence, each under the same
        /// rule that null means every file.
        /// </summary>
        private AbstractEvidence[] GetMsmsAndSecpepEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> e = new List<AbstractEvidence>();
            foreach (AbstractEvidence ev in MsmsEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                    e.Add(ev);
            }
            foreach (AbstractEvidence ev in MultipletSecpepEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                    e.Add(ev);
            }
            return e.ToArray();
        }

        /// <summary>
        /// Restricts MS/MS evidence to the given raw files and hands it to
        /// ProteinRatiosAndSignificance, which fills the corrected intensities, uncorrected
        /// intensities and counts using reporterPif and mult.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, double reporterPif)
        {
            IMsmsEvidence[] me = GetMsmsEvidenceRestricted(combinedData, rawFileIndices);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, me, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Same computation over MS/MS evidence from every raw file, passing null as the file
        /// filter.
        /// </summary>
        public void GetReporterIntensities(int mult, BasicCombinedData combinedData, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, double reporterPif)
        {
            IMsmsEvidence[] me = GetMsmsEvidenceRestricted(combinedData, null);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, me, out intens, out intensNotCorrected, out counts);
        }
    }
}
