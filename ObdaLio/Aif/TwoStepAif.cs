/*
 * Identifies peptides from all-ion fragmentation data in two passes over the same peak list.
 * TwoStep builds the search settings, modification tables, caches and parent-index arrays once and
 * hands them to both passes. The first pass scores every MS1 multiplet without thresholds,
 * greedily accepts the best candidates and keeps the forward sequences. CalcInfo then re-extracts
 * those spectra, keeps only peaks that match theoretical fragments and gathers statistics from
 * which FDR thresholds are computed. The second pass repeats scoring and selection with those
 * thresholds and writes accepted spectra to text and binary files.
 */
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Filenames;
using MsLib.Fragment;
using System;
using System.Collections.Generic;
using MsLib.Raw;
using MsLib.Util;
using MsLib.Annot;
using MsLib.Search;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using BaseLib.Data;
using MsLib.Instrument;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Search;
using Utils = MsLib.Search.Utils;

namespace ObdaLio.Aif
{
	public static class TwoStepAif
	{
		/// <summary>
		/// Runs the whole two-pass search for one raw file; mqpar supplies both correlation
		/// thresholds, the minimum mass, the MS/MS tolerance and the FDR level. The order is fixed:
		/// identifications come before CalcInfo, CalcInfo's statistics feed CalculateThresholds,
		/// and the final Process needs its result.
		/// </summary>
		public static void TwoStep(RawFileLayer rawFile, RunLayer run, int scanOffset, bool singlet, bool useDeltaScore,
            PeakListLayer pl,
			GroupParams param,
            DorleRaParams mqpar)
		{
			double fdrThresh = mqpar.aifThresholdFdr;

			AndromedaParams sp = param.GetAifSearchEngineParams(false, mqpar);
			// Sets the fragment tolerance (in ppm) and the top-x value on the search parameters
			// before GetData receives them, so peptide data and both passes use the AIF settings.
			sp.SetForAllIonFragmentation(mqpar.aifMsmsTol, "ppm", mqpar.aifTopx);
			string dataPath = mqpar.GetSearchFolder();
			PeptideListController peptideListController = new PeptideListController(dataPath);
			// Loads the protein, peptide and modified-peptide sets from the search folder; the
			// same three sets are passed to both passes.
			peptideListController.GetData(out ProteinSet proteinSet, out PeptideSet peptideSet,
				out ModifiedPeptideSet modifiedPeptideSet, sp, 1, dataPath, MsLib.Search.Utils.BuildType.externalCalculations);

			Modification[][] lMods = sp.GetLabelModifications2();
			// The dependent-modification flags stay false and their arrays null in this method,
			// and are passed on like that to every scoring call.
			bool hasDependentMods = false;
		    Modification[][][] dependentMods = null;

			bool hasAllDependentMods = false;
			Modification[][][] allDependentMods = null;

			Dictionary<char, double>[] lmodShifts = sp.GetLmodShifts(lMods);
			
			Modification[] vmods0 = Tables.FromStrings(sp.VariableModifications);
			// vmods becomes the base variable modifications followed by the additional ones, and
			// stays null when there are none; it is passed on as allVmods while vmods0 goes to
			// scoring as the base list.
			bool hasAddVmods = sp.HasAdditionalVariableModifications;
			Modification[] vmods = null;
			if (hasAddVmods)
			{
				vmods = ArrayUtils.Concat(vmods0, Tables.FromStrings(sp.AdditionalVariableModifications));
			}

            Modification[] fmods0 = Tables.FromStrings(sp.FixedModifications);
            Dictionary<char, ushort> fmods = Modification.ToDictionary(fmods0);
            // ushort.MaxValue marks that no terminal fixed modification was found. Each
            // non-internal fixed modification that is N-terminal sets ntermMod and every other one
            // sets ctermMod, so with several of one kind the last in the list wins.
            ushort ctermMod = ushort.MaxValue;
            ushort ntermMod = ushort.MaxValue;
            foreach (Modification fmod in fmods0.Where(fx => !fx.IsInternal))
            {
                if (fmod.IsNterminal) ntermMod = fmod.Index;
                else ctermMod = fmod.Index;
            }

            var aa = AminoAcids.GetSingleLetters(param.GetAllAas());

            // Both caches are created once and handed to every scoring call in both passes, each
            // bounded by its MaxEntries size.
            var peptideCache = new Cache<long, Peptide> {MaxEntries = AndromedaAnalysis.peptideCacheSize};
			var massListCache = new Cache<MassListKey, MassListValue> {MaxEntries = AndromedaAnalysis.massListCacheSize};

            var ms1Rts = run.Ms1Rt;
            // Maps MS2 scan indices to MS1 scan indices, computed with scanOffset; every parent
            // lookup below uses it.
            var ms2IndToMs1Ind = rawFile.GetMs2IndToMs1Ind(scanOffset);
			 
			// Two views of the same peak list, a full-scan one and an AIF one; the parent lookups
			// and every multiplet build take both.
			IPeakListLayer peakList = new PeakListFullScan(pl);
			IPeakListLayer peakListFrag = new PeakListAif(pl);

			// Parent multiplets, isotope clusters and peaks are matched with the instrument's
			// default peptide centroid tolerance, in ppm or not as the instrument says; all three
			// arrays are reused unchanged by both passes.
			var parentMultiplets = pl.GetParentMultiplets(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides),
				param.msInstrument.CentroidMatchTolInPpmDefault);
			var parentIsotopeClusters = pl.GetParentIsotopeClusters(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides),
				param.msInstrument.CentroidMatchTolInPpmDefault);
			var parentPeaks = pl.GetParentPeaks(ms2IndToMs1Ind, 0.55, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides),
				param.msInstrument.CentroidMatchTolInPpmDefault);
			// One retention-time minimum and maximum per AIF isotope cluster, filled by
			// CalcIsoFullRtMinMax for every index before any multiplet is built.
			var isoAifRtMin = new float[pl.IsotopeClusterCountAif];
			var isoAifRtMax = new float[pl.IsotopeClusterCountAif];
			for (var isoInd = 0; isoInd < pl.IsotopeClusterCountAif; isoInd++)
			    pl.CalcIsoFullRtMinMax(isoInd, out isoAifRtMin[isoInd], out isoAifRtMax[isoInd]);

            Enzyme[] enzymes = Tables.ToEnzymes(sp.Enzymes);
            EnzymeMode enzymeMode = sp.EnzymeModeEnum;

            // fixed modifications for which we need extra masses in case they are in conflict with equal variable modifications
            var fixedMasses0 = MolUtil.GetConflictingModMasses(sp.FixedModifications);
            var fixedMassesAas0 = fixedMasses0.Keys.ToArray();
            // Sorting the keys makes fixedMasses a parallel array: with conflicting residues 'M'
            // and 'C' the keys become ['C','M'] and fixedMasses[0] holds the mass for 'C'.
            Array.Sort(fixedMassesAas0);
            var fixedMasses = new double[fixedMassesAas0.Length];
            for (var ii = 0; ii < fixedMasses.Length; ii++) fixedMasses[ii] = fixedMasses0[fixedMassesAas0[ii]];
            MolUtil.GetTerminalModifications(sp.FixedModifications, out var fixedNtermMod, out Modification fixedCtermMod);

            // First pass, run at aifCorrelationFirstPass with no thresholds; it returns the
            // forward identifications stored under their multiplet index.
            AifSequenceInfo sequenceInfo = CollectIdentifications(aa, sp, proteinSet, peptideSet, modifiedPeptideSet,
				mqpar.aifCorrelationFirstPass, mqpar.aifMinMass, singlet, useDeltaScore, pl, mqpar,
				lMods, hasDependentMods, dependentMods, vmods0, fmods, sp, ntermMod, ctermMod, lmodShifts,
                peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind,
				isoAifRtMin, isoAifRtMax, ms1Rts, peptideCache, massListCache, enzymes, enzymeMode,
				hasAddVmods, vmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
            // Rebuilds each identified multiplet at the final aifCorrelation and collects fragment
            // statistics and RT data; CalculateThresholds then derives the thresholds at
            // fdrThresh.
            AifInfo aifInfo = CalcInfo(sequenceInfo, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind,
                mqpar.aifCorrelation, isoAifRtMin, isoAifRtMax, mqpar.aifMinMass, ms1Rts, aa, mqpar, fmods, sp, fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);

			AifThresholds thres = aifInfo.CalculateThresholds(fdrThresh);

			// Second pass: builds and rescores all multiplets with the thresholds and their RT
			// prediction data, then writes the results.
			Process(aa, sp, proteinSet, peptideSet, modifiedPeptideSet, mqpar.aifCorrelation, run, mqpar.aifMinMass, singlet, useDeltaScore, pl,
				mqpar, thres, lMods, hasDependentMods, dependentMods, vmods0, fmods, sp, ntermMod, ctermMod, lmodShifts,
				peakList, peakListFrag,
				parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, isoAifRtMin, isoAifRtMax, ms1Rts, peptideCache, massListCache,
               enzymes, enzymeMode, hasAddVmods, vmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
		}

		/// <summary>
		/// For every multiplet that received a sequence in the first pass, rebuilds its MS1
		/// multiplet at corrThresh with MS2 dictionaries separate from the first pass. It records
		/// sequence, modifications and retention time for RT prediction, and adds to aifInfo only
		/// the spectrum peaks that match a theoretical fragment.
		/// </summary>
		private static AifInfo CalcInfo(AifSequenceInfo seqinfo, bool singlet, PeakListLayer pl, IPeakListLayer peakList,
            IPeakListLayer peakListFrag, int[] parentMultiplets,
            int[] parentIsotopeClusters, int[] parentPeaks, int[] ms2IndToMs1Ind, double corrThresh, float[] isoAifRtMin,
            float[] isoAifRtMax, double minMz, float[] ms1Rts, char[] aa, DorleRaParams ap, IDictionary<char, ushort> fmods, AndromedaParams sp,
			double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
		{
            var ms2Sils = new Dictionary<int, AifMs2Multi>();
            var ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            var ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
			var aifInfo = new AifInfo();

            var rtPredictDataCollector = new RtPredictDataCollector(sp.VariableModifications);

			// i is used as the multiplet index, because CollectInfo stores each identification
			// under ms1Sil.Index; entries with a null sequence are skipped.
			for (int i = 0; i < seqinfo.Count; i++)
			{
				string seq = seqinfo.Sequences[i];
				if (seq == null) continue;
				var varMods = seqinfo.Mods[i];

				AifMs1Multi ms1Sil = IterativeAif.GetMs1Sil(
					i, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks,
                    ms2IndToMs1Ind, corrThresh, isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, null, ms1Rts);

                // Collects sequence, modifications and the multiplet's retention time; after the
                // loop AddRtPrediction passes all of it to aifInfo.
                rtPredictDataCollector.Add(seq, varMods, ms1Sil.RetentionTime);

                AifSpectrum aifSpec = ms1Sil.GetSpectrum(aa, ap, singlet);
				// indMatch lists, in increasing order, the positions in aifSpec.Masses whose
				// nearest theoretical fragment is within tolerance; Extract keeps only those
				// peaks, so unmatched peaks never enter the statistics.
				var indMatch = GetMatches(fmods, seq, sp, varMods, ms1Sil.Charge, ap, aifSpec.Masses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);

				aifSpec = aifSpec.Extract(indMatch);
				// Kept fragment intensities, correlations and fragment lengths are added together
				// with the intensity of the MS1 multiplet.
				aifInfo.Add(aifSpec.Intensities, aifSpec.Corrs, aifSpec.FragmentLengths, ms1Sil.Intensity);

			}

            aifInfo.AddRtPrediction(rtPredictDataCollector);

			return aifInfo;
		}

        /// <summary>
        /// Returns the indices of spectrum peaks that have a theoretical fragment mass within
        /// aifMsmsTol ppm. A peak whose closest query mass lies outside tolerance is left out. For
        /// example, with a 20 ppm tolerance, a peak at 500.000 and a fragment at 500.005 (10 ppm
        /// apart) is kept.
        /// </summary>
        private static int[] GetMatches(IDictionary<char, ushort> fmods, string sequence,
            AndromedaParams sp, PeptideModificationState varMods, int charge, DorleRaParams ap, IList<double> specMasses,
			double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            FragmentationType frag = FragmentationType.FromName(sp.FragType);
            Tolerance tol = new Tolerance(ap.aifMsmsTol, Unit.Ppm);
            PeakAnnotation[] annot;
            int[] matchIndices;
            // Starts from the fixed modifications placed on the sequence; varMods are passed
            // separately to the query-mass calculation.
            var mods = PeptideModificationState.FillFixedModifications(sequence, fmods);
            double[] queryMasses = frag.GetQueryMasses(sequence, mods, varMods, charge, out annot, out matchIndices, true, true, true, true, true, true, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Sorted ascending before the nearest-mass lookup; annot and matchIndices are not
            // reordered with it and are not read here.
            Array.Sort(queryMasses);
            var indMatch = new List<int>();
            for (int i = 0; i < specMasses.Count; i++)
            {
                // Only the single closest theoretical mass is tested, so a peak is listed at most
                // once however many fragments lie near it.
                int j = ArrayUtils.ClosestIndex(queryMasses, specMasses[i]);
                if (!tol.Matches(specMasses[i], queryMasses[j]))
                    continue;
                indMatch.Add(i);
            }
            return indMatch.ToArray();
        }

        /// <summary>
        /// Builds an MS1 multiplet for every multiplet index with no thresholds and scores each
        /// with the first-pass flag set and no RT prediction data. CollectInfo then picks
        /// identifications greedily. ms2Sils, ms2Isos and ms2Peaks are handed to every build, and
        /// CollectInfo later withdraws from them the components that an accepted multiplet holds.
        /// </summary>
        private static AifSequenceInfo CollectIdentifications(char[] aa0, AndromedaParams sp0, ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, double corrThresh, double minMz, bool singlet,
            bool useDeltaScore, PeakListLayer pl, DorleRaParams ap,
            Modification[][] lMods,
            bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, AndromedaParams sp2, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
            IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets,
                        int[] parentIsotopeClusters, int[] parentPeaks, int[] ms2IndToMs1Ind, float[] isoAifRtMin,
                        float[] isoAifRtMax, float[] ms1Rts, Cache<long, Peptide> peptideCache,
                        Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode,
                        bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
                        double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var ms1Sils = new Dictionary<int, AifMs1Multi>();
            var ms2Sils = new Dictionary<int, AifMs2Multi>();
            var ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            var ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                AifMs1Multi ms1Sil = IterativeAif.GetMs1Sil(
                    i, singlet, pl, peakList, peakListFrag,
                    parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, corrThresh,
                    isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, null, ms1Rts);
                ms1Sil.CalcScore(
                    proteinSet, peptideSet, modifiedPeptideSet, aa0, ap, singlet, sp2, lMods,
                    hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, enzymes, enzymeMode,
                    true, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, null,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                // Keyed by multiplet index i, which matches the positions of CollectInfo's
                // inactive array.
                ms1Sils.Add(i, ms1Sil);
            }
            return CollectInfo(proteinSet, peptideSet, modifiedPeptideSet, singlet, aa0, ap, sp0, sp2, lMods,
                 hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, useDeltaScore,
                ms1Sils, ms2Sils, ms2Isos, ms2Peaks,
                enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods);
        }

        /// <summary>
        /// Greedy selection. Each round takes the best still-active multiplet and lets Remove trim
        /// its candidates, recording it if any remain. It then withdraws the multiplet and its MS2
        /// components from the shared dictionaries and rescores the multiplets Remove listed in
        /// indReval. Only forward hits are stored; reverse hits only count toward the stop rule.
        /// </summary>
        private static AifSequenceInfo CollectInfo(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet, bool singlet, char[] aa, DorleRaParams ap,
            AndromedaParams sp, AndromedaParams sp2, Modification[][] lMods,
            bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            bool useDeltaScore, IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils,
            IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks,
            Enzyme[] enzymes, EnzymeMode enzymeMode,
            bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods)
        {
            // Fixed-modification conflict masses are rebuilt here from sp, in the same sorted
            // parallel layout as in TwoStep.
            var fixedMasses0 = MolUtil.GetConflictingModMasses(sp.FixedModifications);
            var fixedMassesAas0 = fixedMasses0.Keys.ToArray();
            Array.Sort(fixedMassesAas0);
            var fixedMasses = new double[fixedMassesAas0.Length];
            for (var ii = 0; ii < fixedMasses.Length; ii++) fixedMasses[ii] = fixedMasses0[fixedMassesAas0[ii]];
            MolUtil.GetTerminalModifications(sp.FixedModifications, out var fixedNtermMod, out Modification fixedCtermMod);

            // Sized by the multiplet count so that each identification can be stored under its
            // multiplet index.
            AifSequenceInfo sequenceInfo = new AifSequenceInfo(ms1Sils.Count);
            var inactive = new bool[ms1Sils.Count];
            var nNormal = 0; var nReverse = 0;
            // Runs once per multiplet present at the start even though ms1Sils shrinks; inactive
            // keeps a multiplet from being chosen twice.
            for (var i = 0; i < inactive.Length; i++)
            {
                int ind = IterativeAif.GetBestInd2(ms1Sils, inactive, useDeltaScore);
                inactive[ind] = true;
                AifMs1Multi ms1Sil = ms1Sils[ind];
                HashSet<int> indReval = new HashSet<int>();
                if (ms1Sil.Count > 0)
                {
                    ms1Sil.Remove(indReval, peptideSet, aa, ap, singlet,
                        sp, lMods,
                        hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enzymes, enzymeMode,
                        hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
                    // Remove may drop every candidate, in which case nothing is counted or stored.
                    if (ms1Sil.Count > 0)
                    {
                        if (ms1Sil.IsReverse) { nReverse++; } else { nNormal++; }
                        // Stops once reverse hits exceed 1% of forward hits: after 150 forward and
                        // 2 reverse, 200 > 150 ends the loop. A reverse hit before any forward hit
                        // ends it at once, since 100 > 0.
                        if (nReverse*100 > nNormal) break;
                        if (!ms1Sil.IsReverse) sequenceInfo.Add(ms1Sil.Index, ms1Sil.Sequence, ms1Sil.Modifications); //use for estimation
                    }
                }
                // Withdraws the chosen multiplet and, by their Index, every MS2 multiplet, isotope
                // cluster and peak in its Ms2Sil, Ms2Iso and Ms2Peak keys from the shared
                // dictionaries.
                ms1Sils.Remove(ms1Sil.Index);
                foreach (AifMs2Multi key in ms1Sil.Ms2Sil.Keys)
                    ms2Sils.Remove(key.Index);
                foreach (AifMs2IsoPeak key in ms1Sil.Ms2Iso.Keys)
                    ms2Isos.Remove(key.Index);
                foreach (AifMs2IsoPeak key in ms1Sil.Ms2Peak.Keys)
                    ms2Peaks.Remove(key.Index);
                // Disposed only after its keys have been read; it is not used again.
                ms1Sil.Dispose();

                // Only multiplets that Remove listed in indReval are rescored, with the same
                // first-pass settings as the initial scoring.
                foreach (int indRev in indReval)
                {
                    ms1Sils[indRev].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, singlet, sp2, lMods,
                        hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enzymes, enzymeMode,
                        true, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, null,
                        fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
                }
            }
            return sequenceInfo;
        }

        /// <summary>
        /// Builds and scores every multiplet with thresholds and RT prediction data, with the
        /// first-pass flag cleared. The inner Process runs the greedy selection and writes accepted
        /// spectra. Afterwards the parent assignments are saved, the binary data is registered on
        /// the run, the search parameters are written and the text output is sorted by mass.
        /// </summary>
        private static void Process(char[] aa0, AndromedaParams sp0, ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet,
			double corrThresh, RunLayer run, double minMz, bool singlet, bool useDeltaScore, PeakListLayer pl, DorleRaParams ap, AifThresholds thres,
			Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, AndromedaParams sp2, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
			IPeakListLayer peakList, IPeakListLayer peakListFrag,
			int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks, int[] ms2IndToMs1Ind, float[] isoAifRtMin,
            float[] isoAifRtMax, float[] ms1Rts, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            Enzyme[] enzymes, EnzymeMode enzymeMode,
			bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
			double[] fixedMasses, char[] fixedMassesAas0, Modification fixedNtermMod, Modification fixedCtermMod)
		{
			// All output paths come from the peak list's base path plus fixed suffixes for the
			// text spectra, the parameters, the binary spectra and its index.
			string file = pl.basePath + Suffix.FullApl;
			string apar = pl.basePath + Suffix.FullApar;
			string aplbin = pl.basePath + Suffix.FullAplBin;
			string aplind = pl.basePath + Suffix.FullAplInd;

			StreamWriter writer = new StreamWriter(file);
			var writerBinary = FileUtils.GetBinaryWriter(aplbin);
			// One file pointer per multiplet; the array is handed to ms1Sil.Process and then to
			// MsmsDataAif along with the binary and index paths.
			var filePointers = new long[pl.MultipletCount];

			// One slot per AIF peak, preset to -1 wherever no accepted multiplet assigns a value;
			// ms1Sil.Process receives it, and WriteAifParent saves it afterwards.
			var aifParentMultipletInds = new int[pl.PeakCountAif];
			for (int i = 0; i < aifParentMultipletInds.Length; i++)
				aifParentMultipletInds[i] = -1;

			var ms1Sils = new Dictionary<int, AifMs1Multi>();
			var ms2Sils = new Dictionary<int, AifMs2Multi>();
			var ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
			var ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
			for (int i = 0; i < pl.MultipletCount; i++)
			{
				AifMs1Multi ms1Sil = IterativeAif.GetMs1Sil(
					i, singlet, pl, peakList, peakListFrag,
					parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, corrThresh,
					isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, thres, ms1Rts);
				ms1Sil.CalcScore(
					proteinSet, peptideSet, modifiedPeptideSet, aa0, ap, singlet, sp2, lMods,
                    hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, enzymes, enzymeMode,
                    false, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, thres.rtPredictData,
				    fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
				ms1Sils.Add(i, ms1Sil);
			}
			Process(proteinSet, peptideSet, modifiedPeptideSet, pl, aifParentMultipletInds, singlet, run, writer, writerBinary, filePointers, aa0, ap, sp0, sp2,
				lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                useDeltaScore, ms1Sils, ms2Sils, ms2Isos, ms2Peaks,
				hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, thres,fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
			// Both writers are closed before MsmsDataAif is created over the binary file, so their
			// buffered data is flushed to disk first.
			writerBinary.Close();
			writer.Close();
			pl.AifParentMultipletInds = aifParentMultipletInds;
			pl.WriteAifParent();
            run.MsmsDataAif = new MsmsDataAif(aplbin, aplind, filePointers);
			sp0.Write(apar);

			// Sorts into a temporary file and then replaces the original; the delete comes first
			// because File.Move throws when the destination exists.
			AplParser.SortByMass(file, file + "_");
			File.Delete(file);
			File.Move(file + "_", file);
		}

		/// <summary>
		/// Same greedy loop as CollectInfo, but with no stop rule and no forward/reverse filter.
		/// Every multiplet that keeps candidates after Remove is written through ms1Sil.Process
		/// under its index ind. Rescoring after each withdrawal uses the thresholds' RT prediction
		/// data.
		/// </summary>
		private static void Process(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet, PeakListLayer pl,
			int[] aifParentMultipletInds, bool singlet, RunLayer run, TextWriter writer, BinaryWriter writerBinary, long[] filePointers, char[] aa, DorleRaParams ap,
			AndromedaParams sp, AndromedaParams sp2, Modification[][] lMods,
            bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
            Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            bool useDeltaScore, IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils,
			IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks,
			bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods, AifThresholds thres,
			double[] fixedMasses, char[] fixedMassesAas0, Modification fixedNtermMod, Modification fixedCtermMod)
		{
			var enz = Tables.ToEnzymes(sp.Enzymes);
			var enzMode = sp.EnzymeModeEnum;

			var inactive = new bool[ms1Sils.Count];
			for (int i = 0; i < inactive.Length; i++)
			{
				int ind = IterativeAif.GetBestInd2(ms1Sils, inactive, useDeltaScore);
				inactive[ind] = true;
				AifMs1Multi ms1Sil = ms1Sils[ind];

				HashSet<int> indReval = new HashSet<int>();
				if (ms1Sil.Count > 0)
				{
					ms1Sil.Remove(indReval, peptideSet, aa, ap, singlet,
						sp, lMods,
                        hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enz, enzMode,
						hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
					    fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
					if (ms1Sil.Count > 0)
					{
						// Receives the writers, the file pointers and the parent array; it is
						// called only after Remove, so only the remaining candidates reach it.
						ms1Sil.Process(aa, pl, ind, aifParentMultipletInds, singlet, ap, run, writer, writerBinary, filePointers, useDeltaScore);
					}
				}
				ms1Sils.Remove(ms1Sil.Index);
				foreach (AifMs2Multi key in ms1Sil.Ms2Sil.Keys)
					ms2Sils.Remove(key.Index);
				foreach (AifMs2IsoPeak key in ms1Sil.Ms2Iso.Keys)
					ms2Isos.Remove(key.Index);
				foreach (AifMs2IsoPeak key in ms1Sil.Ms2Peak.Keys)
					ms2Peaks.Remove(key.Index);
				ms1Sil.Dispose();
				foreach (int indRev in indReval)
				{
					ms1Sils[indRev].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, singlet, sp2, lMods,
                        hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enz, enzMode,
						false, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, thres.rtPredictData,
					    fixedMasses, fixedMassesAas0, fixedNtermMod, fixedCtermMod);
				}
			}
		}
	}
}
