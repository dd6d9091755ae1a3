namespace ObdaLio.Features {

    using System.IO;

    /// <summary>
    /// A compact peak profile: the uncalibrated centroid m/z and the original intensity of each
    /// scan.
    /// </summary>
    public class SlimPeak2 {
        private readonly double[] mz;
        private readonly float[] intensities;

        public SlimPeak2(Peak peak) {
            mz = peak.MzCentroid;
            intensities = peak.OrigIntensityProfile;
        }

        /// <summary>
        /// Reads the layout written by Write: a count, then interleaved m/z and intensity pairs.
        /// </summary>
        public SlimPeak2(BinaryReader reader) {
            int n = reader.ReadInt32();
            mz = new double[n];
            intensities = new float[n];
            for (int i = 0; i < n; i++) {
                mz[i] = reader.ReadDouble();
                intensities[i] = reader.ReadSingle();
            }
        }

        public int Count => mz.Length;

        public double GetMz(int i) {
            return mz[i];
        }

        public double GetIntensity(int i) {
            return intensities[i];
        }

        public void Write(BinaryWriter writer) {
            writer.Write(mz.Length);
            for (int i = 0; i < mz.Length; i++) {
                writer.Write(mz[i]);
                writer.Write(intensities[i]);
            }
        }
    }
}
