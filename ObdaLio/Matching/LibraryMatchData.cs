/*
 * Holds the library entries of one run (m/z, retention time, charge, label mass shift) and, per
 * entry, the best matching multiplet and its label partner. Process opens the run, and FindMatches
 * searches each charge's multiplets sorted by m/z. Write then saves everything to the run's
 * LibMatch file, and Read restores that layout into an object built from a file path. A -1 index
 * marks an entry without a match or partner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using MsLib;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Matching
{
  public class LibraryMatchData
  {
    private int fileIndex;
    internal string FilePath { get; set; }

    /// <summary>
    /// These arrays run parallel to mzs: entry i's matched multiplet index (-1 if none), its time,
    /// its m/z and its summed intensity.
    /// </summary>
    internal int[] multipletMatchInd;
    internal double[] multipletMatchRt;
    internal double[] multipletMatchMz;
    internal double[] multipletMatchIntensities;

    /// <summary>
    /// Same fields for the label partner found at the shifted m/z.
    /// </summary>
    internal int[] labelPartnerMultipletInd;
    internal double[] labelPartnerMultipletRt;
    internal double[] labelPartnerMultipletMz;
    internal double[] labelPartnerMultipletIntensities;

    /// <summary>
    /// Reads the file on first use while no match arrays exist; if the file is absent, the count
    /// reflects only Add calls.
    /// </summary>
    public int Count
    {
      get
      {
        if (multipletMatchInd == null)
          Read();
        return mzs.Count;
      }
    }

    internal readonly List<double> mzs = new List<double>();
    internal readonly List<double> rts = new List<double>();
    internal readonly List<int> chs = new List<int>();
    internal readonly List<double> labelMassDiffs = new List<double>();

    public LibraryMatchData(int fileIndex)
    {
      this.fileIndex = fileIndex;
    }

    /// <summary>
    /// Read appends to the lists, so it is meant for a fresh object; a missing file leaves the
    /// match arrays null. It overwrites fileIndex with the stored value.
    /// </summary>
    public void Read()
    {
      if (!File.Exists(FilePath))
        return;
      BinaryReader br = FileUtils.GetBinaryReader(FilePath);
      fileIndex = br.ReadInt32();
      int n = br.ReadInt32();
      multipletMatchInd = new int[n];
      multipletMatchRt = new double[n];
      multipletMatchMz = new double[n];
      multipletMatchIntensities = new double[n];
      labelPartnerMultipletInd = new int[n];
      labelPartnerMultipletRt = new double[n];
      labelPartnerMultipletMz = new double[n];
      labelPartnerMultipletIntensities = new double[n];
      for (int i = 0; i < n; i++)
      {
        mzs.Add(br.ReadDouble());
        rts.Add(br.ReadDouble());
        chs.Add(br.ReadInt32());
        labelMassDiffs.Add(br.ReadDouble());
        multipletMatchInd[i] = br.ReadInt32();
        multipletMatchRt[i] = br.ReadDouble();
        multipletMatchMz[i] = br.ReadDouble();
        multipletMatchIntensities[i] = br.ReadDouble();
        labelPartnerMultipletInd[i] = br.ReadInt32();
        labelPartnerMultipletRt[i] = br.ReadDouble();
        labelPartnerMultipletMz[i] = br.ReadDouble();
        labelPartnerMultipletIntensities[i] = br.ReadDouble();
      }

      br.Close();
    }


    internal LibraryMatchData(string filePath)
    {
      FilePath = filePath;
    }

    /// <summary>
    /// The layout is two int32 headers (file index, entry count), then 84 bytes per entry: 9
    /// doubles and 3 int32s. The match arrays must already be sized to mzs.Count, as FindMatches
    /// does.
    /// </summary>
    internal void Write()
    {
      BinaryWriter bw = FileUtils.GetBinaryWriter(FilePath);
      bw.Write(fileIndex);
      bw.Write(mzs.Count);
      for (int i = 0; i < mzs.Count; i++)
      {
        bw.Write(mzs[i]);
        bw.Write(rts[i]);
        bw.Write(chs[i]);
        bw.Write(labelMassDiffs[i]);
        bw.Write(multipletMatchInd[i]);
        bw.Write(multipletMatchRt[i]);
        bw.Write(multipletMatchMz[i]);
        bw.Write(multipletMatchIntensities[i]);
        bw.Write(labelPartnerMultipletInd[i]);
        bw.Write(labelPartnerMultipletRt[i]);
        bw.Write(labelPartnerMultipletMz[i]);
        bw.Write(labelPartnerMultipletIntensities[i]);
      }

      bw.Close();
    }

    internal void Add(double mz, double rt, int ch, double labelMassDiff)
    {
      mzs.Add(mz);
      rts.Add(rt);
      chs.Add(ch);
      labelMassDiffs.Add(labelMassDiff);
    }


    /// <summary>
    /// Every index starts at -1, so entries whose charge lies outside 1..maxCharge keep no match.
    /// </summary>
    private void FindMatches(PeakListLayer pll, int maxCharge, double matchMassTolPpm, double matchTimeTolMin,
      double matchTimeTolLabelMin)
    {
      multipletMatchInd = new int[mzs.Count];
      multipletMatchRt = new double[mzs.Count];
      multipletMatchMz = new double[mzs.Count];
      multipletMatchIntensities = new double[mzs.Count];
      labelPartnerMultipletInd = new int[mzs.Count];
      labelPartnerMultipletRt = new double[mzs.Count];
      labelPartnerMultipletMz = new double[mzs.Count];
      labelPartnerMultipletIntensities = new double[mzs.Count];

      for (int i = 0; i < multipletMatchInd.Length; i++)
      {
        multipletMatchInd[i] = -1;
        labelPartnerMultipletInd[i] = -1;
      }

      for (int charge = 1; charge <= maxCharge; charge++)
        FindMatchesCh(charge, pll, matchMassTolPpm, matchTimeTolMin, matchTimeTolLabelMin);
    }

    internal void Process(DorleRaParams mqpar, int maxCharge, double matchMassTolPpm, double matchTimeTolMin,
      double matchTimeTolLabelMin)
    {
      var run = new Run(mqpar.FilePaths[fileIndex]);
      RunLayer rl = run.GetPosLayer();
      PeakListLayer pll = rl.PeakListLayer;
      FindMatches(pll, maxCharge, matchMassTolPpm, matchTimeTolMin, matchTimeTolLabelMin);
      // FilePath is set only after matching, so Write targets the run's base path plus the
      // LibMatch suffix.
      FilePath = rl.BasePath + Filenames.Suffix.LibMatch;
      Write();
      run.DeepDispose();
    }


    private void FindMatchesCh(int ch, PeakListLayer pll, double matchMassTolPpm, double matchTimeTolMin,
      double matchTimeTolLabelMin)
    {
      // Only multiplets of this charge, sorted by m/z, are searched, and only entries of this
      // charge are handled, so each entry is visited in exactly one charge pass.
      GetMultipletMzRt(ch, pll, out double[] mz, out double[] rt, out double[] intensities, out int[] inds);
      for (int i = 0; i < mzs.Count; i++)
      {
        if (chs[i] != ch)
          continue;
        double mz1 = mzs[i];
        double rt1 = rts[i];
        int ind = SearchFor(mz1, rt1, mz, rt, matchMassTolPpm, matchTimeTolMin);
        if (ind < 0)
          continue;
        multipletMatchInd[i] = inds[ind];
        multipletMatchRt[i] = rt[ind];
        multipletMatchMz[i] = mz[ind];
        multipletMatchIntensities[i] = intensities[ind];

        // The partner is sought at the matched m/z plus labelMassDiff / charge, around the matched
        // time, using the label tolerance. For example, a shift of 8 at charge 2 looks 4 higher in
        // m/z. With a zero shift and a positive tolerance, the match itself is a candidate at time
        // distance 0.
        var ind2 = SearchFor(multipletMatchMz[i] + labelMassDiffs[i] / chs[i], multipletMatchRt[i], mz, rt,
          matchMassTolPpm,
          matchTimeTolLabelMin);
        if (ind2 < 0)
          continue;
        labelPartnerMultipletInd[i] = inds[ind2];
        labelPartnerMultipletRt[i] = rt[ind2];
        labelPartnerMultipletMz[i] = mz[ind2];
        labelPartnerMultipletIntensities[i] = intensities[ind2];
      }
    }

    /// <summary>
    /// Example: 10 ppm at m/z 500 gives ±0.005, a window of 499.995 to 500.005. The sorted mz array
    /// is bounded to that window, and candidates must differ in time by strictly less than the
    /// tolerance. The closest in time wins; -1 means none qualified.
    /// </summary>
    private static int SearchFor(double mz1, double rt1, double[] mz, double[] rt, double matchMassTolPpm,
      double matchTimeTolMin)
    {
      double massTol = matchMassTolPpm * mz1 * 1e-6;
      double lo = mz1 - massTol;
      double hi = mz1 + massTol;
      int ind1 = ArrayUtils.CeilIndex(mz, lo);
      int ind2 = ArrayUtils.FloorIndex(mz, hi);
      if (ind1 < 0 || ind2 < 0)
        return -1;
      var candidates = new List<int>();

      for (int i = ind1; i <= ind2; i++)
      {
        if (Math.Abs(rt1 - rt[i]) < matchTimeTolMin)
          candidates.Add(i);
      }

      if (candidates.Count == 0)
        return -1;
      int ind = GetBestCandidate(candidates, rt1, rt);
      return ind;
    }

    /// <summary>
    /// Ties in time distance are resolved by ArrayUtils.MinInd.
    /// </summary>
    private static int GetBestCandidate(IList<int> candidates, double rt1, double[] rt)
    {
      if (candidates.Count == 1)
        return candidates[0];
      var d = new double[candidates.Count];
      for (int i = 0; i < d.Length; i++)
        d[i] = Math.Abs(rt1 - rt[candidates[i]]);
      return candidates[ArrayUtils.MinInd(d)];
    }

    private static void GetMultipletMzRt(int ch, PeakListLayer pll, out double[] mz, out double[] rt,
      out double[] intensities, out int[] inds)
    {
      var mz1 = new List<double>();
      var rt1 = new List<double>();
      var intensities1 = new List<double>();
      var inds1 = new List<int>();
      for (int i = 0; i < pll.MultipletCount; i++)
      {
        int ch1 = pll.GetMultipletCharge(i);
        if (ch != ch1)
          continue;

        Multiplet multiplet = pll.Multiplets[i];
        // Converts the neutral multiplet mass to m/z for this charge: mass divided by charge, plus
        // one proton mass.
        mz1.Add(multiplet.Mass / ch1 + Molecule.massProton);
        rt1.Add(multiplet.RetentionTime);
        intensities1.Add(multiplet.Intensities.Sum());
        inds1.Add(i);
      }

      // Sorting by m/z is what lets SearchFor bound its scan; inds maps each sorted position back
      // to the multiplet's index in the peak list.
      int[] io = ArrayUtils.Order(mz1);
      mz = mz1.SubArray(io);
      rt = rt1.SubArray(io);
      intensities = intensities1.SubArray(io);
      inds = inds1.SubArray(io);
    }
  }
}
