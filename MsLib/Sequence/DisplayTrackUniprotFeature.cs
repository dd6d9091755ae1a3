/*
 * Draws one kind of UniProt feature, chosen by the title passed to the constructor; the same title
 * is handed to GetUniprotFeatureInfo to fetch that protein's features. Each feature's 1-based
 * residue span is filled with the letters of its description, repeating as needed. The color comes
 * from the description's hash.
 */
using System.Drawing;

using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLib.Parse.Uniprot;

namespace MsLib.Sequence
{
    public class DisplayTrackUniprotFeature : DisplayTrack
    {
        private readonly string title;
        public static readonly Font modFont = new Font("Courier New", 6, FontStyle.Bold);

        public DisplayTrackUniprotFeature(string title)
        {
            this.title = title;
        }

        public override string Title
        {
            get { return title; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g,
            SequenceControl sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            int protLen = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            if (startInd > protLen)
                return;

            UniprotFeatureTrackInfo uniprotFeatureInfo = sequenceWindow.GetUniprotFeatureInfo(protGroupInd, protInd, Title);
            for (int i = 0; i < uniprotFeatureInfo.Count; i++)
            {
                UniprotFeature upFeature = uniprotFeatureInfo.UpFeatures[i];
                // Begin and end arrive as strings; int.Parse throws FormatException if either is
                // not an integer.
                int featBegin = int.Parse(upFeature.FeatureBegin);
                int featEnd = int.Parse(upFeature.FeatureEnd);
                string featDesc = upFeature.FeatureDescription;
                int idHashcode = featDesc.GetHashCode();
                Color color = FormUtil.GetPredefinedColor(idHashcode);
                Brush brush = new SolidBrush(color);
                for (int p = featBegin; p <= featEnd; p++)
                {
                    // An empty description avoids the modulo and prints X at every position.
                    // Otherwise the letters cycle, so "Helix" over 7 residues reads HelixHe.
                    int c = featDesc.Length > 0 ? (p - featBegin)%featDesc.Length : 0;
                    char modChar = featDesc.Length > 0 ? featDesc[c] : 'X';
                    int modX = (p - 1) * sequenceWindow.CellWidth - x;
                    g.DrawString("" + modChar, modFont, brush, modX, y1 - 1);
                }
            }
        }
    }
}
