/*
 * Holds a compact copy of a peak profile: scan indices paired with smoothed intensities scaled to
 * unit Euclidean length. It serializes as a count followed by interleaved float/int pairs, and the
 * BinaryReader constructor reads back exactly that layout.
 */
namespace ObdaLio.Features {

    using System;
    using System.IO;
    using BaseLib.Util;

    public class SlimPeak1 : IDisposable {
        private int[] sb;
        private float[] sd;

        public int[] ScanIndices { get => this.sb; private set => this.sb = value; }
        public float[] SmoothIntensities { get => this.sd; private set => this.sd = value; }

        public SlimPeak1(Peak peak) {
            ScanIndices = peak.ScanIndex;
            SmoothIntensities = peak.SmoothIntensities;
            // The sum of squares and its square root give the L2 norm. For example, intensities 3
            // and 4 give a norm of 5 and become 0.6 and 0.8. An all-zero profile divides 0 by 0
            // and yields NaN values.
            float n = 0;
            foreach (float v in SmoothIntensities) {
                n += v * v;
            }
            n = (float)Math.Sqrt(n);
            for (int i = 0; i < SmoothIntensities.Length; i++) {
                SmoothIntensities[i] /= n;
            }
        }

        /// <summary>
        /// Pairs are read as intensity then scan index, mirroring Write, so changing either side
        /// breaks the other.
        /// </summary>
        public SlimPeak1(BinaryReader reader) {
            int n = reader.ReadInt32();
            SmoothIntensities = new float[n];
            ScanIndices = new int[n];
            for (int i = 0; i < n; i++) {
                SmoothIntensities[i] = reader.ReadSingle();
                ScanIndices[i] = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Both bounds index the array directly and throw on an empty peak.
        /// </summary>
        public int LastIndex {
            get { return ScanIndices[ScanIndices.Length - 1]; }
        }
        public int FirstIndex {
            get { return ScanIndices[0]; }
        }

        public void Dispose() {
            ScanIndices = null;
            SmoothIntensities = null;
        }

        public void Write(BinaryWriter writer) {
            writer.Write(SmoothIntensities.Length);
            for (int i = 0; i < SmoothIntensities.Length; i++) {
                writer.Write(SmoothIntensities[i]);
                writer.Write(ScanIndices[i]);
            }
        }
    }
}
