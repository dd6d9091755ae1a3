/*
 * Identifies peptides from all-ion-fragmentation (AIF) data, where every MS1 precursor multiplet
 * is linked to the MS2 multiplets, isotope clusters and single peaks whose elution profiles
 * correlate with its own. Precursors are scored, then handled greedily, best score first. Each one
 * taken has its spectrum written and its fragments withdrawn from dictionaries that all precursors
 * share. The precursors that shared those fragments are then rescored. The spectra go to a text
 * file, later re-sorted by mass, plus a binary index whose offsets per multiplet are stored on the
 * run. Two further classes build count-per-residue feature vectors for regression-based retention
 * time prediction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using MsLib;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using BaseLib.Data;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Data;
using ObdaLio.Search;
using ObdaLio.Basic;
using ObdaLio.Features;
using System.IO;
using Utils;
using Utils.Num.OldRegression;
using MolTables = BaseLib.Mol.Tables;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Aif
{
    public static class IterativeAif
    {
      /// <summary>
      /// Uses the two-step AIF path when the second pass is enabled, otherwise the greedy iterative
      /// path; in both, a multiplicity of 1 switches to unlabeled singlet handling.
      /// </summary>
      public static void ProcessAifMsmsIterative(RunLayer run, bool useDeltaScore, GroupParams param, DorleRaParams mqpar)
      {
        if (mqpar.aifSecondPass)
        {
          TwoStepAif.TwoStep(run.RawFileLayer, run, 0, param.multiplicity == 1, useDeltaScore, run.PeakListLayer, param, mqpar);
        }
        else
        {
          ProcessAifMsmsIterativeImpl(run.RawFileLayer, mqpar.aifCorrelation, mqpar.aifTopx, run, 0, mqpar.aifMinMass,
                                      mqpar.aifMsmsTol, param.multiplicity, useDeltaScore, run.PeakListLayer, param, mqpar);
        }
      }

      /// <summary>
      /// Structure of the iterative MS/MS identification:
      /// 1. For every MS1 multiplet, collect the MS2 multiplets, isotope clusters and peaks whose
      ///    elution profiles correlate with it, and score it
      /// 
      /// 2. Repeatedly take the best scoring MS1 feature, write its spectrum,
      ///    remove its MS2 features from the shared collections and rescore the affected MS1 features
      /// </summary>
      static void ProcessAifMsmsIterativeImpl(RawFileLayer rawFile, double corrThresh, int topx, RunLayer run,
                                              int scanOffset, double minMz, double msmsTol, byte multiplicity,
                                              bool useDeltaScore, PeakListLayer pl,
                                              GroupParams param, DorleRaParams mqpar)
      {
        // sp and sp2 are built from the same call and settings: sp is used when features are
        // pruned and written and is saved as the parameter file, while sp2 is used only for
        // scoring.
        AndromedaParams sp = param.GetAifSearchEngineParams(false, mqpar);
        sp.SetForAllIonFragmentation(msmsTol, "ppm", topx);

        AndromedaParams sp2 = param.GetAifSearchEngineParams(false, mqpar);
        sp2.SetForAllIonFragmentation(msmsTol, "ppm", topx);
        var recalibInPpm = param.recalibrationInPpm;

        string search = mqpar.GetSearchFolder();
        PeptideListController plc = new PeptideListController(search);
        ProteinSet proteinSet;
        PeptideSet peptideSet;
        ModifiedPeptideSet modPeptideSet;
        plc.GetData(out proteinSet, out peptideSet, out modPeptideSet, sp, 1, search, BuildType.externalCalculations);
        Modification[][] lMods = sp.GetLabelModifications2();
        
        char[] aa = AminoAcids.GetSingleLetters(param.GetAllAas());


        var peptideCache = new Cache<long, MsLib.Data.Peptide.Peptide>() { MaxEntries = AndromedaAnalysis.peptideCacheSize };
        var massListCache = new Cache<MassListKey, MassListValue>() { MaxEntries = AndromedaAnalysis.massListCacheSize };

        var ms1Rts = run.Ms1Rt;
        int[] ms2IndToMs1Ind = rawFile.GetMs2IndToMs1Ind(scanOffset);

        bool hasDependentMods = false;
        Modification[][][] dependentMods = null;
        
        bool hasAddVmods = false;
        Modification[][][] allDependentMods = null;
        
        // The dependent-modification flags above stay false and their arrays null, so scoring runs
        // without dependent modifications.
        var lmodShifts = sp.GetLmodShifts(lMods);
        var vmods = MolTables.FromStrings(sp.VariableModifications);
        var hasAlwaysVmods = sp.HasAdditionalVariableModifications;
        Modification[] alwaysVmods = null;
        if (hasAlwaysVmods)
        {
          alwaysVmods = vmods.Concat(MolTables.FromStrings(sp.AdditionalVariableModifications)).ToArray();
        }
        var fmods = MolTables.FromStrings(sp.FixedModifications);
        var fmodsDict = Modification.ToDictionary(fmods);
        ushort ntermMod = ushort.MaxValue;
        ushort ctermMod = ushort.MaxValue;
        // Records the index of each terminal fixed modification; ushort.MaxValue means none, and
        // if several N- or C-terminal fixed modifications exist, the last one seen wins.
        foreach (var fx in
          from fx in fmods
          where !fx.IsInternal
          select fx)
        {
          if (fx.IsNterminal)
          {
            ntermMod = fx.Index;
          }
          else
          {
            ctermMod = fx.Index;
          }
        }

        IPeakListLayer peakList = new PeakListFullScan(pl);
        IPeakListLayer peakListFrag = new PeakListAif(pl);
        // The three parent lookups share one tolerance setup; the resulting index arrays are
        // searched with Array.BinarySearch in GetSilInds, GetIsoInds and GetPeakInds, so they must
        // be sorted ascending.
        var aifParentMultipletInds = pl.GetParentMultiplets(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides), param.msInstrument.CentroidMatchTolInPpmDefault);
        var aifParentIsotopeClusters = pl.GetParentIsotopeClusters(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides), param.msInstrument.CentroidMatchTolInPpmDefault);
        var aifParentPeaks = pl.GetParentPeaks(ms2IndToMs1Ind, 0.55, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides), param.msInstrument.CentroidMatchTolInPpmDefault);
        var isoAifRtMin = new float[pl.IsotopeClusterCountAif];
        var isoAifRtMax = new float[pl.IsotopeClusterCountAif];
        // Precomputes a retention time range for every AIF isotope cluster, so GetIsoInds can test
        // RT overlap without recomputing it for each precursor.
        for (int i = 0; i < pl.IsotopeClusterCountAif; i++)
        {
          pl.CalcIsoFullRtMinMax(i, out isoAifRtMin[i], out isoAifRtMax[i]);
        }
        // do first pass and then pick valid ones
        var ms1Sils = new Dictionary<int, AifMs1Multi>();
        var ms2Sils = new Dictionary<int, AifMs2Multi>();
        var ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
        var ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();

        Enzyme[] enzymes = MolTables.ToEnzymes(sp.Enzymes);
        EnzymeMode enzymeMode = sp.EnzymeModeEnum;
        // fixed modifications
        int ii2;
        // fixedMassesAas is sorted by residue letter and fixedMasses is filled in that same order,
        // so index k of both arrays refers to the same residue.
        var fixedMassesPlus = MolUtil.GetConflictingModMasses(sp.FixedModifications);
        var fixedMassesAas = fixedMassesPlus.Keys.ToArray();
        Array.Sort(fixedMassesAas);
        var fixedMasses = new double[fixedMassesAas.Length];
        for (ii2 = 0; ii2 < fixedMasses.Length; ii2++)
        {
          fixedMasses[ii2] = fixedMassesPlus[fixedMassesAas[ii2]];
        }
        Modification fixedNtermMod;
        Modification fixedCtermMod;
        MolUtil.GetTerminalModifications(sp.FixedModifications, out fixedNtermMod, out fixedCtermMod);

        string fnOut = pl.basePath + Filenames.Suffix.FullApl;
        // write parameters of andromeda
        string fAparOut = pl.basePath + Filenames.Suffix.FullApar;
        string fnIndexBinary = pl.basePath + Filenames.Suffix.FullAplBin;
        string fnIndex = pl.basePath + Filenames.Suffix.FullAplInd;

        var sw = new StreamWriter(fnOut);

        var swBinary = FileUtils.GetBinaryWriter(fnIndexBinary);

        // One file offset per MS1 multiplet, filled as spectra are written and handed to
        // MsmsDataAif below.
        var filePointers = new long[pl.MultipletCount];

        // Every AIF peak starts with parent -1, meaning no precursor; Process fills in the entries
        // for precursors it writes, and the array is then stored on the peak list and persisted.
        var parentIndexArray = new int[pl.PeakCountAif];
        for (ii2 = 0; ii2 < parentIndexArray.Length; ii2++)
        {
          parentIndexArray[ii2] = -1;
        }

        // First pass: every multiplet is built and scored once against the shared MS2 dictionaries
        // before any greedy selection starts, so ms1Sils keys are exactly 0 to MultipletCount-1.
        for (int ip = 0; ip < pl.MultipletCount; ip++)
        {
          var ms1Sil = GetMs1Sil(ip, param.multiplicity == 1, pl, peakList, peakListFrag, aifParentMultipletInds, aifParentIsotopeClusters, aifParentPeaks, ms2IndToMs1Ind, corrThresh, isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, null, ms1Rts);
          ms1Sil.CalcScore(proteinSet, peptideSet, modPeptideSet, aa, mqpar, multiplicity == 1, sp2, lMods, hasDependentMods, dependentMods, vmods, fmodsDict, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, enzymes, enzymeMode, false, hasAlwaysVmods, alwaysVmods, hasAddVmods, allDependentMods, null, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
          ms1Sils.Add(ip, ms1Sil);
        }
        Process(proteinSet, peptideSet, modPeptideSet, pl, parentIndexArray, multiplicity, run, sw, swBinary, filePointers, aa, param, sp, sp2, lMods, hasDependentMods, dependentMods, vmods, fmodsDict, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, useDeltaScore, ms1Sils, ms2Sils, ms2Isos, ms2Peaks, hasAlwaysVmods, alwaysVmods, hasAddVmods, allDependentMods, mqpar,
          fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        // Both writers must be closed before the text file is re-sorted and before MsmsDataAif
        // reads the binary index.
        swBinary.Close();
        sw.Close();
        pl.AifParentMultipletInds = parentIndexArray;
        pl.WriteAifParent();

        run.MsmsDataAif = new MsmsDataAif(fnIndexBinary, fnIndex, filePointers);

        // write the paramters
        sp.Write(fAparOut);

        // Sorts the spectra by mass into a temporary file, then replaces the original with it.
        AplParser.SortByMass(fnOut, fnOut + "_");
        File.Delete(fnOut);
        File.Move(fnOut + "_", fnOut);
      }

      static Func<Modification, bool> hx;

      private static void Process(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet,
                                PeakListLayer pl,
                                int[] aifParentMultipletInds, byte multiplicity, RunLayer run, TextWriter writer, BinaryWriter writerBinary,
                                long[] filePointers,
                                char[] aa, GroupParams param, AndromedaParams sp, AndromedaParams sp2,
                                Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods,
                                Modification[] vmods,
                                IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, MsLib.Data.Peptide.Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
                                bool useDeltaScore, IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils, IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks,
                                bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods, DorleRaParams ap,
                                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
      {
        Enzyme[] enzymes = MolTables.ToEnzymes(sp.Enzymes);
        EnzymeMode enzymeMode = sp.EnzymeModeEnum;

        // Runs exactly one pick per precursor; taken keeps GetBestInd2 from choosing a precursor
        // twice even though ms1Sils also loses the entry below.
        bool[] taken = new bool[ms1Sils.Count];
        for (int i = 0; i < taken.Length; i++)
        {
          int bestInd = GetBestInd2(ms1Sils, taken, useDeltaScore);
          taken[bestInd] = true;
          AifMs1Multi ms1Sil = ms1Sils[bestInd];
          // Starts empty and is handed to Remove; the indices it holds afterward are the
          // precursors rescored at the end of this iteration, and each must still be a key in
          // ms1Sils or the indexer throws.
          HashSet<int> sharedIndices = new HashSet<int>();
          if (ms1Sil.Count > 0)
          {
            ms1Sil.Remove(sharedIndices, peptideSet, aa, ap, param.multiplicity == 1, sp, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Count is checked again because Remove can strip every remaining feature, in which
            // case nothing is written for this precursor.
            if (ms1Sil.Count > 0)
            {
              ms1Sil.Process(aa, pl, bestInd, aifParentMultipletInds, multiplicity == 1, ap, run, writer, writerBinary, filePointers, useDeltaScore);
            }
          }

          // Drops the processed precursor and all of its fragment features from the shared
          // dictionaries, so later precursors can no longer claim them.
          ms1Sils.Remove(ms1Sil.Index);
          foreach (AifMs2Multi ms2Sil in ms1Sil.Ms2Sil.Keys)
          {
            // removing them from the local data structures is ok, they are already in the global structures
            ms2Sils.Remove(ms2Sil.Index);
          }
          foreach (AifMs2IsoPeak ms2Iso in ms1Sil.Ms2Iso.Keys)
          {
            ms2Isos.Remove(ms2Iso.Index);
          }
          foreach (AifMs2IsoPeak ms2Peak in ms1Sil.Ms2Peak.Keys)
          {
            ms2Peaks.Remove(ms2Peak.Index);
          }
          ms1Sil.Dispose();
          // we need to reevaluate all ms1Sils that we used, as removing ms2sils has changed their score, too
          foreach (int ms1Ind2 in sharedIndices)
          {
            ms1Sils[ms1Ind2].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, multiplicity == 1, sp2, lMods,
                                       hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                                       peptideCache, massListCache, enzymes, enzymeMode, false,
                                       hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, null, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
          }
        }
      }

      /// <summary>
      /// Returns the index of the not yet taken MS1 feature with the highest score, or -1 if all are taken
      /// </summary>
      internal static int GetBestInd2(IDictionary<int, AifMs1Multi> ms1Sils, bool[] taken, bool useDeltaScore)
      {
        // Starting from float.MinValue with a strict comparison, a tie goes to the lowest index,
        // and a NaN score never wins.
        int bestInd = -1;
        float best = float.MinValue;
        for (int i = 0; i < taken.Length; i++)
        {
          if (taken[i]) continue;
          float ms1Score = ms1Sils[i].GetScore(useDeltaScore);
          if (ms1Score > best)
          {
            best = ms1Score;
            bestInd = i;
          }
        }
        return bestInd;
      }

      /// <summary>
      /// Takes a multiplet (singlet) molecule in full MS and obtains all quantifiable features in the MS2 spectrum
      /// </summary>
      internal static AifMs1Multi GetMs1Sil(int ms1SilInd, bool singlets,
                                            PeakListLayer pl, IPeakListLayer peakList, IPeakListLayer peakListFrag,
                                            int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks,
                                            int[] ms2IndToMs1Ind, double corrThresh, 
                                            float[] isoAifRtMin, float[] isoAifRtMax,
                                            IDictionary<int, AifMs2Multi> ms2Sil,
                                            IDictionary<int, AifMs2IsoPeak> ms2Iso, IDictionary<int, AifMs2IsoPeak> ms2Peak,
                                            double minMz, AifThresholds thres, float[] ms1Rts)
      {
        // The precursor tolerance is 7.5 ppm of the calibrated mass; for example, mass 2000 gives
        // 7.5e-6 * 2000 = 0.015. The Math.Min against double.MaxValue leaves that value unchanged.
        double mass = pl.GetCalibratedMultipletMass(ms1SilInd);
        double msmsMassTol = double.MaxValue;
        msmsMassTol = Math.Min(msmsMassTol, 7.5*(1e-6*mass));
        int charge = pl.GetMultipletCharge(ms1SilInd);
        var si = pl.GetMultiplet(ms1SilInd);
        var aacountsi = si.AaCounts;
        float intensMs1 = (float)si.Intensities.Sum();
        var ms1Sil = new AifMs1Multi(mass, ms1SilInd, intensMs1, msmsMassTol, charge, aacountsi, si.RetentionTime);
        int mini;
        // pi is the precursor elution profile and mini its first scan index; every candidate
        // profile is correlated against this pair.
        var pi = ChargePairDetection.CalcMultipletProfile(si, out mini, pl.IsotopeClusters, peakList, pl.Intensities);
        int[][] aacounts;
        float[] corrs;
        var multiplets = GetSilInds(peakListFrag, parentMultiplets, charge, si, aacountsi, mass, peakListFrag, ms2IndToMs1Ind, pi, mini, corrThresh,
          out aacounts, out corrs, minMz, thres, intensMs1, ms1Rts, true);
        // aacounts[ii] and corrs[ii] line up with multiplets[ii] because GetSilInds appends to all
        // three lists together.
        for (int ii = 0; ii < multiplets.Length; ii++)
        {
          var ii2 = multiplets[ii];
          // Fragment features are created only once and kept in the shared dictionary; a later
          // precursor that correlates with the same fragment reuses that object and adds another
          // link.
          if (!ms2Sil.ContainsKey(ii2))
          {
            var feature = pl.GetMultipletAif(ii2);
            // Adds one proton mass to the calibrated fragment mass; in the labeled case, each
            // label state's mass is that value plus the feature's matching MassDiffs entry.
            double massF = pl.GetCalibratedMultipletMassAif(ii2) + BaseLib.Mol.Molecule.massProton;
            float[] rts = feature.Intensities;
            var nscans = GetNscans(feature.RetentionTimeMin, feature.RetentionTimeMax, ms1Rts);
            if (singlets)
            {
              var masses = new [] {massF};
              ms2Sil.Add(ii2, new AifMs2Multi(masses, rts, ii2, aacounts[ii], nscans));
            }
            else
            {
              var massdiffs = feature.MassDiffs;
              var massesF = new double[massdiffs.Length];
              for (int j = 0; j < massdiffs.Length; j++)
              {
                massesF[j] = massF + massdiffs[j];
              }
              ms2Sil.Add(ii2, new AifMs2Multi(massesF, rts, ii2, aacounts[ii], nscans));
            }
          }
          // The link is recorded in both directions: the fragment keeps the precursor, and the
          // precursor keeps the fragment with its correlation.
          ms2Sil[ii2].Add(ms1Sil);
          ms1Sil.Add(ms2Sil[ii2], corrs[ii]);
        }
        // corrs is reused here; the out parameter replaces it with the correlations for the
        // isotope clusters, aligned with isos.
        var isos = GetIsoInds(peakListFrag, parentIsotopeClusters, charge, si, mass, peakListFrag, ms2IndToMs1Ind, pi, mini, corrThresh, isoAifRtMin, isoAifRtMax,
          out corrs, minMz, thres, intensMs1, ms1Rts, true);
        for (int ii = 0; ii < isos.Length; ii++)
        {
          var ii2 = isos[ii];
          if (!ms2Iso.ContainsKey(ii2))
          {
            var iso = pl.GetIsotopeClusterAif(ii2);
            var nscans = GetNscans(iso.RetentionTimeMin, iso.RetentionTimeMax, ms1Rts);
            double massF = pl.GetMassEstimateAif(ii2) + BaseLib.Mol.Molecule.massProton;
            ms2Iso.Add(ii2, new AifMs2IsoPeak(massF, iso.Intensity, ii2, nscans));
          }
          ms2Iso[ii2].Add(ms1Sil);
          ms1Sil.AddIso(ms2Iso[ii2], corrs[ii]);
        }
        // Same pattern for lone peaks; their mass is the AIF m/z read for the peak index, with no
        // proton added.
        var peaks = GetPeakInds(peakListFrag, parentPeaks, si, mass, ms2IndToMs1Ind, pi, mini, corrThresh,
          out corrs, minMz, thres, intensMs1, ms1Rts, true);
        for (int ii = 0; ii < peaks.Length; ii++)
        {
          var ii2 = peaks[ii];
          if (!ms2Peak.ContainsKey(ii2))
          {
            int indsMapping2;
            var m = pl.GetMzAif(ii2, out indsMapping2, double.NaN);
            float intens = pl.IntensitiesAif[ii2];
            var nscans = GetNscans(pl.MinTimesAif[ii2], pl.MaxTimesAif[ii2], ms1Rts);
            ms2Peak.Add(ii2, new AifMs2IsoPeak(m, intens, ii2, nscans));
          }
          ms2Peak[ii2].Add(ms1Sil);
          ms1Sil.AddPeak(ms2Peak[ii2], corrs[ii]);
        }
        return ms1Sil;
      }

      /// <summary>
      /// Finds the fragment multiplets whose elution profiles correlate with the given precursor multiplet
      /// </summary>
      public static int[] GetSilInds(ObdaLio.Data.IPeakListLayer pl, int[] parentMultiplets, int c, Multiplet si, int[] aacountsi, double m,
                             ObdaLio.Data.IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind, float[] pi,
                             int mini, double corrThresh, out int[][] aacountsOut,
                             out float[] corrsOut, double minMz, AifThresholds thres, float intensMs1, float[] ms1Rts, bool avoidParents)
      {
        var indsOut = new List<int>();
        var corrsList = new List<float>();
        var aacountsOutList = new List<int[]>();
        // Candidates are filtered by cheap checks before any profile is computed: not a parent,
        // charge no higher than the precursor's, overlapping retention time, no residue carrying
        // more labels than in the precursor, lighter than the precursor, and m/z at or above
        // minMz.
        for (int ii = 0; ii < pl.Multiplets.Length; ii++)
        {
          if (avoidParents && Array.BinarySearch(parentMultiplets, ii) >= 0) continue;
          int c2 = pl.GetMultipletCharge(ii);
          if (c2 > c) continue;
          var sj = pl.GetMultiplet(ii);
          if (sj.RetentionTimeMin > si.RetentionTimeMax || si.RetentionTimeMin > sj.RetentionTimeMax) continue;
          var aacountsj = sj.AaCounts;
          bool morelabels = false;
          // Indexes aacountsi with aacountsj's length, so the precursor's count array must be at
          // least as long as the candidate's.
          for (int j = 0; j < aacountsj.Length; j++)
          {
            if (aacountsj[j] > aacountsi[j]) morelabels = true;
          }
          if (morelabels) continue;
          double mj = pl.GetCalibratedMultipletMass(ii);
          if (mj >= m) continue;
          // Converts the candidate's mass to m/z at its own charge; for example, mass 1000 at
          // charge 2 gives 500 plus one proton mass.
          var mz = mj / c2 + BaseLib.Mol.Molecule.massProton;
          if (mz < minMz) continue;
          int minj;
          var pj = ChargePairDetection.CalcMultipletProfile(sj, out minj, pl.IsotopeClusters, peakListFrag, pl.Intensities);
          // The fragment profile starts at an MS2 scan index; mapping it to the matching MS1 scan
          // puts both profiles on one axis before correlating them.
          minj = ObdaLio.Data.PeakListLayer.Convert(ms2IndToMs1Ind, minj);
          var corr = (float)LabelAssembly.Correlate(pi, mini, pj, minj);
          // With thresholds given, acceptance depends on four values: the intensity score, log2 of
          // the scan count, the correlation and the log2 intensity ratio. For example, a candidate
          // at 250 against a precursor at 1000 has ratio log2(0.25) = -2. Without thresholds, only
          // a correlation strictly above corrThresh counts.
          if (thres != null)
          {
            var int2 = (float)sj.Intensities.Sum();
            var intScore = IntensityScore(intensMs1, int2);
            var nscans = GetNscans(sj.RetentionTimeMin, sj.RetentionTimeMax, ms1Rts);
            var score2 = (float)Math.Log(nscans, 2);
            var ratio = (float)Math.Log(int2/intensMs1, 2);
            if (thres.IsValid(intScore, score2, corr, ratio))
            {
              indsOut.Add(ii);
              corrsList.Add(corr);
              aacountsOutList.Add(aacountsj);
            }
          }
          else
          {
            if (corr > corrThresh)
            {
              indsOut.Add(ii);
              corrsList.Add(corr);
              aacountsOutList.Add(aacountsj);
            }
          }
        }
        aacountsOut = aacountsOutList.ToArray();
        corrsOut = corrsList.ToArray();
        return indsOut.ToArray();
      }

      /// <summary>
      /// Finds the fragment isotope clusters outside multiplets whose elution profiles correlate with the given precursor multiplet
      /// </summary>
      public static int[] GetIsoInds(ObdaLio.Data.IPeakListLayer pl, int[] parentIsotopeClusters, int c, Multiplet si, double m,
        ObdaLio.Data.IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh,
        float[] isoFullRtMin, float[] isoFullRtMax, out float[] corrsOut, double minMz, AifThresholds thres, float intensMs1, float[] ms1Rts, bool avoidParents)
      {
        List<int> indsOut = new List<int>();
        List<float> corrsList = new List<float>();
        for (int ii = 0; ii < pl.IsotopeClusters.Length; ii++)
        {
          if (avoidParents && Array.BinarySearch(parentIsotopeClusters, ii) >= 0) continue;
          IsotopeCluster j = pl.GetIsotopeCluster(ii);
          // Clusters that belong to a multiplet are skipped, because GetSilInds already covers
          // them.
          if (j.MultipletIndex >= 0) continue;
          int c2 = j.Charge;
          if (c2 > c) continue;

          // RT overlap uses the precomputed cluster range, while the scan count below uses the
          // cluster's own RetentionTimeMin and RetentionTimeMax.
          if (isoFullRtMin[ii] > si.RetentionTimeMax || si.RetentionTimeMin > isoFullRtMax[ii]) continue;
          double mj = pl.GetMassEstimate(ii);
          if (mj >= m) continue;
          double mz = mj/c2 + BaseLib.Mol.Molecule.massProton;
          if (mz < minMz) continue;
          int minj;
          var pj = LabelAssembly.CalcIsotopeClusterProfile(j, out minj, peakListFrag, true);
          minj = ObdaLio.Data.PeakListLayer.Convert(ms2IndToMs1Ind, minj);
          var corr = (float)LabelAssembly.Correlate(pi, mini, pj, minj);
          if (thres != null)
          {
            var int2 = j.Intensity;
            var intScore = IntensityScore(intensMs1, int2);
            var nscans = GetNscans(j.RetentionTimeMin, j.RetentionTimeMax, ms1Rts);
            var score2 = (float)Math.Log(nscans, 2);
            var ratio = (float)Math.Log(int2/intensMs1, 2);
            if (thres.IsValid(intScore, score2, corr, ratio))
            {
              indsOut.Add(ii);
              corrsList.Add(corr);
            }
          }
          else
          {
            if (corr > corrThresh)
            {
              indsOut.Add(ii);
              corrsList.Add(corr);
            }
          }
        }
        corrsOut = corrsList.ToArray();
        return indsOut.ToArray();
      }

      /// <summary>
      /// Finds the fragment peaks outside isotope clusters whose elution profiles correlate with the given precursor multiplet
      /// </summary>
      public static int[] GetPeakInds(ObdaLio.Data.IPeakListLayer pl, int[] parentPeaks, Multiplet si, double m,
                                       int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh,
                                       out float[] corrsOut, double minMz, AifThresholds thres, float intensMs1, float[] ms1Rts, bool avoidParents)
      {
        // These null checks only print through Debug.Print, which appears only in debug builds;
        // the method carries on either way.
        if (pl.CenterMz == null)
        {
          Debug.Print("Parameter goofed");
        }
        if (pl.MinTimes == null)
        {
          Debug.Print("Parameter goofed");
        }
        if (pl.MaxTimes == null)
        {
          Debug.Print("Parameter goofed");
        }
        if (pl.Intensities == null)
        {
          Debug.Print("Parameter goofed");
        }
        List<int> indsOut = new List<int>();
        List<float> corrsList = new List<float>();
        for (int ii = 0; ii < pl.Count; ii++)
        {
          if (avoidParents && Array.BinarySearch(parentPeaks, ii) >= 0) continue;
          // Only peaks outside any isotope cluster are considered; the others are covered by
          // GetIsoInds and GetSilInds.
          if (pl.IsotopeClusterIndices[ii] >= 0) continue;
          // Peaks carry no charge, so CenterMz is compared directly with m and minMz, and no
          // charge filter applies.
          if (pl.CenterMz[ii] >= m) continue;
          if (pl.MinTimes[ii] > si.RetentionTimeMax || si.RetentionTimeMin > pl.MaxTimes[ii]) continue;
          if (pl.CenterMz[ii] < minMz) continue;
          int minj;
          Peak feature = pl.GetPeak(ii);
          var pj = LabelAssembly.CalcPeakProfile(feature, out minj, true);
          minj = ObdaLio.Data.PeakListLayer.Convert(ms2IndToMs1Ind, minj);
          var corr = (float)LabelAssembly.Correlate(pi, mini, pj, minj);
          if (thres != null)
          {
            var int2 = pl.Intensities[ii];
            var intScore = IntensityScore(intensMs1, int2);
            var nscans = GetNscans(pl.MinTimes[ii], pl.MaxTimes[ii], ms1Rts);
            var score2 = (float)Math.Log(nscans, 2);
            var ratio = (float)Math.Log(int2/intensMs1, 2);
            if (thres.IsValid(intScore, score2, corr, ratio))
            {
              indsOut.Add(ii);
              corrsList.Add(corr);
            }
          }
          else
          {
            if (corr > corrThresh)
            {
              indsOut.Add(ii);
              corrsList.Add(corr);
            }
          }
        }
        corrsOut = corrsList.ToArray();
        return indsOut.ToArray();
      }

      /// <summary>
      /// Counts the scans between the indices that ArrayUtils.ClosestIndex returns for the two
      /// bounds, both ends included; for example, indices 10 and 14 give 5.
      /// </summary>
      private static int GetNscans(float rtMin, float rtMax, float[] rts)
      {
        var indMin = ArrayUtils.ClosestIndex(rts, rtMin);
        var indMax = ArrayUtils.ClosestIndex(rts, rtMax);
        return indMax - indMin + 1;
      }

      /// <summary>
      /// Measure of how intense a "pure" peptide should be, based on intensities of the two patterns observed.
      /// High if both are equal, low if one much stronger than the other
      /// </summary>
      public static float IntensityScore(float int1, float int2)
      {
        // Computes log2 of 1/(1/a + 1/b), which the smaller intensity dominates. For example, 1024
        // and 1024 give log2(512) = 9, while 1024 and 1 give about 0. An intensity of 0 makes its
        // reciprocal infinite, so the result is negative infinity.
        return (float) Math.Log(1d/(1d/int1 + 1d/int2), 2);
      }
    }

    /// <summary>
    /// Prediction of the retention time
    /// </summary>
    public class RtPredictData
    {
        /// <summary>
        /// Maps each residue letter, and then a modification index (ushort.MaxValue for
        /// unmodified), to a feature column; the constructor replaces this with the collector's
        /// map.
        /// </summary>
        private readonly Dictionary<char, Dictionary<ushort, int>> map = new Dictionary<char, Dictionary<ushort, int>>();
        private readonly int count;
        private readonly AbstractRegressionModel qcc;
        private readonly double rtTol;

        public RtPredictData(Dictionary<char, Dictionary<ushort, int>> map, int count, AbstractRegressionModel qcc, double rtTol)
        {
            this.map = map;
            this.count = count;
            this.qcc = qcc;
            this.rtTol = rtTol;
        }

        /// <summary>
        /// Builds a count vector with one increment per residue, in the column chosen by the
        /// residue and the modification at that position. A letter or modification missing from the
        /// map makes the Dictionary indexer throw KeyNotFoundException. The vector goes to the
        /// regression model.
        /// </summary>
        public double Predict(string sequence, PeptideModificationState mods)
        {
            var dataPoint = new double[count];
            for (int i = 0; i < sequence.Length; i++)
            {
                var aa = sequence[i];
                var mod = mods.GetModificationAt(i);
                var ind = map[aa][mod];
                dataPoint[ind]++;
            }
            return qcc.Test(dataPoint);
        }

        /// <summary>
        /// The tolerance check is inclusive: with rtTol 1, a prediction of 29.2 accepts an observed
        /// rt of 30, since the difference is 0.8.
        /// </summary>
        public bool IsValid(string sequence, PeptideModificationState mods, double rt)
        {
            var d = Predict(sequence, mods);
            return Math.Abs(rt-d) <= rtTol;
        }
    }

    public class RtPredictDataCollector
    {
        /// <summary>
        /// Holds one count vector per added peptide, kept in the same order as rts so that rows of
        /// the X matrix match the entries of Y.
        /// </summary>
        readonly List<int[]> data = new List<int[]>();
        readonly List<double> rts = new List<double>();
        internal readonly Dictionary<char, Dictionary<ushort, int>> map = new Dictionary<char, Dictionary<ushort, int>>();
        internal readonly int count;

        /// <summary>
        /// Assigns one column per single-letter amino acid for the unmodified residue, then one
        /// more column for each site of each internal variable modification; terminal ones are
        /// skipped. For example, 20 letters and one internal modification with two sites give count
        /// 22. The same modification at the same residue twice makes Dictionary.Add throw.
        /// </summary>
        public RtPredictDataCollector(IEnumerable<string> varMods)
        {
            count = 0;
            foreach (var aa in AminoAcids.SingleLetterAas)
            {
                map.Add(aa, new Dictionary<ushort, int>());
                map[aa].Add(ushort.MaxValue, count);
                count++;
            }
            foreach (var mod in varMods)
            {
                var vMod = MolTables.Modifications[mod];
                if (!vMod.IsInternal) continue;
                foreach (var modificationSite in vMod.Sites)
                {
                    map[modificationSite.Aa].Add(vMod.Index, count);
                    count++;
                }
            }
        }

        /// <summary>
        /// Must use the same column mapping as Predict; residues or modifications without a column
        /// throw KeyNotFoundException.
        /// </summary>
        public void Add(string sequence, PeptideModificationState varMods, float retentionTime)
        {
            var dataPoint = new int[count];
            for (int i = 0; i < sequence.Length; i++)
            {
                var aa = sequence[i];
                var mod = varMods.GetModificationAt(i);
                var ind = map[aa][mod];
                dataPoint[ind]++;
            }
            data.Add(dataPoint);
            rts.Add(retentionTime);
        }

        /// <summary>
        /// Copies the count vectors into a rectangular matrix with one row per added peptide and
        /// count columns, in the order they were added.
        /// </summary>
        public double[,] GetXData()
        {
            var res = new double[data.Count, count];
            for (int i = 0; i < res.GetLength(0); i++)
            {
                for (int j = 0; j < res.GetLength(1); j++)
                {
                    res[i, j] = data[i][j];
                }
            }
            return res;
        }

        public double[] GetYData()
        {
            return rts.ToArray();
        }
    }
}
