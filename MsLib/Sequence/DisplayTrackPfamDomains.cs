/*
 * Draws Pfam domains as colored text spread across their residue span. Every position from a
 * domain's start to its end shows one letter of the domain name, and the name repeats when the
 * span is longer. The color is derived from the name's hash.
 */
using System.Drawing;

using BaseLib.Forms.Base;
using BaseLib.Graphic;

namespace MsLib.Sequence
{
    public class DisplayTrackPfamDomains : DisplayTrack
    {
        public static readonly Font modFont = new Font("Courier New", 6, FontStyle.Bold);
        public override string Title
        {
            get { return "Pfam domains"; }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g,
            SequenceControl sequenceWindow, int startInd, int endInd, int x, int y1)
        {
            // Out-of-range group or protein indices end the call quietly instead of throwing.
            if (protGroupInd >= sequenceWindow.ProteinLengths.Length || protGroupInd < 0)
                return;
            var protLens = sequenceWindow.ProteinLengths[protGroupInd];
            if (protInd >= protLens.Length || protInd < 0)
                return;
            int protLen = protLens[protInd];
            if (startInd > protLen)
                return;

            PfamDomainsTrackInfo pdInfo = sequenceWindow.GetPfamDomainsInfo(protGroupInd, protInd);
            for (int i=0; i<pdInfo.Count; i++)
            {
                // Without start positions no domain can be placed, so every entry is skipped. The
                // loop also stops once PfamStart runs out of entries.
                if (pdInfo.PfamStart==null)
                    continue;
                if (i>= pdInfo.PfamStart.Length)
                    break;
                int pdStart = pdInfo.PfamStart[i];
                int pdEnd = pdInfo.PfamEnd[i];
                string pdName = pdInfo.PfamNames[i];
                int idHashcode = pdName.GetHashCode();
                Color color = FormUtil.GetPredefinedColor(idHashcode);
                Brush brush = new SolidBrush(color);
                for (int p = pdStart; p <= pdEnd; p++)
                {
                    // The letter index cycles through the name: the name "Kinase" over a 9-residue
                    // span reads KinaseKin.
                    int c = (p - pdStart) % pdName.Length;
                    char modChar = ( c < 0 || c >= pdName.Length ? ' ' : pdName[c]);
                    // Domain start and end are 1-based, hence p - 1.
                    int modX = (p - 1)*sequenceWindow.CellWidth - x;
                    g.DrawString("" + modChar, modFont, brush, modX, y1 - 1);
                }
            }
        }
    }
}
