/*
 * Reads spectra from a binary data file using an index file of byte offsets, one offset per
 * spectrum. The four-argument constructor writes the index at once. The two-argument constructor
 * defers work: the index is read on first access. GetSpectrumAt seeks to a spectrum's offset and
 * reads a peak count followed by per-peak records. The open reader is reused across calls until
 * Dispose.
 */
using System.IO;
using BaseLib.Util;

namespace ObdaLio.Search
  {
  public class MsmsDataAif
    {
    public MsmsDataAif(string filename, string indexName, long[] filePointers) : this(filename, indexName)
      {
      // filePointers must be set before WriteIndex runs, because WriteIndex reads its length and
      // contents.
      this.filePointers = filePointers;
      WriteIndex();
      }

    public MsmsDataAif(string filename, string indexName)
      {
      this.filename = filename;
      this.indexName = indexName;
      }

    public void WriteIndex()
      {
      BinaryWriter br = FileUtils.GetBinaryWriter(indexName);
      // Index layout is an Int32 count followed by that many Int64 offsets; ReadIndex reads them
      // back in the same order.
      br.Write(filePointers.Length);
      foreach (long filePointer in filePointers)br.Write(filePointer);
      br.Close();
      }

    public void ReadIndex()
      {
      // If there is no index file, filePointers stays null, and the spectrum getters then return
      // nulls or 0.
      if (!File.Exists(indexName))
        return;
      BinaryReader br = FileUtils.GetBinaryReader(indexName);
      int len = br.ReadInt32();
      filePointers = new long[len];
      for (int i = 0; i < filePointers.Length; i++)
        {
        filePointers[i] = br.ReadInt64();
        }
      br.Close();
      }

    public void GetSpectrumAt(int ind, out double[] masses, out float[] intensities, out int[] silacState,
        out int[] weight, out string[] aacounts, out float[] corrs)
      {
      if (filePointers == null)
        ReadIndex();
      // Still null after ReadIndex means no index exists, so every out array is set to null
      // instead of being read.
      if (filePointers == null)
        {
        masses = null;
        intensities = null;
        silacState = null;
        weight = null;
        aacounts = null;
        corrs = null;
        return;
        }
      if (spectrumReader == null)
        spectrumReader = FileUtils.GetBinaryReader(filename);
      // ind must lie within filePointers; each offset points at the Int32 peak count that starts a
      // spectrum.
      spectrumReader.BaseStream.Seek(filePointers[ind], SeekOrigin.Begin);
      int count = spectrumReader.ReadInt32();
      masses = new double[count];
      intensities = new float[count];
      silacState = new int[count];
      weight = new int[count];
      aacounts = new string[count];
      corrs = new float[count];
      // Each peak record is a double, a float, two Int32 values, a length-prefixed string and a
      // float. They are read in that fixed order, so the writer must use the same layout.
      for (int i = 0; i < count; i++)
        {
        masses[i] = spectrumReader.ReadDouble();
        intensities[i] = spectrumReader.ReadSingle();
        silacState[i] = spectrumReader.ReadInt32();
        weight[i] = spectrumReader.ReadInt32();
        aacounts[i] = spectrumReader.ReadString();
        corrs[i] = spectrumReader.ReadSingle();
        }
      }

    public int GetSpectrumPeakCountAt(int ind)
      {
      if (filePointers == null)
        ReadIndex();
      if (filePointers == null)
        return 0;
      if (spectrumReader == null)
        spectrumReader = FileUtils.GetBinaryReader(filename);
      spectrumReader.BaseStream.Seek(filePointers[ind], SeekOrigin.Begin);
      // Only the count is read, which leaves the stream just past it.
      return spectrumReader.ReadInt32();
      }

    /// <summary>
    /// After Dispose indexName is null, so File.Exists returns false and later getters return nulls
    /// or 0 instead of reopening files.
    /// </summary>
    public void Dispose()
      {
      if (spectrumReader != null)
        spectrumReader.Close();
      spectrumReader = null;
      filename = null;
      indexName = null;
      filePointers = null;
      }

    string filename;
    string indexName;
    long[] filePointers;
    BinaryReader spectrumReader;
    }
  }
