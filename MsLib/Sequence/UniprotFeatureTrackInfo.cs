/*
 * Wraps an array of UniprotFeature for a track. Count reads the current array's Length on each
 * call, so it follows any later assignment to UpFeatures.
 */
using BaseLib.Parse.Uniprot;

namespace MsLib.Sequence {
    public class UniprotFeatureTrackInfo {
        private UniprotFeature[] upFeatures;
        public UniprotFeature[] UpFeatures { get => upFeatures; set => upFeatures = value; }

        public int Count { get { return UpFeatures.Length; } }

        public UniprotFeatureTrackInfo(UniprotFeature[] upFeatures) {
            this.UpFeatures = upFeatures;
        }
    }
}
