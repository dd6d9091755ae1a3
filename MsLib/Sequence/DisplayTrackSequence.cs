/*
 * Draws the protein's amino acid letters for the visible columns. Each residue is colored with the
 * brush the sequence info supplies for it, falling back to black where none is set.
 */
using System.Drawing;

using BaseLib.Graphic;

namespace MsLib.Sequence
{
    public class DisplayTrackSequence : DisplayTrack
    {
        public static readonly Font sequenceFont = new Font("Courier New", 6, FontStyle.Bold);
        public override string Title
        {
            get { return "Sequence"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, 
            SequenceControl sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            if (startInd > protLen)
                return;

            string protId = sequenceWindow.ProteinIds[protGroupInd][protInd];
            int groupInd = sequenceWindow.GroupIndices[protGroupInd];
            // The sequence info is looked up by protein id together with the group's peptide ids
            // and its razor entry.
            SequenceTrackInfo seqInfo = sequenceWindow.GetSequenceInfo(protId,
                sequenceWindow.PeptideIds[protGroupInd], sequenceWindow.Razor[protGroupInd]);
            string sequence = seqInfo.Sequence;
            Brush[] brushes = seqInfo.GetBrushes();

            // p is a 0-based residue index. The loop skips negative indices and stops at the end
            // of the sequence, so endInd may exceed the sequence length.
            for (int p = startInd; p <= endInd; p++)
            {
                int charX = p * sequenceWindow.CellWidth - x;
                if (p < 0)
                    continue;
                if (p >= sequence.Length)
                    return;
                string str = "" + sequence[p];
                Brush brush = brushes[p] ?? Brushes.Black;
                g.DrawString(str, sequenceFont, brush, charX, y1-1);
            }
        }
    }
}
