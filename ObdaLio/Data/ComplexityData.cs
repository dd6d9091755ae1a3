/*
 * Builds and stores per-run density profiles of detected features: counts of peaks, isotope
 * clusters and multiplets, plus MS2 scans, are binned along retention time (0.3-wide bins) and
 * along m/z (20-wide bins), smoothed, and wrapped as LinearInterpolator curves. The run
 * constructor computes every curve from the run's peak-list and raw-file layers and sets filename
 * from the run's base path, but does not save anything. Write then stores the 29 curves in a fixed
 * order, and the filename constructor reads them back through Read in that same order. The group's
 * LC-MS run type decides whether the AIF curves or the MS2 curves get filled; the other set keeps
 * its flat default.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Features;
using MsLib.Filenames;
using MsLib.Raw;

namespace ObdaLio.Data
{
    /// <summary>
    /// container for the run complexty data
    /// </summary>
    public class ComplexityData
    {
        /// <summary>
        /// These ten curves have no initializer, so they stay null until Read or the run
        /// constructor fills them; Write treats a null peakHistTInt as the sign that nothing was
        /// computed.
        /// </summary>
        public LinearInterpolator peakHistTInt, peakNoIsoHistTInt, isoHistTInt, isoNoSilHistTInt, silHistTInt;
        public LinearInterpolator peakHistMInt, peakNoIsoHistMInt, isoHistMInt, isoNoSilHistMInt, silHistMInt;
        /// <summary>
        /// Every remaining curve starts as a LinearInterpolator built from 0.0, so a branch that
        /// never fills it (for example the AIF curves in a non-AIF run) still leaves an object that
        /// Write can serialize.
        /// </summary>
        public LinearInterpolator silHistIdenMInt = new LinearInterpolator(0.0);
        public LinearInterpolator silHistIdenTInt = new LinearInterpolator(0.0);
        /// <summary>
        /// The fields with Frf in their names are filled only from the AIF peak list. The local
        /// arrays named ...Frf in the run constructor are binned over time and feed the *TInt
        /// fields instead.
        /// </summary>
        public LinearInterpolator peakHistFrfTInt = new LinearInterpolator(0.0);
        public LinearInterpolator peakNoIsoHistFrfTInt = new LinearInterpolator(0.0);
        public LinearInterpolator isoHistFrfTInt = new LinearInterpolator(0.0);
        public LinearInterpolator isoNoSilHistFrfTInt = new LinearInterpolator(0.0);
        public LinearInterpolator silHistFrfTInt = new LinearInterpolator(0.0);
        public LinearInterpolator peakHistFrfMInt = new LinearInterpolator(0.0);
        public LinearInterpolator peakNoIsoHistFrfMInt = new LinearInterpolator(0.0);
        public LinearInterpolator isoHistFrfMInt = new LinearInterpolator(0.0);
        public LinearInterpolator isoNoSilHistFrfMInt = new LinearInterpolator(0.0);
        public LinearInterpolator silHistFrfMInt = new LinearInterpolator(0.0);

        /// <summary>
        /// The MS2 scan curves are filled only when the run is not AIF.
        /// </summary>
        public LinearInterpolator msmsHistTInt = new LinearInterpolator(0.0);
        public LinearInterpolator msmsIdenHistTInt = new LinearInterpolator(0.0);
        public LinearInterpolator msmsHistMInt = new LinearInterpolator(0.0);
        public LinearInterpolator msmsIdenHistMInt = new LinearInterpolator(0.0);
        /// <summary>
        /// For each time bin, the length curves hold the summed feature lengths divided by the
        /// bin's count times 0.3, which is 60 times the mean length (see the normalization loops).
        /// </summary>
        public LinearInterpolator peakLengthTInt = new LinearInterpolator(0.0);
        public LinearInterpolator isoLengthTInt = new LinearInterpolator(0.0);
        public LinearInterpolator silLengthTInt = new LinearInterpolator(0.0);

        /// <summary>
        /// Both Read and Write use this path, and either constructor sets it.
        /// </summary>
        public readonly string filename;

        /// <summary>
        /// Loads a file written earlier. Read swallows any failure, so the object may come back
        /// partly filled or with nothing filled.
        /// </summary>
        public ComplexityData(string filename)
        {
            this.filename = filename;
            Read();
        }

        public void Read()
        {
            // Any exception, such as a missing file or a truncated stream, is swallowed. Fields
            // read before the failure keep their new values, and later fields keep whatever they
            // held before.
            try
            {
                var reader = FileUtils.GetBinaryReader(filename);
                // This order must match Write exactly, because each LinearInterpolator consumes
                // its own span of the stream. Note that silHistIdenMInt comes before
                // silHistIdenTInt.
                peakHistTInt = new LinearInterpolator(reader);
                peakNoIsoHistTInt = new LinearInterpolator(reader);
                isoHistTInt = new LinearInterpolator(reader);
                isoNoSilHistTInt = new LinearInterpolator(reader);
                silHistTInt = new LinearInterpolator(reader);

                peakHistMInt = new LinearInterpolator(reader);
                peakNoIsoHistMInt = new LinearInterpolator(reader);
                isoHistMInt = new LinearInterpolator(reader);
                isoNoSilHistMInt = new LinearInterpolator(reader);
                silHistMInt = new LinearInterpolator(reader);

                peakHistFrfTInt = new LinearInterpolator(reader);
                peakNoIsoHistFrfTInt = new LinearInterpolator(reader);
                isoHistFrfTInt = new LinearInterpolator(reader);
                isoNoSilHistFrfTInt = new LinearInterpolator(reader);
                silHistFrfTInt = new LinearInterpolator(reader);

                peakHistFrfMInt = new LinearInterpolator(reader);
                peakNoIsoHistFrfMInt = new LinearInterpolator(reader);
                isoHistFrfMInt = new LinearInterpolator(reader);
                isoNoSilHistFrfMInt = new LinearInterpolator(reader);
                silHistFrfMInt = new LinearInterpolator(reader);

                msmsHistTInt = new LinearInterpolator(reader);
                msmsIdenHistTInt = new LinearInterpolator(reader);
                msmsHistMInt = new LinearInterpolator(reader);
                msmsIdenHistMInt = new LinearInterpolator(reader);
                silHistIdenMInt = new LinearInterpolator(reader);
                silHistIdenTInt = new LinearInterpolator(reader);

                peakLengthTInt = new LinearInterpolator(reader);
                isoLengthTInt = new LinearInterpolator(reader);
                silLengthTInt = new LinearInterpolator(reader);
                reader.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Write()
        {
            // peakHistTInt is null when the run constructor returned early or Read failed on its
            // first field, and then nothing is written; this check looks at no other field.
            if (peakHistTInt == null)
                return;
            // Writes the curves in the same order that Read expects.
            var writer = FileUtils.GetBinaryWriter(filename);
            peakHistTInt.Write(writer);
            peakNoIsoHistTInt.Write(writer);
            isoHistTInt.Write(writer);
            isoNoSilHistTInt.Write(writer);
            silHistTInt.Write(writer);

            peakHistMInt.Write(writer);
            peakNoIsoHistMInt.Write(writer);
            isoHistMInt.Write(writer);
            isoNoSilHistMInt.Write(writer);
            silHistMInt.Write(writer);

            peakHistFrfTInt.Write(writer);
            peakNoIsoHistFrfTInt.Write(writer);
            isoHistFrfTInt.Write(writer);
            isoNoSilHistFrfTInt.Write(writer);
            silHistFrfTInt.Write(writer);

            peakHistFrfMInt.Write(writer);
            peakNoIsoHistFrfMInt.Write(writer);
            isoHistFrfMInt.Write(writer);
            isoNoSilHistFrfMInt.Write(writer);
            silHistFrfMInt.Write(writer);

            msmsHistTInt.Write(writer);
            msmsIdenHistTInt.Write(writer);
            msmsHistMInt.Write(writer);
            msmsIdenHistMInt.Write(writer);
            silHistIdenMInt.Write(writer);
            silHistIdenTInt.Write(writer);

            peakLengthTInt.Write(writer);
            isoLengthTInt.Write(writer);
            silLengthTInt.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Computes the curves for the file at fileIndex in the parameter file. It does not persist
        /// them, so the caller must call Write afterwards.
        /// </summary>
        public ComplexityData(int fileIndex, string mqparFile)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var group = mqpar.GetGroupParamsForFile(fileIndex);
            var run = new Run(mqpar.FilePaths[fileIndex]);
            var posLayer = run.GetPosLayer();
            // filename is set before any early return, so a later Write targets the right path
            // even when it ends up writing nothing.
            filename = posLayer.BasePath + Suffix.Compl;

            var peakList = posLayer.PeakListLayer;
            var rawLayer = posLayer.RawFileLayer;
            // With no MS1 or no MS2 scans, the constructor returns here. The ten uninitialized
            // curves stay null, which turns Write into a no-op.
            if (rawLayer.Ms1Count == 0 || rawLayer.Ms2Count == 0)
                return;

            bool isAif = group.lcmsRunType == LcmsRunType.AllIonFragmentation;
            // Start or end times that are NaN or infinite would make the bin counts meaningless,
            // so the constructor stops here in the same null-curve state.
            if (float.IsNaN(rawLayer.EndTime) || float.IsInfinity(rawLayer.EndTime)) return;
            if (float.IsNaN(rawLayer.StartTime) || float.IsInfinity(rawLayer.StartTime)) return;

            // The time axis runs from 0 to EndTime plus 0.6, which is two extra 0.3-wide bins of
            // margin; for example, EndTime 100 gives maxTime 100.6 and ceil(100.6/0.3) = 336 bins.
            // Later loops use rtLength to drop any feature longer than the whole run.
            double maxTime = rawLayer.EndTime + 0.6;
            double rtLength = rawLayer.EndTime - rawLayer.StartTime;
            int binNTime = (int)Math.Ceiling(maxTime / 0.3);
            // The m/z axis runs from 0 to the largest MS1 mass plus 40, which is two bins of
            // margin. For AIF runs the MS2 range is included, because the AIF peak list is binned
            // on this same axis. For example, Ms1MassMax 1600 gives 1640 and ceil(1640/20) = 82
            // bins.
            double maxMz = rawLayer.Ms1MassMax + 40;
            if (isAif)
            {
                maxMz = Math.Max(rawLayer.Ms2MassMax + 40, maxMz);
            }
            int binNMz = (int)Math.Ceiling(maxMz / 20);

            double[] tix = new double[binNTime];
            for (int i = 0; i < binNTime; i++)
            {
                // The time bin centers are 0.15, 0.45, 0.75 and so on, and every time curve is
                // anchored at these points.
                tix[i] = 0.3 * (0.5 + i);
            }

            double[] mzx = new double[binNMz];
            for (int i = 0; i < binNMz; i++)
            {
                // The m/z bin centers are 10, 30, 50 and so on.
                mzx[i] = 20 * (0.5 + i);
            }

            double[] peakHistFrf = new double[binNTime];
            double[] peakNoIsoHistFrf = new double[binNTime];
            double[] isoHistFrf = new double[binNTime];
            double[] isoNoSilHistFrf = new double[binNTime];
            double[] silHistFrf = new double[binNTime];
            double[] silHistIdenFrf = new double[binNTime];

            double[] peakHist = new double[binNMz];
            double[] peakNoIsoHist = new double[binNMz];
            double[] isoHist = new double[binNMz];
            double[] isoNoSilHist = new double[binNMz];
            double[] silHist = new double[binNMz];
            double[] silHistIden = new double[binNMz];

            // These arrays first collect summed feature lengths per time bin; the normalization
            // loops later turn the sums into scaled means.
            double[] peakLengthX = new double[binNTime];
            double[] isoLengthX = new double[binNTime];
            double[] silLengthX = new double[binNTime];

            double mz, retTime, pl;
            int k;
            for (k = 0; k < peakList.PeakCount; k++)
            {
                mz = peakList.CenterMz[k];
                // Each peak is placed at the midpoint of its min and max times, and its length is
                // the span between them.
                retTime = 0.5f * (peakList.MaxTimes[k] + peakList.MinTimes[k]);
                pl = peakList.MaxTimes[k] - peakList.MinTimes[k];
                // A feature spanning more than the whole run is skipped entirely and enters no
                // histogram.
                if (pl > rtLength)
                {
                    continue;
                }
                // Math.Floor assigns the bins: for example, mz 455.2 falls in bin 22 and retention
                // time 12.4 in bin 41. A peak whose index is negative or past the last bin is
                // dropped.
                int indexTmz = (int)Math.Floor(mz / 20);
                int indexTtime = (int)Math.Floor(retTime / 0.3);
                if ((indexTmz < 0) || (indexTmz >= peakHist.Length) || (indexTtime < 0) ||
                    (indexTtime >= peakHistFrf.Length))
                    continue;
                // A peak with IsotopeClusterIndices equal to -1 belongs to no isotope cluster, so
                // it also counts toward the no-isotope histograms.
                bool notIsotope = peakList.IsotopeClusterIndices[k] == -1;
                peakLengthX[indexTtime] += pl;
                // Counts are scaled by 1/18 per time bin (per second) and 0.05 per mass bin (per Da).
                peakHistFrf[indexTtime] += 1.0 / 18;
                peakHist[indexTmz] += 0.05;
                if (notIsotope)
                {
                    peakNoIsoHistFrf[indexTtime] += 1.0/18;
                    peakNoIsoHist[indexTmz] += 0.05;
                }
            }
            // Turns the summed lengths into 60 times the mean length. A bin with count c has
            // peakHistFrf = c/18, and multiplying by 0.3 gives c/60; for example, two peaks of
            // length 0.2 and 0.4 give 0.6 / (2/60) = 18. The > 0 guard skips empty bins, whose
            // count is zero. This step must run before smoothing, while the counts are still raw.
            for (k = 0; k < peakHistFrf.Length; k++)
            {
                if (peakLengthX[k] > 0)
                    peakLengthX[k] /= peakHistFrf[k]*0.3;
            }

            // Each isotope cluster is placed at its own RetentionTime and at the m/z of its first
            // member. Its length runs from the earliest MinTimes to the latest MaxTimes among all
            // its members.
            for (k = 0; k < peakList.IsotopeClusterCount; k++)
            {
                var itp = peakList.GetIsotopeCluster(k);
                retTime = itp.RetentionTime;
                mz = peakList.CenterMz[itp.Members[0]];
                double minTime = ArrayUtils.Min(ArrayUtils.SubArray(peakList.MinTimes, itp.Members));
                double maxTime1 = ArrayUtils.Max(ArrayUtils.SubArray(peakList.MaxTimes, itp.Members));
                pl = maxTime1 - minTime;
                if (pl > rtLength)
                {
                    continue;
                }
                int indexTmz = (int)Math.Floor(mz / 20);
                int indexTtime = (int)Math.Floor(retTime / 0.3);
                if ((indexTmz < 0) || (indexTmz >= isoHist.Length) || (indexTtime < 0) ||
                    (indexTtime >= isoHistFrf.Length))
                    continue;
                // Clusters not assigned to a multiplet (MultipletIndex equal to -1) also feed the
                // isoNoSil histograms.
                bool notMultiplet = itp.MultipletIndex == -1;
                isoLengthX[indexTtime] += pl;
                isoHistFrf[indexTtime] += 1.0 / 18;
                isoHist[indexTmz] += 0.05;
                if (notMultiplet)
                {
                    isoNoSilHistFrf[indexTtime] += 1.0/18;
                    isoNoSilHist[indexTmz] += 0.05;
                }
            }
            for (k = 0; k < isoHistFrf.Length; k++)
            {
                if (isoLengthX[k] > 0)
                    isoLengthX[k] /= isoHistFrf[k]*0.3;
            }
            // Each multiplet takes its m/z from the first member peak of its first isotope
            // cluster. Its length spans all peaks of all its clusters, which GetPeakMembers
            // gathers.
            for (k = 0; k < peakList.MultipletCount; k++)
            {
                var sc = peakList.GetMultiplet(k);
                retTime = sc.RetentionTime;
                mz = peakList.CenterMz[peakList.GetIsotopeCluster(sc.IsotopeClusterIndices[0]).Members[0]];
                double minTime = ArrayUtils.Min(ArrayUtils.SubArray(peakList.MinTimes, GetPeakMembers(sc, peakList)));
                double maxTime1 = ArrayUtils.Max(ArrayUtils.SubArray(peakList.MaxTimes, GetPeakMembers(sc, peakList)));
                pl = maxTime1 - minTime;
                if (pl > rtLength)
                {
                    continue;
                }
                int indexTmz = (int)Math.Floor(mz / 20);
                int indexTtime = (int)Math.Floor(retTime / 0.3);
                if ((indexTmz < 0) || (indexTmz >= silHistIden.Length) || (indexTtime < 0) ||
                    (indexTtime >= silHistIdenFrf.Length))
                    continue;
                silLengthX[indexTtime] += pl;
                silHistFrf[indexTtime] += 1.0 / 18;
                silHist[indexTmz] += 0.05;
                // Only multiplets that the position layer flags as identified add to the
                // silHistIden histograms; for multiplets, this is the only sub-histogram.
                bool identified = (posLayer.MultipletIsIdentified(k, mqpar.HasAif));
                if (identified)
                {
                    silHistIdenFrf[indexTtime] += 1.0/18;
                    silHistIden[indexTmz] += 0.05;
                }
            }
            // Applies the same normalization to multiplet lengths. The loop bound
            // silHistIdenFrf.Length equals binNTime, just like silHistFrf.
            for (k = 0; k < silHistIdenFrf.Length; k++)
            {
                if (silLengthX[k] > 0)
                    silLengthX[k] /= silHistFrf[k]*0.3;
            }
            // Smoothing runs after the length normalization, so the length curves are averages of
            // per-bin means rather than of sums.
            peakHistFrf = Smooth(peakHistFrf, 3);
            peakNoIsoHistFrf = Smooth(peakNoIsoHistFrf, 3);
            isoHistFrf = Smooth(isoHistFrf, 3);
            isoNoSilHistFrf = Smooth(isoNoSilHistFrf, 3);
            silHistFrf = Smooth(silHistFrf, 3);
            silHistIdenFrf = Smooth(silHistIdenFrf, 3);

            peakHist = Smooth(peakHist, 3);
            peakNoIsoHist = Smooth(peakNoIsoHist, 3);
            isoHist = Smooth(isoHist, 3);
            isoNoSilHist = Smooth(isoNoSilHist, 3);
            silHist = Smooth(silHist, 3);
            silHistIden = Smooth(silHistIden, 3);

            peakLengthX = Smooth(peakLengthX, 3);
            isoLengthX = Smooth(isoLengthX, 3);
            silLengthX = Smooth(silLengthX, 3);

            // The time-binned arrays go into the *TInt fields. silHistIdenTInt and silHistIdenMInt
            // are filled here for every run type.
            peakHistTInt = new LinearInterpolator(tix, peakHistFrf);
            peakNoIsoHistTInt = new LinearInterpolator(tix, peakNoIsoHistFrf);
            isoHistTInt = new LinearInterpolator(tix, isoHistFrf);
            isoNoSilHistTInt = new LinearInterpolator(tix, isoNoSilHistFrf);
            silHistTInt = new LinearInterpolator(tix, silHistFrf);
            silHistIdenTInt = new LinearInterpolator(tix, silHistIdenFrf);

            peakHistMInt = new LinearInterpolator(mzx, peakHist);
            peakNoIsoHistMInt = new LinearInterpolator(mzx, peakNoIsoHist);
            isoHistMInt = new LinearInterpolator(mzx, isoHist);
            isoNoSilHistMInt = new LinearInterpolator(mzx, isoNoSilHist);
            silHistMInt = new LinearInterpolator(mzx, silHist);
            silHistIdenMInt = new LinearInterpolator(mzx, silHistIden);

            peakLengthTInt = new LinearInterpolator(tix, peakLengthX);            
            isoLengthTInt = new LinearInterpolator(tix, isoLengthX);            
            silLengthTInt = new LinearInterpolator(tix, silLengthX);            

            // For AIF runs, the same counting over the AIF peak list fills the Frf curves, and the
            // msms curves stay at their flat defaults. For all other runs, MS2 scans fill the msms
            // curves and the Frf curves stay flat.
            if (isAif)
            {
                var peakHistFrfA = new double[binNTime];
                var peakNoIsoHistFrfA = new double[binNTime];
                var isoHistFrfA = new double[binNTime];
                var isoNoSilHistFrfA = new double[binNTime];
                var silHistFrfA = new double[binNTime];

                var peakHistA = new double[binNMz];
                var peakNoIsoHistA = new double[binNMz];
                var isoHistA = new double[binNMz];
                var isoNoSilHistA = new double[binNMz];
                var silHistA = new double[binNMz];
                // The AIF loops only add to counts; no length curves are built for the AIF layer.
                for (k = 0; k < peakList.PeakCountAif; k++)
                {
                    mz = peakList.CenterMzAif[k];
                    retTime = 0.5f * (peakList.MaxTimesAif[k] + peakList.MinTimesAif[k]);
                    int indexTmz = (int)Math.Floor(mz / 20);
                    int indexTtime = (int)Math.Floor(retTime / 0.3);
                    pl = peakList.MaxTimesAif[k] - peakList.MinTimesAif[k];
                    if (pl > rtLength)
                    {
                        continue;
                    }
                    bool notIsotope = peakList.IsotopeClusterIndicesAif[k] == -1;
                    peakHistFrfA[indexTtime] += 1.0 / 18;
                    peakHistA[indexTmz] += 0.05;
                    if (notIsotope)
                    {
                        peakNoIsoHistFrfA[indexTtime] += 1.0 / 18;
                        peakNoIsoHistA[indexTmz] += 0.05;
                    }
                }
                for (k = 0; k < peakList.IsotopeClusterCountAif; k++)
                {
                    var itp = peakList.GetIsotopeClusterAif(k);
                    retTime = itp.RetentionTime;
                    mz = peakList.CenterMzAif[itp.Members[0]];
                    int indexTmz = (int)Math.Floor(mz / 20);
                    int indexTtime = (int)Math.Floor(retTime / 0.3);
                    double minTime = ArrayUtils.Min(ArrayUtils.SubArray(peakList.MinTimesAif, itp.Members));
                    double maxTime1 = ArrayUtils.Max(ArrayUtils.SubArray(peakList.MaxTimesAif, itp.Members));
                    pl = maxTime1 - minTime;
                    if (pl > rtLength)
                    {
                        continue;
                    }
                    bool notMultiplet = itp.MultipletIndex == -1;
                    isoHistFrfA[indexTtime] += 1.0 / 18;
                    isoHistA[indexTmz] += 0.05;
                    if (notMultiplet)
                    {
                        isoNoSilHistFrfA[indexTtime] += 1.0 / 18;
                        isoNoSilHistA[indexTmz] += 0.05;
                    }
                }
                // AIF multiplets have no identified sub-histogram, so each one goes only into
                // silHistFrfA and silHistA.
                for (k = 0; k < peakList.MultipletCountAif; k++)
                {
                    var sc = peakList.GetMultipletAif(k);
                    retTime = sc.RetentionTime;
                    mz = peakList.CenterMzAif[peakList.GetIsotopeClusterAif(sc.IsotopeClusterIndices[0]).Members[0]];
                    double minTime = ArrayUtils.Min(ArrayUtils.SubArray(peakList.MinTimesAif, GetPeakMembersAif(sc, peakList)));
                    double maxTime1 = ArrayUtils.Max(ArrayUtils.SubArray(peakList.MaxTimesAif, GetPeakMembersAif(sc, peakList)));
                    pl = maxTime1 - minTime;
                    if (pl > rtLength)
                    {
                        continue;
                    }
                    int indexTmz = (int)Math.Floor(mz / 20);
                    int indexTtime = (int)Math.Floor(retTime / 0.3);
                    silHistFrfA[indexTtime] += 1.0 / 18;
                    silHistA[indexTmz] += 0.05;
                }
                peakHistFrfA = Smooth(peakHistFrfA, 3);
                peakNoIsoHistFrfA = Smooth(peakNoIsoHistFrfA, 3);
                isoHistFrfA = Smooth(isoHistFrfA, 3);
                isoNoSilHistFrfA = Smooth(isoNoSilHistFrfA, 3);
                silHistFrfA = Smooth(silHistFrfA, 3);

                peakHistA = Smooth(peakHistA, 3);
                peakNoIsoHistA = Smooth(peakNoIsoHistA, 3);
                isoHistA = Smooth(isoHistA, 3);
                isoNoSilHistA = Smooth(isoNoSilHistA, 3);
                silHistA = Smooth(silHistA, 3);

                peakHistFrfTInt = new LinearInterpolator(tix, peakHistFrfA);
                peakNoIsoHistFrfTInt = new LinearInterpolator(tix, peakNoIsoHistFrfA);
                isoHistFrfTInt = new LinearInterpolator(tix, isoHistFrfA);
                isoNoSilHistFrfTInt = new LinearInterpolator(tix, isoNoSilHistFrfA);
                silHistFrfTInt = new LinearInterpolator(tix, silHistFrfA);

                peakHistFrfMInt = new LinearInterpolator(mzx, peakHistA);
                peakNoIsoHistFrfMInt = new LinearInterpolator(mzx, peakNoIsoHistA);
                isoHistFrfMInt = new LinearInterpolator(mzx, isoHistA);
                isoNoSilHistFrfMInt = new LinearInterpolator(mzx, isoNoSilHistA);
                silHistFrfMInt = new LinearInterpolator(mzx, silHistA);
            }
            else
            {
                var ms2HistFrf = new double[binNTime];
                var ms2IdenHistFrf = new double[binNTime];
                var ms2Hist = new double[binNMz];
                var ms2IdenHist = new double[binNMz];
                // Each MS2 scan is placed by its Ms2Mz and Ms2Rt values, and scans that fall
                // outside either axis are dropped.
                for (k = 0; k < rawLayer.Ms2Count; k++)
                {
                    mz = rawLayer.Ms2Mz[k];
                    var rt = rawLayer.Ms2Rt[k];
                    int indexTmz = (int)Math.Floor(mz / 20);
                    int indexTtime = (int)Math.Floor(rt / 0.3);
                    if ((indexTmz < 0) || (indexTmz >= ms2Hist.Length) || (indexTtime < 0) ||
                        (indexTtime >= ms2HistFrf.Length))
                        continue;
                    ms2HistFrf[indexTtime] += 1.0/18;
                    ms2Hist[indexTmz] += 0.05;
                    int scanNumber = rawLayer.Ms2ScanNumbers[k];
                    // Identification is looked up by scan number. Before smoothing, each
                    // identified count is therefore a subset of the matching total count.
                    bool identified = posLayer.IsIdentified(scanNumber);
                    if (identified)
                    {
                        ms2IdenHistFrf[indexTtime] += 1.0/18;
                        ms2IdenHist[indexTmz] += 0.05;
                    }
                }
                ms2HistFrf = Smooth(ms2HistFrf, 3);
                ms2IdenHistFrf = Smooth(ms2IdenHistFrf, 3);

                ms2Hist = Smooth(ms2Hist, 3);
                ms2IdenHist = Smooth(ms2IdenHist, 3);

                msmsHistTInt = new LinearInterpolator(tix, ms2HistFrf);
                msmsIdenHistTInt = new LinearInterpolator(tix, ms2IdenHistFrf);

                msmsHistMInt = new LinearInterpolator(mzx, ms2Hist);
                msmsIdenHistMInt = new LinearInterpolator(mzx, ms2IdenHist);
            }
            // Releases the position layer once every curve has been built.
            posLayer.Dispose();
        }

        /// <summary>
        /// Collects the AIF peak indices of every isotope cluster in the multiplet, in cluster
        /// order; the caller uses them for the min/max time span.
        /// </summary>
        private static IList<int> GetPeakMembersAif(Multiplet sc, PeakListLayer peakList)
        {
            var list = new List<int>();
            foreach (int i in sc.IsotopeClusterIndices)
            {
                list.AddRange(peakList.GetIsotopeClusterAif(i).Members);
            }
            return list;
        }

        /// <summary>
        /// Does the same job as GetPeakMembersAif, but for the MS1 peak list.
        /// </summary>
        private static IList<int> GetPeakMembers(Multiplet sc, PeakListLayer peakList)
        {
            var list = new List<int>();
            foreach (int i in sc.IsotopeClusterIndices)
            {
                list.AddRange(peakList.GetIsotopeCluster(i).Members);
            }
            return list;
        }

        /// <summary>
        /// Computes a centered moving average with half-width len, clipped at the ends and divided
        /// by the number of values actually summed. With len 3, an interior bin averages 7 values,
        /// while bin 0 averages bins 0 to 3 (4 values). It returns a new array, and an empty input
        /// gives an empty array.
        /// </summary>
        private static double[] Smooth(IList<double> x, int len)
        {
            int n = x.Count;
            var y = new double[n];
            for (int i = 0; i < n; i++)
            {
                int start = Math.Max(0, i - len);
                int end = Math.Min(i + len, n - 1);
                double sum = 0;
                for (int j = start; j <= end; j++)
                {
                    sum += x[j];
                }
                sum /= end - start + 1;
                y[i] = sum;
            }
            return y;
        }
    }
}
