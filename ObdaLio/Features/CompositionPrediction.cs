/*
 * Exports, for each multiplet whose best identification is an unmodified peptide, the raw MS1 data
 * points around its first isotope peaks into a text file named from the run's base path plus
 * ".isoPatterns". Predict walks the multiplets and calls AddPeak for each member peak of the first
 * isotope cluster. AddPeak loads each scan's spectrum through a shared cache, grows the peak's m/z
 * range with CatchWholePeak to a run of nonzero points with one zero on each side, and may widen
 * it with AdjustWindow to take in a neighbouring peak. The points are stored as neutral masses and
 * intensities per scan and isotope position, and Append writes one block per multiplet.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;
using BaseLib.Mol;
using BaseLib.Data;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib;
using System.IO;
using MsLib.Raw;
using BaseLib;
using MsLib.Search;
using BaseLib.Util;

namespace ObdaLio.Features
{
    public static class CompositionPrediction
    {
        private static int occurance = 0;//for test
        private static List<String> seqs = new List<string>();//for test
        private static List<int> scans = new List<int>();//for test

        /// <summary>
        /// Isotope positions 0 to 4 are kept; this constant also sizes the per-scan slot array, so
        /// every stored position must stay below it.
        /// </summary>
        private const int maxPeaks = 5;

        public static void Predict(string mqparFile, string combinedFolder, int fileIndex)
        {
            DorleRaParams paras = DorleRaParams.Read(mqparFile);
            GroupParams gp = paras.GetGroupParamsForFile(fileIndex);

            string filePath = paras.FilePaths[fileIndex];
            Run run = new Run(filePath);
            RunLayer layer = run.GetPosLayer();
            PeakListLayer pll = layer.PeakListLayer;
            RawFileLayer rfl = layer.RawFileLayer;
            // The cache lives across the whole multiplet loop, so a scan read for one peak is
            // reused by later peaks that span it; it is set to hold up to 100 entries.
            Cache<int, Spectrum> spectrumCache = new Cache<int, Spectrum>() {MaxEntries = 100};

            string targetFile = layer.BasePath+".isoPatterns";
            StreamWriter writer = new StreamWriter(targetFile);
            
            for (int i = 0; i < pll.MultipletCount; i++)
            {
                ushort[] fixedMods;
                int scanNum;
                // A null result skips the multiplet, and only the first peptide of the hit is
                // used.
                AndromedaPeptide[] pep = layer.GetBestHitForMultiplet(i, out fixedMods, out scanNum);
                if (pep == null)
                    continue;
                AndromedaPeptide p = pep[0];
                if (p == null || p.GetTrueModifications().Count != 0)
                    continue;//skip modified peptide

                Multiplet ms1 = pll.GetMultiplet(i);
                int charge = pll.GetMultipletCharge(i);
                IsotopeCluster cIso = pll.GetIsotopeCluster(ms1.IsotopeClusterIndices[0]);
                // Keyed by scan index; each value has maxPeaks slots indexed by isotope position,
                // left null where no data was found.
                Dictionary<int, Tuple<double[],float[]>[]> data = new Dictionary<int,Tuple<double[],float[]>[]>();
                for (int j = 0; j < cIso.Members.Length; j++)//each isotope pattern
                {
                    int peakInd = cIso.Members[j];
                    // Member j maps to isotope position j + IsotopePatternStart; with a start of
                    // −1, member 0 falls at −1 and is dropped, while member 1 becomes position 0.
                    int isoInd = j + cIso.IsotopePatternStart;
                    if (isoInd < 0 || isoInd >= maxPeaks)
                        continue;

                    Peak peak = pll.GetPeak(peakInd);
                    AddPeak(peak, spectrumCache, rfl, pll, charge, data, isoInd, p.Sequence);
                }
                // A header line is written even when no peak added data, and the writer is flushed
                // after every multiplet, so blocks already written reach the file before the next
                // multiplet is processed.
                Append(data, p.Sequence, charge, writer);
                writer.Flush();
            }

            writer.Close();
        }

        //append a sequence result to tsv file.
        private static void Append(Dictionary<int, Tuple<double[], float[]>[]> data, string sequence, int charge, StreamWriter writer)
        {
            if (sequence == null)
                sequence = "";
            // Each block starts with '>', the sequence, '|' and the charge; a null sequence gives
            // an empty field.
            writer.WriteLine(">" + sequence + "|" + charge);
            List<int> scanNums = new List<int>(data.Keys);
            scanNums.Sort();
            foreach(int scanNum in scanNums)
            {
                Tuple<double[], float[]>[] scanData = data[scanNum];
                // A null slot array produces an empty line.
                if (scanData == null)
                {
                    writer.Write("\n");
                    continue;
                }

                writer.Write("scan_" + scanNum + "\t");
                // A scan line is "scan_N", a tab, then for each slot "m1;m2|i1;i2" and a tab, or
                // just a tab for an empty slot: masses {1000.1, 1000.2} with intensities {5, 7}
                // give "1000.1;1000.2|5;7" and a tab.
                foreach (Tuple<double[], float[]> isoData in scanData)
                {
                    bool first = true;
                    if (isoData != null)
                    {
                        foreach (double mass in isoData.Item1)
                        {
                            if (first)
                            {
                                writer.Write(mass);
                                first = false;
                            }
                            else
                                writer.Write(";" + mass);
                        }
                        // first is reset so the intensity list, like the mass list, has no leading
                        // separator.
                        first = true;
                        writer.Write("|");
                        foreach (float intensity in isoData.Item2)
                        {
                            if (first)
                            {
                                writer.Write(intensity);
                                first = false;
                            }
                            else
                                writer.Write(";" + intensity);
                        }
                    }
                    writer.Write("\t");
                }

                writer.Write("\n");
            }
        }

        //add a peak to the result table
        private static void AddPeak(Peak peak, ICache<int, Spectrum> spectrumCache, RawFileLayer rawFile, 
            PeakListLayer pll, int charge, IDictionary<int, Tuple<double[], float[]>[]> data, int isopeakInd,
            string seq)
        {
            // A peak spans several scans; index i selects the scan and also the peak's own m/z
            // bounds in that scan through GetMinMz and GetMaxMz.
            int[] scanIndices = peak.ScanIndex;
            // Calibration is read into the peak list layer once, on the first call that finds it
            // absent.
            if (pll.mzDependentCalibration == null)
                pll.ReadCalibration();

            for (int i = 0; i < scanIndices.Length; i++)
            {
                int scanIndex = scanIndices[i];
                Spectrum spectrum;
                // Spectra come from the shared cache when present; otherwise they are read from
                // the raw file and added to the cache.
                if (!spectrumCache.ContainsKey(scanIndex))
                {
                    spectrum = rawFile.GetMs1Spectrum(scanIndex, false);
                    spectrumCache.Add(scanIndex, spectrum);
                }
                else
                {
                    spectrum = spectrumCache[scanIndex];
                }
                double min = peak.GetMinMz(i);
                double max = peak.GetMaxMz(i);
                int minInd = spectrum.GetClosestIndex(min, false);
                int maxInd = spectrum.GetClosestIndex(max, false);
                // Example: charge 2 gives a maximal window of 0.005 m/z, and charge 3 about
                // 0.0033.
                double maxWindowSize = 0.01/ charge; //0.01, ok for Orbitrap; should be larger for other instruments.
                double currentWindowSize = -1;
                // Both indices must be non-negative; otherwise this scan adds nothing.
                if (minInd >= 0 && maxInd >= 0)
                {
                    bool hadData = false;
                    // When both bound points are zero, the range is first checked for any nonzero
                    // point, and an all-zero range skips the scan, since CatchWholePeak walks
                    // inward until it meets a nonzero point.
                    if (spectrum.GetIntensity(minInd).Equals(0) && spectrum.GetIntensity(maxInd).Equals(0))
                    {
                        //check if there are peaks between them.
                        for (int index = minInd; index <= maxInd; index++)
                        {
                            if (!spectrum.GetIntensity(index).Equals(0))
                            {
                                hadData = true;
                                break;
                            }
                        }
                        if (hadData)//the former peak can be found. 
                        {
                            CatchWholePeak(spectrum, minInd, maxInd, seq, scanIndex,
                                out minInd, out maxInd, out currentWindowSize);

                            AdjustWindow(spectrum, minInd, maxInd, maxWindowSize, currentWindowSize, 
                                out minInd, out maxInd);
                        }
                        else//no data points were found , even for the upper and lower boundaries
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // With a nonzero bound, the peak is grown and adjusted straight away.
                        CatchWholePeak(spectrum, minInd, maxInd, seq, scanIndex,
                                out minInd, out maxInd, out currentWindowSize);

                        AdjustWindow(spectrum, minInd, maxInd, maxWindowSize, currentWindowSize, 
                            out minInd, out maxInd);
                    }

                    // The arrays cover minInd to maxInd inclusive, including the zero points on
                    // each side that CatchWholePeak keeps.
                    float[] ints = new float[maxInd - minInd + 1];
                    double[] masses = new double[maxInd - minInd + 1];
                    for (int index = minInd; index <= maxInd; index++)
                    {
                        ints[index - minInd] = spectrum.GetIntensity(index);
                        // Converts m/z to neutral mass by multiplying by the charge and
                        // subtracting one proton mass per charge.
                        masses[index - minInd] = (spectrum.GetMass(index) - Molecule.massProton) * charge;
                    }
                    // The slot array is created on first use of a scan; a later peak at the same
                    // scan and isotope position replaces the stored pair.
                    if (!data.ContainsKey(scanIndex))
                    {
                        data.Add(scanIndex, new Tuple<double[], float[]>[maxPeaks]);
                    }
                    data[scanIndex][isopeakInd] = new Tuple<double[],float[]>(masses, ints);
                }
            }
        }

        //expand window size to catch the complete peak.
        private static void CatchWholePeak(Spectrum spectrum, int minInd, int maxInd, 
            string seq, int scanIndex,out int newMinInd, out int newMaxInd, out double currentWindowSize)
        {
            // Each pass moves both ends inward past zero points, then outward while the next point
            // is nonzero, then one step further onto the zero flank, and it stops once each end is
            // a zero with a nonzero inner neighbour. Example: intensities 0 0 3 5 4 0 0 at indices
            // 10 to 16 with bounds 10 and 16 end at 11 and 15.
            bool done = false;
            while (!done)
            {
                while (spectrum.GetIntensity(minInd).Equals(0))//find the left boundary
                    minInd++;
                while (!spectrum.GetIntensity(minInd - 1).Equals(0))//to make sure we really got the left boundary
                    minInd--;

                while (spectrum.GetIntensity(maxInd).Equals(0))//find the right boundary
                    maxInd--;
                while (!spectrum.GetIntensity(maxInd + 1).Equals(0))//to make sure we really got the right boundary
                    maxInd++;

                if (!spectrum.GetIntensity(minInd).Equals(0) && spectrum.GetIntensity(minInd - 1).Equals(0))
                    minInd--;
                if (!spectrum.GetIntensity(maxInd).Equals(0) && spectrum.GetIntensity(maxInd + 1).Equals(0))
                    maxInd++;

                if (spectrum.GetIntensity(minInd).Equals(0) && !spectrum.GetIntensity(minInd + 1).Equals(0) 
                    && !spectrum.GetIntensity(maxInd - 1).Equals(0) && spectrum.GetIntensity(maxInd).Equals(0)) //only find one zero value
                    done = true;
            }

            newMinInd = minInd;
            newMaxInd = maxInd;
            // The window size is the mass span between the two zero flanks, which AdjustWindow
            // compares with its limit.
            currentWindowSize = spectrum.GetMass(maxInd) - spectrum.GetMass(minInd);
        }

        //narrow window size if peak coalescing.
        private static void AdjustWindow(Spectrum spectrum, int minInd, int maxInd, double maximalWindowSize,
                double currentWindowSize,out int newMinInd, out int newMaxInd)
        {
            // The outputs start as the inputs, so nothing changes unless the current window is
            // positive and below maximalWindowSize.
            newMinInd = minInd;
            newMaxInd = maxInd;

            double lowerMass = spectrum.GetMass(minInd);
            double higherMass = spectrum.GetMass(maxInd);
            double leftLimit;
            double rightLimit;
            int leftIndex;
            int rightIndex;
            bool needAdjustLeft = false;
            bool needAdjustRight = false;
            int leftLimitIndex = -1;
            int rightLimitIndex = -1;
            int leftFoundIndex = -1;
            int rightFoundIndex = -1;
            bool leftFoundNoZero = false;
            bool rightFoundNoZero = false;


            if (currentWindowSize > 0 && currentWindowSize < maximalWindowSize)
            {
                //find the left limits and right limits first
                leftLimit = higherMass - maximalWindowSize;
                // Scanning right from the point nearest higherMass − maximalWindowSize,
                // leftLimitIndex marks a zero followed by data (the left flank of a neighbouring
                // peak), and leftFoundIndex marks the zero that ends that peak; the first complete
                // neighbour found stops the scan. Example: with a limit of 0.005 and a peak
                // spanning 500.000 to 500.003, the search starts near 499.998.
                leftIndex = spectrum.GetClosestIndex(leftLimit, false);
                for (int i = leftIndex; i <= minInd; i++)
                {
                    if (spectrum.GetIntensity(i).Equals(0) && !spectrum.GetIntensity(i + 1).Equals(0))
                    {
                        leftLimitIndex = i;
                        leftFoundNoZero = true;
                    }
                    if (!spectrum.GetIntensity(i).Equals(0) && spectrum.GetIntensity(i + 1).Equals(0) && leftFoundNoZero)
                    {
                        leftFoundIndex = i + 1;
                        break;
                    }
                }
                // Both marks must be found and positive before the left side is widened.
                if (leftLimitIndex > 0 && leftFoundIndex > 0)
                {
                    needAdjustLeft = true;
                }

                rightLimit = lowerMass + maximalWindowSize;
                rightIndex = spectrum.GetClosestIndex(rightLimit, false);
                // The mirror search walks left from the point nearest lowerMass +
                // maximalWindowSize toward maxInd: rightLimitIndex is the neighbour's outer zero
                // flank, and rightFoundIndex is the zero just before it.
                for (int i = rightIndex; i >= maxInd; i--)
                {
                    if (spectrum.GetIntensity(i).Equals(0) && !spectrum.GetIntensity(i - 1).Equals(0))
                    {
                        rightLimitIndex = i;
                        rightFoundNoZero = true;
                    }
                    if (!spectrum.GetIntensity(i).Equals(0) && spectrum.GetIntensity(i - 1).Equals(0) && rightFoundNoZero)
                    {
                        rightFoundIndex = i - 1;
                        break;
                    }
                }
                if (rightLimitIndex > 0 && rightFoundIndex > 0)
                {
                    needAdjustRight = true;
                }


                //no need to adjust
                if (!needAdjustLeft && !needAdjustRight)
                {
                    newMinInd = minInd;
                    newMaxInd = maxInd;
                }


                // When only one side has a neighbour, the window grows to that neighbour's outer
                // flank and keeps the other end.
                if (!needAdjustLeft && needAdjustRight)
                {
                    newMinInd = minInd;
                    newMaxInd = rightLimitIndex;
                }


                if (needAdjustLeft && !needAdjustRight)
                {
                    newMinInd = leftLimitIndex;
                    newMaxInd = maxInd;
                }


                //both left and right windows need be adjusted
                if (needAdjustLeft && needAdjustRight) 
                {
                    //find the boundaries of adjusted peak
                    double newLowerMass = spectrum.GetMass(leftLimitIndex);
                    double newHigherMass = spectrum.GetMass(rightLimitIndex);

                    double newWindowSize = newHigherMass - newLowerMass;
                    //if the new window size is small enough, adjust the window size according to the boundaries of the adjusted peak.
                    if (newWindowSize <= maximalWindowSize) 
                    {
                        newMinInd = leftLimitIndex;
                        newMaxInd = rightLimitIndex;
                    }
                    else //the window size is large yet, need another method to adjust window size
                    {
                        //decide which window based on the num of zero points between boundaries of the peak and the window border.
                        int gapNumInLeft = minInd - leftFoundIndex + 1;
                        int gapNumInRight = rightFoundIndex - maxInd + 1;
                        bool adjustLeft = false;
                        bool adjustRight = false;

                        // Each gap count runs from the neighbour's inner zero to the peak's own
                        // flank, inclusive, and the side with the shorter gap wins: gaps of 3 and
                        // 5 pick the left.
                        if (gapNumInLeft < gapNumInRight) // use the left window
                        {
                            adjustLeft = true;
                        }

                        if (gapNumInRight < gapNumInLeft) // use the right window
                        {
                            adjustRight = true;
                        }    

                        if (gapNumInLeft == gapNumInRight)//choose between two windows according to the number of zero points within the window
                        {
                            //find the number of zero points within the window
                            int numInLeftWindow = leftFoundIndex - leftLimitIndex + 1;
                            int numInRightWindow = rightLimitIndex - rightFoundIndex + 1;
                            // On equal gaps, the side whose neighbour spans more points wins, and
                            // a further tie goes to the left.
                            if (numInLeftWindow > numInRightWindow) // use the left window
                                adjustLeft = true;
                            if (numInRightWindow > numInLeftWindow) // use the right window
                                adjustRight = true;
                            else
                                //choose left window in this case.
                                adjustLeft = true;
                        }

                        // The branches above set at most one of adjustLeft and adjustRight, so one
                        // neighbour is taken and the other end stays at the peak's own flank.
                        if (adjustLeft)
                        {
                            newMinInd = leftLimitIndex;
                            newMaxInd = maxInd;
                        }

                        if (adjustRight)
                        {
                            newMinInd = minInd;
                            newMaxInd = rightLimitIndex;
                        }  
                    } 
                }
            }      
        }
    }
}
