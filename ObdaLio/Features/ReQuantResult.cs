/*
 * Keeps per-index ratio and intensity arrays and persists them to one binary file. The
 * four-argument constructor writes its dictionaries straight away, while the one-argument
 * constructor loads nothing until a getter, ContainsIsotopeIndex or Add finds its dictionary null
 * and calls Read. Because of that lazy reload, a getter called after Dispose reads the file again.
 * Add changes only the in-memory dictionaries, so Write has to be called again to persist merged
 * entries.
 */
namespace ObdaLio.Features {

    using System;
    using System.Collections.Generic;
    using System.IO;
    using BaseLib.Util;

    public class ReQuantResult {
        private readonly string filename;
        /// <summary>
        /// Each value holds three arrays: slot 0 is returned as ratios, slot 1 as normalized
        /// ratios, and slot 2 as shifts.
        /// </summary>
        private Dictionary<int, float[][]> ratioInfo;
        private Dictionary<int, float[]> intensityInfo;

        public ReQuantResult(string filename) {
            this.filename = filename;
        }
        public ReQuantResult(string filename, Dictionary<int, float[][]> ratioInfo,
                             Dictionary<int, float[]> intensityInfo) {
            this.filename = filename;
            this.ratioInfo = ratioInfo;
            this.intensityInfo = intensityInfo;
            Write();
        }

        /// <summary>
        /// Only a null intensity dictionary triggers the reload here. The result is null when the
        /// file is missing or the index is absent.
        /// </summary>
        public float[] GetIntensities(int index) {
            if (intensityInfo == null) {
                Read();
            }
            return intensityInfo == null ? null : intensityInfo.ContainsKey(index) ? intensityInfo[index] : null;
        }

        public float[] GetRatios(int index) {
            if (ratioInfo == null) {
                Read();
            }
            return ratioInfo == null ? null : ratioInfo.ContainsKey(index) ? ratioInfo[index][0] : null;
        }

        /// <summary>
        /// Shifts are stored as floats in slot 2 and converted to ints on every call, so each call
        /// returns a new array from ArrayUtils.ToInts.
        /// </summary>
        public int[] GetShifts(int index) {
            if (ratioInfo == null) {
                Read();
            }
            return ratioInfo == null ? null : ratioInfo.ContainsKey(index) ? ArrayUtils.ToInts(ratioInfo[index][2]) : null;
        }

        public float[] GetNormalizedRatios(int index) {
            if (ratioInfo == null) {
                Read();
            }
            return ratioInfo == null ? null : ratioInfo.ContainsKey(index) ? ratioInfo[index][1] : null;
        }

        /// <summary>
        /// The file layout is the ratio entry count, then for each key the int key and its three
        /// float arrays in slot order, then the intensity entry count, then each key with its
        /// array. Read depends on exactly this order.
        /// </summary>
        public void Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(ratioInfo.Count);
            foreach (int key in ratioInfo.Keys) {
                int k = key;
                writer.Write(k);
                float[][] data = ratioInfo[k];
                for (int p = 0; p < 3; p++) {
                    FileUtils.Write(data[p], writer);
                }
            }
            writer.Write(intensityInfo.Count);
            foreach (int key in intensityInfo.Keys) {
                int k = key;
                writer.Write(k);
                float[] data = intensityInfo[k];
                FileUtils.Write(data, writer);
            }
            writer.Close();
        }
        /// <summary>
        /// If the file is absent, both dictionaries stay as they were. Otherwise both are replaced,
        /// so unwritten entries from Add are discarded.
        /// </summary>
        public void Read() {
            if (!File.Exists(filename)) {
                return;
            }
            ratioInfo = new Dictionary<int, float[][]>();
            intensityInfo = new Dictionary<int, float[]>();
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) {
                int index = reader.ReadInt32();
                float[][] data = new float[3][];
                for (int k = 0; k < 3; k++) {
                    data[k] = FileUtils.ReadFloatArray(reader);
                }
                ratioInfo.Add(index, data);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++) {
                int index = reader.ReadInt32();
                float[] data = FileUtils.ReadFloatArray(reader);
                intensityInfo.Add(index, data);
            }
            reader.Close();
        }

        /// <summary>
        /// Only the ratio dictionary is consulted, so an index that has intensities but no ratios
        /// gives false.
        /// </summary>
        public bool ContainsIsotopeIndex(int id) {
            if (ratioInfo == null) {
                Read();
            }
            return ratioInfo != null && ratioInfo.ContainsKey(id);
        }

        /// <summary>
        /// Clearing and nulling both dictionaries frees memory without touching the file. The next
        /// getter therefore reloads from disk.
        /// </summary>
        public void Dispose() {
            if (ratioInfo != null) {
                ratioInfo.Clear();
                ratioInfo = null;
            }
            if (intensityInfo != null) {
                intensityInfo.Clear();
                intensityInfo = null;
            }
        }

        /// <summary>
        /// Reading first keeps the stored entries, so the merge builds on them rather than on an
        /// empty set. Keys that already exist win. For example, with stored {5} and incoming {5,
        /// 7}, only 7 is added. Incoming arrays are stored by reference.
        /// </summary>
        public void Add(Dictionary<int, float[][]> ratioInfoIn, Dictionary<int, float[]> intensityInfoIn) {
            if (ratioInfo == null) {
                Read();
            }
            if (ratioInfo == null) {
                ratioInfo = new Dictionary<int, float[][]>();
            }
            if (intensityInfo == null) {
                intensityInfo = new Dictionary<int, float[]>();
            }
            foreach (KeyValuePair<int, float[][]> kvp in ratioInfoIn) {
                if (!ratioInfo.ContainsKey(kvp.Key)) {
                    ratioInfo.Add(kvp.Key, kvp.Value);
                }
            }
            foreach (KeyValuePair<int, float[]> kvp in intensityInfoIn) {
                if (!intensityInfo.ContainsKey(kvp.Key)) {
                    intensityInfo.Add(kvp.Key, kvp.Value);
                }
            }
        }
    }
}
