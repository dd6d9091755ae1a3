/*
 * Holds the peaks of an MS/MS spectrum and serves the ones inside a chosen m/z window. Callers add
 * peaks through AddPeak, which keeps peaks and keys as parallel lists. A repeated key only adds
 * the scan number to the existing peak. Sort orders both lists by key and renumbers Index. The
 * window filter expects peaks in ascending m/z. SetMassRange sets the window and clears the cached
 * result.
 */
using BaseLib.Util;
using System.Collections.Generic;
using System.Linq;


namespace ObdaLio.Viewer.Msms
{
    internal class Graph
    {
        /// <summary>
        /// Cached result of the Peaks getter. It is kept only when it has at least one peak; an
        /// empty result is worked out again on each read.
        /// </summary>
        private List<Ms2Peak> temp;

        #region properties

        private double xMin = double.NaN;
        private double xMax = double.NaN;

        internal List<Ms2Peak> Peaks
        {
            get
            {
                if (temp != null && temp.Any())
                {
                    return temp;
                }
                // With xMin and xMax still NaN, every comparison is false, so start stays 0 and
                // end stays Count, giving the whole list. With m/z values [100, 200, 300, 400] and
                // the range 150 to 350, start becomes 1, and the loop stops at 400 with end = 3,
                // so the result is ArrayUtils.SubArray(peaks, 1, 3).
                int start = 0, end = peaks.Count;
                bool found = false;
                for (int i = 0; i < peaks.Count; i++)
                {
                    if (peaks[i].Mz >= xMin && start == 0 && !found)
                    {
                        start = i;
                        found = true;
                    }
                    if (peaks[i].Mz > xMax)
                    {
                        end = i;
                        break;
                    }
                }
                // When xMin is set but no peak reaches it, start is moved to end, so nothing is
                // selected. For example, xMin = 500 gives start = end = 4 and an empty list.
                if (!found && !double.IsNaN(xMin))
                {
                    start = end;
                }
                if (end > start)
                {
                    temp = ArrayUtils.SubArray(peaks, start, end).ToList();
                }
                return temp ?? new List<Ms2Peak>();
            }
            set { peaks = value; }
        }

        internal int Count
        {
            // Returns -1 when there is no peak list, which is different from an empty one.
            get { return peaks == null ? -1 : peaks.Count(); }
        }

        /// <summary>
        /// Parallel to peaks: keys[i] is the lookup key of peaks[i]. The key can differ from the
        /// peak's stored mass.
        /// </summary>
        private List<double> keys = new List<double>();

        private List<Ms2Peak> peaks = new List<Ms2Peak>();

        private double MinMass
        {
            get { return peaks == null || peaks.Count == 0 ? double.NaN : peaks.Min(x => x.Mz); }
        }
        private double MaxMass
        {
            get { return peaks == null || peaks.Count == 0 ? double.NaN : peaks.Max(x => x.Mz); }
        }

        internal double MaxIntensity
        {
            // Taken over the windowed Peaks, so the maximum follows the current mass range.
            get { return peaks == null || Peaks.Count == 0 ? double.NaN : Peaks.Max(x => x.Intensity); }
        }

        internal double MinMz
        {
            // With no range set, the view is padded by 50 beyond the lowest peak; with no peaks it
            // is NaN.
            get { return double.IsNaN(xMin) ? MinMass - 50 : xMin; }
        }

        internal double MaxMz
        {
            get { return double.IsNaN(xMax) ? MaxMass + 50 : xMax; }
        }

        internal IList<double> Masses
        {
            get { return peaks == null || peaks.Count == 0 ? null : Peaks.Select(x => x.Mz).ToList(); }
        }

        #endregion

        private bool ContainsMass(double mass)
        {            
            return keys.Contains(mass);
        }

        internal void AddPeak(double key, double mass, float intensity, string scanNumber)
        {
            if (ContainsMass(key))
            {
                AddScanNumber(key, scanNumber);
                return;
            }
            peaks.Add(new Ms2Peak(mass, intensity, scanNumber));
            keys.Add(key);
        }

        private void AddScanNumber(double key, string scanNumber)
        {
            // Finds the peak by the position of its key, which relies on keys and peaks keeping
            // the same order.
            int index = keys.IndexOf(key);
            if (index < 0)
            {
                return;
            }
            if (!peaks[index].ScanNumbers.Contains(scanNumber))
            {
                peaks[index].ScanNumbers.Add(scanNumber);
            }
        }

        internal void Dispose()
        {
            peaks.Clear();
            keys.Clear();
        }

        internal void Sort()
        {
            // Both lists are reordered with the same index array, so each key stays paired with
            // its peak.
            int[] index = ArrayUtils.Order(keys);
            keys = ArrayUtils.SubArray(keys, index).ToList();
            peaks = ArrayUtils.SubArray(peaks, index).ToList();
            for (int i = 0; i < peaks.Count; i++)
            {
                peaks[i].Index = i;
            }
        }

        internal void SetMassRange(double min, double max)
        {
            xMin = min;
            xMax = max;
            temp = null;
        }
    }
}
