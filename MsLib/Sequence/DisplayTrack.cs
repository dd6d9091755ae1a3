/*
 * Base for one protein-row track: Title labels its row header, and RenderTrack draws its visible
 * cells.
 */
using BaseLib.Graphic;

namespace MsLib.Sequence
{
    public abstract class DisplayTrack
    {
        public abstract string Title { get; }

        public abstract void RenderTrack(int protGroupInd, int protInd, IGraphics g,
            SequenceControl sequenceWindow, int startInd, int endInd, int x, int y1);
    }
}
