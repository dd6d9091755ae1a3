/*
 * Gathers, for one MS2 spectrum chosen by its index, the precursor charge and mass plus the
 * fragment peaks and tolerance settings that de novo sequencing works on. The constructor fills
 * the precursor fields and the peak arrays. CalcInterferingPeaks must run before MassMatch or
 * RemoveNodes, since both index interferingPeak. CalcIntensityScores ranks each peak against its
 * neighbours in a mass window. RemoveNodes strips the peaks of an accepted path together with
 * their complements, replacing the peak arrays.
 */
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Data;
using ObdaLio.Features;
using ObdaLio.Search;
using MsLib.Fragment;
using MsLib.Raw;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio.Denovo
{
    class SpecInfo
    {
        internal int charge;
        internal bool hasPrecursorMass;
        internal double peptideMass;
        internal double peptideMassError;
        internal int labelIndex;
        internal double[] fragmentMasses;
        internal float[] fragmentIntensities;
        internal float[] intensityScores;
        internal bool[] interferingPeak;
        internal FragmentSpectrumSettings ftd1;
        internal int scanNumber;
        internal float resolution;

        /// <summary>
        /// Index i is the MS2 index in the raw file, not the scan number. If no spectrum exists for
        /// the scan, or it has no masses, construction stops early and fragmentMasses and ftd1 stay
        /// null, so callers must check fragmentMasses before using the other methods.
        /// </summary>
        internal SpecInfo(RawFileLayer rawFile, PeakListLayer peakList, MsmsData msmsData, IDictionary<string, FragmentSpectrumSettings> msmsParams, int i)
        {
            this.scanNumber = rawFile.GetScanNumberFromMs2Index(i);
            this.resolution = rawFile.Ms2Resolution[i];
            GetPrecursorInfo(out this.charge, out this.hasPrecursorMass, out this.peptideMass, out this.peptideMassError, out this.labelIndex, this.scanNumber, peakList, rawFile, i);
            MsmsSpectrum spec = msmsData.GetSpectrumFromScanNumber(this.scanNumber);
            if (spec == null)
                return;
            this.fragmentMasses = spec.masses;
            this.fragmentIntensities = spec.intensities;
            if (this.fragmentMasses == null)
                return;
            this.ftd1 = msmsParams[spec.massAnalyzer];
        }


        /// <summary>
        /// Indices are positions in fragmentMasses. Resolution-aware matching is requested only
        /// when resolution is known and at least one of the two peaks has a close neighbour.
        /// </summary>
        internal bool MassMatch(double m1, double m2, int ind1, int ind2)
        {
            bool considerResolution = resolution > 0 && (interferingPeak[ind1] || interferingPeak[ind2]);
            return ftd1.DeNovoMassMatch(m1, m2, considerResolution);
        }

        /// <summary>
        /// Path nodes and their complementary peaks go into one set, so a peak that is both a node
        /// and a complement is removed once; the remaining peaks keep their order.
        /// </summary>
        internal void RemoveNodes(SequencePath path)
        {
            var ind = new HashSet<int>(path.Nodes);
            var comp = GetComplement(fragmentMasses, path.Nodes);

            foreach (var i in comp)
            {
                ind.Add(i);
            }

            var before = new List<double>();
            var beforeInt = new List<float>();

            for (int i = 0; i < fragmentMasses.Length; i++)
            {
                if (!ind.Contains(i))
                {
                    before.Add(fragmentMasses[i]);
                    beforeInt.Add(fragmentIntensities[i]);
                }
            }

            fragmentMasses = before.ToArray();
            fragmentIntensities = beforeInt.ToArray();
        }

        internal void CalcIntensityScores(double probNorm, double winLen)
        {
            intensityScores = new float[fragmentMasses.Length];
            double winLen2 = winLen / 2;
            for (int i = 0; i < fragmentMasses.Length; i++)
            {
                int ind1 = fragmentMasses.CeilIndex(fragmentMasses[i] - winLen2);
                int ind2 = fragmentMasses.FloorIndex(fragmentMasses[i] + winLen2);
                int num1 = 0;
                int num2 = 0;
                for (int j = ind1; j<=ind2; j++)
                {
                    if (fragmentIntensities[j] > fragmentIntensities[i])
                    {
                        num1++;
                    } else
                        if (fragmentIntensities[j] == fragmentIntensities[i])
                    {
                        num2++;
                    }
                }
                // num1 counts window peaks more intense than peak i and num2 counts equal ones,
                // including i itself, so ties share the rank evenly. For example, num1 = 2, num2 =
                // 1 and probNorm = 10 give countEnh = 0.3 and a score of about 0.52; stronger
                // peaks get larger scores.
                double countEnh = (num1 + 1 + (num2 - 1) / 2.0) / probNorm;
                intensityScores[i] = (float)-Math.Log10(countEnh);
            }
        }

        internal void CalcInterferingPeaks()
        {
            interferingPeak = new bool[fragmentMasses.Length];
            if (resolution == 0)
                return;
            if (fragmentMasses.Length < 2)
                return;
            interferingPeak[0] = HasNearbyPeak(0, this.fragmentMasses[0], fragmentMasses[1], 1.5 * fragmentMasses[0] / resolution);
            for (int i = 1; i < fragmentMasses.Length - 1; i++)
            {
                interferingPeak[i] = HasNearbyPeak(fragmentMasses[i-1], fragmentMasses[i], fragmentMasses[i+1], 1.5 * fragmentMasses[i] / resolution);
            }
            interferingPeak[fragmentMasses.Length - 1] = HasNearbyPeak(fragmentMasses[fragmentMasses.Length - 2], fragmentMasses[fragmentMasses.Length - 1], double.MaxValue, 1.5 * fragmentMasses[fragmentMasses.Length - 1] / resolution);
        }

        private static bool HasNearbyPeak(double mm1, double mass, double mp1, double dm)
        {
            if (Math.Abs(mm1 - mass) < dm)
                return true;
            if (Math.Abs(mp1 - mass) < dm)
                return true;
            return false;
        }

        private IEnumerable<int> GetComplement(double[] masses, List<int> nodes)
        {
            var outInd = new List<int>();
            foreach (var i in nodes)
            {
                // Singly charged complementary fragments sum to the peptide mass plus two protons,
                // so a node at 400 with peptideMass 1000 looks for a peak near 602.015.
                var m = peptideMass - masses[i] + 2 * Molecule.massProton;
                var j = masses.ClosestIndex(m);
                // Skips complements that are themselves path nodes; BinarySearch relies on nodes
                // being sorted ascending.
                if (nodes.BinarySearch(j) >= 0)
                    continue;
                bool considerResolution = resolution > 0 && interferingPeak[j];
                if (ftd1.DeNovoMassMatch(masses[j], m, considerResolution))
                    outInd.Add(j);
            }

            return outInd.ToArray();
        }

        private static void GetPrecursorInfo(out int charge, out bool hasPrecursorMass, out double mass, out double massErr, out int labelIndex,
            int scanNumber, PeakListLayer peakList, RawFileLayer rawFile, int i)
        {

            // Charge 2 survives only when neither a multiplet nor an isotope cluster is linked to
            // the scan; labelIndex stays -1 unless a multiplet supplies it.
            charge = 2;
            labelIndex = -1;
            var mind = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            hasPrecursorMass = true;
            if (mind != null)
            {
                var multipletIndex = mind[0];
                labelIndex = mind[1];
                charge = peakList.GetMultipletCharge(multipletIndex);
                mass = peakList.GetMultipletMass(multipletIndex, labelIndex);
                massErr = peakList.GetMultipletMassError(multipletIndex);
            }
            else
            {
                var isoIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                if (isoIndex != -1)
                {
                    var iso = peakList.GetIsotopeCluster(isoIndex);
                    charge = iso.Charge;
                    mass = peakList.GetMassEstimate(new[] { isoIndex }, new[] { iso.IsotopePatternStart }, new[] { 0.0 });
                    massErr = iso.GetMassError(peakList.MassErrorNormalization, mass);
                }
                else
                {
                    hasPrecursorMass = false; //unidentified ms2 spectrum
                    var peakInd = peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
                    double parentMz;
                    if (peakInd >= 0)
                    {
                        parentMz = peakList.GetMz(peakInd, double.NaN);
                    }
                    else
                    {
                        // Falls back to the raw file's monoisotopic m/z, and then to the recorded
                        // parent m/z when that is NaN or below 1.
                        parentMz = rawFile.GetMs2MonoisotopicMz(i);
                        if (double.IsNaN(parentMz) || parentMz < 1)
                            parentMz = rawFile.GetMs2ParentMz(i);
                    }

                    // Neutral mass under the assumed charge: m/z 500.5 at charge 2 gives about
                    // 998.985.
                    mass = (parentMz - Molecule.massProton) * charge;
                    massErr = double.NaN;
                }
            }
        }
    }
}
