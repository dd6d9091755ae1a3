/*
 * Computes label-free protein intensities across experiments in three stages that must run in
 * order. CalcNormCoeffs fits per-file log normalization coefficients with a Levenberg–Marquardt
 * loop and writes them to lfqNorm_<lfqInd>. Quantify, run once per job, reads them and writes its
 * slice of protein-group rows to tmpLfq<jobIndex>. Collect merges and deletes those files, adds
 * modification-site occupancies and stores the result in the combined data. Per protein group,
 * pairwise experiment log ratios come from shared peptides, and intensities are rebuilt over the
 * largest connected set of experiments; hybrid mode also uses label ratios and needs multiplicity
 * 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Common;
using ObdaLio.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using MsLib.Search;
using Utils.Util;

namespace ObdaLio.Lfq
{
	public static class LabelFreeQuantification
	{
		#region Constants

		/// <summary>
		/// When true, a peptide seen in several files of one experiment contributes its largest
		/// normalized intensity rather than the sum. It is passed to the normalization fit and to
		/// every pairwise ratio, while the per-experiment totals built in GetProteinInfo and
		/// GetProteinInfoHybrid pass false and so always sum.
		/// </summary>
		private const bool prefracMaxIntensityConst = true;
		private const bool filterEvidenceByFile = true;
		#endregion

		#region Public Methods

        #region Occupancy

        /// <summary>
        /// Fills the occupancy tables of lfqResult for every modification type known to the
        /// combined data. It must run after lfqResult holds protein intensities, because each
        /// site's occupancy is measured against the intensity row of a protein group.
        /// </summary>
        private static void LfqOccupancies(LabelFreeQuantResult lfqResult, string mqparFile, string combinedFolder, 
            int lfqInd)
        {
            // Parameters and combined data are reread from disk here, so this method depends only
            // on the files and on lfqResult, not on state held by the caller.
            var mqpar = DorleRaParams.Read(mqparFile);
            var lfqFiles = mqpar.GetLfqFileInds(lfqInd);
            var exps = mqpar.GetExperimentValues(lfqFiles);
            var cdata = new CombinedData(combinedFolder);

            var modNames = cdata.GetInternalModifications();
            var occMods = new HashSet<string>();
            // With restricted protein quantification, only the modifications absent from
            // restrictMods get occupancies; otherwise all modifications do.
            if (mqpar.restrictProteinQuantification)
            {
                var restrictMods = new HashSet<string>(mqpar.restrictMods);
                foreach (var s in modNames)
                {
                    if (!restrictMods.Contains(s))
                    {
                        occMods.Add(s);
                    }
                }
            }
            else
            {
                foreach (var s in modNames)
                {
                    occMods.Add(s);
                }
            }
            // The loop runs over the full modification list, so every modification index receives
            // a SetOccupancies call, either computed or empty.
            for (int modInd = 0; modInd < modNames.Length; modInd++)
            {
                
                if (occMods.Contains(modNames[modInd]))
                {
                    Occupy(modInd, cdata, exps, mqpar, lfqResult);
                }
                else
                {
                    // Skipped modifications get empty arrays stored as site 0 of 1.
                    lfqResult.SetOccupancies(new double[0], new double[0], modInd, 0, 1);
                }
            }
        }

        /// <summary>
        /// Computes, for each site of one modification, an occupancy and its error per experiment
        /// and stores them with SetOccupancies. Sites whose BestLocEvidenceIndex is negative are
        /// skipped and get no call.
        /// </summary>
        private static void Occupy(int modInd, CombinedData cdata, IList<string> exps, BasicParams mqpar,
            LabelFreeQuantResult lfqResult)
        {
            int nsites = cdata.GetSiteCount(modInd);
            for (int i = 0; i < nsites; i++)
            {
                Site site = cdata.GetSiteAt(i, modInd);
                int[] pgs = site.ProtGroupIds.ToArray();
                // The protein group used as the reference is the one with the highest summed
                // intensity among the site's groups, as chosen by SelectProteinGroup.
                int expInd = SelectProteinGroup(pgs, lfqResult);
                var peps = site.GetPeptideMap(cdata);
                if (site.BestLocEvidenceIndex < 0) continue;
                // Label 0 of the chosen group's row supplies the protein intensity per experiment.
                double[] intensityProt = lfqResult.GetRow(expInd, 0);
                double[] intensityMod = new double[exps.Count];
                double[] intensityUnmod = new double[exps.Count];
                for (int j = 0; j < exps.Count; j++)
                {
                    string exp = exps[j];
                    // Modified intensity is the sum over the multiplicities returned for the
                    // experiment's raw files at label 0; unmodified intensity comes from the same
                    // files.
                    intensityMod[j] = site.GetIntensityMultiple(mqpar.GetFileIndices(exp), 0, peps, null).Sum();
                    intensityUnmod[j] = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 0, peps);
                }
                double[] occ = new double[exps.Count];
                double[] sds = new double[exps.Count];
                for (int j = 0; j < occ.Length; j++)
                {
                    // Occupancy is only attempted where protein, modified and unmodified
                    // intensities are all positive, because CalcOccupancy takes logarithms of
                    // their ratios; otherwise both the value and its error are NaN.
                    if (intensityProt[j] > 0 && intensityMod[j] > 0 && intensityUnmod[j] > 0)
                    {
                        occ[j] = CalcOccupancy(j, intensityProt, intensityMod, intensityUnmod, out sds[j]);
                    }
                    else
                    {
                        occ[j] = double.NaN;
                        sds[j] = double.NaN;
                    }
                }
                lfqResult.SetOccupancies(occ, sds, modInd, i, nsites);
            }
        }

        /// <summary>
        /// Estimates the occupancy in experiment i from every other experiment j that also has all
        /// three intensities positive. For each such j it forms the log ratios j over i of protein,
        /// modified and unmodified intensity and hands them to CalcOcc. With no usable partner
        /// experiment the result and error are NaN.
        /// </summary>
        private static double CalcOccupancy(int i, IList<double> intensityProt, IList<double> intensityMod,
            IList<double> intensityUnmod, out double error)
        {
            var lrProt = new List<double>();
            var lrUnmod = new List<double>();
            var lrMod = new List<double>();
            for (int j = 0; j < intensityProt.Count; j++)
            {
                if (i == j) continue;
                if (intensityProt[j] > 0 && intensityMod[j] > 0 && intensityUnmod[j] > 0)
                {
                    lrProt.Add(Math.Log(intensityProt[j]/intensityProt[i]));
                    lrMod.Add(Math.Log(intensityMod[j]/intensityMod[i]));
                    lrUnmod.Add(Math.Log(intensityUnmod[j]/intensityUnmod[i]));
                }
            }
            if (lrProt.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            // CalcOcc returns the odds o/(1−o); TransformToOcc turns them into the occupancy o.
            return TransformToOcc(CalcOcc(lrProt.ToArray(), lrMod.ToArray(), lrUnmod.ToArray(), out error));
        }

        /// <summary>
        /// Maps odds x to x/(x+1); for example x = 3 gives 0.75 and x = 1 gives 0.5.
        /// </summary>
        private static double TransformToOcc(double x)
        {
            return 1 / (1 + 1 / x);
        }

        /// <summary>
        /// Solves each partner experiment for the occupancy odds in the reference experiment and
        /// combines the log odds in CallcOccis, weighting each by the inverse of an error estimate.
        /// </summary>
        private static double CalcOcc(IList<double> lrProt, IList<double> lrMod, 
            IList<double> lrUnmod, out double error)
        {
            var occupancies = new List<double>();
            var sdOccs = new List<double>();
            for (int j = 0; j < lrProt.Count; j++)
            {
                double unmodLR = lrUnmod[j] - lrProt[j];
                double modLR = lrMod[j] - lrProt[j];
                // With protein-normalized ratios a = exp(modLR) and b = exp(unmodLR), occupancies
                // satisfy a·o + b·(1−o) = 1, so o = (1−b)/(a−b) and x = (1−b)/(a−1) equals
                // o/(1−o). Example: o = 0.5 in the reference, 0.8 in the partner, equal protein: a
                // = 1.6, b = 0.4, x = 1.
                double x = (1 - Math.Exp(unmodLR)) / (Math.Exp(modLR) - 1);
                // Non-positive odds have no valid occupancy between 0 and 1 and are dropped before
                // the logarithm.
                if (x <= 0) continue;
                // The error grows as either normalized ratio approaches 1, where the equation for
                // x becomes ill-conditioned; a ratio of exactly 1 gives an infinite error, and
                // that partner is dropped on the next step.
                var e = Math.Sqrt(1 / (1 - Math.Exp(unmodLR)) / (1 - Math.Exp(unmodLR))
                                  + 1 / (1 - Math.Exp(modLR)) / (1 - Math.Exp(modLR)));
                if (double.IsNaN(e) || double.IsInfinity(e)) continue;
                occupancies.Add(Math.Log(x));
                sdOccs.Add(e);
            }
            if (occupancies.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            return CallcOccis(occupancies.ToArray(), sdOccs.ToArray(), out error);
        }

        /// <summary>
        /// Combines log odds as a mean weighted by 1/err and returns the odds (not the log). With
        /// one value its own error is returned; otherwise the error is sqrt(n) / Σ(1/err). Example:
        /// log odds 0 and 1 with errors 1 and 2 give (0 + 0.5)/1.5 ≈ 0.333, odds ≈ 1.40, error
        /// sqrt(2)/1.5 ≈ 0.94.
        /// </summary>
        private static double CallcOccis(IList<double> occs, IList<double> errs, out double error)
        {
            if (occs.Count == 1)
            {
                error = errs[0];
                return Math.Exp(occs[0]);
            }
            double sumOccs = 0;
            double sumErrs = 0;
            for (int i = 0; i < occs.Count; i++)
            {
                sumOccs += occs[i]/errs[i];
                sumErrs += 1 / errs[i];
            }
            error = Math.Sqrt(occs.Count) / sumErrs;
            return Math.Exp(sumOccs / sumErrs);
        }

        /// <summary>
        /// Returns −1 for no groups, the only group when there is one, and otherwise the group
        /// whose label-0 intensity row has the largest sum.
        /// </summary>
        private static int SelectProteinGroup(IList<int> pgIds, LabelFreeQuantResult lfqResult)
        {
            if (pgIds.Count == 0)
                return -1;
            if (pgIds.Count == 1)
                return pgIds[0];
            double[] intensities = new double[pgIds.Count];
            for (int i = 0; i < intensities.Length; i++)
            {
                intensities[i] = lfqResult.GetRow(pgIds[i], 0).Sum();
            }
            return pgIds[intensities.MaxInd()];
        }
    #endregion

        /// <summary>
        /// Merges the tmpLfq files written by the Quantify jobs into one result, deletes them,
        /// applies multiplicity adjustments, computes occupancies and saves the result into the
        /// combined data under lfqInd. It must run after CalcNormCoeffs and after every Quantify
        /// job for this lfqInd.
        /// </summary>
        public static void Collect(string mqparFile, string combinedFolder, int nfiles, 
            int lfqInd)
        {
            var inPar = DorleRaParams.Read(mqparFile);
            int[] lfqFiles = inPar.GetLfqFileInds(lfqInd);
            var gpar = inPar.GetGroupParamsForFile(lfqFiles[0]);
            bool hybrid = gpar.lfqMode == LfqMode.Hybrid;
            int mult = gpar.multiplicity;
            CombinedData combinedData = new CombinedData(combinedFolder);
            int ngroups = combinedData.ProteinGroupCount;
            // When there are fewer protein groups than jobs, only jobs below ngroups write a tmp
            // file, so reads are capped at that count.
            nfiles = Math.Min(nfiles, ngroups);
            BinaryReader bs = FileUtils.GetBinaryReader(combinedData.Folder + @"\lfqNorm_" + lfqInd);
            double[] norm = FileUtils.ReadDoubleArray(bs);
            string[] exps = inPar.GetExperimentValues(lfqFiles);
            // Experiments are sorted so the column order matches the sorted order used by
            // QuantifyLfq and QuantifyHybrid.
            Array.Sort(exps);
            // Hybrid results carry a single label slot, as in QuantifyHybrid.
            var res = new LabelFreeQuantResult(exps, ngroups, hybrid ? 1 : mult, norm);
            for (int i = 0; i < nfiles; i++)
            {
                string file = combinedFolder + @"\tmpLfq" + i;
                BinaryReader br = FileUtils.GetBinaryReader(file);
                var resX = new LabelFreeQuantResult(br);
                // Any non-empty cell from a job file is copied into the merged result; when two
                // files both hold a cell, the later file wins.
                for (int j = 0; j < resX.intensities.GetLength(0); j++)
                {
                    for (int k = 0; k < resX.intensities.GetLength(1); k++)
                    {
                        if (resX.intensities[j, k].Length > 0)
                        {
                            res.intensities[j, k] = resX.intensities[j, k];
                        }
                    }
                }
                br.Close();
            }
            // Files are deleted only after all of them have been read, so a failed read leaves
            // them on disk.
            for (int i = 0; i < nfiles; i++)
            {
                string file = combinedFolder + @"\tmpLfq" + i;
                File.Delete(file);
            }
            // For non-hybrid data with several labels, medians are adjusted; doublet ratios are
            // filled in only for multiplicity 2.
            if(!hybrid)
            {
                if (mult != 1)
                {
                    res.AdjustMedians();
                }
                if (mult == 2)
                {
                    res.FillInDoubletRatios(combinedData, exps, inPar);
                }
            }
            LfqOccupancies(res, mqparFile, combinedFolder, lfqInd);

            // LFQ index 0 creates the result array and points every slot at this result, so it
            // must be collected first; later indices reread that array and replace only their own
            // slot before writing it back.
            if (lfqInd == 0)
            {
                combinedData.LabelFreeResult = new LabelFreeQuantResult[inPar.LfqGroupCount];
                for (int i = 0; i < inPar.LfqGroupCount; i++)
                {
                    combinedData.LabelFreeResult[i] = res;
                }
            }
            else
            {
                combinedData.ReadLabelFree();
                combinedData.LabelFreeResult[lfqInd] = res;
            }
            combinedData.WriteLabelFree();
        }

		/// <summary>
		/// Runs one job's share of the protein groups. Example with 10 groups and 3 jobs: job 0
		/// takes 0–2, job 1 takes 3–6, job 2 takes 7–9, since the bounds are rounded fractions of
		/// the group count and consecutive ranges meet without gaps.
		/// </summary>
		public static void Quantify(string mqparFile, string combinedFolder, int jobIndex, int njobs, 
            int lfqInd)
		{
            var inPar = DorleRaParams.Read(mqparFile);
            int[] lfqFiles = inPar.GetLfqFileInds(lfqInd);
            CombinedData combinedData = new CombinedData(combinedFolder);
            
            int ngroups = combinedData.ProteinGroupCount;
            if (ngroups > njobs)
            {
                int istart = (int)Math.Round(jobIndex / (double)njobs * ngroups);
				int iend = (int)Math.Round((jobIndex + 1.0) / njobs * ngroups) - 1;
				QuantifyImpl(jobIndex, mqparFile, combinedFolder, istart, iend, lfqInd, lfqFiles);
			}
            else
            {
                // With no more groups than jobs, each job handles the group equal to its index,
                // and jobs beyond the last group do nothing and write no file.
                if (jobIndex < ngroups)
                {
                    QuantifyImpl(jobIndex, mqparFile, combinedFolder, jobIndex, jobIndex, lfqInd, lfqFiles);
                }
            }
        }

		/// <summary>
		/// Dispatches a group range to hybrid or plain LFQ according to the group parameters of the
		/// first LFQ file, which therefore stand for the whole LFQ set.
		/// </summary>
		private static void QuantifyImpl(int jobIndex, string mqparFile, string combinedFolder, 
            int istart, int iend, int lfqInd, int[] fileInds)
		{
            var mqpar = DorleRaParams.Read(mqparFile);
            GroupParams gpar = mqpar.GetGroupParamsForFile(fileInds[0]);
            int multiplicity = gpar.multiplicity;
			bool hybrid = gpar.lfqMode == LfqMode.Hybrid;
		    // Hybrid mode combines the two labels of a doublet, so any other multiplicity is
		    // rejected with an exception before any work is done.
		    if (hybrid && multiplicity != 2)
		    {
		        throw new Exception("Hybrid quantification can only be applied to multiplicity = 2 data.");
		    }
		    if (hybrid)
			{
			    bool normRatio = gpar.useNormRatiosForHybridLfq;
			    QuantifyHybrid(jobIndex, combinedFolder, mqpar, lfqInd, fileInds, istart, iend, prefracMaxIntensityConst, normRatio, gpar.lfqMinRatioCount);
			}
            else
            {
                QuantifyLfq(jobIndex, combinedFolder, mqpar, lfqInd, fileInds, multiplicity, istart, iend, prefracMaxIntensityConst, gpar.lfqMinRatioCount);
            }

        }

		/// <summary>
		/// Hybrid counterpart of QuantifyLfq: computes one label slot per protein group in [istart,
		/// iend] and writes the partial result to tmpLfq&lt;jobIndex&gt;, which Collect later reads
		/// and deletes.
		/// </summary>
		private static void QuantifyHybrid(int jobIndex, string combinedFolder,
				DorleRaParams mqpar, int lfqInd, int[] fileInds, int istart, int iend,
				bool prefracMaxIntensity, bool normRatios, int minRatioCount)
		{
            CombinedData combinedData = new CombinedData(combinedFolder);
            BinaryReader bs = FileUtils.GetBinaryReader(combinedData.Folder + @"\lfqNorm_" + lfqInd);
            double[] norm = FileUtils.ReadDoubleArray(bs);
            bs.Close();
			int ngroups = combinedData.ProteinGroupCount;
           
            string[] exps = mqpar.GetExperimentValues(fileInds);
            Array.Sort(exps);
            // rawFileIndices[e] holds the raw file indices of the e-th experiment in sorted order;
            // the same position indexes the result columns.
            var rawFileIndices = new HashSet<int>[exps.Length];
            for (int i = 0; i < exps.Length; i++)
            {
                rawFileIndices[i] = mqpar.GetFileIndices(exps[i]);
            }
            LabelFreeQuantResult result = new LabelFreeQuantResult(exps, ngroups, 1, norm);
            result.InitNaN();
            for (int i = istart; i <= iend; i++)
			{
				CalcHybrid(i, combinedData, rawFileIndices, exps, norm, mqpar, minRatioCount,  
                    result, prefracMaxIntensity, fileInds, normRatios);
			}

            WriteLabelFree(result, combinedFolder + @"\tmpLfq" + jobIndex);
        }

		/// <summary>
		/// Computes, for each label index and each protein group in [istart, iend], the row of
		/// experiment intensities and writes the partial result to tmpLfq&lt;jobIndex&gt;. It reads
		/// lfqNorm_&lt;lfqInd&gt;, so CalcNormCoeffs must have run for this lfqInd.
		/// </summary>
		private static void QuantifyLfq(int jobIndex, string combinedFolder, DorleRaParams mqpar, 
            int lfqInd, int[] fileInds, int multiplicity, int istart, int iend, 
            bool prefracMaxIntensity, int minRatioCount)
		{
            CombinedData combinedData = new CombinedData(combinedFolder);
            BinaryReader bs = FileUtils.GetBinaryReader(combinedData.Folder + @"\lfqNorm_" + lfqInd);
            double[] norm = FileUtils.ReadDoubleArray(bs);
            bs.Close();
            var icf = new IntensityCorrectionFunc(0);
		    int ngroups = combinedData.ProteinGroupCount;
            string[] exps = mqpar.GetExperimentValues(fileInds);
            Array.Sort(exps);
		    var rawFileIndices = new HashSet<int>[exps.Length];
		    for (int i = 0; i < exps.Length; i++)
		    {
		        rawFileIndices[i] = mqpar.GetFileIndices(exps[i]);
		    }
            LabelFreeQuantResult result = new LabelFreeQuantResult(exps, ngroups, multiplicity, norm);
            result.InitNaN();
            // Each label is quantified independently; Calc writes the row for group i and label
            // silInd.
            for (int silInd = 0; silInd < multiplicity; silInd++)
            {
				for (int i = istart; i <= iend; i++)
				{   
					Calc(i, combinedData, rawFileIndices, silInd, exps, 
						 norm, mqpar, minRatioCount, result, prefracMaxIntensity, fileInds, multiplicity, icf);
				}
            }
            
            WriteLabelFree(result, combinedFolder + @"\tmpLfq" + jobIndex);
        }

		/// <summary>
		/// Serializes the result to the file at the given path; Collect reads it back through the
		/// LabelFreeQuantResult reader constructor.
		/// </summary>
		public static void WriteLabelFree(LabelFreeQuantResult result, string folder)
		{
            BinaryWriter bw = FileUtils.GetBinaryWriter(folder);
			result.Write(bw);
			bw.Close();
		}

		/// <summary>
		/// Like CalcIntensity, but each raw intensity is first rescaled by exp of the correction
		/// function evaluated at its log. It combines one peptide's entries across files, either
		/// summing or taking the maximum normalized value.
		/// </summary>
		private static double CalcIntensityFit(IList<double> intensities, IList<int> fileIndices, IList<double> norm,
			bool prefracMaxIntensity, IntensityCorrectionFunc cs)
		{
			double sum = 0;
            for (int k = 0; k < intensities.Count; k++)
			{
				double MSmsIntensity = intensities[k]*Math.Exp(cs.Interpolate(Math.Log(intensities[k])));
				int fileInd = fileIndices[k];
				double expNorm = 0;
                // Position 0 in the LFQ file list is the reference and has no coefficient, so norm
                // holds one fewer entry; non-positive positions get factor exp(0) = 1.
                if (fileInd > 0)
				{
					expNorm = norm[fileInd - 1];
				}
                double normIntensity = Math.Exp(expNorm) * MSmsIntensity;
                if (prefracMaxIntensity)
                {
                    if (normIntensity > sum)
                        sum = normIntensity;
                }
                else
                {
                    sum += normIntensity;
                }
            }
			return sum;
		}

		/// <summary>
		/// First stage: fits log normalization coefficients for the files of one LFQ group and
		/// writes them to lfqNorm_&lt;lfqInd&gt;, the file that Quantify and Collect read.
		/// </summary>
		public static void CalcNormCoeffs(string mqparFile, string combinedFolder, 
            int nthreads, int lfqInd)
		{
			var mqpar = DorleRaParams.Read(mqparFile);
			var combinedData = new CombinedData(combinedFolder);
			int[] fileInds = mqpar.GetLfqFileInds(lfqInd);
			double[] normCoeffs = CalcNormCoefficients(combinedData, fileInds, nthreads, mqpar, prefracMaxIntensityConst);
			BinaryWriter bw = FileUtils.GetBinaryWriter(combinedData.Folder + @"\lfqNorm_" + lfqInd);
			FileUtils.Write(normCoeffs, bw);
			bw.Close();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Hybrid version of Calc: gathers label-0 intensities and label ratios per experiment,
		/// forms pairwise log ratios, keeps the largest connected set of experiments and stores the
		/// resulting intensities in label slot 0 of row i.
		/// </summary>
		private static void CalcHybrid(int i, BasicCombinedData combinedData,
			IList<HashSet<int>> rawFileIndices, ICollection<string> exps, IList<double> norm, DorleRaParams mqpar, int minRatioCount,
			LabelFreeQuantResult result, bool prefracMaxIntensity, int[] fileIndices, 
            bool normRatios)
		{
			var pg = combinedData.GetProteinGroupAt(i);
			IDictionary<int, IdentifiedPeptide> peptideMap = pg.GetPeptideMap(combinedData.GetPeptides());
			int[][] pepIds;
			double[][] intensities;
			double[][] ratios;
			int[][] fileInds;
			bool[][] hasMsms;
			double[][] pep2;
			double[] totalIntensities, peps;
			GetProteinInfoHybrid(pg, combinedData, rawFileIndices, exps.Count, norm, out pepIds,
				out intensities, out ratios, out fileInds, out hasMsms, out pep2, out totalIntensities, out peps, 
				mqpar, peptideMap, fileIndices, normRatios);
			int[][] counts;
			double[][] lratios = CalcLogRatiosHybrid(intensities, ratios, fileInds, hasMsms, pep2, pepIds, norm, minRatioCount,
				out counts, prefracMaxIntensity, mqpar.lfqRequireMsms);
			int[] block = GetQuantificationBlock(lratios, peps);
			double[] res = CalcResultIntensitiesWeights(block, exps.Count, lratios, totalIntensities);
			result.SetRow(res, i, 0);
		}

		/// <summary>
		/// Computes the intensity row for protein group i and label silInd: per-experiment
		/// evidence, pairwise log ratios, the chosen connected block of experiments, and finally
		/// the intensities rebuilt from those ratios.
		/// </summary>
		private static void Calc(int i, BasicCombinedData combinedData,
			IList<HashSet<int>> rawFileIndices, int silInd, ICollection<string> exps, IList<double> norm, DorleRaParams mqpar, int minRatioCount,
			LabelFreeQuantResult result, bool prefracMaxIntensity, int[] fileIndices, int multiplicity,
			IntensityCorrectionFunc icf)
		{
			var pg = combinedData.GetProteinGroupAt(i);
			IDictionary<int, IdentifiedPeptide> peptideMap = pg.GetPeptideMap(combinedData.GetPeptides());
			int[][] pepIds;
			int[][] charges;
			double[][] intensities;
			int[][] fileInds;
			bool[][] hasMsms;
			double[] totalIntensities, peps;
			GetProteinInfo(pg, combinedData, rawFileIndices, silInd, exps.Count, norm, out pepIds, out charges, out intensities,
				out fileInds, out hasMsms, out totalIntensities, out peps, mqpar, peptideMap,
				fileIndices, multiplicity);
			int[][] counts;
			double[][] lratios = CalcLogRatios(intensities, fileInds, hasMsms, pepIds, charges, norm, minRatioCount,
				out counts, prefracMaxIntensity, mqpar.lfqStabilizeLargeRatios, icf, mqpar.lfqRequireMsms);
			int[] block = GetQuantificationBlock(lratios, peps);
			double[] res = CalcResultIntensitiesWeights(block, exps.Count, lratios, totalIntensities);
			result.SetRow(res, i, silInd);
		}

		/// <summary>
		/// Rebuilds intensities for the experiments in block from their pairwise log ratios;
		/// experiments outside the block stay 0. A block of one keeps its total intensity.
		/// Otherwise each experiment gets the sum of its ratios divided by (pair count + 1),
		/// exponentiated and scaled so the block's mean equals the mean total intensity.
		/// </summary>
		private static double[] CalcResultIntensitiesWeights(IList<int> block,
			int nexp, IList<double[]> lratios, IList<double> totalIntensities)
		{
			double[] ints = new double[nexp];
            if(block.Count == 1)
            {
				ints[block[0]] = totalIntensities[block[0]];
            }
			else
			{
				double[] sum = new double[block.Count];
				int[] count = new int[block.Count];
				IEnumerable<int[]> inds = GetIndices(block, lratios);
				foreach(var ind in inds)
				{
					// block is sorted and ind[0] > ind[1], so this reads the stored lower-triangle
					// entry log(I[block[ind[0]]] / I[block[ind[1]]]), which raises the first
					// experiment and lowers the second.
					double lr = lratios[block[ind[0]]][block[ind[1]]];
					sum[ind[0]] += lr;
					count[ind[0]]++;
					sum[ind[1]] -= lr;
					count[ind[1]]++;
				}
				for (int i = 0; i < sum.Length; i++)
				{
					// Example with two experiments, totals 100 and 200, and log ratio ln 2: the
					// sums are ±0.693, halved to ±0.347, giving 0.707 and 1.414, mean 1.061;
					// scaled by 150/1.061 this yields 100 and 200.
					sum[i] = sum[i] / (count[i] + 1);
				}
				
				double totIntensity = 0;
				foreach (var b in block)
				{
					totIntensity += totalIntensities[b];
				}
				totIntensity /= block.Count;
				double[] results = new double[block.Count];
				for (int i = 0; i < block.Count; i++)
				{
					results[i] = sum[i];
				}
				double sumResult = 0;
				for (int i = 0; i < block.Count; i++)
				{
					sumResult += Math.Exp(results[i]);
				}
				sumResult /= block.Count;
				for (int i = 0; i < block.Count; i++)
				{
					results[i] = Math.Exp(results[i]);
					results[i] *= totIntensity / sumResult;
				}
				for (int i = 0; i < block.Count; i++)
				{
					ints[block[i]] = results[i];
				}
			}
			return ints;
		}

		/// <summary>
		/// Builds connected groups of experiments linked by non-NaN log ratios and keeps the
		/// largest. Among equally large groups it takes the one whose product of per-experiment
		/// peptide error probabilities is smallest.
		/// </summary>
		private static int[] GetQuantificationBlock(IList<double[]> lratios, IList<double> peps)
		{
            int[] result;
			var blocksT = GetBlocks(lratios);
			var blocks = GetLargestBlocks(blocksT);
			if(blocks.Length == 1)
			{
				result = blocks[0];
			}
			else
			{
				double[] pepProds = new double[blocks.Length];
				for (int i = 0; i < blocks.Length; i++)
				{
					pepProds[i] = peps.SubArray(blocks[i]).Product();
				}
				result = blocks[pepProds.MinInd()];
			}
			return result;
		}

		/// <summary>
		/// Builds a lower-triangular matrix of hybrid log ratios: row j holds entries for each k
		/// &lt; j, so three experiments give rows of length 0, 1 and 2. counts mirrors it with the
		/// shared peptide count, or 0 where the ratio is NaN.
		/// </summary>
		static double[][] CalcLogRatiosHybrid(IList<double[]> intensities, IList<double[]> ratios, 
            IList<int[]> fileInds, IList<bool[]> hasMsms, IList<double[]> pep2, 
            IList<int[]> pepIds, IList<double> norm, int minPeptides, out int[][] counts, 
            bool prefracMaxIntensity, bool requireMsms)
		{
			int len = intensities.Count;
			var log2T = new double[len][];
			counts = new int[len][];
			for (int j = 0; j < len; j++)
			{
				var log2TPart = new double[j];
				counts[j] = new int[j];
				for (int k = 0; k < j; k++)
				{
					int count;
					log2TPart[k] = CalcLogRatioHybrid(intensities[j], ratios[j], fileInds[j], hasMsms[j],
						pep2[j], intensities[k], ratios[k], fileInds[k], hasMsms[k], pep2[k], pepIds[j], pepIds[k], norm,
						minPeptides, out count, prefracMaxIntensity, requireMsms);
					counts[j][k] = count;
				}
				log2T[j] = log2TPart;
			}
			return log2T;
		}

		/// <summary>
		/// Builds a lower-triangular matrix where lratios[j][k] for k &lt; j is log(I_j / I_k) from
		/// peptide and charge keys shared by both experiments, or NaN when too few are shared;
		/// counts mirrors it with the shared count, set to 0 when the ratio is NaN.
		/// </summary>
		private static double[][] CalcLogRatios(IList<double[]> intensities,
			IList<int[]> fileInds, IList<bool[]> hasMsms, IList<int[]> pepIds, IList<int[]> charges, IList<double> norm, 
			int minPeptides, out int[][] counts, bool prefracMaxIntensity, bool stabilize, 
			IntensityCorrectionFunc icf, bool requireMsms)
		{
			int len = intensities.Count;
			var log2T = new double[len][];
			counts = new int[len][];
			for (int j = 0; j < len; j++)
			{
				var log2TPart = new double[j];
				counts[j] = new int[j];
				for (int k = 0; k < j; k++)
				{
					int count;
					log2TPart[k] = CalcLogRatio(intensities[j], fileInds[j], hasMsms[j],
						intensities[k], fileInds[k], hasMsms[k], pepIds[j], pepIds[k], charges[j], charges[k], norm, 
						minPeptides, out count, prefracMaxIntensity, stabilize, icf, requireMsms);
					counts[j][k] = count;
				}
				log2T[j] = log2TPart;
			}
			return log2T;
		}

		/// <summary>
		/// Collects per-experiment evidence for the hybrid path by calling the single-experiment
		/// overload once for each experiment's raw file set.
		/// </summary>
		private static void GetProteinInfoHybrid(ProteinGroup proteinGroup, 
			BasicCombinedData combinedData, IList<HashSet<int>> rawFileIndices, int nexp, IList<double> norm,
			out int[][] pepIds, out double[][] intensities, out double[][] ratios, out int[][] fileInds, out bool[][] hasMsms,
			out double[][] pep2, out double[] totalIntensities, out double[] peps,
			DorleRaParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices,
            bool normRatios)
		{
			pepIds = new int[nexp][];
			intensities = new double[nexp][];
			ratios = new double[nexp][];
			fileInds = new int[nexp][];
			hasMsms = new bool[nexp][];
			pep2 = new double[nexp][];
			totalIntensities = new double[nexp];
			peps = new double[nexp];
			for (int i = 0; i < nexp; i++)
			{
				GetProteinInfoHybrid(proteinGroup, combinedData, rawFileIndices[i], 
					norm, out totalIntensities[i], out pepIds[i], out intensities[i], out ratios[i],
					out fileInds[i], out hasMsms[i], out pep2[i], out peps[i], mqpar, peptideMap,
					fileIndices, normRatios);
			}
		}

		/// <summary>
		/// Collects, for each experiment in turn, the evidence arrays, totals and error products
		/// used by Calc for one label index.
		/// </summary>
		private static void GetProteinInfo(ProteinGroup proteinGroup,
			BasicCombinedData combinedData, IList<HashSet<int>> rawFileIndices, int mInd, int nexp, IList<double> norm,
			out int[][] pepIds, out int[][] charges, out double[][] intensities, out int[][] fileInds, out bool[][] hasMsms,
			out double[] totalIntensities, out double[] peps,
			DorleRaParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices,
			int multiplicity)
		{
			pepIds = new int[nexp][];
			charges = new int[nexp][];
			intensities = new double[nexp][];
			fileInds = new int[nexp][];
			hasMsms = new bool[nexp][];
			totalIntensities = new double[nexp];
			peps = new double[nexp];
			for (int i = 0; i < nexp; i++)
			{
				GetProteinInfo(proteinGroup, combinedData, rawFileIndices[i], mInd,
					norm, out totalIntensities[i], out pepIds[i], out charges[i], out intensities[i],
					out fileInds[i], out hasMsms[i], out peps[i], mqpar, peptideMap, fileIndices,
					multiplicity);
			}
		}

		/// <summary>
		/// For one experiment, gathers each evidence's peptide id, label-0 intensity, inverted
		/// label ratio, file position, MS/MS flag and error probability. Multiplet evidence comes
		/// first, followed by isotope MS/MS evidence with positive intensity. It also returns the
		/// product of peptide error probabilities and the summed normalized intensity.
		/// </summary>
		private static void GetProteinInfoHybrid(ProteinGroup proteinGroup, 
			BasicCombinedData combinedData, HashSet<int> rawFileIndices, IList<double> norm,
			out double totalIntensities, out int[] pepIds, out double[] intensities, out double[] ratios, 
			out int[] fileInds, out bool[] hasMsms, out double[] pep2, out double peps,
			DorleRaParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices,
            bool normRatios)
		{
			MultipletEvidence[] mev = proteinGroup.GetMultipletEvidenceRestricted(combinedData, 
				rawFileIndices, mqpar.quantMode, mqpar.useCounterparts, 
                mqpar.restrictProteinQuantification, peptideMap);
			int len = mev.Length;
			var pepsMaxMq = new int[len];
			var intsMaxMq = new double[len];
			var rats = new double[len];
			var fileIndicesMaxMq = new int[len];
			var hasMsmsMq = new bool[len];
            var pepMaxMq = new double[len];
			for (int i = 0; i < len; i++)
			{
				MultipletEvidence ev = mev[i];
                pepsMaxMq[i] = combinedData.GetModifiedPeptideAt(ev.ModifiedPeptideId).PeptideId;
				intsMaxMq[i] = ev.GetIntensity(0);
                // The ratio is inverted, using the normalized or the raw ratio according to
                // normRatios; evidence from MS/MS-identified isotope patterns has no ratio and
                // keeps NaN.
                rats[i] = 1 / (normRatios ? ev.GetNormalizedRatio(1, 0) : ev.GetRatio(1, 0));
				// Position of the raw file inside the sorted LFQ file list, which must be sorted
				// for Array.BinarySearch; it is negative when the file is not in the list, and
				// such entries then get no normalization factor.
				fileIndicesMaxMq[i] = Array.BinarySearch(fileIndices, ev.RawFileIndex);

				hasMsmsMq[i] = ev is MultipletMsmsEvidence || ev is MultipletAifEvidence;
				pepMaxMq[i] = ev.GetPep();
			}
			IsotopeMsmsEvidence[] iev = proteinGroup.GetIsotopeMsmsEvidenceRestricted(
                combinedData, rawFileIndices, mqpar.quantMode, 
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);

			int len1 = iev.Length;
			var pepsSilMq = new int[len1];
			var intsSilMq = new double[len1];
			var ratsSil = new double[len1];
			var fileIndicesSilMq = new int[len1];
			var hasMsmsSilMq = new bool[len1];
            var pepSilMq = new double[len1];
			for (int i = 0; i < len1; i++)
			{
				IsotopeMsmsEvidence ev = iev[i];
			    pepsSilMq[i] = combinedData.GetModifiedPeptideAt(ev.ModifiedPeptideId).PeptideId;
				double intens = 0;
				ratsSil[i] = double.NaN;
				// Requantified isotope evidence reports the label-0 intensity; otherwise the
				// intensity is used only when the best MS/MS hit was assigned to label 0, else it
				// stays 0.
				if (ev.IsRequantified)
				{
					intens = ev.GetIntensity(0);
				}
				else
				{
					int bestMultInd = ev.GetBestPepMsmsHit().MultipletIndexArray[0];
					if (bestMultInd == 0)
					{
						intens = ev.Intensity;
					}
				}
                intsSilMq[i] = intens;
				fileIndicesSilMq[i] = Array.BinarySearch(fileIndices, ev.RawFileIndex);
			    hasMsmsSilMq[i] = ev.GetBestPepMsmsHit().MultipletIndexArray[0] == 0;
			    pepSilMq[i] = ev.GetPep();
			}
			// Collects the indices of positive-intensity isotope entries; these are the entries
			// kept by the following SubArray calls.
			var toBeRemoved = new List<int>();
			for (int i = 0; i < len1; i++)
			{
				if (intsSilMq[i] > 0)
				{
					toBeRemoved.Add(i);
				}
			}
			int[] inds = toBeRemoved.ToArray();
			pepsSilMq = pepsSilMq.SubArray(inds);
			intsSilMq = intsSilMq.SubArray(inds);
			ratsSil = ratsSil.SubArray(inds);
			fileIndicesSilMq = fileIndicesSilMq.SubArray(inds);
			hasMsmsSilMq = hasMsmsSilMq.SubArray(inds);
            pepSilMq = pepSilMq.SubArray(inds);
            // Multiplet entries come first and isotope entries follow, and every output array uses
            // that same order so a single index addresses one evidence across all of them.
            pepIds = pepsMaxMq.Concat(pepsSilMq);
			intensities = intsMaxMq.Concat(intsSilMq);
            ratios = rats.Concat(ratsSil);
			fileInds = fileIndicesMaxMq.Concat(fileIndicesSilMq);
			hasMsms = hasMsmsMq.Concat(hasMsmsSilMq);
			pep2 = pepMaxMq.Concat(pepSilMq);
			peps = CalcPep(pepIds, combinedData);
			totalIntensities = CalcIntensity(intensities, fileInds, norm, false);
		}

		/// <summary>
		/// For one experiment and label mInd, gathers each evidence's peptide id, charge,
		/// intensity, file position and MS/MS flag, keeping at most one entry per peptide, charge
		/// and file. A negative mInd uses the summed intensity over labels; isotope MS/MS evidence
		/// is ignored below multiplicity 2.
		/// </summary>
		private static void GetProteinInfo(ProteinGroup proteinGroup,
			BasicCombinedData combinedData, HashSet<int> rawFileIndices, int mInd, IList<double> norm,
			out double totalIntensities, out int[] pepIds, out int[] charges, out double[] intensities, out int[] fileInds, out bool[] hasMsms,
			out double peps,
			DorleRaParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices,
			int multiplicity)
		{
			MultipletEvidence[] mev = proteinGroup.GetMultipletEvidenceRestricted(combinedData,
				rawFileIndices, mqpar.quantMode, mqpar.useCounterparts, 
                mqpar.restrictProteinQuantification, peptideMap);
			int len = mev.Length;
			var pepsMaxMq = new int[len];
			var chMaxMq = new int[len];
			var intsMaxMq = new double[len];
			var fileIndicesMaxMq = new int[len];
			var hasMsmsMq = new bool[len];
			for (int i = 0; i < len; i++)
			{
				MultipletEvidence ev = mev[i];
				pepsMaxMq[i] = combinedData.GetModifiedPeptideAt(ev.ModifiedPeptideId).PeptideId;
				chMaxMq[i] = ev.Charge;
				// mInd < 0 sums over labels; otherwise the intensity of that label is used.
				intsMaxMq[i] = mInd < 0 ? ev.GetIntensitySum() : ev.GetIntensity(mInd);
				fileIndicesMaxMq[i] = Array.BinarySearch(fileIndices, ev.RawFileIndex);
				hasMsmsMq[i] = ev is MultipletMsmsEvidence || ev is MultipletAifEvidence;
			}
			IsotopeMsmsEvidence[] iev = proteinGroup.GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
			if (multiplicity < 2)
			{
				iev = new IsotopeMsmsEvidence[0];
			}
			int len1 = iev.Length;
			var pepsSilMq = new int[len1];
			var chSilMq = new int[len1];
			var intsSilMq = new double[len1];
			var fileIndicesSilMq = new int[len1];
			var hasMsmsSilMq = new bool[len1];
			for (int i = 0; i < len1; i++)
			{
				IsotopeMsmsEvidence ev = iev[i];
				pepsSilMq[i] = combinedData.GetModifiedPeptideAt(ev.ModifiedPeptideId).PeptideId;
				chSilMq[i] = ev.Charge;
				double intens = 0;
				// Requantified evidence gives this label's intensity directly; otherwise the
				// intensity counts only when the best MS/MS hit belongs to label mInd, and stays 0
				// otherwise.
				if (ev.IsRequantified)
				{
					intens = ev.GetIntensity(mInd);
				}
				else
				{
					int bestMultInd = ev.GetBestPepMsmsHit().MultipletIndexArray[0];
					if (bestMultInd == mInd)
					{
						intens = ev.Intensity;
					}
				}
				intsSilMq[i] = intens;
				fileIndicesSilMq[i] = Array.BinarySearch(fileIndices, ev.RawFileIndex);
				hasMsmsSilMq[i] = ev.GetBestPepMsmsHit().MultipletIndexArray[0] == mInd;
			}
			// Keeps only isotope entries with positive intensity, so a zero from an unmatched
			// label never enters the ratios.
			var toBeRemoved = new List<int>();
			for (int i = 0; i < len1; i++)
			{
				if (intsSilMq[i] > 0)
				{
					toBeRemoved.Add(i);
				}
			}
			int[] inds = toBeRemoved.ToArray();
			pepsSilMq = pepsSilMq.SubArray(inds);
			chSilMq = chSilMq.SubArray(inds);
			intsSilMq = intsSilMq.SubArray(inds);
			fileIndicesSilMq = fileIndicesSilMq.SubArray(inds);
			hasMsmsSilMq = hasMsmsSilMq.SubArray(inds);
			pepIds = pepsMaxMq.Concat(pepsSilMq);
			charges = chMaxMq.Concat(chSilMq);
			intensities = intsMaxMq.Concat(intsSilMq);
			fileInds = fileIndicesMaxMq.Concat(fileIndicesSilMq);
			hasMsms = hasMsmsMq.Concat(hasMsmsSilMq);
			// Deduplicates by peptide, charge and file position so repeated evidence for one
			// feature is not counted more than once in the ratios and totals.
			FilterEvidenceByFile(ref pepIds, ref charges, ref intensities, ref fileInds, ref hasMsms);
			peps = CalcPep(pepIds, combinedData);
			// Totals always sum across files, independent of prefracMaxIntensity.
			totalIntensities = CalcIntensity(intensities, fileInds, norm, false);
		}

		/// <summary>
		/// Groups the parallel arrays by (peptide id, charge, file position) and keeps one index
		/// per group, the one with the highest intensity. The kept order follows dictionary
		/// enumeration; downstream steps regroup by key or sum, so order has no effect on results.
		/// </summary>
		private static void FilterEvidenceByFile(ref int[] pepIds, ref int[] charges, ref double[] intensities, 
			ref int[] fileInds, ref bool[] hasMsms)
		{
			var dict = new Dictionary<Tuple<int, int, int>, List<int>>();
			for (int i = 0; i < pepIds.Length; i++)
			{
				var key = new Tuple<int, int, int>(pepIds[i], charges[i], fileInds[i]);
				if (!dict.ContainsKey(key))
				{
					dict.Add(key, new List<int>());
				}
				dict[key].Add(i);
			}
			var keepers = new List<int>();
			foreach (var list in dict.Values)
			{
				int bestInd = GetBestInd(list, intensities);
				keepers.Add(bestInd);
			}
			pepIds = pepIds.SubArray(keepers);
			charges = charges.SubArray(keepers);
			intensities = intensities.SubArray(keepers);
			fileInds = fileInds.SubArray(keepers);
			hasMsms = hasMsms.SubArray(keepers);
		}

		/// <summary>
		/// Returns the original index of the most intense entry among inds.
		/// </summary>
		private static int GetBestInd(IList<int> inds, IList<double> intensities)
		{
			double[] subInts = intensities.SubArray(inds);
			int maxInd = subInts.MaxInd();
			return inds[maxInd];
		}

		/// <summary>
		/// Multiplies the peptide error probability once for every entry in pepIds, so a peptide
		/// that appears several times contributes its factor that many times; empty input gives 1.
		/// </summary>
		private static double CalcPep(IEnumerable<int> pepIds, BasicCombinedData data)
		{
			double pep = 1;
			foreach (int pepId in pepIds)
			{
				pep *= data.GetPeptideAt(pepId).GetPep();
			}
			return pep;
		}

		/// <summary>
		/// Returns all blocks whose length equals the maximum length, so ties are kept for
		/// GetQuantificationBlock to break.
		/// </summary>
		private static int[][] GetLargestBlocks(IEnumerable<int[]> blocks)
		{
			int len = 0;
			foreach (int[] block in blocks)
			{
				if (block.Length > len)
				{
					len = block.Length;
				}
			}
			var blockList = new List<int[]>();
			foreach (int[] block in blocks)
			{
				if (block.Length == len)
				{
					blockList.Add(block);
				}
			}
			return blockList.ToArray();
		}

		/// <summary>
		/// Log ratio between experiments j and k for the hybrid path. Shared peptides give
		/// per-peptide intensities and median label ratios, while one-sided peptides give extra
		/// intensities; FitRatioHybrid combines them. The result is NaN, with count 0, when fewer
		/// than minPeptides peptides are shared or the fit fails.
		/// </summary>
		private static double CalcLogRatioHybrid(IList<double> intIn1, IList<double> ratioIn1, IList<int> fileIndIn1,
            IList<bool> hasMsms1, IList<double> pep21, 
			IList<double> intIn2, IList<double> ratioIn2, IList<int> fileIndIn2, IList<bool> hasMsms2, IList<double> pep22,
			IList<int> pepIdsj, IList<int> pepIdsk, IList<double> norm, int minPeptides, out int count, bool prefracMaxIntensity, bool requireMsms)
		{
			double[][] intJ, intK, rJ, rK;
            int[][]fileIndJ, fileIndK;
			double[][] intJu, intKu;
			int[][] fileIndJu, fileIndKu;
			double[] commonPep;
			int cnt = GetCommonIntensitiesHybrid(intIn1, ratioIn1, fileIndIn1, hasMsms1, pep21,
				intIn2, ratioIn2, fileIndIn2, hasMsms2, pep22,
				pepIdsj, pepIdsk,
				out intJ, out rJ, out fileIndJ, out intK, out rK, out fileIndK, out commonPep, 
                out intJu, out fileIndJu, out intKu, out fileIndKu, requireMsms);
            // The shared-peptide threshold is applied before any intensity is computed.
            if(cnt < minPeptides)
			{
				count = 0;
				return double.NaN;
			}
			var intensityJ = new double[intJ.Length];
			var intensityK = new double[intJ.Length];
            for (int l = 0; l < intensityJ.Length; l++)
			{
				intensityJ[l] = CalcIntensity(intJ[l], fileIndJ[l], norm, prefracMaxIntensity);
				intensityK[l] = CalcIntensity(intK[l], fileIndK[l], norm, prefracMaxIntensity);
			}
			var ratiosj = new double[rJ.Length];
			var ratiosk = new double[rK.Length];
			for (int i = 0; i < ratiosj.Length; i++)
			{
				// Each shared peptide's ratio is the median of its non-NaN ratios, or NaN when
				// none exist; MedianRatioHybrid then falls back to intensities.
				ratiosj[i] = CalcRatio(rJ[i]);
				ratiosk[i] = CalcRatio(rK[i]);
			}
			var intJUnm = new double[intJu.Length];
			for (int i = 0; i < intJUnm.Length; i++)
			{
				intJUnm[i] = CalcIntensity(intJu[i], fileIndJu[i], norm, prefracMaxIntensity);
			}
			var intKUnm = new double[intKu.Length];
			for (int i = 0; i < intKUnm.Length; i++)
			{
				intKUnm[i] = CalcIntensity(intKu[i], fileIndKu[i], norm, prefracMaxIntensity);
			}
			count = cnt;
			double ratio = FitRatioHybrid(intensityJ, intensityK, ratiosj, ratiosk,
                intJUnm, intKUnm);
			if (double.IsNaN(ratio))
			{
				count = 0; return double.NaN;
			}
			return Math.Log(ratio);
		}

		/// <summary>
		/// Log ratio between experiments j and k from peptide and charge keys present in both.
		/// Their corrected, normalized intensities feed FitRatio, together with keys seen on only
		/// one side. The result is NaN, with count 0, below minPeptides shared keys or when the fit
		/// gives NaN.
		/// </summary>
		private static double CalcLogRatio(IList<double> intIn1, IList<int> fileIndIn1, IList<bool> hasMsms1,
			IList<double> intIn2, IList<int> fileIndIn2, IList<bool> hasMsms2, IList<int> pepIdsj, IList<int> pepIdsk,
			IList<int> chargesj, IList<int> chargesk, IList<double> norm, int minPeptides, out int count, 
			bool prefracMaxIntensity, bool stabilize, IntensityCorrectionFunc icf, bool requireMsms)
		{
			double[][] intJ, intK, intJu, intKu;
			int[][] fileIndJ, fileIndK, fileIndJu, fileIndKu;
			int cnt = GetCommonIntensities(intIn1, fileIndIn1, hasMsms1, intIn2, fileIndIn2, hasMsms2,
				pepIdsj, pepIdsk, chargesj, chargesk,
				out intJ, out fileIndJ, out intK, out fileIndK, out intJu, out fileIndJu, out intKu, out fileIndKu, requireMsms);
			if (cnt < minPeptides)
			{
				count = 0;
				return double.NaN;
			}
			var intensityJ = new double[intJ.Length];
			var intensityK = new double[intJ.Length];
			for (int l = 0; l < intensityJ.Length; l++)
			{
				intensityJ[l] = CalcIntensityFit(intJ[l], fileIndJ[l], norm, prefracMaxIntensity, icf);
				intensityK[l] = CalcIntensityFit(intK[l], fileIndK[l], norm, prefracMaxIntensity, icf);
			}
			var intensityJu = new double[intJu.Length];
			for (int l = 0; l < intensityJu.Length; l++)
			{
				intensityJu[l] = CalcIntensityFit(intJu[l], fileIndJu[l], norm, prefracMaxIntensity, icf);
			}
			var intensityKu = new double[intKu.Length];
			for (int l = 0; l < intensityKu.Length; l++)
			{
				intensityKu[l] = CalcIntensityFit(intKu[l], fileIndKu[l], norm, prefracMaxIntensity, icf);
			}
			count = cnt;
			double ratio = FitRatio(intensityJ, intensityK, intensityJu, intensityKu, stabilize);
			if (double.IsNaN(ratio))
			{
				count = 0;
				return double.NaN;
			}
			return Math.Log(ratio);
		}

		/// <summary>
		/// Blends the median of per-peptide ratios with the ratio of summed intensities over all
		/// peptides, according to how many peptides exist per shared peptide. If either estimate is
		/// NaN the other is returned.
		/// </summary>
		private static double FitRatioHybrid(IList<double> i1, IList<double> i2, IList<double> r1, IList<double> r2,
            IList<double> i1U, IList<double> i2U)
		{
			double med = MedianRatioHybrid(i1, i2, r1, r2);
			double total = GetProtRatio(i1, i2, i1U, i2U);
			if (double.IsNaN(med))
			{
				return total;
			}
			if (double.IsNaN(total))
			{
				return med;
			}
			int count = i1.Count;
			// The denominator side with more peptides, shared plus one-sided, defines the total
			// count.
			int total1Count = Math.Max(i1.Count + i1U.Count, i2.Count + i2U.Count);
			if (count == total1Count)
			{
				return med;
			}
			// frac below 2.5 keeps the median, above 5 keeps the total-intensity ratio, and
			// between them the two are mixed in log space.
			double frac = (double)total1Count / count;
			if (frac < 2.5)
			{
				return med;
			}
			if (frac > 5)
			{
				return total;
			}
			// Example: 2 shared peptides out of 6 gives frac = 3 and weight 0.2, so the result is
			// exp(0.2·ln total + 0.8·ln median).
			double wTot = (frac - 2.5) / 2.5;
			med = Math.Log(med);
			total = Math.Log(total);
			double ret = total * wTot + med * (1 - wTot);
			return Math.Exp(ret);
		}

		/// <summary>
		/// Same blending as FitRatioHybrid but with a median of intensity ratios only; when
		/// stabilize is false the median is returned directly and one-sided peptides are ignored.
		/// </summary>
		private static double FitRatio(IList<double> i1, IList<double> i2, IList<double> i1U, IList<double> i2U,
			bool stabilize)
		{
			double med = MedianRatio(i1, i2);
			if (!stabilize)
			{
				return med;
			}
            double total = GetProtRatio(i1, i2, i1U, i2U);
            if (double.IsNaN(med))
            {
                return total;
            }
            if (double.IsNaN(total))
            {
                return med;
            }
            int count = i1.Count;
            int total1Count = Math.Max(i1.Count + i1U.Count, i2.Count + i2U.Count);
            if (count == total1Count)
            {
                return med;
            }
            double frac = (double)total1Count / count;
            if (frac < 2.5)
            {
                return med;
            }
            if (frac > 5)
            {
                return total;
            }
            double wTot = (frac - 2.5) / 2.5;
            med = Math.Log(med);
            total = Math.Log(total);
            double ret = total * wTot + med * (1 - wTot);
            return Math.Exp(ret);
		}

		/// <summary>
		/// Median over shared peptides of their log ratio, using label ratios when both are finite
		/// and falling back to intensity log ratios otherwise, then exponentiated.
		/// </summary>
		private static double MedianRatioHybrid(IList<double> i1, IList<double> i2, IList<double> r1, IList<double> r2)
		{
			var lratios = new double[i1.Count];
			for (int i = 0; i < i1.Count; i++)
			{
				double ratio1 = r1[i];
				double ratio2 = r2[i];
				if (double.IsNaN(ratio1) || double.IsInfinity(ratio1) || double.IsNaN(ratio2) || double.IsInfinity(ratio2))
				{
					lratios[i] = Math.Log(i1[i]) - Math.Log(i2[i]);
				}
				else
				{
					lratios[i] = Math.Log(ratio1) - Math.Log(ratio2);
				}
			}
			double median = lratios.Median();
			return Math.Exp(median);
		}

		/// <summary>
		/// Exponentiated median of per-peptide log intensity ratios; inputs are expected to be
		/// positive so the logarithms stay finite.
		/// </summary>
		private static double MedianRatio(IList<double> i1, IList<double> i2)
		{
			var lratios = new double[i1.Count];
			for (int i = 0; i < i1.Count; i++)
			{
				lratios[i] = Math.Log(i1[i]) - Math.Log(i2[i]);
			}
			double median = lratios.Median();
			return Math.Exp(median);
		}

		/// <summary>
		/// Ratio of total intensity, shared plus one-sided, of the first experiment over the
		/// second; a non-positive or infinite ratio becomes NaN so the caller falls back to the
		/// median.
		/// </summary>
		private static double GetProtRatio(IList<double> i1, IList<double> i2, IList<double> i1U, IList<double> i2U)
		{
			double ratio = (i1.Sum() + i1U.Sum()) / (i2.Sum() + i2U.Sum());
			return ratio <= 0 || double.IsInfinity(ratio) ? double.NaN : ratio;
		}

		/// <summary>
		/// Sets up the least-squares problem for file normalization. Each modified peptide's
		/// positive intensities are flattened into one list, with per peptide and experiment lists
		/// of indices into it. Coefficients are log factors for every LFQ file except position 0,
		/// the reference, which is why the array has one fewer entry than the file list.
		/// </summary>
		private static double[] CalcNormCoefficients(CombinedData combinedData,
			int[] fileInds,
			int nthreads, DorleRaParams mqpar,
			bool prefracMaxIntensity
			)
        {
            // The group parameters of the first LFQ file decide the hybrid mode and the graph
            // settings for the whole set.
            var gparS = mqpar.groups[mqpar.ParamGroupIndices[fileInds[0]]];
            bool hybrid = gparS.lfqMode == LfqMode.Hybrid;
			if (hybrid && gparS.multiplicity != 2)
			{
				throw new Exception("Hybrid quantification can only be applied to multiplicity = 2 data.");
			}
			// Pairs of LFQ file positions sharing a fraction and experiment; their coefficients
			// are pulled together by a weak penalty in the fit.
			Tuple<int, int>[] redundantFilesInds = GetRedundantFiles(mqpar, fileInds);
            double[] normCoeffs = new double[fileInds.Length - 1];
			double chisq;

            int nPeptides = combinedData.ModifiedPeptideCount;
            string[] exps = mqpar.GetExperimentValues(fileInds);
            int ng = exps.Length;
            Array.Sort(exps);
            int[][] expFileInds = new int[exps.Length][];
            for (int i = 0; i < ng; i++)
            {
                expFileInds[i] = mqpar.GetFileIndices(exps[i]).ToArray();
            }
            // redundantIndices[peptide, experiment] lists indices into listIntensities; an empty
            // array means the peptide is absent there and every pair using it is skipped.
            int[,][] redundantIndices = new int[nPeptides, ng][];
            List<double> listIntensities = new List<double>();
            List<int> listRawFileIds = new List<int>();
            for (int i = 0; i < nPeptides; i++)
            {
                ModificationSpecificPeptide ip = combinedData.GetModifiedPeptideAt(i);
                MultipletEvidence[][] mevX = GetEvidenceByFile(ip, combinedData, mqpar);
                for (int j = 0; j < ng; j++)
                {
                    MultipletEvidence[] mev = ArrayUtils.Concat(mevX.SubArray(expFileInds[j]));
                    var indsLfq = new List<int>();
                    for (int l = 0; l < mev.Length; l++)
                    {
                        // Hybrid fits use label 0 only; otherwise intensities are summed over
                        // labels.
                        double intens = hybrid ? mev[l].GetIntensity(0) : mev[l].GetIntensitySum();
                        int ind = GetSubsetIndex(fileInds, mev[l].RawFileIndex);
                        // Only positive intensities from files inside the LFQ set are used;
                        // listRawFileIds stores the file's position in fileInds, which is also how
                        // coefficients are indexed (position p uses normCoeffs[p−1]).
                        if(intens > 0 && ind >= 0)
                        {
							indsLfq.Add(listIntensities.Count);
							listIntensities.Add(intens);
							listRawFileIds.Add(ind);
                        }
                    }
                    redundantIndices[i, j] = indsLfq.ToArray();
                }
            }

            int minEdgesPerNode = gparS.lfqMinEdgesPerNode;
            int avEdgesPerNode = gparS.lfqAvEdgesPerNode;
            // Chooses which experiment pairs form residuals; all pairs unless fastLfq thins the
            // graph.
            var indexPairs = GetIndexPairs(ng, minEdgesPerNode, avEdgesPerNode,
                combinedData, mqpar, expFileInds, gparS.fastLfq);
			// The redundant-file penalty weight is 1e-4.
			FitNonlin(normCoeffs, out chisq, 
                redundantIndices, listIntensities.ToArray(), listRawFileIds.ToArray(), 
                mqpar, nthreads, prefracMaxIntensity, redundantFilesInds, 
                1e-4, indexPairs);
            return normCoeffs;
		}

		/// <summary>
		/// Position of a raw file index in the sorted fileIndices, negative when absent.
		/// </summary>
		private static int GetSubsetIndex(int[] fileIndices, int ind)
		{
			return Array.BinarySearch(fileIndices, ind);
		}

		/// <summary>
		/// Returns the experiment pairs used in the normalization fit. With fastLfq and more than
		/// avEdgesPerNode + 1 experiments, it starts from the complete graph and removes edges in
		/// the order of their shared-peptide counts. It removes no edge that would leave an
		/// endpoint too sparse or split the graph, and stops at the target edge count.
		/// </summary>
		private static List<Tuple<int, int>> GetIndexPairs(int nexp, int minEdgesPerNode,
			int avEdgesPerNode, CombinedData combinedData, BasicParams mqpar, IList<int[]> rawFileIndices, 
            bool fastLfq)
		{
		    if (fastLfq && nexp > avEdgesPerNode + 1)
		    {
		        int[][] nPepsAll = GetPepCounts(nexp, combinedData, mqpar, rawFileIndices);
		        List<int> nPeps = new List<int>();
		        List<Tuple<int, int>> indPairs = new List<Tuple<int, int>>();
		        for (int i = 0; i < nexp; i++)
		        {
		            for (int j = 0; j < i; j++)
		            {
		                indPairs.Add(new Tuple<int, int>(i, j));
		                nPeps.Add(nPepsAll[i][j]);
		            }
		        }
		        // Pairs are reordered by their shared-peptide counts according to Order, which
		        // sets the order in which edges are tried for removal.
		        int[] order = nPeps.Order();
		        indPairs = indPairs.SubList(order);
		        // keep is lower triangular: keep[i][j] for j < i marks the edge between
		        // experiments i and j.
		        bool[][] keep = new bool[nexp][];
		        for (int i = 0; i < nexp; i++)
		        {
		            keep[i] = new bool[i];
		            for (int j = 0; j < i; j++)
		            {
		                keep[i][j] = true;
		            }
		        }
		        // Example: 10 experiments with avEdgesPerNode 3 start from 45 edges and stop at 45
		        // − 7·6/2 = 24.
		        int count = (nexp*(nexp - 1))/2;
		        int minCount = count - (nexp - avEdgesPerNode)*(nexp - avEdgesPerNode - 1)/2;
		        foreach (var indPair in indPairs)
		        {
		            int i1 = indPair.Item1;
		            int j1 = indPair.Item2;
		            int neighbors1 = CountNeighbors(keep, i1);
		            int neighbors2 = CountNeighbors(keep, j1);
		            // An edge stays when either endpoint currently has at most minEdgesPerNode
		            // edges; otherwise it is removed tentatively and restored if that disconnects
		            // its two ends.
		            bool next = neighbors1 <= minEdgesPerNode || neighbors2 <= minEdgesPerNode;
		            keep[i1][j1] = false;
		            bool disconnected = next || IsDisconnected(keep, i1, j1);
		            if (disconnected)
		            {
		                keep[i1][j1] = true;
		            }
		            else
		            {
		                count--;
		            }
		            if (count <= minCount) break;
		        }
		        List<Tuple<int, int>> retVal = new List<Tuple<int, int>>();
		        for (int i = 0; i < nexp; i++)
		        {
		            for (int j = 0; j < i; j++)
		            {
		                if (keep[i][j])
		                {
		                    retVal.Add(new Tuple<int, int>(i, j));
		                }
		            }
		        }
		        return retVal;
		    }
		    return GetIndexPairsComplete(nexp);
		}

		/// <summary>
		/// Depth-first search from i1 over kept edges; returns false as soon as i2 is reached and
		/// true once the reachable set is exhausted without it.
		/// </summary>
		private static bool IsDisconnected(IList<bool[]> keep, int i1, int i2)
		{
			HashSet<int> cluster = new HashSet<int>();
			Stack<int> candidates = new Stack<int>();
			candidates.Push(i1);
			while (candidates.Count > 0)
			{
				int current = candidates.Pop();
				if (current == i2)
				{
					return false;
				}
				cluster.Add(current);
				IEnumerable<int> allNeighbours = GetNeighbors(keep, cluster, candidates, current);
				foreach (int neighbour in allNeighbours)
				{
					if (neighbour == i2)
					{
						return false;
					}
					candidates.Push(neighbour);
				}
			}
			return true;
		}

		/// <summary>
		/// Counts the kept edges of a node in the lower-triangular matrix: row current for smaller
		/// neighbours, column current in later rows for larger ones.
		/// </summary>
		private static int CountNeighbors(IList<bool[]> keep, int current)
		{
			int counter = 0;
			for (int i = 0; i < current; i++)
			{
				if (keep[current][i])
				{
					counter++;
				}
			}
			for (int i = current + 1; i < keep.Count; i++)
			{
				if (keep[i][current])
				{
					counter++;
				}
			}
			return counter;
		}

		/// <summary>
		/// Returns the kept-edge neighbours of current that are neither visited nor already waiting
		/// on the stack, so each node is pushed at most once.
		/// </summary>
		private static IEnumerable<int> GetNeighbors(IList<bool[]> keep, ICollection<int> cluster,
			Stack<int> candidates, int current)
		{
			var neighbours = new List<int>();
			for (int i = 0; i < current; i++)
			{
				if (keep[current][i])
				{
					if (!cluster.Contains(i) && !candidates.Contains(i))
					{
						neighbours.Add(i);
					}
				}
			}
			for (int i = current + 1; i < keep.Count; i++)
			{
				if (keep[i][current])
				{
					if (!cluster.Contains(i) && !candidates.Contains(i))
					{
						neighbours.Add(i);
					}
				}
			}
			return neighbours;
		}

		/// <summary>
		/// For each experiment pair (j, k) with k &lt; j, counts the modified peptides having any
		/// multiplet evidence in both experiments; intensity is not checked.
		/// </summary>
		private static int[][] GetPepCounts(int nexp, CombinedData combinedData, BasicParams mqpar, IList<int[]> rawFileIndices)
		{
			var res = new int[nexp][];
			for (int i = 0; i < nexp; i++)
			{
				res[i] = new int[i];
			}
			int nPeptides = combinedData.ModifiedPeptideCount;
			for (int i = 0; i < nPeptides; i++)
			{
				ModificationSpecificPeptide ip = combinedData.GetModifiedPeptideAt(i);
                var mevX = GetEvidenceByFile(ip, combinedData, mqpar);
				var exv = new bool[nexp];
				for (int j = 0; j < nexp; j++)
				{
					MultipletEvidence[] mev = ArrayUtils.Concat(mevX.SubArray(rawFileIndices[j]));
					exv[j] = mev.Length > 0;
				}
				for (int j = 0; j < nexp; j++)
				{
					for (int k = 0; k < j; k++)
					{
						if (exv[j] && exv[k])
						{
							res[j][k]++;
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// All n(n−1)/2 pairs (i, j) with j &lt; i; 4 experiments give 6 pairs.
		/// </summary>
		private static List<Tuple<int, int>> GetIndexPairsComplete(int nexp)
		{
			var retVal = new List<Tuple<int, int>>();
			for (int i = 0; i < nexp; i++)
			{
				for (int j = 0; j < i; j++)
				{
					retVal.Add(new Tuple<int, int>(i, j));
				}
			}
			return retVal;
		}

		/// <summary>
		/// Buckets a peptide's multiplet evidence by raw file index into an array sized to all
		/// files, so experiments can pick their files by index.
		/// </summary>
		private static MultipletEvidence[][] GetEvidenceByFile(ModificationSpecificPeptide ip, 
			BasicCombinedData combinedData, BasicParams mqpar)
		{
			var mevs = new List<MultipletEvidence>[mqpar.FilePaths.Length];
			for (int i = 0; i < mevs.Length; i++)
			{
				mevs[i] = new List<MultipletEvidence>();
			}
			MultipletEvidence[] mev = ip.GetMultipletEvidence(combinedData);
			foreach (MultipletEvidence ev in mev)
			{
				mevs[ev.RawFileIndex].Add(ev);
			}
            
            var mevsR = new MultipletEvidence[mevs.Length][];
		    for (int i = 0; i < mevs.Length; i++)
		    {
		        mevsR[i] = mevs[i].ToArray();
		    }
		    return mevsR;
		}

		/// <summary>
		/// Groups every file by fraction and experiment, and for groups of two or more emits all
		/// pairs of their positions within fileInds, skipping files outside it. Example: files 3
		/// and 5 share fraction and experiment and fileInds is [1, 3, 5], giving the pair (2, 1).
		/// </summary>
		private static Tuple<int, int>[] GetRedundantFiles(ObdaLio.Common.BasicParams mqpar, 
			int[] fileInds)
		{
			var dict = new Dictionary<Tuple<short, string>, List<int>>();
			for (int i = 0; i < mqpar.FileCount; i++)
			{
				var tup = new Tuple<short, string>(mqpar.Fractions[i], mqpar.Experiments[i]);
				if (!dict.ContainsKey(tup))
				{
					dict.Add(tup, new List<int>());
				}
				dict[tup].Add(i);
			}
            var tupList = new List<Tuple<int, int>>();
            foreach (var v in dict.Values.Where(w => w.Count > 1))
            {
                for (int i = 0; i < v.Count; i++)
                {
                    int f1 = Array.BinarySearch(fileInds, v[i]);
                    if (f1 < 0) continue;
                    for (int j = 0; j < i; j++)
                    {
                        int f2 = Array.BinarySearch(fileInds, v[j]);
                        if (f2 < 0) continue;
                        tupList.Add(new Tuple<int, int>(f1, f2));
                    }
                }
            }
			return tupList.ToArray();
		}

	    /// <summary>
	    /// Runs the Levenberg–Marquardt fit of the normalization coefficients in place. An
	    /// initializing step is followed by up to 100 iterations while the damping stays between
	    /// 1e-20 and 1e20, then a final step with damping 0.
	    /// </summary>
	    private static void FitNonlin(double[] normCoeffs, out double chisq, int[,][] indices,
	        IList<double> intensities, IList<int> rawFileIds, ObdaLio.Common.BasicParams mqpar,
	        int nthreads, bool prefracMaxIntensity, Tuple<int, int>[] redundantFileInds, 
            double redundantFilesFactor, IList<Tuple<int, int>> expInd)
		{
			int count = normCoeffs.Length;
			var covar = new double[count, count];
			var alpha = new double[count, count];

			// A negative damping value tells Mrqmin to initialize: set damping to 1e-3 and
			// evaluate the starting chi-square; flamda then carries the best chi-square between
			// calls.
			double alamda = -1;
			double flamda = 0;
            var oneDArray = new double[count, 1];
            var atry = new double[count];
			var beta = new double[count];
			var da = new double[count];
			try
            {
                
			Mrqmin(normCoeffs, count, covar, alpha, out chisq, ref alamda, ref flamda,
				oneDArray, atry, beta, da, indices, intensities, rawFileIds, nthreads,
				prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
            }
            catch (Exception e)
            {
                // If the first step throws and oneDArray has an exactly zero entry, the first such
                // entry is reported for file j+1 in a message box and rethrown with the original
                // as inner exception; otherwise the original exception is rethrown unchanged.
                for (int j = 0; j < oneDArray.GetLength(0); j++)
                {
                    if(oneDArray[j,0] == 0)
                    {
                        int j1 = j + 1;
                        MessageBox.Show("There are problems with normalizing file " + mqpar.GetFileNameWithoutExtension(j1));
                        throw new Exception("There are problems with normalizing file " + mqpar.GetFileNameWithoutExtension(j1), e);
                    }
                }
                throw;
            }
			int niter = 0;
            while (alamda > 1e-20 && alamda < 1e20 && niter < 100)
			{

				Mrqmin(normCoeffs, count, covar, alpha, out chisq, ref alamda, ref flamda,
					oneDArray, atry, beta, da, indices, intensities, rawFileIds, nthreads,
					prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);

				niter++;
			}
			// Damping 0 makes Mrqmin compute the covariance without changing the coefficients.
			alamda = 0;
			Mrqmin(normCoeffs, count, covar, alpha, out chisq, ref alamda, ref flamda,
				oneDArray, atry, beta, da, indices, intensities, rawFileIds, nthreads,
				prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
		}

		/// <summary>
		/// One Levenberg–Marquardt step. It damps the diagonal of the curvature matrix by (1 +
		/// alamda), solves for a step, evaluates chi-square at the trial point and accepts it only
		/// when chi-square decreases. covar and da double as scratch for the trial curvature and
		/// gradient, and are copied into alpha and beta on acceptance.
		/// </summary>
		private static void Mrqmin(double[] normCoeffs, int ma, double[,] covar, double[,] alpha,
			out double chisq, ref double alamda, ref double ochisq, double[,] oneda,
			double[] atry, IList<double> beta, IList<double> da, int[,][] indices, 
			IList<double> intensities, IList<int> rawFileIds, int nthreads, 
			bool prefracMaxIntensity, Tuple<int, int>[] redundantFileInds,
			double redundantFilesFactor, IList<Tuple<int, int>> expInd)
		{
			if (alamda < 0)
			{
				alamda = 1e-3;
				if (nthreads > 1)
				{
					MrqcofMulti(normCoeffs, ma, alpha, beta, out chisq, indices, intensities, rawFileIds,
						nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
				}
				else
				{
					Mrqcof(normCoeffs, alpha, beta, out chisq, indices, intensities, rawFileIds,
						prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
				}
				ochisq = chisq;
				for (int j = 0; j < ma; j++)
				{
					atry[j] = normCoeffs[j];
				}
			}
			for (int j = 0; j < ma; j++)
			{
				for (int k = 0; k < ma; k++)
				{
					covar[j, k] = alpha[j, k];
				}
				// Example: with alamda 1e-3 a diagonal entry of 50 becomes 50.05; large damping
				// shrinks the step toward a small gradient step.
				covar[j, j] = alpha[j, j] * (1 + alamda);
				oneda[j, 0] = beta[j];
			}

            
			// Solves covar·x = beta in place, leaving the step in oneda and the inverse in covar.
			NumUtils.Gaussj(covar, ma, oneda, 1);
			for (int j = 0; j < ma; j++)
			{
				da[j] = oneda[j, 0];
			}
			// With alamda 0 the inverse is kept as the covariance and chi-square is left at the
			// last accepted value.
			if (alamda == 0)
			{
				NumUtils.Covsrt(covar);
				chisq = ochisq;
			}
			else
			{
				for (int j = 0; j < ma; j++)
				{
					atry[j] = normCoeffs[j] + da[j];
				}
				if (nthreads > 1)
				{
					MrqcofMulti(atry, ma, covar, da, out chisq, indices, intensities, rawFileIds, nthreads,
						prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
				}
				else
				{
					Mrqcof(atry, covar, da, out chisq, indices, intensities, rawFileIds,
						prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
				}
				// Accepted steps reduce damping tenfold and adopt the trial point; rejected steps
				// raise it tenfold and keep the old coefficients and the old chi-square.
				if (chisq < ochisq)
				{
					alamda *= 0.1;
					ochisq = chisq;
					for (int j = 0; j < ma; j++)
					{
						for (int k = 0; k < ma; k++)
						{
							alpha[j, k] = covar[j, k];
						}
                        beta[j] = da[j];
                        normCoeffs[j] = atry[j];
                    }
				}
				else
				{
                    alamda *= 10; chisq = ochisq;
                }
			}
		}

	    /// <summary>
	    /// Single-threaded fill of the normal equations. For each peptide and chosen experiment
	    /// pair present on both sides, the residual is log(mi/mi2) of normalized intensities, and
	    /// its derivatives with respect to the log coefficients fill alpha (lower triangle,
	    /// mirrored at the end) and beta = −Σ residual·gradient. Chi-square is the sum of squared
	    /// residuals.
	    /// </summary>
	    private static void Mrqcof(double[] normCoeffs, double[,] alpha, IList<double> beta, 
            out double chisq, int[,][] indices, IList<double> intensities, 
            IList<int> rawFileIds,
			bool prefracMaxIntensity, IEnumerable<Tuple<int, int>> redundantFileInds, 
            double redundantFilesFactor, IList<Tuple<int, int>> expInd)
		{
			int ma = normCoeffs.Length;
			for (int j = 0; j < ma; j++)
			{
				for (int k = 0; k <= j; k++)
				{
					alpha[j, k] = 0.0;
				}
				beta[j] = 0.0;
			}
			chisq = 0.0;
			int npeps = indices.GetLength(0);
			// Coefficients are log factors, so they are exponentiated once and reused for every
			// residual.
			double[] expNorm = Exp(normCoeffs);
            for (int i0 = 0; i0 < npeps; i0++)
			{
					foreach (var tup in expInd)
					{
						int i = tup.Item1;
						int j = tup.Item2;
							if(indices[i0, i].Length == 0)
							{
								continue;
							}
							if(indices[i0, j].Length == 0)
							{
								continue;
							}
						double[] da1 = new double[ma];
						double[] dida1 = new double[ma];
						double[] dida2 = new double[ma];
						double mi = GetMpIntensity(indices[i0, i],
							intensities, rawFileIds, expNorm, dida1, prefracMaxIntensity);
						double mi2 = GetMpIntensity(indices[i0, j],
							intensities, rawFileIds, expNorm, dida2, prefracMaxIntensity);

						for (int i1 = 0; i1 < ma; i1++)
						{
                            // dida holds d(intensity)/d(log coefficient), so dividing by the
                            // intensity gives the derivative of its log; the residual's gradient
                            // is the difference for the two sides.
                            da1[i1] = dida1[i1] / mi - dida2[i1] / mi2;
						}
						double ymod = Math.Log(mi / mi2);
						
						for (int i1 = 0; i1 < ma; i1++)
						{
							double x2 = da1[i1];
							for (int j1 = 0; j1 <= i1; j1++)
							{
                                alpha[i1, j1] += x2 * da1[j1];
							}
							beta[i1] -= ymod * x2;
						}
						chisq += ymod * ymod;
					}
			}

		    // Adds a residual f·(c_i − c_j) for each redundant file pair, pulling their
		    // coefficients together. For position 0, which has no coefficient, the constant f
		    // enters err instead and no gradient entry is set.
		    foreach (Tuple<int, int> pair in redundantFileInds)
            {
                var i = pair.Item1;
                var j = pair.Item2;
                var x2 = new double[ma];
                double err = 0;
                if(i > 0)
                {
                    err += normCoeffs[i - 1] * redundantFilesFactor;
                    x2[i - 1] = redundantFilesFactor;
                }
                else
                {
                    err += redundantFilesFactor;
                }
                if(j > 0)
                {
                    err -= normCoeffs[j - 1] * redundantFilesFactor;
                    x2[j - 1] = -redundantFilesFactor;
                }
                else
                {
                    err -= redundantFilesFactor;
                }
                for (int l = 0; l < ma; l++)
                {
                    double x1 = x2[l];
                    for (int k = 0; k <= l; k++)
                    {
                        alpha[l, k] += x1 * x2[k];
                    }
                    beta[l] -= err * x1;
                }
                chisq += err * err;
            }


			// Only the lower triangle was accumulated; copying it upward makes alpha symmetric for
			// the solver.
			for (int j = 1; j < ma; j++)
			{
				for (int k = 0; k < j; k++)
				{
					alpha[k, j] = alpha[j, k];
				}
			}
		}

		/// <summary>
		/// Parallel version of Mrqcof: splits the peptides into contiguous ranges, gives each
		/// thread its own alpha, beta and chi-square so threads share no writable state, sums them
		/// after all threads join, then adds the redundant-file penalty and mirrors alpha.
		/// </summary>
		private static void MrqcofMulti(double[] normCoeffs, int ma, double[,] alpha,
			IList<double> beta, out double chisq, int[,][] indices, IList<double> intensities, 
            IList<int> rawFileIds, int nthreads, bool prefracMaxIntensity, 
            IEnumerable<Tuple<int, int>> redundantFileInds, double redundantFilesFactor,
            IList<Tuple<int, int>> expInd)
		{
			for (int ai = 0; ai < ma; ai++)
			{
				for (int aj = 0; aj <= ai; aj++)
				{
					alpha[ai, aj] = 0.0;
				}
				beta[ai] = 0.0;
			}
			chisq = 0;
			int iend = indices.GetLength(0);

            // Example: 10 peptides and 3 threads give boundaries 0, 3, 7 and 10; there are never
            // more threads than peptides.
            nthreads = Math.Min(nthreads, iend);
            int[] inds = new int[nthreads + 1];

            for (int i = 0; i < nthreads + 1; i++)
            {
                inds[i] = (int)Math.Round(i / (double)nthreads * iend);
            }
            double[][,] alphaX = new double[nthreads][,];
            double[][] betaX = new double[nthreads][];
            double[] chisqX = new double[nthreads];
            for (int i0 = 0; i0 < nthreads; i0++)
			{
				alphaX[i0] = new double[ma, ma];
				betaX[i0] = new double[ma];
			}
            Thread[] threads = new Thread[nthreads];
			double[] expNorm = Exp(normCoeffs);
            for (int i0 = 0; i0 < nthreads; i0++)
			{
				int index = i0;
				// index is copied per iteration so each lambda captures its own thread number
				// rather than the loop variable.
				threads[i0] = new Thread(() => chisqX[index] = MrqcofCalc(expNorm, ma, alphaX[index], betaX[index],
					indices, intensities, rawFileIds, inds[index], inds[index + 1], prefracMaxIntensity, expInd));
				threads[i0].Start();
			}
            for (int i0 = 0; i0 < nthreads; i0++)
			{
				threads[i0].Join();
			}
			for (int i0 = 0; i0 < nthreads; i0++)
			{
				for (int ai = 0; ai < ma; ai++)
				{
					for (int aj = 0; aj <= ai; aj++)
					{
						alpha[ai, aj] += alphaX[i0][ai, aj];
					}
					beta[ai] += betaX[i0][ai];
				}
				chisq += chisqX[i0];
			}
		    
            foreach (var pair in redundantFileInds)
            {
                var i = pair.Item1;
                var j = pair.Item2;
                var x2 = new double[ma];
                double err = 0;
                if (i > 0)
                {
                    err += normCoeffs[i - 1] * redundantFilesFactor;
                    x2[i - 1] = redundantFilesFactor;
                }
                else
                {
                    err += redundantFilesFactor;
                }
                if (j > 0)
                {
                    err -= normCoeffs[j - 1] * redundantFilesFactor;
                    x2[j - 1] = -redundantFilesFactor;
                }
                else
                {
                    err -= redundantFilesFactor;
                }
                for (int l = 0; l < ma; l++)
                {
                    double x1 = x2[l];
                    for (int k = 0; k <= l; k++)
                    {
                        alpha[l, k] += x1 * x2[k];
                    }
                    beta[l] -= err * x1;
                }
                chisq += err * err;
            }
            for (int i = 1; i < ma; i++)
			{
				for (int j = 0; j < i; j++)
				{
					alpha[j, i] = alpha[i, j];
				}
			}
		}

		/// <summary>
		/// Accumulates residuals for peptides in [mpMin, mpMax) into the given alpha and beta,
		/// lower triangle only, and returns the range's chi-square; the same computation as the
		/// loop in Mrqcof.
		/// </summary>
		private static double MrqcofCalc(IList<double> expNorm,
			int ma, double[,] alpha, IList<double> beta, int[,][] indices, 
			IList<double> intensities, IList<int> rawFileIds,
			int mpMin, int mpMax, bool prefracMaxIntensity, IList<Tuple<int, int>> expInd)
		{
			double chisq = 0.0;
			for (int i0 = mpMin; i0 < mpMax; i0++)
			{
					foreach (var tup in expInd)
					{
                        int i = tup.Item1;
                        int j = tup.Item2;
                        if (indices[i0, i].Length == 0)
                        {
                            continue;
                        }
                        if (indices[i0, j].Length == 0)
                        {
                            continue;
                        }
                        double[] da1 = new double[ma];
                        double[] dida1 = new double[ma];
                        double[] dida2 = new double[ma];
                        double mi = GetMpIntensity(indices[i0, i], 
                            intensities, rawFileIds,
                            expNorm, dida1, prefracMaxIntensity);
                        double mi2 = GetMpIntensity(indices[i0, j],
                            intensities, rawFileIds,
                            expNorm, dida2, prefracMaxIntensity);

                        for (int i1 = 0; i1 < ma; i1++)
						{
							da1[i1] = dida1[i1] / mi - dida2[i1] / mi2;
						}
						double ymod = Math.Log(mi / mi2);
						
						for (int i1 = 0; i1 < ma; i1++)
						{
							double x2 = da1[i1];
							for (int j1 = 0; j1 <= i1; j1++)
							{
								alpha[i1, j1] += x2 * da1[j1];
							}
							beta[i1] -= ymod * x2;
						}
                        chisq += ymod * ymod;
					}
			}
			return chisq;
		}

        #endregion

        #region Public Methods

        /// <summary>
        /// Element-wise exponential into a new array; used to turn log coefficients into
        /// multiplicative factors.
        /// </summary>
        public static double[] Exp(double[] x)
        {
            int n = x.Length;
            var retVal = new double[n];
            for (int i = 0; i < n; i++)
            {
                retVal[i] = Math.Exp(x[i]);
            }
            return retVal;
        }

        /// <summary>
        /// Combines one peptide's intensities across files after scaling each by exp of its file's
        /// log coefficient, summing or taking the maximum per prefracMaxIntensity. An empty input
        /// gives 0.
        /// </summary>
        private static double CalcIntensity(IList<double> intensities, IList<int> fileIndices, IList<double> norm,
            bool prefracMaxIntensity)
        {
            double sum = 0;
            for (int k = 0; k < intensities.Count; k++)
            {
                double MSmsIntensity = intensities[k];
                int fileInd = fileIndices[k];
                double expNorm = 0;
                if (fileInd > 0)
                {
                    expNorm = norm[fileInd - 1];
                }
                double normIntensity = Math.Exp(expNorm)*MSmsIntensity;
                if (prefracMaxIntensity)
                {
                    if (normIntensity > sum)
                        sum = normIntensity;
                }
                else
                {
                    sum += normIntensity;
                }
            }
            return sum;
        }

        /// <summary>
        /// Median of the logs of non-NaN ratios, exponentiated; NaN when every ratio is NaN or the
        /// input is empty.
        /// </summary>
        private static double CalcRatio(IEnumerable<double> ratios)
        {
            var list = new List<double>();
            foreach (double d in ratios)
            {
                if (!double.IsNaN(d))
                {
                    list.Add(Math.Log(d));
                }
            }
            return list.Count == 0 ? double.NaN : Math.Exp(list.Median());
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Splits two experiments' evidence by (peptide id, charge) into keys present on both sides
        /// and keys present on one side only. It returns intensity and file-position arrays grouped
        /// per key and the number of shared keys. With requireMsms, keys lacking MS/MS on both
        /// sides are dropped entirely.
        /// </summary>
        private static int GetCommonIntensities(IList<double> int1, IList<int> fileInd1, IList<bool> hasMsms1,
            IList<double> int2, IList<int> fileInd2, IList<bool> hasMsms2, IList<int> pepIds1,
            IList<int> pepIds2, IList<int> charges1, IList<int> charges2,
            out double[][] intJ, out int[][] fileIndJ, out double[][] intK, out int[][] fileIndK,
            out double[][] intJu, out int[][] fileIndJu, out double[][] intKu, out int[][] fileIndKu,
            bool requireMsms)
		{
			PairC<int, int>[] peptides = GetAllPairs(pepIds1, pepIds2, charges1, charges2);
			var inds1 = new List<int>[peptides.Length];
			var inds2 = new List<int>[peptides.Length];
			var msmsPresenceAll = new bool[peptides.Length];
			for (int j = 0; j < inds1.Length; j++)
			{
				inds1[j] = new List<int>();
				inds2[j] = new List<int>();
			}
			for (int j = 0; j < pepIds1.Count; j++)
			{
				// Array.BinarySearch needs the key array sorted; every key is found because the
				// array is built from these same entries.
				int ind = Array.BinarySearch(peptides, new PairC<int, int>(pepIds1[j], charges1[j]));
				inds1[ind].Add(j);
				if (hasMsms1[j])
					msmsPresenceAll[ind] = true;
			}
			for (int j = 0; j < pepIds2.Count; j++)
			{
				int ind = Array.BinarySearch(peptides, new PairC<int, int>(pepIds2[j], charges2[j]));
				inds2[ind].Add(j);
				if (hasMsms2[j])
					msmsPresenceAll[ind] = true;
			}
			var indistinctInds1 = new List<int[]>();
			var indistinctInds2 = new List<int[]>();
			var indistinctInds1Unmod = new List<int[]>();
			var indistinctInds2Unmod = new List<int[]>();
			int counter = 0;

			for (int i = 0; i < peptides.Length; i++)
			{
				// MS/MS presence is pooled over both experiments, so one identified side is enough
				// to keep the key.
				if (requireMsms && !msmsPresenceAll[i])
				{
					continue;
				}
				// Only keys on both sides count toward minPeptides; the rest become the one-sided
				// lists used by GetProtRatio.
				if (inds1[i].Count > 0 && inds2[i].Count > 0)
				{
					counter++;
					indistinctInds1.Add(inds1[i].ToArray());
					indistinctInds2.Add(inds2[i].ToArray());
				}
				else
				{
					if (inds1[i].Count > 0)
					{
						indistinctInds1Unmod.Add(inds1[i].ToArray());
					}
					if (inds2[i].Count > 0)
					{
						indistinctInds2Unmod.Add(inds2[i].ToArray());
					}
				}
			}
			intJ = new double[indistinctInds1.Count][];
			fileIndJ = new int[indistinctInds1.Count][];
			intK = new double[indistinctInds1.Count][];
			fileIndK = new int[indistinctInds1.Count][];
			for (int i = 0; i < indistinctInds1.Count; i++)
			{
				intJ[i] = int1.SubArray(indistinctInds1[i]);
				intK[i] = int2.SubArray(indistinctInds2[i]);
				fileIndJ[i] = fileInd1.SubArray(indistinctInds1[i]);
				fileIndK[i] = fileInd2.SubArray(indistinctInds2[i]);
			}
			intJu = new double[indistinctInds1Unmod.Count][];
			fileIndJu = new int[indistinctInds1Unmod.Count][];
			for (int i = 0; i < indistinctInds1Unmod.Count; i++)
			{
				intJu[i] = int1.SubArray(indistinctInds1Unmod[i]);
				fileIndJu[i] = fileInd1.SubArray(indistinctInds1Unmod[i]);
			}
			intKu = new double[indistinctInds2Unmod.Count][];
			fileIndKu = new int[indistinctInds2Unmod.Count][];
			for (int i = 0; i < indistinctInds2Unmod.Count; i++)
			{
				intKu[i] = int2.SubArray(indistinctInds2Unmod[i]);
				fileIndKu[i] = fileInd2.SubArray(indistinctInds2Unmod[i]);
			}
			return counter;
		}

		/// <summary>
		/// Distinct (peptide id, charge) keys over both experiments, used as the lookup table in
		/// GetCommonIntensities.
		/// </summary>
		private static PairC<int, int>[] GetAllPairs(IList<int> pepIds1, IList<int> pepIds2,
			IList<int> charges1, IList<int> charges2)
		{
			var pairs = new List<PairC<int, int>>();
			for (int i = 0; i < pepIds1.Count; i++)
			{
				pairs.Add(new PairC<int, int>(pepIds1[i], charges1[i]));
			}
			for (int i = 0; i < pepIds2.Count; i++)
			{
				pairs.Add(new PairC<int, int>(pepIds2[i], charges2[i]));
			}
			return pairs.ToArray().UniqueValues();
		}

		/// <summary>
		/// Hybrid counterpart of GetCommonIntensities, keyed by peptide id only. It also returns
		/// per-key label ratios and, for each shared peptide, the smaller of the two sides' lowest
		/// error probabilities.
		/// </summary>
		private static int GetCommonIntensitiesHybrid(IList<double> int1, IList<double> ratio1, IList<int> fileInd1, 
            IList<bool> hasMsms1, IList<double> pep21,
			IList<double> int2, IList<double> ratio2, IList<int> fileInd2, IList<bool> hasMsms2, IList<double> pep22,
			IList<int> pepIds1,
			IList<int> pepIds2,
			out double[][] intJ, out double[][] ratioJ, out int[][] fileIndJ, out double[][] intK, out double[][] ratioK, out int[][] fileIndK,
			out double[] commonPep,
			out double[][] intJu, out int[][] fileIndJu, out double[][] intKu, out int[][] fileIndKu, bool requireMsms)
		{
			var peptides = ArrayUtils.UniqueValues(ArrayUtils.Concat<int>(pepIds1, pepIds2));
			var inds1 = new List<int>[peptides.Length];
			var inds2 = new List<int>[peptides.Length];
            var msmsPresenceAll = new bool[peptides.Length];
			for (int j = 0; j < inds1.Length; j++)
			{
				inds1[j] = new List<int>();
				inds2[j] = new List<int>();
			}
			for (int j = 0; j < pepIds1.Count; j++)
			{
                int ind = Array.BinarySearch(peptides, pepIds1[j]);
				inds1[ind].Add(j);
			    if (hasMsms1[j])
			        msmsPresenceAll[ind] = true;
			}
			for (int j = 0; j < pepIds2.Count; j++)
			{
                int ind = Array.BinarySearch(peptides, pepIds2[j]);
				inds2[ind].Add(j);
                if (hasMsms2[j])
                    msmsPresenceAll[ind] = true;
			}
			var indistinctInds1 = new List<int[]>();
			var indistinctInds2 = new List<int[]>();
			var indistinctInds1Unmod = new List<int[]>();
			var indistinctInds2Unmod = new List<int[]>();
			int counter = 0;

			for (int i = 0; i < peptides.Length; i++)
			{
                if (requireMsms && !msmsPresenceAll[i])
                {
                    continue;
                }
                if (inds1[i].Count > 0 && inds2[i].Count > 0)
				{
					counter++;
					indistinctInds1.Add(inds1[i].ToArray());
					indistinctInds2.Add(inds2[i].ToArray());
				}
				else
				{
					if (inds1[i].Count > 0)
					{
						indistinctInds1Unmod.Add(inds1[i].ToArray());
					}
					if (inds2[i].Count > 0)
					{
						indistinctInds2Unmod.Add(inds2[i].ToArray());
					}
				}
			}
			intJ = new double[indistinctInds1.Count][];
			ratioJ = new double[indistinctInds1.Count][];
			fileIndJ = new int[indistinctInds1.Count][];
			intK = new double[indistinctInds1.Count][];
			ratioK = new double[indistinctInds1.Count][];
			fileIndK = new int[indistinctInds1.Count][];
			commonPep = new double[indistinctInds1.Count];
			for (int i = 0; i < indistinctInds1.Count; i++)
			{
				intJ[i] = int1.SubArray(indistinctInds1[i]);
				intK[i] = int2.SubArray(indistinctInds2[i]);
				ratioJ[i] = ratio1.SubArray(indistinctInds1[i]);
				ratioK[i] = ratio2.SubArray(indistinctInds2[i]);
				fileIndJ[i] = fileInd1.SubArray(indistinctInds1[i]);
				fileIndK[i] = fileInd2.SubArray(indistinctInds2[i]);
				double[] pj = pep21.SubArray(indistinctInds1[i]);
				double[] pk = pep22.SubArray(indistinctInds2[i]);
				// Each shared key has at least one entry on each side, so both minima are defined.
				commonPep[i] = Math.Min(pj.Min(), pk.Min());
			}
			intJu = new double[indistinctInds1Unmod.Count][];
			fileIndJu = new int[indistinctInds1Unmod.Count][];
			for (int i = 0; i < indistinctInds1Unmod.Count; i++)
			{
				intJu[i] = int1.SubArray(indistinctInds1Unmod[i]);
				fileIndJu[i] = fileInd1.SubArray(indistinctInds1Unmod[i]);
			}
			intKu = new double[indistinctInds2Unmod.Count][];
			fileIndKu = new int[indistinctInds2Unmod.Count][];
			for (int i = 0; i < indistinctInds2Unmod.Count; i++)
			{
				intKu[i] = int2.SubArray(indistinctInds2Unmod[i]);
				fileIndKu[i] = fileInd2.SubArray(indistinctInds2Unmod[i]);
			}
			return counter;
		}

		/// <summary>
		/// Normalized intensity of one peptide in one experiment from flat-list indices, adding
		/// d(intensity)/d(log coefficient) into dida. In max mode only the strongest normalized
		/// entry counts and only it adds a derivative. Callers pass only non-empty index lists.
		/// </summary>
		private static double GetMpIntensity(IEnumerable<int> ind,
			IList<double> intensities, IList<int> rawFileIds, 
			IList<double> expNorm,
			IList<double> dida, bool prefracMaxIntensity)
		{
			if (prefracMaxIntensity)
			{
				int maxIndex = -1;
				double maxIntensity = double.MinValue;
				foreach (int k in ind)
				{
					var msmsInd = k;
					int fileInd = rawFileIds[msmsInd];
					double msmsIntensity = intensities[msmsInd];
					// Position 0 is the reference file and has factor 1 with no coefficient to
					// differentiate.
					double expNorm1 = 1;
					if (fileInd > 0)
					{
						expNorm1 = expNorm[fileInd - 1];
					}
					double normIntensity = expNorm1 * msmsIntensity;
					if (normIntensity > maxIntensity)
					{
						maxIntensity = normIntensity;
						maxIndex = msmsInd;
					}
				}
				double sum = 0;
				int fileIndRet = rawFileIds[maxIndex];
				double retMsms = intensities[maxIndex];
				double expNormRet = 1;
				if (fileIndRet > 0)
				{
					expNormRet = expNorm[fileIndRet - 1];
					dida[fileIndRet - 1 ] += expNormRet*retMsms;
				}
				sum += expNormRet*retMsms;
				return sum;
			}
			else
			{
				double sum = 0;
				foreach (int k in ind)
				{
					var msmsInd = k;
					int fileInd = rawFileIds[msmsInd];
					double msmsIntensity = intensities[msmsInd];
					double expNorm1 = 1;
					if (fileInd > 0)
					{
						expNorm1 = expNorm[fileInd - 1];
						dida[fileInd - 1] += expNorm1*msmsIntensity;
					}
					sum += expNorm1*msmsIntensity;
				}
				return sum;
			}
		}

		/// <summary>
		/// Lists local index pairs (i, j) with j &lt; i whose log ratio inside the block is not
		/// NaN; these are the pairs averaged in CalcResultIntensitiesWeights.
		/// </summary>
		private static IEnumerable<int[]> GetIndices(IList<int> block, IList<double[]> lratios)
		{
			var indices = new List<int[]>();
			for (int i = 0; i < block.Count; i++)
			{
				for (int j = 0; j < i; j++)
				{
					if (!double.IsNaN(lratios[block[i]][block[j]]))
					{
						indices.Add(new int[] {i, j});
					}
				}
			}
			return indices.ToArray();
		}

		/// <summary>
		/// Splits experiments into connected components of the graph whose edges are non-NaN log
		/// ratios. Each experiment lands in exactly one block, and the partition does not depend on
		/// which element GetAny picks.
		/// </summary>
		private static int[][] GetBlocks(IList<double[]> lratios)
		{
			var retVal = new List<int[]>();
			var pool = new HashSet<int>();
			for (int i = 0; i < lratios.Count; i++)
			{
				pool.Add(i);
			}
			while (pool.Count > 0)
			{
				int[] block = GetBlock(lratios, pool.GetAny());
				foreach (int x in block)
				{
					pool.Remove(x);
				}
				// Blocks are sorted so that later lookups with i > j read the stored
				// lower-triangle entry.
				Array.Sort(block);
				retVal.Add(block);
			}
			return retVal.ToArray();
		}

		/// <summary>
		/// Returns an element of the set, or the default value when it is empty; it copies the
		/// whole set to an array on each call.
		/// </summary>
		public static T GetAny<T>(this HashSet<T> set)
		{
			return set.Count == 0 ? default(T) : set.ToArray()[0];
		}

		/// <summary>
		/// Depth-first search from x collecting every experiment reachable through non-NaN log
		/// ratios.
		/// </summary>
		private static int[] GetBlock(IList<double[]> lratios, int x)
		{
			HashSet<int> block = new HashSet<int>();
			Stack<int> candidates = new Stack<int>();
			block.Add(x);
			candidates.Push(x);
			while (candidates.Count > 0)
			{
				int current = candidates.Pop();
				for (int i = 0; i < lratios.Count; i++)
				{
					if (i == current) continue;
					// The matrix stores only k < j, so the index pair is ordered before reading.
					double lr = i < current ? lratios[current][i] : lratios[i][current];
					if (!double.IsNaN(lr))
					{
						if (!block.Contains(i))
						{
							block.Add(i);
							candidates.Push(i);
						}
					}
				}
			}
			return block.ToArray();
		}
		#endregion
	}
}
