/*
 * Takes a peak's time bounds from the raw file at construction and then writes the peak once to
 * four streams. These are a fixed-size help record, the full peak, and the two slim forms. The
 * peak is disposed at the end, so WritePeak is single-use.
 */
namespace ObdaLio.Features {

    using System;
    using System.IO;
    using Data;

    internal class WritablePeak {
        private readonly Peak p;
        private readonly float minTime;
        private readonly float maxTime;
        private readonly float centerTime;

        internal WritablePeak(Peak peak, IRawFileLayer rawFile) {
            p = peak;
            // Uses the start time of the scan before the first one, clamped at zero. A first scan
            // index of 10 reads scan 9, while 0 reads scan 0.
            minTime = rawFile.GetTimeSpan(Math.Max(0, p.FirstScanIndex - 1))[0];
            maxTime = p.GetMaxTime(rawFile);
            centerTime = p.GetCenterTime(rawFile);
        }

        internal void WritePeak(BinaryWriter writer, BinaryWriter helpWriter,
                                BinaryWriter tmpWriter1, BinaryWriter tmpWriter2) {
            helpWriter.Write(p.MzCentroidAvg);
            // Positions are captured before anything is written, so they give the offsets where
            // this peak's records begin in the main and first temporary streams.
            helpWriter.Write(writer.BaseStream.Position);
            helpWriter.Write((int)tmpWriter1.BaseStream.Position);
            helpWriter.Write(p.Intensity);
            helpWriter.Write(minTime);
            helpWriter.Write(maxTime);
            helpWriter.Write(centerTime);
            p.Write(writer);
            new SlimPeak1(p).Write(tmpWriter1);
            new SlimPeak2(p).Write(tmpWriter2);
            p.Dispose();
        }
    }
}
