using MsLib.Search;
using System.Collections.Generic;
using System.IO;

namespace ObdaLio.Search {
    /// <summary>
    /// Holds spectra together with their analyzer and fragmentation names in three parallel lists
    /// that share one index.
    /// </summary>
    public class SpecBuffer {
        /// <summary>
        /// Gets the number of spectra in the buffer.
        /// </summary>
        public int Count { get { return spectra.Count; } }

        private readonly List<MsmsSpectrum> spectra = new List<MsmsSpectrum>();
        private readonly List<string> analyzerNames = new List<string>();
        private readonly List<string> fragTypes = new List<string>();

        /// <summary>
        /// Adds a new spectrum to the buffer.
        /// </summary>
        public void Add(MsmsSpectrum spectrum, string analyzerName, string fragType) {
            spectra.Add(spectrum);
            analyzerNames.Add(analyzerName);
            fragTypes.Add(fragType);
        }

        /// <summary>
        /// Records the start offset of the spectrum before writing, so callers can seek to it
        /// later. The buffered names overwrite the spectrum's own fields.
        /// </summary>
        public void AppendSpectrumAt(int i, BinaryWriter writer, ICollection<long> filePointers) {
            filePointers.Add(writer.BaseStream.Position);
            spectra[i].massAnalyzer = analyzerNames[i];
            spectra[i].fragType = fragTypes[i];
            spectra[i].Write(writer);
        }

        /// <summary>
        /// Writes all spectra in the buffer to the writer and clears the buffer.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="filePointers"></param>
        public void Flush(BinaryWriter writer, ICollection<long> filePointers) {
            // Offsets are added in buffer order, which is the order the spectra appear in the
            // stream.
            for (int i = 0; i < spectra.Count; i++) {
                AppendSpectrumAt(i, writer, filePointers);
            }
            spectra.Clear();
            analyzerNames.Clear();
            fragTypes.Clear();
        }

        /// <summary>
        /// Discards buffered spectra without writing them.
        /// </summary>
        public void Clear() {
            spectra.Clear();
            analyzerNames.Clear();
            fragTypes.Clear();
        }
    }
}
