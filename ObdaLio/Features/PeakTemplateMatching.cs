using MsLib.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Num;
using BaseLib.Util;
using Utils;
using Utils.Num;

namespace ObdaLio.Features
{
    /* Algorithm to detect centroid peaks for profile spectra based on peak template matching. Basically, if you know what a peak looks
     * like you can detect it via linear least squares fitting: peak_profile_fit = single_peak_profile_template*intensity. If you detect
     * multiple single peak profile templates you can simply sum them up and do a weighted sum fit to detect overlapping peaks. Each
     * identified peak is removed from peak list (detection_list: set to zero), so that you do not detect the same peak twice. Choise of
     * peak templates seems to be crutial as the goddness of fit strongly depends on it. Gaussian or Lorentzian profiles are bad. The real
     * peak shape is different because of ms technical properties. It must be measured. Mass dependence of templates is also important.
     * The algorithm works as follows:
     * 
     * Startup: Calculate a template for the single peak profile.
     * 
     * (1)  Remove all already identified single peaks from peak list.
     * (2)  Sort candidates for single peaks by peak intensity. Do not use too small peaks (order not guaranteed).
     * (3a) Take a peak and look the neighborhood, which is a fraction of the peak template... (half the maximum width)
     * (3b) Check wether there is already a peak contained in this window (call this window template window).
     * (3c) If already a possibly overlapping peak is contained in template window, try to fit a peak with
     *      template_centered_on_peak*intensity_single peak at position of peak candidate (local minimum analytic via bisection:
     *      derivative of least square problem of the fit relates unkown intensity and position of the peak and   
     *      this is actually a 2D Euclidean search problem and only the intersection of both equations find one local minimum).
     * (3d) Calculate the fraction of explained area between foundpos_single_peak_fit and measured spectralintensities in template_window
     * (3f) If identified position and intensity of the single peak fit is actually based on a local minimum take a fraction of this into
     *      account.
     * (3g) If the fraction explained and the factor is above thresholds use the peak. Therefore subtract
     *      foundpos_single_peak_profile_template*fit_single_peak from spectrum and set peak_list to zero in template window.   
     * (3h) go back to (1)*/
    static class PeakTemplateMatching
    {

        //Calculates a centroid peak list from the spectrum, ordered by mass.
        internal static Ms1CentroidList DetectPeaksTemplate(Spectrum spectrum, LinearInterpolator interpFwhm, LinearInterpolator interpPeakShape, double intensThreshold)
        {
            var masses = spectrum.masses;
            var intens = spectrum.intensities;

            var peakCenterMass = new List<double>();
            var peakMinMass = new List<float>();
            var peakMaxMass = new List<float>();
            var peakIntensity = new List<float>();
            var peakFwhm = new List<float>();
            var doNotUse = new bool[masses.Length];

            // Repeats until a pass finds no new peak. Each pass subtracts its fits from the
            // intensities and marks indices in doNotUse, so the candidate set shrinks.
            while (true)
            {
                var done = Iterate(spectrum, peakCenterMass, peakMinMass, peakMaxMass, peakIntensity, peakFwhm, interpFwhm, interpPeakShape, intensThreshold, doNotUse);
                if (done)
                    break;
            }


            //order peaks by mass
            int[] order = ArrayUtils.Order(peakCenterMass);

            // The parallel lists are reordered together by centre mass so each index still
            // describes one peak.
            return new Ms1CentroidList(ArrayUtils.SubArray(peakCenterMass, order), ArrayUtils.SubArray(peakMinMass, order), ArrayUtils.SubArray(peakMaxMass, order), ArrayUtils.SubArray(peakIntensity, order), ArrayUtils.SubArray(peakFwhm, order));
        }

        /// <summary>
        /// Returns true when no candidate yields an accepted fit, which ends the outer loop. The
        /// spectrum's intensities are modified in place.
        /// </summary>
        private static bool Iterate(Spectrum spectrum, ICollection<double> peakCenterMass1, ICollection<float> peakMinMass1, ICollection<float> peakMaxMass1, ICollection<float> peakIntensity1, ICollection<float> peakFwhm1, LinearInterpolator peakFwhm, LinearInterpolator peakShape, double intensThreshold, IList<bool> doNotUse)
        {
            var masses = spectrum.masses;
            var intens = spectrum.intensities;
            var indices = GetPeakIndices(masses, intens, peakFwhm, intensThreshold, doNotUse);
            int foundPeaks = 0;
            foreach (int i in indices)
            {
                //single peak fit
                double centroidMz, intensity;
                bool peakFit = SinglePeakFit(i, masses, intens, peakFwhm, peakShape, out centroidMz, out intensity);
                if (!peakFit)
                    continue;

                double fwhm = peakFwhm.Get(centroidMz);
                // The fitted peak is removed from the spectrum so later passes fit only the
                // residual signal.
                SubtractSinglePeak(masses, intens, peakShape, centroidMz, intensity, fwhm);
                peakCenterMass1.Add(centroidMz);
                // The stored min and max mass are one FWHM either side of the centroid, not half.
                peakMinMass1.Add((float) (centroidMz - fwhm));
                peakMaxMass1.Add((float) (centroidMz + fwhm));
                peakIntensity1.Add((float) intensity);
                peakFwhm1.Add((float) fwhm);

                foundPeaks++;
            }
            return foundPeaks == 0;
        }

        private static void SubtractSinglePeak(double[] masses, IList<float> intens, LinearInterpolator peakShape, double centroidMz, double intensity, double fwhm)
        {
            LinearInterpolator scaledPeakShape = peakShape.Scale(centroidMz, fwhm, intensity);
            // Only points under the scaled template's extent are changed. Results are clamped at 0
            // so no intensity becomes negative.
            int minInd = ArrayUtils.CeilIndex(masses, scaledPeakShape.MinX);
            int maxInd = ArrayUtils.FloorIndex(masses, scaledPeakShape.MaxX);
            for (int i = minInd; i <= maxInd; i++)
            {
                double intensSub = scaledPeakShape.Get(masses[i]);
                intens[i] = Math.Max(0f, intens[i] - (float) intensSub);
            }
        }

        private static bool SinglePeakFit(int index, double[] masses, IList<float> intens, LinearInterpolator peakFwhm, LinearInterpolator peakShape, out double centroidMz, out double intensity)
        {
            var centerIndDouble = masses[index];
            var fwhm = peakFwhm.Get(centerIndDouble);
            // The fit window is ±0.65 FWHM around the candidate point.
            int startIndex = ArrayUtils.CeilIndex(masses, centerIndDouble - fwhm*0.65);
            int endIndex = ArrayUtils.FloorIndex(masses, centerIndDouble + fwhm*0.65);
            var m1_ = ArrayUtils.SubArray(masses, startIndex, endIndex + 1);
            var i1_ = ArrayUtils.SubArray(intens, startIndex, endIndex + 1);
            for (int i = 0; i < m1_.Length; i++)
            {
                // Masses are rescaled to FWHM units centred on the candidate. For example, with
                // FWHM 0.01, mass +0.005 becomes 0.5.
                m1_[i] = (m1_[i] - centerIndDouble)/fwhm;
            }

            double x1 = m1_[0];
            double x2 = m1_[m1_.Length - 1];
            var dx = x2 - x1;
            // The root search is limited to the middle half of the window so the template shift
            // cannot run to the edges.
            x1 = x1 + (dx/4.0);
            x2 = x2 - (dx/4.0);

            var n = m1_.Length;

            //set decomposition minimization target
            var rtsaveFunc = new RtsaveFunc((double x, out double y, out double dy) =>
                { 
                    //Calculate interpolated peak shape into y and dy
                    var g1 = new double[n];
                    var g1D = new double[n];
                    for (int i = 0; i < n; i++)
                    {
                        g1[i] = peakShape.Get(m1_[i] - x, ref g1D[i]);
                    }
                    //y=b, dy=bd
                    double sum1 = 0;
                    double sum2 = 0;
                    double sum3 = 0;
                    double sum4 = 0;
                    double sum5 = 0;
                    for (int i = 0; i < n; i++)
                    {
                        sum1 += i1_[i]*g1[i];
                        sum2 += g1[i]*g1D[i];
                        sum3 += i1_[i]*g1D[i];
                        sum4 += g1[i]*g1[i];
                        sum5 += g1D[i]*g1D[i];
                    }
                    // y is zero where the least-squares derivative in the shift vanishes, with the
                    // intensity eliminated. dy is used as its derivative.
                    y = sum1*sum2 - sum3*sum4;
                    dy = sum2*sum3 - sum1*sum5;
                });

            double centroidOffset;
            try
            {
                // Rtsafe throws when no root is bracketed or it fails to converge. The candidate
                // is then rejected.
                centroidOffset = NumericalRecipes.Rtsafe(rtsaveFunc, x1, x2, 0.001);
            }
            catch (Exception)
            {
                intensity = double.NaN;
                centroidMz = double.NaN;
                return false;
            }
            double sum1a = 0;
            double sum2a = 0;

            var g1a = new double[n];

            for (int i = 0; i < n; i++)
            {
                g1a[i] = peakShape.Get(m1_[i] - centroidOffset);
            }

            for (int i = 0; i < n; i++)
            {
                sum1a += i1_[i]*g1a[i];
                sum2a += g1a[i]*g1a[i];
            }

            // The least-squares intensity for the fixed shift is sum(i*g)/sum(g*g). This is NaN if
            // the template is zero across the window.
            intensity = sum1a/sum2a;

            // The shift is converted back from FWHM units to m/z.
            centroidMz = centerIndDouble + centroidOffset*fwhm;
            //get fraction of explained area
            //der fit wert ist der intensity wert also ein wert für die einzelne peak intensity nicht für die gesamte spektrum intensität des peaks

            if (intensity <= 0)
                return false;

            double explainedAreaFraction = CalcExplainedAreaFraction(intensity, g1a, i1_);

            // The fit must explain more than half of the window's summed intensity.
            return explainedAreaFraction > 0.50;
        }

        private static double CalcExplainedAreaFraction(double intensity, IList<double> g1, IList<float> i1)
        {
            //caluclates the fraction of explained ion area of the peal intensity fit
            double areaDiff = 0;
            double areaSum = 0;
            for (int i = 0; i < g1.Count; i++)
            {
                // Absolute residuals are summed over the window. The result can go negative when
                // residuals exceed the signal.
                areaDiff += Math.Abs(i1[i] - g1[i]*intensity);
                areaSum += i1[i];
            }
            double explainedAreaFraction = areaDiff/areaSum;
            return 1 - explainedAreaFraction;
        }

        private static IEnumerable<int> GetPeakIndices(double[] masses, IList<float> intens, LinearInterpolator fwhm, double intensThreshold, IList<bool> doNotUse)
        {
            var overlayered = new bool[masses.Length];
            var foundPeaks = new List<int>();
            // Candidates are visited from the highest intensity down. Stopping at the first one at
            // or below the threshold skips all weaker points.
            var order = ArrayUtils.Order(intens);
            Array.Reverse(order);
            foreach (int i in order)
            {
                if (overlayered[i])
                    continue;
                if (doNotUse[i])
                    continue;
                float intensity = intens[i];
                if (intensity <= intensThreshold)
                    break;
                var mass = masses[i];
                var fwhmNow = fwhm.Get(mass);
                int d1 = ArrayUtils.CeilIndex(masses, mass - fwhmNow);
                int d2 = ArrayUtils.FloorIndex(masses, mass + fwhmNow);
                //ask if there is already a peak on that place
                bool overlapping = false;
                // A candidate is skipped if any point within ±1 FWHM is already claimed by a
                // stronger candidate in this pass.
                for (int j = d1; j <= d2; j++)
                {
                    if (overlayered[j])
                    {
                        overlapping = true;
                        break;
                    }
                }
                if (overlapping)
                    continue;

                foundPeaks.Add(i);

                //overlayer
                for (int j = d1; j <= d2; j++)
                {
                    overlayered[j] = true;
                }
                // try to include overlayering peaks
                int d3 = ArrayUtils.CeilIndex(masses, mass - fwhmNow*0.5);
                int d4 = ArrayUtils.FloorIndex(masses, mass + fwhmNow*0.5);
                for (int j = d3; j <= d4; j++) //if not found single peak fit then do not use this place
                {
                    doNotUse[j] = true;
                }
            }
            return foundPeaks;
        }
    }
}
