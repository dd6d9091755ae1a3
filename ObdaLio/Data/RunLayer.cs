/*
 * Holds, for one raw file and one ion polarity, the per-run identification and spectrum stores and
 * the operations that clean, query and merge them. The constructor builds a base path from the run
 * folder, the file name and a p0 or n0 polarity folder, creates its directory if it is absent, and
 * gives each store that path plus its own file suffix. The filter methods read the peak list
 * calibration, drop candidates with invalid modifications, a label amino acid mismatch or too
 * large a mass deviation, remove rows left empty and write the store back. Lookups try the
 * multiplet, isotope and peak tables in that order, with second-peptide and all-ion-fragmentation
 * stores consulted only under their flags. Dispose and DeepDispose release the stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Dependent;
using ObdaLio.Denovo;
using ObdaLio.Features;
using ObdaLio.Reporter;
using ObdaLio.Search;
using MsLib;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using MsLib.Data.Evidence;
using ObdaLio.Common;
using ObdaLio.Matching;
using MsLib.Data;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Data
{
    /// <summary>
    /// One instance belongs to one Run and one polarity. The Run is kept, but the peak list and raw
    /// file layers are fetched from it on every access rather than stored. The identification,
    /// dependent-peptide, de novo, mass-difference, result, spectrum and requantification stores
    /// are fields that the dispose methods release and then set to null.
    /// </summary>
    public class RunLayer : IDisposable
    {
        /// <summary>
        /// Backing fields for the properties below. Run and the polarity flag are set once in the
        /// constructor and select every path and layer this instance uses. The remaining fields are
        /// the per-run stores, each created on BasePath plus its own suffix.
        /// </summary>
        private Run run;
        /// <summary>
        /// True selects the positive-mode layers and the p0 folder; false selects the negative-mode
        /// layers and the n0 folder.
        /// </summary>
        private bool positive;
        private Identifications multiIdentifications;
        private IdentificationsAif multiIdentificationsAif;
        private IdentificationsSp multiIdentificationsSp;
        private Identifications isotopeIdentifications;
        private IdentificationsAif isotopeIdentificationsAif;
        private Identifications peakIdentifications;
        private DependentIdentifications multiDpi;
        private DependentIdentifications isoDpi;
        private DenovoIdentifications denovoIdentifications;
        private MassDiffIdentifications massDiffIdentifications;
        private Results results;
        private MsmsData msmsData;
        private MsmsDataAif msmsDataAif;
        private LibraryMatchData libraryMatchData;
        private ReQuantResult reQuantResult;

        public Run Run
        {
            get { return run; }
            private set { run = value; }
        }

        internal bool Positive
        {
            get { return positive; }
            private set { positive = value; }
        }

        /// <summary>
        /// Prefix shared by every per-run file of this polarity. It is a path, not a folder: each
        /// store appends its suffix to it. For example, folder "data", raw name "run1" and positive
        /// polarity give "data/run1/p0/run1", so a suffix is appended straight after the second
        /// "run1".
        /// </summary>
        public string BasePath
        {
            get
            {
                return Path.Combine(Run.RawFileFolder, Run.RawFileName, Positive ? "p0" : "n0", Run.RawFileName);
            }
        }

        internal Identifications MultiIdentifications
        {
            get { return multiIdentifications; }
            private set { multiIdentifications = value; }
        }

        internal IdentificationsAif MultiIdentificationsAif
        {
            get { return multiIdentificationsAif; }
            private set { multiIdentificationsAif = value; }
        }

        internal IdentificationsSp MultiIdentificationsSp
        {
			get { return multiIdentificationsSp; }
			private set { multiIdentificationsSp = value; }
        }

        internal Identifications IsotopeIdentifications
        {
            get { return isotopeIdentifications; }
            private set { isotopeIdentifications = value; }
        }

        internal IdentificationsAif IsotopeIdentificationsAif
        {
            get { return isotopeIdentificationsAif; }
            private set { isotopeIdentificationsAif = value; }
        }

        internal Identifications PeakIdentifications
        {
            get { return peakIdentifications; }
            private set { peakIdentifications = value; }
        }

        /// <summary>
        /// MultiDpi through ReQuantResult have internal or public setters, unlike the
        /// identification tables above, so code elsewhere may replace these stores after
        /// construction. The dispose methods release only whatever instance is held at that moment.
        /// </summary>
        internal DependentIdentifications MultiDpi
        {
            get { return multiDpi; }
            set { multiDpi = value; }
        }

        internal DependentIdentifications IsoDpi
        {
            get { return isoDpi; }
            set { isoDpi = value; }
        }

        internal DenovoIdentifications DenovoIdentifications
        {
            get { return denovoIdentifications; }
            set { denovoIdentifications = value; }
        }

        internal MassDiffIdentifications MassDiffIdentifications
        {
            get { return massDiffIdentifications; }
            set { massDiffIdentifications = value; }
        }

        internal Results Results
        {
            get { return results; }
            set { results = value; }
        }

        public MsmsData MsmsData
        {
            get { return msmsData; }
            set { msmsData = value; }
        }

        public MsmsDataAif MsmsDataAif
        {
            get { return msmsDataAif; }
            set { msmsDataAif = value; }
        }

        public LibraryMatchData LibraryMatchData
        {
            get { return libraryMatchData; }
            set { libraryMatchData = value; }
        }

        internal ReQuantResult ReQuantResult
        {
            get { return reQuantResult; }
            set { reQuantResult = value; }
        }

        /// <summary>
        /// Asks the run's peak list for the layer of this polarity on every access. Calling
        /// ReadCalibration on it in the filter methods therefore affects the object returned by
        /// Run.PeakList, not a private copy.
        /// </summary>
        public PeakListLayer PeakListLayer
        {
            get { return Run.PeakList.GetLayer(Positive); }
        }

        /// <summary>
        /// Raw file layer of this polarity, looked up through Run on every access in the same way
        /// as PeakListLayer.
        /// </summary>
        public RawFileLayer RawFileLayer
        {
            get { return Run.RawFile.GetLayer(Positive); }
        }

        public string RawFileName
        {
            get { return Run.RawFileName; }
        }

        /// <summary>
        /// Run and Positive are assigned first because BasePath reads both of them. The directory
        /// test uses the folder part of BasePath, which is the p0 or n0 folder, so the stores are
        /// handed paths whose parent folder exists. Each store is constructed from a file path
        /// only.
        /// </summary>
        internal RunLayer(Run run, bool positive)
        {
            Run = run;
            Positive = positive;

            string basePath = Path.Combine(Run.RawFileFolder, Run.RawFileName, Positive ? "p0" : "n0");
            if (!Directory.Exists(Path.GetDirectoryName(BasePath))) {
                Directory.CreateDirectory(Path.GetDirectoryName(BasePath));
            }

            // The three data-dependent tables share one suffix scheme that is keyed by query type.
            // The all-ion-fragmentation tables use a different scheme with their own suffixes.
            MultiIdentifications = new Identifications(BasePath + Filenames.Suffix.Iden(QueryType.Multiplet));
            IsotopeIdentifications = new Identifications(BasePath + Filenames.Suffix.Iden(QueryType.Isotope));
            PeakIdentifications = new Identifications(BasePath + Filenames.Suffix.Iden(QueryType.Peak));
            MultiIdentificationsAif = new IdentificationsAif(BasePath + Filenames.Suffix.IdenFrf(QueryType.Multiplet));
            IsotopeIdentificationsAif = new IdentificationsAif(BasePath + Filenames.Suffix.IdenFrf(QueryType.Isotope));
			MultiIdentificationsSp = new IdentificationsSp(BasePath + Filenames.Suffix.IdenSp);
	        MultiDpi = new DependentIdentifications(BasePath + Filenames.Suffix.Dep(QueryType.Multiplet));
			IsoDpi = new DependentIdentifications(BasePath + Filenames.Suffix.Dep(QueryType.Isotope));
			DenovoIdentifications = new DenovoIdentifications(BasePath + Filenames.Suffix.Tags);
	        MassDiffIdentifications = new MassDiffIdentifications(BasePath + Filenames.Suffix.MDiff);
		    Results = new Results(BasePath + Filenames.Suffix.Res);
		    // The spectrum stores each take two paths, a binary file and an index file. The AIF
		    // spectrum store uses the full-scan pair of suffixes instead.
		    var aplBin = BasePath + Filenames.Suffix.AplBin;
		    var aplInd = BasePath + Filenames.Suffix.AplInd;
		    MsmsData = new MsmsData(aplBin, aplInd);
		    LibraryMatchData = new LibraryMatchData(BasePath + Filenames.Suffix.LibMatch);
		    var aplBinAif = BasePath + Filenames.Suffix.FullAplBin;
			var aplIndAif = BasePath + Filenames.Suffix.FullAplInd;
		    MsmsDataAif = new MsmsDataAif(aplBinAif, aplIndAif);
			var requantFile = BasePath + Filenames.Suffix.Requant;
		    ReQuantResult = new ReQuantResult(requantFile);
        }

        /// <summary>
        /// Cleans the AIF multiplet table in two passes: first it keeps candidates with valid
        /// modifications and stores them with SetData, then it reads them back and applies the mass
        /// filter. Rows left without candidates are then removed together with their multiplet
        /// index and flag, and the result is written to disk. The first SetData is what makes the
        /// second GetPeptidesAt return already filtered lists.
        /// </summary>
        internal void FilterMultiIdentificationsAif(bool doMassFiltering)
        {
            // The calibration is loaded before anything else so that the later calls to
            // GetMultipletMassError run after it has been read.
            PeakListLayer.ReadCalibration();

            var indices = MultiIdentificationsAif.Indices;
            var peptides = new AndromedaPeptide[indices.Length][];
            // Parallel to indices: entry i belongs to the multiplet in indices[i]. It is compacted
            // with the same index list below so that the two arrays stay aligned.
            var highestScoringCorrect = MultiIdentificationsAif.HighestScoringCorrect;
            for (int i = 0; i < indices.Length; i++) {
                var cands = MultiIdentificationsAif.GetPeptidesAt(i);
                var localPeptides = new List<AndromedaPeptide>();
                foreach (var p in cands) {
                    if (!p.ValidModifications()) {
                        continue;
                    }
                    localPeptides.Add(p);
                }
                peptides[i] = localPeptides.ToArray();
            }
            // The unfiltered index and flag arrays are stored with the first-pass peptides. Only
            // the peptide lists have changed at this point, so row i still refers to the same
            // multiplet.
            MultiIdentificationsAif.SetData(indices, peptides, highestScoringCorrect);

            for (int i = 0; i < indices.Length; i++) {
                int mIdx = indices[i];
                var cands = MultiIdentificationsAif.GetPeptidesAt(i);
                var localPeptides = new List<AndromedaPeptide>();
                foreach (var peptide in cands) {
                    // The tolerance depends on both the multiplet and the candidate mass. It is
                    // six times the estimated mass error, so an error of 0.5 accepts any DeltaMass
                    // between -3.0 and 3.0, while 3.1 is dropped. When doMassFiltering is false,
                    // every candidate that passed the first step is kept.
                    double massError = PeakListLayer.GetMultipletMassError(mIdx, peptide.Mass);
                    if (Math.Abs(peptide.DeltaMass) <= 6 * massError || !doMassFiltering) {
                        localPeptides.Add(peptide);
                    }
                }
                peptides[i] = localPeptides.ToArray();
            }

            // Collects the positions of rows that still have candidates. With peptide counts [2,
            // 0, 1] the list becomes [0, 2] and is shrunk to length 2, and SubArray then keeps
            // rows 0 and 2 of each parallel array. With no surviving rows, every array becomes
            // empty.
            var ind = 0;
            var newIndices = new int[indices.Length];
            for (int i = 0; i < indices.Length; i++) {
                if (peptides[i].Length > 0) {
                    newIndices[ind++] = i;
                }
            }
            Array.Resize(ref newIndices, ind);
            peptides = ArrayUtils.SubArray(peptides, newIndices);
            highestScoringCorrect = ArrayUtils.SubArray(highestScoringCorrect, newIndices);
            var newMultipletIndices = ArrayUtils.SubArray(indices, newIndices);

            MultiIdentificationsAif.SetData(newMultipletIndices, peptides, highestScoringCorrect);
            MultiIdentificationsAif.Write();
        }

		/// <summary>
		/// Same two-pass scheme for second-peptide identifications, which are keyed by multiplet
		/// index. The first pass also checks the candidate against the multiplet's amino acid
		/// counts. After compaction the index, scan number, fixed modification and flag arrays are
		/// subset in step, the entries are re-sorted by multiplet index and the table is written.
		/// </summary>
		internal void FilterMultiIdentificationsSp(bool doMassFiltering, GroupParams param, bool filterAaCounts)
        {
            PeakListLayer.ReadCalibration();

            // Amino acids that appear in more than one label set, flattened from all the label
            // groups. FitsAaCounts receives them together with the label amino acids and the
            // multiplet's counts.
            HashSet<char> conflictAas = MolUtil.GetConflictingAas(ArrayUtils.Concat(param.Labels));
            
            int[] mIndices = MultiIdentificationsSp.MultipletIndices;
            var peptides = new AndromedaPeptide[mIndices.Length][];
            var aas = AminoAcids.GetSingleLetters(param.GetAllAas());
	        for (int i = 0; i < mIndices.Length; i++) {
		        var multiplet = PeakListLayer.GetMultiplet(mIndices[i]);
		        var aaCounts = multiplet.AaCounts;
				var cands = MultiIdentificationsSp.GetPeptidesAt(i);
				var localPeptides = new List<AndromedaPeptide>();
		        foreach (var p in cands) {
			        // The count check applies only when it is enabled and the group has at least
			        // two label states. An unlabelled group, with multiplicity 1, never loses
			        // candidates here.
			        if (filterAaCounts && param.multiplicity > 1 && !p.FitsAaCounts(aas,aaCounts,conflictAas)) {
				        continue;
			        }
			        if (!p.ValidModifications()) {
				        continue;
			        }
			        localPeptides.Add(p);
		        }
		        peptides[i] = localPeptides.ToArray();
	        }
	        // Only the peptide lists are replaced here. The other per-row arrays stay as read, so
	        // the second pass can still pair row i with mIndices[i].
	        MultiIdentificationsSp.SetData(peptides);

            for (int i = 0; i < mIndices.Length; i++) {
                int mIdx = mIndices[i];
                var cands = MultiIdentificationsSp.GetPeptidesAt(i);
                var localPeptides = new List<AndromedaPeptide>();
                foreach (var peptide in cands) {
                    double massError = PeakListLayer.GetMultipletMassError(mIdx, peptide.Mass);
                    if (Math.Abs(peptide.DeltaMass) <= 6 * massError || !doMassFiltering) {
                        localPeptides.Add(peptide);
                    }
                }
                peptides[i] = localPeptides.ToArray();
            }

            var ind = 0;
            var newIndices = new int[mIndices.Length];
            for (int i = 0; i < mIndices.Length; i++) {
                if (peptides[i].Length > 0) {
                    newIndices[ind++] = i;
                }
            }
            Array.Resize(ref newIndices, ind);
            peptides = ArrayUtils.SubArray(peptides, newIndices);
            var newMultipletIndices = ArrayUtils.SubArray(mIndices, newIndices);
			// Scan numbers, fixed modifications and flags are taken from the store and subset with
			// the same surviving rows, which keeps all five arrays of equal length and aligned.
			var newScanNumbers = ArrayUtils.SubArray(MultiIdentificationsSp.ScanNumbers, newIndices);
			var newFixedMods = ArrayUtils.SubArray(MultiIdentificationsSp.FixedModifications, newIndices);
			var newHighestScoringCorrect = ArrayUtils.SubArray(MultiIdentificationsSp.HighestScoringCorrect, newIndices);

            MultiIdentificationsSp.SetData(peptides, newMultipletIndices, newScanNumbers, newFixedMods, newHighestScoringCorrect);
	        // Sorting happens after SetData and before Write, so the order on disk is by multiplet
	        // index no matter which rows were removed.
	        MultiIdentificationsSp.SortMultipletIndices();
            MultiIdentificationsSp.Write();
        }

        /// <summary>
        /// Cleans the data-dependent multiplet table, whose rows are keyed by MS/MS scan. Each scan
        /// is mapped to its multiplet through the peak list. A scan with no multiplet gets an empty
        /// list in both passes and is therefore removed in compaction. Otherwise the steps are the
        /// amino acid count check, the modification check and the mass filter, as in the
        /// second-peptide version.
        /// </summary>
        internal void FilterMultiIdentifications(bool doMassFiltering, bool filterAaCounts, GroupParams param)
        {
            PeakListLayer.ReadCalibration();

            var aas = AminoAcids.GetSingleLetters(param.GetAllAas());
            HashSet<char> conflictAas = MolUtil.GetConflictingAas(ArrayUtils.Concat(param.Labels));

            var scanNumbers = MultiIdentifications.IdentificationIndex;
            var fixedMods = MultiIdentifications.FixedModifications;
            var highestScoringCorrect = MultiIdentifications.HighestScoringCorrect;
            var peptides = new AndromedaPeptide[scanNumbers.Length][];
	        for (int i = 0; i < scanNumbers.Length; i++)
	        {
		        // The returned array holds the multiplet index in element 0. Null means the scan
		        // was not assigned to any multiplet.
		        int[] multAndSilacInfo = PeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i].ScanNumber);
		        if (multAndSilacInfo == null) {
			        peptides[i] = new AndromedaPeptide[0];
			        continue;
		        }
		        int mIdx = multAndSilacInfo[0];

		        var multiplet = PeakListLayer.GetMultiplet(mIdx);
		        var aaCounts = multiplet.AaCounts;
		        var cands = MultiIdentifications.GetPeptidesAt(i);
		        var localPeptides = new List<AndromedaPeptide>();
		        foreach (var p in cands) {
			        if (filterAaCounts && param.multiplicity > 1 && !p.FitsAaCounts(aas,aaCounts,conflictAas)) {
				        continue;
			        }
			        if (!p.ValidModifications()) {
				        continue;
			        }
			        localPeptides.Add(p);
		        }
		        peptides[i] = localPeptides.ToArray();
	        }
	        // The unchanged row keys, fixed modifications and flags are stored with the first-pass
	        // peptides so that GetPeptidesAt in the second loop returns the reduced lists.
	        MultiIdentifications.SetData(scanNumbers, peptides, fixedMods, highestScoringCorrect);


	        for (int i = 0; i < scanNumbers.Length; i++)
	        {
		        // The multiplet lookup is repeated here because the first loop kept no per-row
		        // multiplet index. A null result again forces an empty row.
		        int[] multAndSilacInfo = PeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i].ScanNumber);
		        if (multAndSilacInfo == null) {
			        peptides[i] = new AndromedaPeptide[0];
			        continue;
		        }
		        int mIdx = multAndSilacInfo[0];
		        var cands = MultiIdentifications.GetPeptidesAt(i);
		        var localPeptides = new List<AndromedaPeptide>();
		        foreach (var peptide in cands) {
			        double massError = PeakListLayer.GetMultipletMassError(mIdx, peptide.Mass);
			        if (Math.Abs(peptide.DeltaMass) <= 6*massError || !doMassFiltering) {
				        localPeptides.Add(peptide);
			        }
		        }
		        peptides[i] = localPeptides.ToArray();
	        }

            var ind = 0;
            var newIndices = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    newIndices[ind++] = i;
                }
            }
            Array.Resize(ref newIndices, ind);
            peptides = ArrayUtils.SubArray(peptides, newIndices);
            // Despite its name, this holds the surviving IdentificationIndex entries (scan keys),
            // aligned with the peptides, fixed modifications and flags.
            var newMultipletIndices = ArrayUtils.SubArray(scanNumbers, newIndices);
            var newFixedMods = ArrayUtils.SubArray(fixedMods, newIndices);
            var newHighestScoringCorrect = ArrayUtils.SubArray(highestScoringCorrect, newIndices);

            MultiIdentifications.SetData(newMultipletIndices, peptides, newFixedMods, newHighestScoringCorrect);
            MultiIdentifications.Write();
        }

        /// <summary>
        /// Cleans the isotope-cluster table in a single pass over MS/MS scans. A scan without an
        /// isotope cluster gets an empty row. Otherwise the cluster's mass error estimate is
        /// computed and stored on it, each candidate is tested against six times the resulting
        /// error, and the modification check is applied only to candidates inside that window.
        /// Empty rows are removed and the table is written.
        /// </summary>
        internal void FilterIsotopeIdentifications(bool doMassFiltering, GroupParams groupParams)
        {
            PeakListLayer.ReadCalibration();

            var scanNumbers = IsotopeIdentifications.IdentificationIndex;
            var fixedMods = IsotopeIdentifications.FixedModifications;
            var highestScoringCorrect = IsotopeIdentifications.HighestScoringCorrect;
            var peptides = new AndromedaPeptide[scanNumbers.Length][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                // -1 means the scan has no isotope cluster, and that row is emptied.
                int isoIndex = PeakListLayer.GetIsotopeIndexForMsmsScanNumber(scanNumbers[i].ScanNumber);
                if (isoIndex == -1) {
					peptides[i] = new AndromedaPeptide[0];
	                continue;
                }
                var isoCluster = PeakListLayer.GetIsotopeCluster(isoIndex);

                var cands = IsotopeIdentifications.GetPeptidesAt(i);
                var localPeptides = new List<AndromedaPeptide>();
                // The estimate is stored on the cluster object before the candidate loop because
                // GetMassError, called for each peptide below, takes its mass error from it. It is
                // computed from this one cluster at its pattern start with a one-element double
                // array.
                isoCluster.MassError = MassCalc.GetMassErrorEstimate(new[] { isoIndex }, new[] { isoCluster.IsotopePatternStart }, new double[1],
                    PeakListLayer.IsotopeClusters, new PeakListFullScan(PeakListLayer));
                foreach (var peptide in cands)
                {
                    // The error is scaled by the peak list's normalization and the candidate mass,
                    // so heavier candidates can get a different window from the same cluster.
                    double massError = isoCluster.GetMassError(PeakListLayer.MassErrorNormalization, peptide.Mass);
                    if (Math.Abs(peptide.DeltaMass) <= 6 * massError || !doMassFiltering)
                    {
                        if (!peptide.ValidModifications()) {
                            continue;
                        }
                        localPeptides.Add(peptide);
                    }
                }
                peptides[i] = localPeptides.ToArray();
            }

            var ind = 0;
            var newIndices = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    newIndices[ind++] = i;
                }
            }
            Array.Resize(ref newIndices, ind);
            peptides = ArrayUtils.SubArray(peptides, newIndices);
            var newScanNumbers = ArrayUtils.SubArray(scanNumbers, newIndices);
            var newFixedMods = ArrayUtils.SubArray(fixedMods, newIndices);
            var newHighestScoringCorrect = ArrayUtils.SubArray(highestScoringCorrect, newIndices);

            IsotopeIdentifications.SetData(newScanNumbers, peptides, newFixedMods, newHighestScoringCorrect);
            IsotopeIdentifications.Write();
        }

        /// <summary>
        /// AIF variant of the isotope filter. Rows are keyed directly by isotope cluster index, so
        /// no scan lookup is needed and no row is emptied before filtering. The mass-error
        /// estimate, the six-times window, the modification check and the compaction follow the
        /// data-dependent isotope filter.
        /// </summary>
        internal void FilterIsotopeIdentificationsAif(bool doMassFiltering)
        {
            PeakListLayer.ReadCalibration();

            var indices = IsotopeIdentificationsAif.Indices;
            var peptides = new AndromedaPeptide[indices.Length][];
            var highestScoringCorrect = IsotopeIdentificationsAif.HighestScoringCorrect;
            for (int i = 0; i < indices.Length; i++) {
                var ci = PeakListLayer.GetIsotopeCluster(indices[i]);
                var cands = IsotopeIdentificationsAif.GetPeptidesAt(i);
                var localPeptides = new List<AndromedaPeptide>();
                // As in the data-dependent filter, the estimate is written onto the cluster before
                // its candidates are tested, because GetMassError depends on it.
                ci.MassError = MassCalc.GetMassErrorEstimate(new[] {indices[i]}, new[] {ci.IsotopePatternStart},
                    new double[1],
                    PeakListLayer.IsotopeClusters, new PeakListFullScan(PeakListLayer));
                foreach (var peptide in cands) {
                    double massError = ci.GetMassError(PeakListLayer.MassErrorNormalization, peptide.Mass);
                    if (Math.Abs(peptide.DeltaMass) <= 6 * massError || !doMassFiltering) {
                        if (!peptide.ValidModifications()) {
                            continue;
                        }
                        localPeptides.Add(peptide);
                    }
                }
                peptides[i] = localPeptides.ToArray();
            }

            var ind = 0;
            var newIndices = new int[indices.Length];
            for (int i = 0; i < indices.Length; i++) {
                if (peptides[i].Length > 0) {
                    newIndices[ind++] = i;
                }
            }
            Array.Resize(ref newIndices, ind);
            peptides = ArrayUtils.SubArray(peptides, newIndices);
            highestScoringCorrect = ArrayUtils.SubArray(highestScoringCorrect, newIndices);
            var newIsoIndices = ArrayUtils.SubArray(indices, newIndices);

            IsotopeIdentificationsAif.SetData(newIsoIndices, peptides, highestScoringCorrect);
            IsotopeIdentificationsAif.Write();
        }

        /// <summary>
        /// Cleans the single-peak table by the modification check only. No mass window is applied,
        /// so rows are removed only when no candidate has valid modifications.
        /// </summary>
        internal void FilterPeakIdentifications(GroupParams groupParams)
        {
            // The calibration is read here too, although the single peak filter below never uses a
            // mass error.
            PeakListLayer.ReadCalibration();

            var scanNumbers = PeakIdentifications.IdentificationIndex;
            var fixedMods = PeakIdentifications.FixedModifications;
            var highestScoringCorrect = PeakIdentifications.HighestScoringCorrect;
            var peptides = new AndromedaPeptide[scanNumbers.Length][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                var cands = PeakIdentifications.GetPeptidesAt(i);
                var localPeptides = new List<AndromedaPeptide>();
                foreach (var peptide in cands)
                {
					if (!peptide.ValidModifications())
					{
						continue;
					}
					localPeptides.Add(peptide);
                }
                peptides[i] = localPeptides.ToArray();
            }
            var ind = 0;
            var newIndices = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    newIndices[ind++] = i;
                }
            }
            Array.Resize(ref newIndices, ind);
            peptides = ArrayUtils.SubArray(peptides, newIndices);
            var newScanNumbers = ArrayUtils.SubArray(scanNumbers, newIndices);
            var newFixedMods = ArrayUtils.SubArray(fixedMods, newIndices);
            var newHighestScoringCorrect = ArrayUtils.SubArray(highestScoringCorrect, newIndices);

            PeakIdentifications.SetData(newScanNumbers, peptides, newFixedMods, newHighestScoringCorrect);
            PeakIdentifications.Write();
        }

        /// <summary>
        /// Maps a query type to its data-dependent table. Any type other than the three handled
        /// returns null, so callers must check for null.
        /// </summary>
        internal Identifications GetIdentifications(QueryType type) {
            switch (type) {
                case QueryType.Multiplet:
                    return MultiIdentifications;
                case QueryType.Isotope:
                    return IsotopeIdentifications;
                case QueryType.Peak:
                    return PeakIdentifications;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only multiplet and isotope queries have AIF tables; peak and any other type return null.
        /// </summary>
        internal IdentificationsAif GetIdentificationsAif(QueryType type) {
            switch (type) {
                case QueryType.Multiplet:
                    return MultiIdentificationsAif;
                case QueryType.Isotope:
                    return IsotopeIdentificationsAif;
                default:
                    return null;
            }
        }

		internal IdentificationsSp GetIdentificationsSp()
		{
			return MultiIdentificationsSp;
		}

        /// <summary>
        /// Feeds every table into one shared protein-to-sequence map. The three data-dependent
        /// tables always contribute, and each reads spectra from MsmsData. The second-peptide table
        /// contributes only when that search is on. The two AIF tables contribute only for
        /// all-ion-fragmentation runs and read spectra from MsmsDataAif.
        /// </summary>
        internal void FillProteinToPepTable(Dictionary<string, HashSet<string>> protIdToPepSeqs,
            ProteinSet proteinSet, GroupParams groupParams, DorleRaParams mqpar)
        {
            MultiIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            IsotopeIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            PeakIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);

			if (mqpar.secondPeptide) {
                MultiIdentificationsSp.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            }
            if (groupParams.lcmsRunType == LcmsRunType.AllIonFragmentation) {
                MultiIdentificationsAif.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsDataAif, groupParams);
                IsotopeIdentificationsAif.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsDataAif, groupParams);
            }
        }

        /// <summary>
        /// Hands the shared peptide arrays to each table in turn: always the three data-dependent
        /// tables, then the AIF tables when HasAif is set, then the second-peptide table when that
        /// search is on. The second-peptide table also receives this layer, and the data-dependent
        /// tables also receive BasePath and the raw file layer.
        /// </summary>
        internal void ProcessSearchEnginePeptides(int fileIndex, Dictionary<string, int> proteinIdToGroupIndex,
            IdentifiedPeptide[] peptides, string[] peptideSequences, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            MultiIdentifications.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer, MsmsData,
                peptides, peptideSequences, ReQuantResult, proteinSet, BasePath);
            IsotopeIdentifications.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer,
                MsmsData, peptides, peptideSequences, ReQuantResult, proteinSet, BasePath);
            PeakIdentifications.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer, MsmsData,
                peptides, peptideSequences, ReQuantResult, proteinSet, BasePath);

            if (mqpar.HasAif) {
                MultiIdentificationsAif.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, MsmsDataAif,
                    peptides, peptideSequences, ReQuantResult, proteinSet);
                IsotopeIdentificationsAif.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, MsmsDataAif,
                    peptides, peptideSequences, ReQuantResult, proteinSet);
            }
	        if (mqpar.secondPeptide) {
		        MultiIdentificationsSp.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer, this, MsmsData,
			        peptides, peptideSequences, ReQuantResult, proteinSet);
	        }
        }

        /// <summary>
        /// Records match-between-runs transfers into already identified peptides. Each match is
        /// located in this file, assigned a q-value when the match FDR data applies, and skipped if
        /// its multiplet is missing, already identified or its sequence is unknown. Matches that
        /// pass the score thresholds are added as match evidence to the peptide.
        /// </summary>
        internal void ProcessMatchedPeptides(int fileIndex, IdentifiedPeptide[] identifiedPeptides,
            string[] peptideSequences, MassList[] matches, byte multiplicity, DorleRaParams mqpar)
        {
            int[] mos = null;
            double[] mqs = null;
            // The FDR file is read only when match-between-runs FDR is enabled and this file's
            // group can receive matches. Otherwise mos stays null and every q-value stays NaN.
            if (mqpar.matchBetweenRunsFdr) {
				var matchType = mqpar.GetGroupParamsForFile(fileIndex).GetMatchType();
				if (matchType == MatchType.MatchFromAndTo || matchType == MatchType.MatchTo)
				{

					// The file holds an int array of multiplet indices, then a double array that
					// is read only to move past it, then a double array of q-values aligned with
					// the first.
					var reader = FileUtils.GetBinaryReader(BasePath + Filenames.Suffix.MbrFdr);
					mos = FileUtils.ReadInt32Array(reader);
					FileUtils.ReadDoubleArray(reader);
					mqs = FileUtils.ReadDoubleArray(reader);
					reader.Close();
				}
            }
            foreach (var match in matches) {
                // A negative value means the match has no member from this file.
                int i = match.GetIndexFromFileIndex(fileIndex);
                if (i < 0) continue;
                var mIdx = match.GetMultipletIndex(i);
                double qval = double.NaN;
                if (mos != null)
                {
                    // BinarySearch needs mos in ascending order. A negative result means this
                    // multiplet has no q-value, and it keeps NaN.
                    var ind = Array.BinarySearch(mos, mIdx);
                    if (ind >= 0)
                    {
                        qval = mqs[ind];
                    }
                }
                var multiplet = PeakListLayer.GetMultiplet(mIdx);
                if (multiplet == null) continue;
                // Multiplets that already carry their own identification are not given a
                // transferred one.
                if (MultipletIsIdentified(mIdx, mqpar.HasAif)) continue;
                // BinarySearch needs peptideSequences sorted, and identifiedPeptides must follow
                // the same order, because pepInd is used to index it.
                int pepInd = Array.BinarySearch(peptideSequences, match.PeptideInfo.Sequence);
                if (pepInd < 0) continue;

                if (ValidMatchScore(match, mqpar)) {
					AddMatches(identifiedPeptides[pepInd], match.PeptideInfo.GetTrueModifications(), fileIndex, mIdx,
                        multiplet, PeakListLayer, match.PeptideInfo.ModProbabilities,
                        match.AvMass, match.AvTime, match.PeptideInfo.Score, qval);
                }
            }
        }

        /// <summary>
        /// Groups evidence by modification state. The variable modifications are reduced to counts,
        /// and that key selects, or creates on first use, the modification-specific peptide of ip
        /// that the evidence is added to. The labelId argument is passed on as the multiplet id.
        /// </summary>
        private static void AddMatches(IdentifiedPeptide ip, PeptideModificationState varMods, int fileIndex, int labelId,
            Multiplet labelCluster, PeakListLayer peakList, Dictionary<ushort, float[]> modProbabilities,
            double matchMass, double matchTime, float matchedScore, double qvalue)
        {
            var counts = varMods.ProjectToCounts();
            if (!ip.modifiedPeptides.ContainsKey(counts)) {
                var msp = new ModificationSpecificPeptide(ip.Mass, counts);
                ip.modifiedPeptides.Add(counts, msp);
            }
            AddMatches(ip.modifiedPeptides[counts], fileIndex, labelId, labelCluster, peakList, modProbabilities,
                matchMass, matchTime, varMods, matchedScore, qvalue);
        }

        /// <summary>
        /// Builds one match-evidence record from the multiplet's measured properties plus the
        /// transferred mass, time, score, modifications and q-value, and appends it to the
        /// peptide's evidence list. The calibrated retention time is derived from the multiplet's
        /// own retention time through the peak list.
        /// </summary>
        private static void AddMatches(ModificationSpecificPeptide msp, int fileIndex, int multipletId, Multiplet multiplet, PeakListLayer peakList, Dictionary<ushort, float[]> modProbabilities, double matchMass, double matchTime, PeptideModificationState varMods,
            float matchedScore, double qvalue)
        {
            var calRt = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
			var multipletMatchEvidence = new MultipletMatchEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                calRt, modProbabilities, matchMass, matchTime, varMods, matchedScore, multiplet.RetentionTime,
			    multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection, multiplet.Mass,
                multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, multiplet.Niso, multiplet.Nscans, qvalue);
            msp.Evidence.Add(multipletMatchEvidence);
        }

        /// <summary>
        /// Adds matches to unidentified peptides. The matches array lines up with a global peptide
        /// numbering that starts at startInd, while unidentifiedPeptides holds only the part that
        /// begins at peptideSplitStartInd. For example, startInd 100, peptideSplitStartInd 80 and i
        /// 5 give slot 25. Slots outside the part are skipped.
        /// </summary>
        public void ProcessMatchedPeptides(int fileIndex, UnidentifiedPeptide[] unidentifiedPeptides,
            MassList[] matches, int startInd, byte multiplicity, double timeTol,
            DorleRaParams mqpar, ReporterQuantResult rqr, GroupParams groupParams,
			int peptideSplitStartInd)
        {
            for (int i = 0; i < matches.Length; i++)
            {
                MassList match = matches[i];
                int index = match.GetIndexFromFileIndex(fileIndex);
                if (index < 0) continue;
                var multId = match.GetMultipletIndex(index);
                var multiplet = PeakListLayer.GetMultiplet(multId);
			    int splitIndex = i + startInd - peptideSplitStartInd;
				if(splitIndex < 0 || splitIndex >= unidentifiedPeptides.Length) continue;
                unidentifiedPeptides[splitIndex].AddMatches(fileIndex, multId, multiplet, RawFileLayer, PeakListLayer,
                    multiplicity, match.AvTime, timeTol, mqpar, rqr, groupParams);
            }
        }

		/// <summary>
		/// A match passes when its score reaches the minimum and its delta score reaches the
		/// minimum delta. Both thresholds come from the unmodified set when the match has no true
		/// modifications and from the modified set otherwise. The score test is strict: a score
		/// equal to the minimum passes.
		/// </summary>
		static bool ValidMatchScore(MassList match, DorleRaParams mqpar)
		{
			if (match.PeptideInfo.Score < (match.PeptideInfo.GetTrueModifications().Count == 0
				? mqpar.minScoreUnmodifiedPeptides
				: mqpar.minScoreModifiedPeptides))
			{
				return false;
			}
			return match.PeptideInfo.DeltaScore >= (match.PeptideInfo.GetTrueModifications().Count == 0
				? mqpar.minDeltaScoreUnmodifiedPeptides
				: mqpar.minDeltaScoreModifiedPeptides);
		}

        /// <summary>
        /// Finds the best-scoring hit for a multiplet among its MS/MS scans in the multiplet table
        /// and then among the second-peptide hits. Each row is ranked by its first candidate's
        /// score, and a candidate must be strictly higher to replace the current best, so ties keep
        /// the earlier hit. With no hit anywhere, it returns null, fixedMods null and scanNum -1.
        /// </summary>
        public AndromedaPeptide[] GetBestHitForMultiplet(int mid, out ushort[] fixedMods, out int scanNum)
        {
			var peakListLayer = PeakListLayer;
			var multiIdentifications = MultiIdentifications;
			var msmsIds = peakListLayer.GetMsmsIdsForMultiplet(mid);
			AndromedaPeptide[] bestPeptides = null;
			ushort[] bestFixedMods = null;
			var bestScore = double.MinValue;
			var bestScanNum = -1;
			foreach (var msmsId in msmsIds)
			{
				// Scan numbers here come from the peak list layer's table, indexed by MS/MS id.
				var sNum = peakListLayer.Ms2ScanNumbers[msmsId];
				int ind = multiIdentifications.GetIndexByScanNumber(sNum);
				if (ind < 0) continue;
				AndromedaPeptide[] peptides = multiIdentifications.GetPeptidesAt(ind);
				ushort[] fMods = multiIdentifications.FixedModifications[ind];
				var score = peptides[0].Score;
				if (score > bestScore)
				{
					bestScore = score;
					bestPeptides = peptides;
					bestFixedMods = fMods;
					bestScanNum = sNum;
				}
			}
			ushort[] spFixedMods;
			int spScanNum;
			// The second-peptide result replaces the data-dependent one only when its top score is
			// strictly higher. Its fixed modifications and scan number are then returned with it.
			AndromedaPeptide[] pepsec = MultiIdentificationsSp.GetBestPeptidesAt(mid, out spFixedMods, out spScanNum);
			if (pepsec != null)
			{
				var score = pepsec[0].Score;
				if (score > bestScore)
				{
					bestPeptides = pepsec;
					bestFixedMods = spFixedMods;
					bestScanNum = spScanNum;
				}
			}
			fixedMods = bestFixedMods;
			scanNum = bestScanNum;
			return bestPeptides;
        }

        /// <summary>
        /// Returns the AIF candidates stored for a multiplet index. An empty array is turned into
        /// null, so callers test only for null.
        /// </summary>
        public AndromedaPeptide[] GetBestAifPeptideForMultiplet(int mid)
        {
            var peptideLayers = MultiIdentificationsAif.GetPeptidesByIndex(mid);
            if (peptideLayers == null || peptideLayers.Length == 0) return null;
            return peptideLayers;
        }

        /// <summary>
        /// Pools the sequences of every table into a set, so a sequence found in several tables
        /// appears once. The second-peptide and AIF tables are added only under their flags. The
        /// result comes from a HashSet and has no defined order.
        /// </summary>
        internal string[] GetIdentifiedSequences(bool secondPeptide, bool hasAif)
        {
            var idStrings = new HashSet<string>();
            MultiIdentifications.AddSequences(idStrings);
            IsotopeIdentifications.AddSequences(idStrings);
            PeakIdentifications.AddSequences(idStrings);
			if (secondPeptide) {
				MultiIdentificationsSp.AddSequences(idStrings);	
            }
            if (hasAif) {
                MultiIdentificationsAif.AddSequences(idStrings);
                IsotopeIdentificationsAif.AddSequences(idStrings);
            }

            return ArrayUtils.ToArray(idStrings);
        }

		/// <summary>
		/// Looks up a scan in the multiplet, isotope and peak tables in that order and describes
		/// the first hit's top candidate. The return value is whether that peptide is forward, not
		/// whether the scan was found. A reverse hit also returns false but fills the outputs,
		/// while a scan with no hit gets null strings, score 0 and an empty protein array.
		/// </summary>
		internal bool IsIdentified(int scanNum, out string sequence, out string modSequence, out string modi, out double score, ProteinSet proteinSet, out string[] proteins)
		{
			var ids = MultiIdentifications;
			int ind = ids.GetIndexByScanNumber(scanNum);
			if (ind >= 0)
			{
				var pep = ids.GetPeptidesAt(ind)[0];
				sequence = pep.Sequence;
				// The true modifications give both the count string in modi and the modified
				// sequence.
				var counts = pep.Modifications.GetTrueModifications();
                modi = counts.ProjectToCounts().ToString();
				modSequence = MsUtil.GetModifiedSequence(sequence, counts);
				score = pep.Score;
				proteins = pep.GetProteinIds(proteinSet);
				return pep.IsForward(proteinSet);
			}
			ids = IsotopeIdentifications;
			ind = ids.GetIndexByScanNumber(scanNum);
			if (ind >= 0)
			{
				var pep = ids.GetPeptidesAt(ind)[0];
				sequence = pep.Sequence;
				var counts = pep.Modifications.GetTrueModifications();
                modi = counts.ProjectToCounts().ToString();
				modSequence = MsUtil.GetModifiedSequence(sequence, counts);
				score = pep.Score;
				proteins = pep.GetProteinIds(proteinSet);
				return pep.IsForward(proteinSet);
			}
			ids = PeakIdentifications;
			ind = ids.GetIndexByScanNumber(scanNum);
			if (ind >= 0)
			{
				var pep = ids.GetPeptidesAt(ind)[0];
				sequence = pep.Sequence;
				var counts = pep.Modifications.GetTrueModifications();
                modi = counts.ProjectToCounts().ToString();
				modSequence = MsUtil.GetModifiedSequence(sequence, counts);
				score = pep.Score;
				proteins = pep.GetProteinIds(proteinSet);
				return pep.IsForward(proteinSet);
			}
			sequence = null;
			modSequence = null;
			modi = null;
			score = 0;
			proteins = new string[0];
			return false;

		}

		/// <summary>
		/// Picks a sequence for a multiplet through a fallback chain. It first takes the
		/// best-scoring top candidate among the multiplet's scans in the multiplet table. Only if
		/// there is none does it take the second-peptide hit, and after that the top AIF peptide.
		/// Unlike GetBestHitForMultiplet, second-peptide scores are never compared with the first
		/// source. It returns null when all three sources are empty.
		/// </summary>
		public string GetBestSequenceForMultiplet(int index)
		{
			var peakListLayer = PeakListLayer;
			var multiIdentifications = MultiIdentifications;;
            var msmsIds = peakListLayer.GetMsmsIdsForMultiplet(index);
			string seq = null;
	        var bestScore = double.MinValue;
            foreach (var msmsId in msmsIds)
			{
				var scanNumber = peakListLayer.Ms2ScanNumbers[msmsId];
				AndromedaPeptide[] peptides = multiIdentifications.GetPeptidesByScanNumber(scanNumber);
				if (peptides != null)
				{
					string s = peptides[0].Sequence;
					var score = peptides[0].Score;
					if (score > bestScore)
					{
						bestScore = score;
						seq = s;
					}
				}
			}
			if (seq == null)
			{
				var ids = MultiIdentificationsSp;
				AndromedaPeptide[] peptides = ids.GetBestPeptidesAt(index);
				if (peptides != null)
				{
					string s = peptides[0].Sequence;
					seq = s;
				}
			}
			if (seq == null) {
				var peptide = MultiIdentificationsAif.GetTopPeptideByIndex(index);
                if (peptide != null) {
                    seq = peptide.Sequence;
                }
            }
			return seq;
		}

        /// <summary>
        /// Same priority of multiplet, isotope and peak tables as the other scan lookup, but it
        /// returns the raw modification state and the row's fixed modifications. The return value
        /// again means forward, and all outputs are null when no table has the scan.
        /// </summary>
        internal bool IsIdentified(int scanNum, out string sequence, out PeptideModificationState varMods,
            out ushort[] fixedMods, ProteinSet proteinSet)
        {
            var ids = MultiIdentifications;
            int ind = ids.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                var pep = ids.GetPeptidesAt(ind)[0];
                sequence = pep.Sequence;
                fixedMods = ids.FixedModifications[ind];
                varMods = pep.Modifications;
                return pep.IsForward(proteinSet);
            }
            ids = IsotopeIdentifications;
            ind = ids.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                var pep = ids.GetPeptidesAt(ind)[0];
                sequence = pep.Sequence;
                fixedMods = ids.FixedModifications[ind];
                varMods = pep.Modifications;
                return pep.IsForward(proteinSet);
            }
            ids = PeakIdentifications;
            ind = ids.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                var pep = ids.GetPeptidesAt(ind)[0];
                sequence = pep.Sequence;
                fixedMods = ids.FixedModifications[ind];
                varMods = pep.Modifications;
                return pep.IsForward(proteinSet);
            }
            sequence = null;
            varMods = null;
            fixedMods = null;
            return false;
        }

        /// <summary>
        /// True as soon as any MS/MS scan of the multiplet has a top candidate in the multiplet
        /// table that is forward. The ids are sorted ascending first, so scans are tried in id
        /// order, and the sorted array is returned through msmsIds. The isotope, peak,
        /// second-peptide and AIF tables are not consulted.
        /// </summary>
        internal bool IsMultipletIdentified(int silInd, out int[] msmsIds, ProteinSet proteinSet)
        {
            msmsIds = PeakListLayer.GetMsmsIdsForMultiplet(silInd);
            if (msmsIds.Length == 0) return false;
            // Order returns the permutation that sorts the ids, and SubArray applies it, giving a
            // new ascending array.
            var ord = ArrayUtils.Order(msmsIds);
            msmsIds = ArrayUtils.SubArray(msmsIds, ord);

            var ids = MultiIdentifications;
            foreach (int id in msmsIds)
            {
                // This method maps ids to scan numbers through the raw file layer, while
                // GetBestHitForMultiplet uses the peak list layer's table.
                int scanNumber = RawFileLayer.Ms2ScanNumbers[id];
                int ind = ids.GetIndexByScanNumber(scanNumber);
                if (ind >= 0)
                {
                    var pep = ids.GetPeptidesAt(ind)[0];
                    if (pep.IsForward(proteinSet)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the highest-scoring-correct flag of the first table, in multiplet, isotope and
        /// peak order, that holds the scan. A scan in none of them returns false, as does a scan
        /// whose flag is unset.
        /// </summary>
        internal bool IsIdentified(int scanNum)
        {
            var ids = MultiIdentifications;
            int ind = ids.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                return ids.IsHighestScoringCorrect(ind);
            }
            ids = IsotopeIdentifications;
            ind = ids.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                return ids.IsHighestScoringCorrect(ind);
            }
            ids = PeakIdentifications;
            ind = ids.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                return ids.IsHighestScoringCorrect(ind);
            }
            return false;
        }

        /// <summary>
        /// Top candidate of the first table, in multiplet, isotope and peak order, that holds the
        /// scan, or null. The precursor argument takes no part in the lookup.
        /// </summary>
        internal AndromedaPeptide GetSearchEnginePeptide(int msmsScanNumber, byte precursor)
        {
            Identifications ids = MultiIdentifications;
            int ind = ids.GetIndexByScanNumber(msmsScanNumber);
            if (ind >= 0)
            {
                return ids.GetPeptidesAt(ind)[0];
            }
            ids = IsotopeIdentifications;
            ind = ids.GetIndexByScanNumber(msmsScanNumber);
            if (ind >= 0)
            {
                return ids.GetPeptidesAt(ind)[0];
            }
            ids = PeakIdentifications;
            ind = ids.GetIndexByScanNumber(msmsScanNumber);
            if (ind >= 0)
            {
                return ids.GetPeptidesAt(ind)[0];
            }
            return null;
        }

        /// <summary>
        /// Returns -1 when no table holds the scan. Otherwise the label index is computed by the
        /// peptide from the label amino acids, multiplicity and label sets.
        /// </summary>
        internal int GetLabelIndex(int msmsScanNumber, byte precursor, char[] aas, byte multiplicity, string[][] labels)
        {
            var pep = GetSearchEnginePeptide(msmsScanNumber, precursor);
            if (pep == null)
            {
                return -1;
            }
            return pep.CalcLabelIndex(aas, multiplicity, labels);
        }

        /// <summary>
        /// Describes the precursor of an MS/MS scan and reports which source was used. Type 0 is a
        /// multiplet and type 1 an isotope cluster, and for both the m/z is the neutral mass
        /// divided by the charge plus the proton mass. For example, mass 1000 at charge 2 gives 500
        /// plus one proton mass. Type 2 covers a single peak or the raw parent m/z, and has charge
        /// 0.
        /// </summary>
        public void GetPrecursorInfo(out byte charge, out double mz, out byte precursorType, int scannumber)
        {
            int[] multAndSilacInfo = PeakListLayer.GetMultipletInfoForMsmsScanNumber(scannumber);
            if (multAndSilacInfo != null)
            {
                int mIdx = multAndSilacInfo[0];
                charge = (byte)PeakListLayer.GetMultipletCharge(mIdx);
                double mass = PeakListLayer.GetMultiplet(mIdx).Mass;
                mz = mass / charge + BaseLib.Mol.Molecule.massProton;
                precursorType = 0;
            }
            else
            {
                int isoIndex = PeakListLayer.GetIsotopeIndexForMsmsScanNumber(scannumber);
                IsotopeCluster isoCluster = null;
                if (isoIndex != -1)
                {
                    isoCluster = PeakListLayer.GetIsotopeCluster(isoIndex);
                }
                // Both the index and the cluster object must be present. A null cluster falls
                // through to the peak and raw fallbacks.
                if (isoIndex != -1 && isoCluster != null)
                {
                    charge = (byte)isoCluster.Charge;
                    // The mass is estimated from the single cluster starting at its isotope
                    // pattern start, not read from a stored value.
                    double mass = PeakListLayer.GetMassEstimate(new[] { isoIndex }, new[] { isoCluster.IsotopePatternStart }, new double[1]);
                    mz = mass / charge + BaseLib.Mol.Molecule.massProton;
                    precursorType = 1;
                }
                else
                {
                    int ind = PeakListLayer.GetPeakIndexForMsmsScanNumber(scannumber);
                    if (ind != -1)
                    {
                        mz = PeakListLayer.GetMz(ind, double.NaN);
                    }
                    else
                    {
                        // With no peak either, the parent m/z is read from the raw MS/MS scan. A
                        // missing scan, a NaN or any value below 1 ends up as 1.0, so the reported
                        // m/z is always a number of at least 1.
                        int ms2ind = RawFileLayer.GetMs2IndexFromScanNumber(scannumber);
                        mz = ms2ind >= 0 ? RawFileLayer.GetMs2ParentMz(ms2ind) : 0;
                        if (double.IsNaN(mz) || mz < 1)
                        {
                            mz = ms2ind >= 0 ? RawFileLayer.GetMs2ParentMz(ms2ind) : 0;
                            if (double.IsNaN(mz) || mz < 1)
                            {
                                mz = 1.0;
                            }
                        }
                    }
                    charge = 0;
                    precursorType = 2;
                }
            }
        }

        /// <summary>
        /// A multiplet counts as identified when any of its MS/MS scans passes IsIdentified,
        /// meaning its table row has the highest-scoring-correct flag. Failing that, a
        /// second-peptide entry for the multiplet counts, and when hasAif is set, membership in the
        /// AIF multiplet table counts. The checks stop at the first success.
        /// </summary>
        internal bool MultipletIsIdentified(int ind, bool hasAif)
        {
            int[] msmsIds = PeakListLayer.GetMsmsIdsForMultiplet(ind);
            foreach (int id in msmsIds)
            {
                // Scan numbers here come from the raw file layer's MS/MS index mapping.
                int msmsScanNumber = RawFileLayer.GetScanNumberFromMs2Index(id);
                if (IsIdentified(msmsScanNumber))
                {
                    return true;
                }
            }
			if (MultipletIsSecpepIdentified(ind)) return true;
			if (hasAif) return MultiIdentificationsAif.Contains(ind);
            return false;
        }

		private bool MultipletIsSecpepIdentified(int ind)
		{
			return MultiIdentificationsSp.ContainsIndex(ind);
		}

        public float[] Ms1Rt { get { return RawFileLayer.Ms1Rt; } }

        internal float[] Ms2Rt { get { return RawFileLayer.Ms2Rt; } }

        /// <summary>
        /// Tests only whether the library-match file exists at BasePath plus its suffix. It does
        /// not read the file or use the LibraryMatchData object.
        /// </summary>
        public bool HasLibraryMatch { get { return File.Exists(BasePath + Filenames.Suffix.LibMatch); } }

        /// <summary>
        /// Routes a scan lookup to the table of the given query type. Any other type returns null
        /// without a lookup, and a scan missing from the chosen table yields that table's own
        /// result.
        /// </summary>
        public AndromedaPeptide[] GetPeptidesByScanNumber(QueryType type, int scanNumber) {
            switch (type) {
                case QueryType.Multiplet:
                    return MultiIdentifications.GetPeptidesByScanNumber(scanNumber);
                case QueryType.Isotope:
                    return IsotopeIdentifications.GetPeptidesByScanNumber(scanNumber);
                case QueryType.Peak:
                    return PeakIdentifications.GetPeptidesByScanNumber(scanNumber);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Disposes each store that is not null and then sets it to null, so a second call finds
        /// only nulls and disposes nothing again. Results is cleared as soon as it is disposed. Run
        /// and the peak list layer are left in place.
        /// </summary>
        public void Dispose()
        {
            if(MsmsData != null) {
                MsmsData.Dispose();
            }
            if(MsmsDataAif != null) {
                MsmsDataAif.Dispose();
            }
            if (MultiIdentifications != null)
            {
                MultiIdentifications.Dispose();
            }
            if (IsotopeIdentifications != null)
            {
                IsotopeIdentifications.Dispose();
            }
            if (PeakIdentifications != null)
            {
                PeakIdentifications.Dispose();
            }
            if (ReQuantResult != null)
            {
                ReQuantResult.Dispose();
            }
            if (MultiDpi != null)
            {
                MultiDpi.Dispose();
            }
            if (IsoDpi != null)
            {
                IsoDpi.Dispose();
            }
            if (DenovoIdentifications != null)
            {
                DenovoIdentifications.Dispose();
            }
            if (MassDiffIdentifications != null)
            {
                MassDiffIdentifications.Dispose();
            }
            if(Results != null) {
                Results.Dispose();
                Results = null;
            }
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MsmsData = null;
            MsmsDataAif = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
            MassDiffIdentifications = null;
        }

        /// <summary>
        /// Like Dispose, but the three data-dependent tables get DeepDispose and the peak list
        /// layer of this polarity is disposed as well. That layer is obtained from Run.PeakList, so
        /// other users of the same layer reach a disposed object afterwards. The stores are set to
        /// null in the same way.
        /// </summary>
        internal void DeepDispose() {
            if(MsmsData != null) {
                MsmsData.Dispose();
            }
            if(MsmsDataAif != null) {
                MsmsDataAif.Dispose();
            }
            if(MultiIdentifications != null) {
                MultiIdentifications.DeepDispose();
            }
            if(IsotopeIdentifications != null) {
                IsotopeIdentifications.DeepDispose();
            }
            if(PeakIdentifications != null) {
                PeakIdentifications.DeepDispose();
            }
            if(ReQuantResult != null) {
                ReQuantResult.Dispose();
            }
            if(MultiDpi != null) {
                MultiDpi.Dispose();
            }
            if(IsoDpi != null) {
                IsoDpi.Dispose();
            }
            if(DenovoIdentifications != null) {
                DenovoIdentifications.Dispose();
            }
            if(MassDiffIdentifications != null) {
                MassDiffIdentifications.Dispose();
            }
            if(Results != null) {
                Results.Dispose();
                Results = null;
            }
            // PeakListLayer is fetched from Run here, and this check covers a null layer returned
            // by Run.PeakList.GetLayer.
            if(PeakListLayer != null) {
                PeakListLayer.Dispose();
            }
            
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MsmsData = null;
            MsmsDataAif = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
            MassDiffIdentifications = null;
        }
    }
}
