using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Raw;

namespace ObdaLio.Viewer.Forms
{
    /// <summary>
    /// The MS/MS scans selected in the viewer, as (MS2 index, precursor index) pairs kept in
    /// ascending order.
    /// </summary>
    public class Ms2Selection
    {
        private readonly SortedSet<Tuple<int, byte>> selection = new SortedSet<Tuple<int, byte>>();

        public bool Any()
        {
            return selection.Count > 0;
        }

        public Tuple<int, byte>[] GetSelection()
        {
            return selection.ToArray();
        }

        public void ClearSelection()
        {
            selection.Clear();
        }

        /// <summary>
        /// Without add or toggle the pairs replace the selection; add joins them to it; toggle
        /// removes those already selected and adds the others. Returns whether the selection changed.
        /// </summary>
        public bool Select(List<Tuple<int, byte>> pairs, bool add, bool toggle, RawFileLayer rawFile)
        {
            Tuple<int, byte>[] old = GetSelection();
            if (!add && !toggle)
            {
                selection.Clear();
            }
            foreach (Tuple<int, byte> pair in pairs)
            {
                if (toggle && selection.Contains(pair))
                {
                    selection.Remove(pair);
                }
                else
                {
                    selection.Add(pair);
                }
            }
            return !old.SequenceEqual(selection);
        }

        public void SelectInRectangle(double mzMin, double mzMax, float rtMin, float rtMax, bool add, bool toggle,
            RawFileLayer rawFile)
        {
            Select(rawFile.GetMs2InRectangle(mzMin, mzMax, rtMin, rtMax), add, toggle, rawFile);
        }

        /// <summary>
        /// The selected pairs whose precursor m/z and scan time lie in the rectangle.
        /// </summary>
        public List<Tuple<int, byte>> GetSelectionInRectangle(double mzMin, double mzMax, float rtMin, float rtMax,
            RawFileLayer rawFile)
        {
            return selection.Where(p =>
            {
                double mz = rawFile.GetMs2ParentMz(p.Item1);
                float rt = rawFile.GetMs2Time(p.Item1);
                return mz >= mzMin && mz <= mzMax && rt >= rtMin && rt <= rtMax;
            }).ToList();
        }

        public void SelectFirstScan()
        {
            SelectScan(0);
        }

        public void SelectLastScan(RawFileLayer rawFile)
        {
            SelectScan(rawFile.Ms2Count - 1);
        }

        /// <summary>Selects the scan after the first selected one (the first scan if none is selected).</summary>
        public void SelectNextScan(RawFileLayer rawFile)
        {
            SelectScan(Any() ? Math.Min(selection.Min.Item1 + 1, rawFile.Ms2Count - 1) : 0);
        }

        public void SelectPreviousScan(RawFileLayer rawFile)
        {
            SelectScan(Any() ? Math.Max(selection.Min.Item1 - 1, 0) : rawFile.Ms2Count - 1);
        }

        private void SelectScan(int ms2Index)
        {
            selection.Clear();
            if (ms2Index >= 0)
            {
                selection.Add(new Tuple<int, byte>(ms2Index, 0));
            }
        }
    }
}
