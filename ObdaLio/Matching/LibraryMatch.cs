/*
 * Matches a library table against the runs of each parameter group that asks for it. MatchFile
 * reads the tab-separated library file. GetLibraryMatchData then splits its rows by run name into
 * one LibraryMatchData per run known to the parameters, and each of those is processed with its
 * group's charge and tolerance settings. The column finders locate the required headers by exact,
 * case-insensitive name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using BaseLib.Parse;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib;

namespace ObdaLio.Matching
{
  public static class LibraryMatch
  {
    public static void MatchFile(string mqparFile, int nthreads)
    {
      var mqpar = DorleRaParams.Read(mqparFile);
      var f2I = mqpar.GetFileName2Index();
      foreach (GroupParams gp in mqpar.groups)
      {
        // A group is skipped unless library matching is enabled and its library file is named and
        // exists.
        if (!gp.matchLibraryFromFile)
          continue;
        var libFile = gp.libraryFile;
        if (string.IsNullOrEmpty(libFile))
          continue;
        if (!File.Exists(libFile))
          continue;
        // Null means a required column is missing, and the group is then skipped.
        var datas = GetLibraryMatchData(libFile, f2I);
        if (datas == null)
          continue;
        foreach (var data in datas.Values)
          data.Process(mqpar, gp.maxCharge, gp.matchLibraryMassTolPpm, gp.matchLibraryTimeTolMin,
            gp.matchLabelTimeTolMin);
      }
    }

    private static Dictionary<string, LibraryMatchData> GetLibraryMatchData(string libFile,
      IDictionary<string, int> f2I)
    {
      // All four columns (m/z, MS2 retention time, charge and run name) are required; any missing
      // one makes the whole file unusable.
      string[] colNames = TabSep.GetColumnNames(libFile);
      int mzInd = GetMzInd(colNames);
      if (mzInd < 0)
        return null;
      int rtInd = GetRtInd(colNames);
      if (rtInd < 0)
        return null;
      int chInd = GetChargeInd(colNames);
      if (chInd < 0)
        return null;
      int rnInd = GetRunNameInd(colNames);
      if (rnInd < 0)
        return null;
      double[] rts = TabSep.GetDoubleColumn(colNames[rtInd], libFile);
      double[] mzs = TabSep.GetDoubleColumn(colNames[mzInd], libFile);
      int[] chs = TabSep.GetIntColumn(colNames[chInd], libFile);
      string[] rns = TabSep.GetColumn(colNames[rnInd], libFile);
      // Null when the cross-linker columns are absent; rows then get a label shift of zero.
      double[] labelMassDiff = GetLabelMassDiff(colNames, libFile);
      var datas = new Dictionary<string, LibraryMatchData>();
      for (int j = 0; j < rns.Length; j++)
      {
        string rn = rns[j];
        // Rows whose run name is not among the parameter file's runs are ignored; the first row of
        // each run creates its data object.
        if (!f2I.ContainsKey(rn))
          continue;
        if (!datas.ContainsKey(rn))
        {
          int index = f2I[rn];
          datas.Add(rn, new LibraryMatchData(index));
        }

        datas[rn].Add(mzs[j], rts[j], chs[j], labelMassDiff != null ? labelMassDiff[j] : 0);
      }

      return datas;
    }

    /// <summary>
    /// Computes a light-to-heavy shift per row: n cross-linkers of type bs3 give +4n(massD −
    /// massH), and bs3-d4 gives the negative. For example, two bs3 links give +8(massD − massH).
    /// Type matching ignores case.
    /// </summary>
    private static double[] GetLabelMassDiff(IList<string> colNames, string libFile)
    {
      int ltInd = GetCrossLinkerInd(colNames);
      if (ltInd < 0)
        return null;
      int nltInd = GetNumberOfCrossLinkerInd(colNames);
      if (nltInd < 0)
        return null;
      const double massDiff = 4 * (Molecule.massD - Molecule.massH);
      var lts = TabSep.GetColumn(colNames[ltInd], libFile);
      var nlts = TabSep.GetIntColumn(colNames[nltInd], libFile);

      var res = new double[lts.Length];
      for (int i = 0; i < res.Length; i++)
      {
        // Any other cross-linker type throws, which aborts MatchFile for all later groups.
        string lt = lts[i].ToLower();
        double value;
        if (lt.Equals("bs3"))
          value = nlts[i] * massDiff;
        else if (lt.Equals("bs3-d4"))
          value = -nlts[i] * massDiff;
        else
          throw new Exception("Unknown type: " + lt);
        res[i] = value;
      }

      return res;
    }

    /// <summary>
    /// Each finder returns the index of the first header that equals its fixed name after
    /// lower-casing, or -1 when none matches.
    /// </summary>
    private static int GetRunNameInd(IList<string> colNames)
    {
      for (int i = 0; i < colNames.Count; i++)
      {
        string colName = colNames[i].ToLower();
        if (colName.Equals("run_name"))
          return i;
      }

      return -1;
    }


    private static int GetChargeInd(IList<string> colNames)
    {
      for (int i = 0; i < colNames.Count; i++)
      {
        string colName = colNames[i].ToLower();
        if (colName.Equals("precursor_charge"))
          return i;
      }

      return -1;
    }

    private static int GetRtInd(IList<string> colNames)
    {
      for (int i = 0; i < colNames.Count; i++)
      {
        string colName = colNames[i].ToLower();
        if (colName.Equals("ms2 retention time"))
          return i;
      }

      return -1;
    }

    private static int GetMzInd(IList<string> colNames)
    {
      for (int i = 0; i < colNames.Count; i++)
      {
        string colName = colNames[i].ToLower();
        if (colName.Equals("precursor_mz"))
          return i;
      }

      return -1;
    }

    private static int GetNumberOfCrossLinkerInd(IList<string> colNames)
    {
      for (int i = 0; i < colNames.Count; i++)
      {
        string colName = colNames[i].ToLower();
        if (colName.Equals("number of cross-linker"))
          return i;
      }

      return -1;
    }

    private static int GetCrossLinkerInd(IList<string> colNames)
    {
      for (int i = 0; i < colNames.Count; i++)
      {
        string colName = colNames[i].ToLower();
        if (colName.Equals("cross-linker"))
          return i;
      }

      return -1;
    }
  }
}
