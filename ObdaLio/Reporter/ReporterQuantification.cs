/*
 * Computes reporter-ion quantities for each MS2 scan of one raw file and stores them on disk.
 * Quantify reads the parameter file and opens the run, then does nothing unless the file's group
 * is a reporter-ion run. For each spectrum it sums the intensity in a window around each label
 * mass and scales the sums by injection time and TIC. Where at least two labels have signal, it
 * corrects for channel crosstalk by solving a linear system. ReporterQuantResult holds the
 * per-scan values in parallel lists, writes and reads them as one binary block, and looks them up
 * by scan number.
 */
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Search;
using MsLib.Raw;
using MsLib.Search;
using System;
using System.Collections.Generic;
using MsLib.Filenames;
using Utils.Num;

namespace ObdaLio.Reporter
{
    public static class ReporterQuantification
    {
        public static void Quantify(string mqparFile, int fileIndex)
        {            
            var mqpar = DorleRaParams.Read(mqparFile);
            var run = new Data.Run(mqpar.FilePaths[fileIndex]);
            RunLayer rl = run.GetPosLayer();
            RawFileLayer rfl = rl.RawFileLayer;
            MsmsData msmsdat = rl.MsmsData;
            var result = new ReporterQuantResult(rl.BasePath + Suffix.RepQuant);

            var param = mqpar.GetGroupParamsForFile(fileIndex);
            // The result object already exists here, but on this return no file is written.
            if (param.lcmsRunType != LcmsRunType.ReporterIon)
            {
                return;
            }
            
            string[] labels;
            double[] isotopemasses;
            Modification[][] modifications;
            double[,] correction;
            param.GetIsobaricLabels(out isotopemasses, out labels, out modifications, out correction);

            int isonum = isotopemasses.Length;

            var dMasses = new double[isonum];
            var uMasses = new double[isonum];            

            // Each window is ±0.015 around a label mass, cut at the midpoint to a neighbour so
            // windows never overlap. With masses 100.00 and 100.02 the midpoint is 100.01: the
            // first window ends at min(100.015, 100.01) and the second starts at max(100.005,
            // 100.01).
            dMasses[0] = isotopemasses[0] - 0.015;
            for (int i = 1; i < isonum; i++)
            {
                double v = (isotopemasses[i] + isotopemasses[i - 1]) * 0.5;
                dMasses[i] = Math.Max(isotopemasses[i] - 0.015, v);
            }
            for (int i = 0; i < isonum - 1; i++)
            {
                double v = (isotopemasses[i] + isotopemasses[i + 1]) * 0.5;
                uMasses[i] = Math.Min(isotopemasses[i] + 0.015, v);
            }
            // The last label has no upper neighbour, so its window keeps the full +0.015.
            uMasses[isonum - 1] = isotopemasses[isonum - 1] + 0.015;

            for (int i = 0; i < rfl.Ms2Count; i++)
            {
                int num = rfl.Ms2ScanNumbers[i];
                float injectionTime = rfl.Ms2IonInjectionTimes[i];
                float tic = rfl.Ms2Tic[i];

                MsmsSpectrum sp = msmsdat.GetSpectrumFromScanNumber(num);
                // Scans without a spectrum or without masses get no entry in the result.
                if (sp == null) continue;

                var masses = sp.masses;
                var intens = sp.intensities;

                if (masses == null) continue;

                //Reporter IonのQuantification
                double[] quants = new double[isotopemasses.Length];
                double totalInt = 0;
                List<int> valids = new List<int>();

                for (int j = 0; j < isonum; j++)
                {
                    // A negative index or a range with minIndex above maxIndex means no peak in
                    // the window. That label stays 0 and is left out of valids.
                    int minIndex = ArrayUtils.CeilIndex(masses, dMasses[j]);
                    int maxIndex = ArrayUtils.FloorIndex(masses, uMasses[j]);

                    if (minIndex < 0 || maxIndex < 0 || minIndex > maxIndex)
                    {
                        continue;
                    }

                    quants[j] = 0;
                    for (int k = minIndex; k <= maxIndex; k++)
                    {
                        quants[j] += intens[k];
                    }
                    totalInt += quants[j];

                    valids.Add(j);
                }

                // This is the total intensity of the whole spectrum, not just the reporter
                // windows.
                double totalTmp = ArrayUtils.Sum(intens);

                for (int j = 0; j < quants.Length; j++)
                {
                    // Each sum becomes sum × injectionTime × tic / totalTmp / 1000. For example,
                    // sum 500, injection time 20, tic 1e6, total 1e5 and the /1000 give 100000.
                    quants[j] *= injectionTime * tic / totalTmp / 1000;
                }

                //FT-CIDで行うantumperとHCD行うresolutionの違いによって、元の強度の比と得られる強度の比が異なる
                //これを逆行列を解くことで補正する
                double[] q = (valids.Count < 2 ? quants : Correct(quants, correction, valids));

                // The fraction uses the unscaled window sums, so it is the share of spectrum
                // intensity inside all reporter windows.
                float repFract = (float)(totalInt / totalTmp);

                // Both the corrected and the uncorrected scaled values are kept for each scan.
                result.Add(num, ArrayUtils.ToFloats(q), ArrayUtils.ToFloats(quants), repFract);
            }
            result.Write();
        }

        /// <summary>
        /// Solves only over labels with signal and writes the answers back to their places. With 3
        /// labels and valids {0,2}, a 2×2 system is solved and index 1 stays 0.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction, IList<int> valids)
        {
            int num = q.Length;

            q = ArrayUtils.SubArray(q, valids);
            correction = SubMatrix(correction, valids);

            var w = Correct(q, correction);

            var w2 = new double[num];

            for (int i = 0; i < valids.Count; i++)
            {
                w2[valids[i]] = w[i];
            }
            return w2;
        }

        /// <summary>
        /// Rows and columns are both picked by valids, so the result is square and in the order of
        /// valids.
        /// </summary>
        private static double[,] SubMatrix(double[,] x, IList<int> valids)
        {
            double[,] z = new double[valids.Count, valids.Count];
            for (int i = 0; i < valids.Count; i++)
            {
                for (int j = 0; j < valids.Count; j++)
                {
                    z[i, j] = x[valids[i], valids[j]];
                }
            }
            return z;
        }

        /// <summary>
        /// Solves the system from the correction matrix and the observed intensities. Negative
        /// solutions are clipped to 0.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction)
        {
            double[] w = NumUtil.SolveLinearEquation(correction, q);
            //corrected intensityが負であらわれるときは0にする
            for (int i = 0; i < w.Length; i++)
            {
                if (w[i] < 0)
                {
                    w[i] = 0;
                }
            }
            return w;
        }
    }    

    public class ReporterQuantResult
    {
        private readonly string filename;
        /// <summary>
        /// The four lists are parallel: one index holds one scan's number, corrected intensities,
        /// uncorrected intensities and reporter fraction.
        /// </summary>
        private readonly System.Collections.Generic.List<int> scanNumbers
            = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<float[]> intensities 
            = new System.Collections.Generic.List<float[]>();
        private readonly System.Collections.Generic.List<float[]> intensitiesNotCorrected 
            = new System.Collections.Generic.List<float[]>();
        private readonly System.Collections.Generic.List<float> reporterFractions 
            = new System.Collections.Generic.List<float>();

        public ReporterQuantResult(string filename)
        {
            this.filename = filename;
        }

        public void Add(int scanNumber, float[] intens, float[] intensNotCorrected, float reporterFraction)
        {
            scanNumbers.Add(scanNumber);
            intensities.Add(intens);
            intensitiesNotCorrected.Add(intensNotCorrected);
            reporterFractions.Add(reporterFraction);
        }

        /// <summary>
        /// Entries are appended to whatever the lists already hold. The layout is a count, then per
        /// scan its number, two float arrays and the fraction, the same as Write.
        /// </summary>
        public void Read()
        {
            var reader = FileUtils.GetBinaryReader(filename);

            int length = reader.ReadInt32();
            for (int i = 0; i < length; i++)
            {
                scanNumbers.Add(reader.ReadInt32());
                intensities.Add(FileUtils.ReadFloatArray(reader));
                intensitiesNotCorrected.Add(FileUtils.ReadFloatArray(reader));
                reporterFractions.Add(reader.ReadSingle());
            }
            reader.Close();
        }

        public void Write()
        {
            var writer = FileUtils.GetBinaryWriter(filename);

            writer.Write(scanNumbers.Count);
            for (int i = 0; i < scanNumbers.Count; i++)
            {
                writer.Write(scanNumbers[i]);
                FileUtils.Write(intensities[i], writer);
                FileUtils.Write(intensitiesNotCorrected[i], writer);
                writer.Write(reporterFractions[i]);
            }
            writer.Close();
        }
        
        public float GetReporterFractionFromScanNumber(int snum)
        {
            // BinarySearch needs scanNumbers in ascending order, i.e. in the order Add or Read put
            // them. A scan that isn't found gives NaN here and null in the two array lookups.
            int index = scanNumbers.BinarySearch(snum);
            return index < 0 ? float.NaN : reporterFractions[index];
        }

        public float[] GetIntensitiesFromScanNumber(int snum)
        {
            int index = scanNumbers.BinarySearch(snum);
            return index < 0 ? null : intensities[index];
        }

        public float[] GetIntensitiesNotCorrectedFromScanNumber(int snum)
        {
            int index = scanNumbers.BinarySearch(snum);
            return index < 0 ? null : intensitiesNotCorrected[index];
        }
    }
}
