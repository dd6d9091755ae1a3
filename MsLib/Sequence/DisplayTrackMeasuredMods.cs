/*
 * Draws measured modifications for one protein. For each entry the SequenceControl supplies, the
 * first letter of the name is printed, or a space if the name is empty. The color comes from the
 * name's hash, so equal names share a color within a run.
 */
using System.Drawing;

using BaseLib.Forms.Base;
using BaseLib.Graphic;

namespace MsLib.Sequence
{
    public class DisplayTrackMeasuredMods : DisplayTrack
    {
        public static readonly Font modFont = new Font("Courier New", 6, FontStyle.Bold);
        public override string Title
        {
            get { return "Measured modifications"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, 
            SequenceControl sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            // The whole track is skipped when the view starts beyond the protein's end. endInd is
            // never consulted, so every entry is drawn wherever it falls.
            if (startInd > protLen)
                return;

            MeasuredModsTrackInfo measuredModsInfo = sequenceWindow.GetMeasuredModsInfo(protGroupInd, protInd);
            for (int i = 0; i < measuredModsInfo.Count; i++)
            {
                int modPos = measuredModsInfo.ModPos[i];
                string modName = measuredModsInfo.ModTypes[i];
                int idHashcode = modName.GetHashCode();
                char modChar = modName.Length > 0 ? modName[0] : ' ';
                Color color = FormUtil.GetPredefinedColor(idHashcode);
                Brush brush = new SolidBrush(color);
                // modPos is used as a 0-based column, the same mapping the sequence track uses:
                // modPos 5, CellWidth 10 and x 20 give 30.
                int modX = modPos * sequenceWindow.CellWidth - x;
                g.DrawString("" + modChar, modFont, brush, modX, y1 - 1);
            }
        }
    }
}
