/*
 * Draws a protein's known modifications as single letters. Each entry's position and name come
 * from the SequenceControl, and the first letter of the name is printed at that residue's column.
 * The color is picked from the name's hash code.
 */
using System.Drawing;

using BaseLib.Forms.Base;
using BaseLib.Graphic;

namespace MsLib.Sequence
{
    public class DisplayTrackKnownMods : DisplayTrack
    {
        public static readonly Font modFont = new Font("Courier New", 6, FontStyle.Bold);
        public override string Title
        {
            get { return "Known modifications"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, 
            SequenceControl sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            // Nothing is drawn when the visible range starts beyond the protein's length.
            if (startInd > protLen)
                return;

            KnownModsTrackInfo knownModsInfo = sequenceWindow.GetKnownModsInfo(protGroupInd, protInd);
            for (int i = 0; i < knownModsInfo.Count; i++)
            {
                int modPos = knownModsInfo.ModPos[i];
                string modName = knownModsInfo.ModTypes[i];
                int idHashcode = modName.GetHashCode();
                char modChar = modName.Length > 0 ? modName[0] : ' ';
                Color color = FormUtil.GetPredefinedColor(idHashcode);
                Brush brush = new SolidBrush(color);
                // Positions are 1-based here: with CellWidth 10 and scroll x 20, modPos 5 lands at
                // (5-1)*10-20 = 20.
                int modX = (modPos - 1) * sequenceWindow.CellWidth - x;
                g.DrawString("" + modChar, modFont, brush, modX, y1 - 1);
            }
        }
    }
}
