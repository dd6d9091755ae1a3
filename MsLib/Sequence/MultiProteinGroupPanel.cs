/*
 * Scrollable view that lays out protein groups as stacked rows, one row per track per protein. It
 * paints a numbered residue header, a row header of labels, and the main grid of track contents.
 * Cell size, gaps, group start offsets and the track list come from the attached SequenceControl,
 * and nothing paints until one with group indices is set. Each paint call finds the groups
 * overlapping the visible band and computes each protein's and each track's vertical offset. It
 * then paints all track backgrounds before any content and ends each protein with a separator
 * line, leaving content drawing to each DisplayTrack's RenderTrack.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using BaseLib.Forms.Scroll;
using BaseLib.Graphic;
using BaseLib.Util;

namespace MsLib.Sequence
{
    public class MultiProteinGroupPanel : CompoundScrollableControl
    {
        /// <summary>
        /// Light gray fill for alternating columns in the header and for even-indexed tracks.
        /// </summary>
        private static readonly Color oddBgColor = Color.FromArgb(Byte.MaxValue, 247, 247, 247);
        private static readonly Brush oddBgBrush = new SolidBrush(oddBgColor);
        public static readonly Font rowHeaderFont = new Font("Arial Unicode MS", 7);
        public static readonly Font numbersFont = new Font("Arial Unicode MS", 6);
        private SequenceControl sequenceWindow;
        public SequenceControl SequenceWindow
        {
            get { return sequenceWindow; } set { sequenceWindow = value; }
        }

        public override int TotalWidth
        {
            // Without a SequenceControl the scroll extent falls back to 100 by 100.
            get { return SequenceWindow == null ? 100 : SequenceWindow.TotalWidth; }
        }

        public override int TotalHeight
        {
            get { return SequenceWindow == null ? 100 : SequenceWindow.TotalHeight; }
        }

        #region Paint

        protected override void OnPaintColumnHeaderView(IGraphics g, int x, int width)
        {
            if (SequenceWindow == null || SequenceWindow.GroupIndices == null || SequenceWindow.GroupIndices.Length == 0)
                return;
            // Visible column range from the scroll offset: x 95, width 50 and CellWidth 10 give
            // columns 9 through 14.
            int startCol = x/SequenceWindow.CellWidth;
            int endCol = (x + width)/SequenceWindow.CellWidth;
            if (startCol < 0)
                return;
            for (int col = startCol; col <= endCol; col++)
            {
                int screenX = col * SequenceWindow.CellWidth - x;
                // Even columns are shaded in the lower half, where the per-column digits go; the
                // upper half holds the full number at every tenth column.
                if (col % 2==0)
                    g.FillRectangle(oddBgBrush, screenX, ColumnHeaderHeight / 2, SequenceWindow.CellWidth, ColumnHeaderHeight / 2);
                // Columns are 0-based, while the displayed numbers are 1-based.
                int aaNum = col + 1;
                string aaNumStr = GetNumberString(aaNum, SequenceWindow.CellWidth);
                g.DrawString(aaNumStr, numbersFont, Brushes.Black, screenX, ColumnHeaderHeight / 2 - 1);
                if (aaNum%10==0)
                    g.DrawString("" + aaNum, numbersFont, Brushes.Black, screenX, -1);
            }
        }

        /// <summary>
        /// Fits a residue number into a cell by keeping only its last cellWidth/5 digits: 123 with
        /// cellWidth 10 keeps 2 digits and returns 23. Below cellWidth 5 the result is empty.
        /// </summary>
        public static string GetNumberString(int i, int cellWidth)
        {
            string str = "" + i;
            int len = cellWidth/5;
            if (str.Length <= len)
                return str;
            return str.Substring(str.Length - len, len);
        }

        protected override void OnPaintCornerView(IGraphics g)
        {
        }

        protected override void OnPaintMainView(IGraphics g, int x, int y, int width, int height)
        {
            if (SequenceWindow == null || SequenceWindow.GroupIndices == null || SequenceWindow.GroupIndices.Length == 0)
                return;
            DisplayTrack[] tracks = SequenceWindow.GetTracks();
            int[] protGroupStarts = SequenceWindow.ProteinGroupStarts;
            // The group range comes from ArrayUtils lookups for the band's top and bottom edges.
            // It is widened by one group on each side and clamped to the array, so partly visible
            // groups are still painted.
            int pgStart = Math.Max(0, ArrayUtils.CeilIndex(protGroupStarts, y) - 1);
            int pgEnd = Math.Min(protGroupStarts.Length - 1, ArrayUtils.FloorIndex(protGroupStarts, y + height) + 1);
            // pgEnd is -1 when ProteinGroupStarts is empty, which ends painting here.
            if (pgStart < 0 || pgEnd < 0)
                return;
            for (int pgInd = pgStart; pgInd <= pgEnd; pgInd++)
            {
                if (pgInd >= protGroupStarts.Length)
                    continue;
                PaintMainViewProteinGroup(pgInd, protGroupStarts[pgInd], g, x, y, width, height, tracks);
            }
        }

        protected override void OnPaintRowHeaderView(IGraphics g, int y, int height)
        {
            if (SequenceWindow == null || SequenceWindow.GroupIndices == null || SequenceWindow.GroupIndices.Length == 0)
                return;
            DisplayTrack[] tracks = SequenceWindow.GetTracks();
            int[] protGroupStarts = SequenceWindow.ProteinGroupStarts;
            // Uses the same group range selection as the main view, so the row labels stay aligned
            // with the grid.
            int pgStart = Math.Max(0, ArrayUtils.CeilIndex(protGroupStarts, y) - 1);
            int pgEnd = Math.Min(protGroupStarts.Length - 1, ArrayUtils.FloorIndex(protGroupStarts, y + height) + 1);
            if (pgStart < 0 || pgEnd < 0)
                return;
            for (int pgInd=pgStart; pgInd<=pgEnd; pgInd++)
            {
                if (pgInd >= protGroupStarts.Length)
                    continue;
                PaintRowViewProteinGroup(pgInd, protGroupStarts[pgInd], g, y, height, tracks);
             }
        }

        private void PaintRowViewProteinGroup(int pgIndex, int pgStart, IGraphics graphics, int y, int height, IList<DisplayTrack> tracks)
        {
            if (pgIndex < 0 || pgIndex >= SequenceWindow.ProteinIds.Length)
                return;
            string[] protIds = SequenceWindow.ProteinIds[pgIndex];
            int[] protLens = SequenceWindow.ProteinLengths[pgIndex];
            int tcount = tracks.Count;
            for (int protInd = 0; protInd < protIds.Length; protInd++)
            {
                int p = protInd;
                // Each protein before this one takes up tcount cells, tcount-1 track gaps and one
                // protein gap. With 3 tracks, CellHeight 12, protein gap 10 and track gap 2,
                // protein 2 starts 72 + 20 + 8 = 100 below its group start.
                int protStart = p * tcount * SequenceWindow.CellHeight + p * SequenceWindow.BetweenProteinsGap 
                    + (tcount - 1) * p * SequenceWindow.BetweenTracksGap;
                // Adding the group's start gives an offset in scroll space; the screen y is
                // obtained later by subtracting y.
                int totalStart = pgStart + protStart;
                PaintRowViewProtein(protIds[protInd], protLens[protInd], totalStart, graphics, y, height, tracks);
            }
        }

        private void PaintMainViewProteinGroup(int pgIndex, int pgStart, IGraphics g, int x, int y, int width, int height, IList<DisplayTrack> tracks)
        {
            string[] protIds = SequenceWindow.ProteinIds[pgIndex];
            int[] protLens = SequenceWindow.ProteinLengths[pgIndex];
            int tcount = tracks.Count;
            for (int protInd = 0; protInd < protIds.Length; protInd++)
            {
                int p = protInd;
                var protStart = p * tcount * SequenceWindow.CellHeight + p*SequenceWindow.BetweenProteinsGap 
                    + (tcount-1) * p * SequenceWindow.BetweenTracksGap;
                int totalStart = pgStart + protStart;
                PaintMainViewProtein(pgIndex, protInd, protIds[protInd], protLens[protInd], totalStart, g, x, y, width, height, tracks);
            }
        }

        private void PaintRowViewProtein(string protId, int protLen, int protStart, IGraphics g, int y,
            int height, IList<DisplayTrack> tracks)
        {
            // All backgrounds are filled in one pass before any labels, so no track's shading is
            // painted over text from a neighbouring track.
            for (int t = 0; t < tracks.Count; t++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * t;
                PaintRowViewProteinTrackBg(t, protId, protLen, trackStart, g, y, height, tracks[t]);
            }
            for (int t = 0; t < tracks.Count; t++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * t;
                PaintRowViewProteinTrack(t, protId, protLen, trackStart, g, y, height, tracks[t]);
            }
            // The separator sits one track gap below the protein's last track. The +1 and -1
            // cancel, so it is drawn at lineStart - y.
            int lineStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * tracks.Count;
            int lineY = lineStart - y + 1;
            g.DrawLine(Pens.Black, 0, lineY - 1, RowHeaderWidth, lineY - 1);
        }

        private void PaintMainViewProtein(int protGroupInd, int protInd, string protId, int protLen, int protStart, IGraphics g, int x, int y, int width, int height, IList<DisplayTrack> tracks)
        {
            // Same two-pass order as the row header: backgrounds first, then RenderTrack for each
            // track.
            for (int t = 0; t < tracks.Count; t++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight+SequenceWindow.BetweenTracksGap) * t;
                PaintMainViewProteinTrackBg(t, protGroupInd, protInd, protId, protLen, trackStart, g, x, y, width, height, tracks[t]);
            }
            for (int t = 0; t < tracks.Count; t++)
            {
                int trackStart = protStart + (SequenceWindow.CellHeight+SequenceWindow.BetweenTracksGap) * t;
                PaintMainViewProteinTrack(t, protGroupInd, protInd, protId, protLen, trackStart, g, x, y, width, height, tracks[t]);
            }
            int lineStart = protStart + (SequenceWindow.CellHeight+SequenceWindow.BetweenTracksGap) * tracks.Count;
            int lineY = lineStart - y + 1;
            g.DrawLine(Pens.Black, 0, lineY - 1, Width, lineY - 1);
        }

        private void PaintMainViewProteinTrackBg(int trackInd, int protGroupInd, int protInd, string protId, int protLen, int trackStart,
            IGraphics g, int x, int y, int width, int height, DisplayTrack track)
        {
            int screenY = trackStart - y;
            // Tracks 0, 2, 4 and so on are shaded across the visible width. The track index counts
            // within each protein, so the shading pattern restarts with every protein.
            if (trackInd % 2 == 0)
                g.FillRectangle(oddBgBrush, 0, screenY, width - 0, SequenceWindow.CellHeight);
        }

        private void PaintMainViewProteinTrack(int trackInd, int protGroupInd, int protInd, string protId, int protLen, int trackStart,
            IGraphics g, int x, int y, int width, int height, DisplayTrack track)
        {
            int screenY = trackStart - y;
            // Converts the horizontal scroll window to column indices. The track receives x as
            // well, so it can turn a column back into a screen position.
            int startInd = x/SequenceWindow.CellWidth;
            int endInd = (x + width)/SequenceWindow.CellWidth;
            if (startInd < 0)
                return;
            track.RenderTrack(protGroupInd, protInd, g, SequenceWindow, startInd, endInd, x, screenY);
        }

        private void PaintRowViewProteinTrack(int trackInd, string protId, int protLen, int trackStart, IGraphics g, int y, int height, DisplayTrack track)
        {
            int screenY = trackStart - y;
            // Labels each row with the protein id followed by the track title, drawn one pixel
            // above the row top like the track text.
            g.DrawString(protId + " " + track.Title, rowHeaderFont, Brushes.Black, 0, screenY - 1);
        }

        private void PaintRowViewProteinTrackBg(int trackInd, string protId, int protLen, int trackStart,
            IGraphics g, int y, int height, DisplayTrack track)
        {
            int screenY = trackStart - y;
            // Shading follows the same even-index rule as the main view, so header rows and grid
            // rows match.
            if (trackInd % 2 == 0)
                g.FillRectangle(oddBgBrush, 0, screenY, RowHeaderWidth, SequenceWindow.CellHeight);
        }

        #endregion
    }
}
