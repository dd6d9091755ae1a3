/*
 * Holds one unidentified peptide feature: its averaged mass, calibrated retention time and charge,
 * plus a list of per-raw-file multiplet evidence that grows as matches are found. A feature is
 * built from a MassList, and AddMatches is then called for each candidate multiplet; it appends
 * evidence only when the calibrated retention time is within tolerance, and adds MS/MS evidence
 * when the multiplet has fragment scans. The reader constructor and Write share one fixed binary
 * record layout, so features can be paged to and from disk. The query members filter the evidence
 * by raw file or by evidence type and pass the result to ProteinRatiosAndSignificance for
 * intensities, ratios and reporter intensities.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using BaseLib.Num;
using ObdaLio.Matching;
using BaseLib.Param;
using BaseLib.Mol;
using ObdaLio.Reporter;
using ObdaLio.Basic;
using MsLib.Data.ModPep;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Psm;

namespace ObdaLio.Data {
    public class UnidentifiedPeptide {
        internal List<UnidentifiedMultipletEvidence> Evidence { get; private set; }
        public double Mass { get; private set; }
        public double CalibratedRetentionTime { get; private set; }
        public int Charge { get; private set; }
        /// <summary>
        /// The setter is internal, so code elsewhere in the assembly can renumber a feature after
        /// it is built or read.
        /// </summary>
        internal int Id { get; set; }

        /// <summary>
        /// Reads the layout that Write produces, in this order: evidence count, each evidence
        /// record through AbstractEvidence.Read, then Mass, CalibratedRetentionTime, Charge and Id.
        /// Every record must decode to an UnidentifiedMultipletEvidence, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public UnidentifiedPeptide(BinaryReader reader) {
            int n = reader.ReadInt32();
            Evidence = new List<UnidentifiedMultipletEvidence>();
            for (int i = 0; i < n; i++) {
                Evidence.Add((UnidentifiedMultipletEvidence)AbstractEvidence.Read(reader));
            }
            Mass = reader.ReadDouble();
            CalibratedRetentionTime = reader.ReadDouble();
            Charge = reader.ReadInt32();
            Id = reader.ReadInt32();
        }

        /// <summary>
        /// Starts with no evidence. Mass, time and charge come from the MassList averages and do
        /// not change when AddMatches later appends evidence.
        /// </summary>
        public UnidentifiedPeptide(MassList ml, int id) {
            Evidence = new List<UnidentifiedMultipletEvidence>();
            Mass = ml.AvMass;
            CalibratedRetentionTime = ml.AvTime;
            Charge = ml.Charge;
            Id = id;
        }

        /// <summary>
        /// Asks each evidence entry for its own best hit and keeps the one with the lowest Pep. It
        /// returns null when the list is empty or no entry has a hit. For example, per-entry Pep
        /// values of 0.02, none and 0.005 give the 0.005 hit.
        /// </summary>
        internal MsmsHit GetBestPeptideHit() {
            double maxPep = double.MaxValue;
            MsmsHit pepMax = null;
            foreach (UnidentifiedMultipletEvidence uele in Evidence) {
                MsmsHit ph = uele.GetBestPepMsmsHit();
                // The comparison is strict, so when two hits have equal Pep the one from the
                // earlier evidence entry wins.
                if (ph != null && ph.Pep < maxPep) {
                    maxPep = ph.Pep;
                    pepMax = ph;
                }
            }
            return pepMax;
        }

        /// <summary>
        /// Field order must match the reader constructor exactly. The count comes first so the
        /// reader knows how many evidence records to decode.
        /// </summary>
        public void Write(BinaryWriter writer) {
            writer.Write(Evidence.Count);
            foreach (UnidentifiedMultipletEvidence uele in Evidence) {
                uele.Write(writer);
            }
            writer.Write(Mass);
            writer.Write(CalibratedRetentionTime);
            writer.Write(Charge);
            writer.Write(Id);
        }

        internal int[] EvidenceIDs {
            get {
                List<UnidentifiedMultipletEvidence> ev = Evidence;
                int[] ret = new int[ev.Count];
                for (int i = 0; i < ret.Length; i++) {
                    ret[i] = ev[i].Id;
                }
                // Sorting ascending makes the result independent of the order in which AddMatches
                // appended evidence.
                Array.Sort(ret);
                return ret;
            }
        }

        /// <summary>
        /// ToArray returns a new array. Reordering or replacing slots in it leaves the list alone,
        /// but the evidence objects themselves are shared.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidence() {
            return Evidence.ToArray();
        }

        /// <summary>
        /// Returns every evidence entry as a new array, with no filtering applied.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, DorleRaParams mqpar) {
            return Evidence.ToArray();
        }

        /// <summary>
        /// Keeps only evidence whose RawFileIndex is in fileIndices. Unlike
        /// GetMsmsEvidenceRestricted, there is no null check here, so callers must pass a
        /// collection.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, DorleRaParams mqpar) {
            List<MultipletEvidence> mevs = new List<MultipletEvidence>();
            foreach (UnidentifiedMultipletEvidence uev in Evidence) {
                if (fileIndices.Contains(uev.RawFileIndex)) {
                    mevs.Add(uev);
                }
            }
            return mevs.ToArray();
        }

        /// <summary>
        /// Keeps only evidence that implements IMsmsEvidence, which AddMatches creates only for
        /// multiplets that have MS/MS scans. A null fileIndices means every raw file counts.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, DorleRaParams mqpar) {
            List<IMsmsEvidence> msevs = new List<IMsmsEvidence>();
            foreach (UnidentifiedMultipletEvidence uev in Evidence) {
                if (uev is IMsmsEvidence) {
                    if (fileIndices == null || fileIndices.Contains(uev.RawFileIndex)) {
                        msevs.Add((IMsmsEvidence)uev);
                    }
                }
            }
            return msevs.ToArray();
        }

        public void AddMatches(int fileIndex, int multipletId, Features.Multiplet multiplet,
                MsLib.Raw.RawFileLayer rf, PeakListLayer peakList, byte multiplicity,  double matchTime, double timeTol, 
                DorleRaParams mqpar, ReporterQuantResult rqr, GroupParams param) {
            // The multiplet's raw retention time is calibrated first, so that it is compared on
            // the same scale as matchTime.
            float retentionTime = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
            // Example: with matchTime 30.0 and timeTol 0.5, a calibrated time of 30.7 differs by
            // 0.7 and nothing is added, while 30.4 passes.
            if (Math.Abs(retentionTime - matchTime) > timeTol) {
                return;
            }
            // The kind of evidence depends on whether any MS/MS scans belong to this multiplet. A
            // non-empty list gives MS/MS evidence, which may carry reporter intensities; an empty
            // list gives multiplet-only evidence.
            int[] ms2 = peakList.GetMsmsIdsForMultiplet(multipletId);
            if (ms2.Length > 0) {
                UnidentifiedMultipletMsmsEvidence ev = new UnidentifiedMultipletMsmsEvidence(multipletId, fileIndex,
                    peakList.GetMultipletCharge(multipletId),
                    retentionTime,
                    matchTime,
                    multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection, multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, multiplet.Niso, multiplet.Nscans);
                foreach (int i in ms2) {
                    int sn = rf.Ms2ScanNumbers[i];
                    // Reporter values are gathered only for reporter-ion runs. Other run types
                    // still get MS/MS evidence, but without reporter data.
                    if (param.lcmsRunType == LcmsRunType.ReporterIon) {
                        float intf = peakList.GetMs2ParentBasePeakFraction(i);
                        float intensity = float.NaN;
                        float[] intens = rqr.GetIntensitiesFromScanNumber(sn);
                        float[] intensNotCorrected = rqr.GetIntensitiesNotCorrectedFromScanNumber(sn);
                        if (i >= 0) {
                            intensity = peakList.IntensityFractionWindow[i];
                        }
                        float reporterFraction = rqr.GetReporterFractionFromScanNumber(sn);
                        // filter on reporter fraction & precursor intensity fraction
                        if (intens != null && reporterFraction >= mqpar.reporterFraction && intf >= mqpar.reporterBasePeakRatio) {
                            if (ev.ReporterIntensities == null) { // we don't have something so far
                                // The stored intensities are the corrected ones passed through
                                // Mult with intf, while the uncorrected intensities are stored as
                                // read.
                                ev.ReporterIntensities = ModificationSpecificPeptide.Mult(intens, intf, false);
                                ev.ReporterIntensitiesNoCorrection = intensNotCorrected;
                                ev.ReporterPif = intensity;
                                ev.ReporterFraction = reporterFraction;
                            } else if (intensity > ev.ReporterPif) {
                                ev.ReporterIntensities = ModificationSpecificPeptide.Mult(intens, intf, false);
                                ev.ReporterIntensitiesNoCorrection = intensNotCorrected;
                                ev.ReporterPif = intensity;
                                ev.ReporterFraction = reporterFraction;
                            }
                        }
                    }
                }
                // The evidence is added even when no scan passed the reporter filters; in that
                // case its reporter fields stay as they were when the evidence was created.
                Evidence.Add(ev);
            } else {
                UnidentifiedMultipletOnlyEvidence ev = new UnidentifiedMultipletOnlyEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId), 
                    retentionTime,
                    matchTime,
                    multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection, multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, multiplet.Niso, multiplet.Nscans);
                Evidence.Add(ev);
            }
        }

        /// <summary>
        /// Concatenates the MS/MS hit ids of all evidence and sorts them; duplicates across
        /// evidence entries are kept.
        /// </summary>
        internal int[] MsmsIDs {
            get {
                List<int> list = new List<int>();
                foreach (UnidentifiedMultipletEvidence uev in Evidence) {
                    list.AddRange(uev.MsmsHitIds);
                }
                list.Sort();
                return list.ToArray();
            }
        }

        /// <summary>
        /// Always a single-element array, because a feature carries one charge taken from its
        /// MassList.
        /// </summary>
        internal int[] Charges {
            get {
                return new[] { Charge };
            }
        }

        internal double GetIntensity(CombinedData combinedData, int which, DorleRaParams mqpar) {
            // An empty isotope array is passed, so the intensity comes from multiplet evidence
            // alone.
            IsotopeMsmsEvidence[] mevs = new IsotopeMsmsEvidence[0];
            MultipletEvidence[] evs = GetMultipletEvidenceRestricted(combinedData, mqpar);
            return ProteinRatiosAndSignificance.GetIntensity(evs, mevs, which);
        }

        internal double GetIntensity(CombinedData combinedData, DorleRaParams mqpar) {
            IsotopeMsmsEvidence[] mevs = new IsotopeMsmsEvidence[0];
            MultipletEvidence[] evs = GetMultipletEvidenceRestricted(combinedData, mqpar);
            return ProteinRatiosAndSignificance.GetIntensity(evs, mevs);
        }

        /// <summary>
        /// Same as the unrestricted overload with which, but counting only evidence from
        /// rawFileIndices.
        /// </summary>
        internal double GetIntensity(CombinedData combinedData, HashSet<int> rawFileIndices, int which, DorleRaParams mqpar) {
            IsotopeMsmsEvidence[] mevs = new IsotopeMsmsEvidence[0];
            MultipletEvidence[] evs = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            return ProteinRatiosAndSignificance.GetIntensity(evs, mevs, which);
        }

        internal double GetIntensity(CombinedData combinedData, HashSet<int> rawFileIndices, DorleRaParams mqpar) {
            IsotopeMsmsEvidence[] mevs = new IsotopeMsmsEvidence[0];
            MultipletEvidence[] evs = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            return ProteinRatiosAndSignificance.GetIntensity(evs, mevs);
        }
        
        /// <summary>
        /// Forwards all evidence, the label indices ind1 and ind2, and mqpar.advancedRatios to
        /// ProteinRatiosAndSignificance.GetRatio. The constant 1 and an empty isotope array are
        /// passed through unchanged.
        /// </summary>
        internal void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, 
            int ind1, int ind2, DorleRaParams mqpar, out RatioEstimation ratioEstimation) {
            IsotopeMsmsEvidence[] mevs = new IsotopeMsmsEvidence[0];
            MultipletEvidence[] evs = GetMultipletEvidenceRestricted(combinedData, mqpar);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evs, mevs, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, mqpar.advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// Same as the overload above, but restricted to evidence from the raw files in
        /// rawFileIndices.
        /// </summary>
        internal void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, 
            out double dev, HashSet<int> rawFileIndices,
            int ind1, int ind2, DorleRaParams mqpar, out RatioEstimation ratioEstimation) {
            IsotopeMsmsEvidence[] mevs = new IsotopeMsmsEvidence[0];
            MultipletEvidence[] evs = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evs, mevs, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, mqpar.advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// Stops at the first evidence entry from one of the given files. Returns false when the
        /// evidence list is empty.
        /// </summary>
        internal bool OccursInFiles(HashSet<int> rawFileIndices) {
            foreach (UnidentifiedMultipletEvidence uev in Evidence) {
                if (rawFileIndices.Contains(uev.RawFileIndex)) {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Compares labelIndex against each evidence entry's MultipletId, and fileIndex against its
        /// RawFileIndex.
        /// </summary>
        internal bool ContainsMultipletEvidence(int fileIndex, int labelIndex) {
            foreach (MultipletEvidence mev in GetMultipletEvidence()) {
                if (mev.RawFileIndex == fileIndex && mev.MultipletId == labelIndex) {
                    return true;
                }
            }
            return false;
        }

        public void Dispose() {
        }

        /// <summary>
        /// Uses only MS/MS evidence from rawFileIndices, with mqpar.reporterPif passed as the
        /// threshold.
        /// </summary>
        internal void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, DorleRaParams mqpar) {
            IMsmsEvidence[] ievs = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            ProteinRatiosAndSignificance.GetReporterIntensities(mqpar.reporterPif, mult, ievs, out intens, out intensNotCorrected, out counts);
        }

        internal void GetReporterIntensities(int mult, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, DorleRaParams mqpar) {
            // Passing null as the file filter includes MS/MS evidence from every raw file.
            IMsmsEvidence[] ievs = GetMsmsEvidenceRestricted(combinedData, null, mqpar);
            ProteinRatiosAndSignificance.GetReporterIntensities(mqpar.reporterPif, mult, ievs, out intens, out intensNotCorrected, out counts);
        }
    }
}
