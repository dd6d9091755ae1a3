/*
 * Calibrates iBAQ protein intensities against a table of standard proteins with known amounts.
 * Quantify loads the run parameters and combined results, and GetData picks the standards that
 * fall into a protein group. For each standard, Quantify sums per-label iBAQ values once over all
 * files and once per experiment. It passes a theoretical peptide count from GetIbaqPeptideCount
 * when a single enzyme set applies. Fit turns amounts and intensities into a coefficient pair,
 * overall and per experiment, stored as an IbaqResult on the combined data and written out.
 * IbaqResult serializes those coefficients, and IntensityCorrectionFunc wraps a LinearInterpolator
 * built from points, a constant or a stream.
 */
using System;
using System.Collections.Generic;
using MsLib.Data.Protein;
using BaseLib.Data;
using BaseLib.Mol;
using System.Linq;
using ObdaLio.Data;
using BaseLib.Num;
using System.IO;
using ObdaLio.Basic;
using MsLib.Search;
using BaseLib.Util;
using BaseLib.Parse;
using MsLib.Data.Peptide;

namespace ObdaLio.Lfq
{
    public static class Ibaq
    {
        public const bool enhanced = false;

        public static void Quantify(string mqparFile, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            CombinedData cdata = new CombinedData(combinedFolder);
            ProteinSet ps = mqpar.GetProteinSet();
            string[] protIds;
            double[] conc;
            int[] protGroupIds;
            // GetData returns three parallel arrays, filtered to standards that matched a protein
            // group and sorted by protein id, so index i refers to the same protein in all three.
            GetData(cdata, out protIds, out conc, out protGroupIds);
            double[] intensities = new double[protIds.Length];
            string[] exp = mqpar.AllExperimentValues;
            double[][] intensitiesExp = new double[exp.Length][];
            for (int i = 0; i < intensitiesExp.Length; i++)
            {
                // One row per experiment, one column per standard protein; rows stay at zero when
                // HasExperiments is false.
                intensitiesExp[i] = new double[protIds.Length];
            }
            for (int i = 0; i < protIds.Length; i++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(protGroupIds[i]);
                IDictionary<int,IdentifiedPeptide> map = pg.GetPeptideMap(cdata.GetPeptides()); 
                Protein prot = ps.Get(protIds[i]);
                // Decoys get an empty sequence rather than null, so GetIbaqPeptideCount takes its
                // digestion branch for them instead of the null branch that yields zero.
                string seq = prot.Decoy ? "" : prot.Sequence;
                var d = GetIbaqPeptideCount(seq, cdata, mqpar);
                // -1 marks no usable count; it remains when the files use no specific enzyme or
                // more than one distinct enzyme set. The lookup d[enz] expects that set to be a
                // key of cdata.AllEnzymes, otherwise the dictionary indexer throws.
                int numPeps = -1;
                EquatableArray<string> enz = GetEnzyme(mqpar);
                if (enz != null)
                {
                    numPeps = d[enz];
                }
                Dictionary<string, int> expNumPeps = new Dictionary<string, int>();
                // Same selection repeated per experiment, restricted to that experiment's files:
                // an experiment whose files share one specific enzyme set gets that set's count,
                // any other gets -1.
                foreach (string name in mqpar.AllExperimentValues)
                {
                    HashSet<int> inds = mqpar.GetFileIndices(name);
                    enz = GetEnzyme(mqpar, inds);
                    if (enz != null)
                    {
                        expNumPeps.Add(name, d[enz]);
                    }
                    else
                    {
                        expNumPeps.Add(name, -1);
                    }
                }
                double inling, hv, mh2v;
                // Label states 0 to MaxMultiplicity-1 are summed; with multiplicity 2, for
                // example, the intensity is GetIbaq for label 0 plus GetIbaq for label 1. A
                // multiplicity outside 1 to 3 matches no case and leaves the entry at zero.
                switch(cdata.MaxMultiplicity)
                {
                    case 1:
                        inling = pg.GetIbaq(cdata,0,numPeps,1,0,false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                        intensities[i] = inling;
                        break;
                    case 2:
                        inling = pg.GetIbaq(cdata, 0, numPeps, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                        hv = pg.GetIbaq(cdata, 1, numPeps, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                        intensities[i] = inling + hv;
                        break;
                    case 3:
                        inling = pg.GetIbaq(cdata, 0, numPeps, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                        hv = pg.GetIbaq(cdata, 1, numPeps, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                        mh2v = pg.GetIbaq(cdata, 2, numPeps, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                        intensities[i] = inling + hv + mh2v;
                        break;
                }
                if (mqpar.HasExperiments)
                {
                    for (int j = 0; j < exp.Length; j++)
                    {
                        string e = exp[j];
                        switch (cdata.MaxMultiplicity)
                        {
                            case 1:
                                // This overload also takes the experiment's file indices, so only
                                // those files feed the value, and it uses that experiment's own
                                // peptide count.
                                inling = pg.GetIbaq(cdata, mqpar.GetFileIndices(e), 0, expNumPeps[e], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                                intensitiesExp[j][i] = inling;
                                break;
                            case 2:
                                inling = pg.GetIbaq(cdata, mqpar.GetFileIndices(e), 0, expNumPeps[e], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                                hv = pg.GetIbaq(cdata, mqpar.GetFileIndices(e), 1, expNumPeps[e], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                                intensitiesExp[j][i] = inling + hv;
                                break;
                            case 3:
                                inling = pg.GetIbaq(cdata, mqpar.GetFileIndices(e), 0, expNumPeps[e], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                                hv = pg.GetIbaq(cdata, mqpar.GetFileIndices(e), 1, expNumPeps[e], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                                mh2v = pg.GetIbaq(cdata, mqpar.GetFileIndices(e), 2, expNumPeps[e], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map);
                                intensitiesExp[j][i] = inling + hv + mh2v;
                                break;
                        }
                    }
                }
            }
            double a, b;
            // Overall coefficients come from intensities summed over all files; with no
            // experiments abExp stays empty.
            Fit(conc, intensities, out a, out b, mqpar.ibaqLogFit);
            Dictionary<string, double[]> abExp = new Dictionary<string, double[]>();
            if (mqpar.HasExperiments)
            {
                for (int i = 0; i < exp.Length; i++)
                {
                    double ae, be;
                    Fit(conc, intensitiesExp[i], out ae, out be, mqpar.ibaqLogFit);                    
                    abExp.Add(exp[i], new double[] { ae, be });
                }
            }
            cdata.IbaqResult = new IbaqResult(a, b, abExp);
            cdata.WriteIbaq();
        }

        /// <summary>
        /// A pair is dropped when either coordinate is NaN or infinite. In log mode this also drops
        /// zero values, since log 0 is negative infinity, and negative values, since their log is
        /// NaN. The filtered lists are handed on swapped, so the helpers receive intensities as x
        /// and amounts as y.
        /// </summary>
        private static void Fit(IList<double> conc, IList<double> intensities, out double a, out double b, bool logFit)
        {
            if(logFit)
            {
                List<double> xl = new List<double>();
                List<double> yl = new List<double>();
                for (int i = 0; i < conc.Count; i++)
                {
                    double xv = Math.Log(conc[i]);
                    double yv = Math.Log(intensities[i]);
                    if (!double.IsNaN(xv) && !double.IsNaN(yv) && !double.IsInfinity(xv) && !double.IsInfinity(yv))
                    {
                        xl.Add(xv);
                        yl.Add(yv);
                    }
                }
                DoLogFit(yl.ToArray(),xl.ToArray(), out a, out b);
            } else
            {
                List<double> xl = new List<double>();
                List<double> yl = new List<double>();
                for (int i = 0; i < conc.Count; i++)
                {
                    double xv = conc[i];
                    double yv = intensities[i];
                    if (!double.IsNaN(xv) && !double.IsNaN(yv) && !double.IsInfinity(xv) && !double.IsInfinity(yv))
                    {
                        xl.Add(xv);
                        yl.Add(yv);
                    }
                }
                DoLinFit(yl.ToArray(), xl.ToArray(), out a, out b);
            }
        }

        /// <summary>
        /// Basis callback for the linear fit, created on first use and then reused; it writes only
        /// x, so the fit has a single coefficient and no offset.
        /// </summary>
        private static Action<double, double[]> sw;

        private static void DoLinFit(double[] x, double[] y, out double a, out double b)
        {
            // b is always 0 for the linear fit; with no usable points a falls back to 1.
            b = 0;
            if(x.Length<1)
            {
                a = 1;
                return;
            }
            double[] ab = new double[1];
            if (sw == null)
            {
                sw = (x1, a1) => { a1[0] = x1; };
            }
            NumUtils.LinFit2(x, y, ab, sw);
            a = ab[0];
        }

        /// <summary>
        /// Basis callback for the log fit, created on first use; it writes x and a constant 1,
        /// giving a slope in ab[0] and an offset in ab[1].
        /// </summary>
        private static Action<double, double[]> sx;

        private static void DoLogFit(double[] x, double[] y, out double a, out double b)
        {
            // A line needs two points, so fewer yields a = 1 and b = 0, which maps log x to
            // itself.
            if (x.Length < 2)
            {
                a = 1;
                b = 0;
                return;
            }
            double[] ab = new double[2];
            if (sx == null)
            {
                sx = (x1, a1) => { a1[0] = x1; a1[1] = 1; };
            }
            NumUtils.LinFit2(x, y, ab, sx);
            a = ab[0];
            b = ab[1];
        }

        /// <summary>
        /// Returns the one distinct specific enzyme set used by the given files, or null when none
        /// or several are found. Files in any other enzyme mode are skipped. For example, two files
        /// with the same enzyme list yield that list, while differing lists yield null.
        /// </summary>
        public static EquatableArray<string> GetEnzyme(DorleRaParams mqpar, HashSet<int> fileIndices)
        {
            EquatableArray<string>[] res = GetAllEnzymes(mqpar, fileIndices);
            if (res.Length != 1)
            {
                return null;
            }
            else
            {
                return res[0];
            }
        }

        /// <summary>
        /// Same rule as the overload above, applied across every file in the parameters.
        /// </summary>
        public static EquatableArray<string> GetEnzyme(DorleRaParams mqpar)
        {
            EquatableArray<string>[] res = GetAllEnzymes(mqpar);
            if (res.Length != 1)
            {
                return null;
            }
            else
            {
                return res[0];
            }
        }

        public static EquatableArray<string>[] GetAllEnzymes(DorleRaParams mqpar, HashSet<int> fileIndices)
        {
            // The hash set collapses enzyme lists that compare equal, so the returned length
            // counts distinct sets.
            HashSet<EquatableArray<string>> res = new HashSet<EquatableArray<string>>();
            foreach(GroupParams pgi in fileIndices.Select(index=> mqpar.GetGroupParamsForFile(index)))
            {
                if(pgi.enzymeMode != EnzymeMode.Specific)
                {
                    continue;
                }
                res.Add(new EquatableArray<string>(pgi.enzymes));
            }
            return ArrayUtils.ToArray(res);
        }
        public static EquatableArray<string>[] GetAllEnzymes(DorleRaParams mqpar)
        {
            HashSet<EquatableArray<string>> res = new HashSet<EquatableArray<string>>();
            for(int i=0; i<mqpar.FileCount; i++)
            {
                GroupParams pgi = mqpar.GetGroupParamsForFile(i);
                if(pgi.enzymeMode != EnzymeMode.Specific)
                {
                    continue;
                }
                res.Add(new EquatableArray<string>(pgi.enzymes));
            }
            return ArrayUtils.ToArray(res);
        }

        /// <summary>
        /// Builds one theoretical peptide count per enzyme set in cdata.AllEnzymes, passing the
        /// fixed modifications, the minimum peptide length and the literal 30. A null sequence
        /// counts as 0 for every set.
        /// </summary>
        public static Dictionary<EquatableArray<string>, int> GetIbaqPeptideCount(string sequence, CombinedData cdata, DorleRaParams mqpar)
        {
            Dictionary<EquatableArray<string>, int> res = new Dictionary<EquatableArray<string>, int>();
            EquatableArray<string>[] ea = cdata.AllEnzymes;
            foreach (EquatableArray<string> ez in ea)
            {
                int numPeps;
                if (sequence != null)
                {
                    numPeps = DigestionUtil.CountPeptides(sequence, ez.Array.ToEnzymes(), mqpar.fixedModifications.FromStrings(), mqpar.minPepLen, 30);
                }
                else
                {
                    numPeps = 0;
                }
                res.Add(ez, numPeps);
            }
            return res;
        }

        private static void GetData(CombinedData cdata, out string[] protIds, out double[] conc, out int[] protGroupIds)
        {
            // The standards table is ibaq.txt in the configuration folder, read through its
            // Protein ID and Amount columns.
            string fastaPath = Path.Combine(FileUtils.GetConfigPath(), "ibaq.txt");
            protIds = TabSep.GetColumn("Protein ID", fastaPath);
            conc = TabSep.GetDoubleColumn("Amount", fastaPath);
            // Sorting by id is what lets Array.BinarySearch below find matches; the amounts are
            // reordered with the same permutation to stay aligned.
            int[] ord = ArrayUtils.Order(protIds);
            protIds = ArrayUtils.SubArray(protIds, ord);
            conc = ArrayUtils.SubArray(conc, ord);
            protGroupIds = new int[protIds.Length];
            for (int i = 0; i < protGroupIds.Length; i++)
            {
                protGroupIds[i] = -1;
            }
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(i);
                // A group is linked to the first of its protein ids found among the standards. If
                // two groups contain the same standard, the later group index overwrites the
                // earlier.
                foreach (string protId in pg.ProteinIds)
                {
                    int ind = Array.BinarySearch(protIds, protId);
                    if (ind >= 0)
                    {
                        protGroupIds[ind] = i;
                        break;
                    }
                }
            }
            // Standards that no group contains keep -1 and are removed from all three arrays
            // together.
            List<int> matchedInds = new List<int>();
            for (int i = 0; i < protIds.Length; i++)
            {
                if (protGroupIds[i] >= 0)
                {
                    matchedInds.Add(i);
                }
            }
            int[] inds = matchedInds.ToArray();
            protIds = ArrayUtils.SubArray(protIds, inds);
            conc = ArrayUtils.SubArray(conc, inds);
            protGroupIds = ArrayUtils.SubArray(protGroupIds, inds);
        }
    }

    /// <summary>
    /// Holds the overall coefficient pair plus one pair per experiment name, stored as a
    /// two-element array of a then b.
    /// </summary>
    public class IbaqResult
    {
        private readonly double a, b;
        private readonly Dictionary<string, double[]> abExp;

        /// <summary>
        /// Reads the layout Write produces: a, b, the pair count, then each experiment's name
        /// followed by its two doubles. The read order must match Write exactly.
        /// </summary>
        public IbaqResult(BinaryReader reader)
        {
            a = reader.ReadDouble();
            b = reader.ReadDouble();
            int n = reader.ReadInt32();
            abExp = new Dictionary<string, double[]>();
            for (int i=0; i<n; i++)
            {
                string key = reader.ReadString();
                double ae = reader.ReadDouble();
                double be = reader.ReadDouble();
                abExp.Add(key, new double[] { ae, be });
            }
        }

        public IbaqResult(double a, double b, Dictionary<string,double[]> abExp)
        {
            this.abExp = abExp;
            this.a = a;
            this.b = b;
        }

        /// <summary>
        /// The count is written before the entries so the reading constructor knows how many name
        /// and pair records follow.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(a);
            writer.Write(b);
            writer.Write(abExp.Count);
            foreach(string key in abExp.GetKeys())
            {
                writer.Write(key);
                double[] vals = abExp[key];
                writer.Write(vals[0]);
                writer.Write(vals[1]);
            }
        }

        public double IbaqA
        {
            get
            {
                return a;
            }
        }

        public double IbaqB
        {
            get
            {
                return b;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an experiment name that was not fitted, for example when
        /// the run had no experiments.
        /// </summary>
        public double GetIbaqA(string exp)
        {
            return abExp[exp][0];
        }

        /// <summary>
        /// Same lookup as GetIbaqA, returning the second element of the stored pair.
        /// </summary>
        public double GetIbaqB(string exp)
        {
            return abExp[exp][1];
        }
    }

    public class IntensityCorrectionFunc
    {
        private readonly LinearInterpolator li;

        /// <summary>
        /// Restores the interpolator from a stream in the form its own Write produced.
        /// </summary>
        public IntensityCorrectionFunc(BinaryReader reader)
        {
            li = new LinearInterpolator(reader);
        }

        public void Write(BinaryWriter writer)
        {
            li.Write(writer);
        }

        /// <summary>
        /// y copies z except for the last point, which is forced to 0, so z needs at least x.Length
        /// - 1 entries and further values are ignored. An empty x fails on y[len - 1]. For x =
        /// {1,2,3} and z = {5,6,7}, y becomes {5,6,0}.
        /// </summary>
        public IntensityCorrectionFunc(double[] x, IList<double> z)
        {
            int len = x.Length;
            double[] y = new double[len];
            y[len - 1] = 0;
            for (int i = len - 2; i >= 0; i--)
            {
                y[i] = z[i];
            }
            li = new LinearInterpolator(x, y);
            li.FlattenEnds();
        }

        public IntensityCorrectionFunc(double constant)
        {
            // Two points at 0 and 1 carrying the same value, so the interpolator holds the
            // constant between them.
            li = new LinearInterpolator(new double[]{0,1},new double[]{constant,constant});
        }

        public double Interpolate(double d)
        {
            return li.Get(d);
        }
    }
}
