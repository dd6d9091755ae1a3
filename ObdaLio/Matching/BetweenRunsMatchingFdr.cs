/*
 * Estimates a false discovery rate for each between-run match of one raw file. Calculate collects
 * three features per matched multiplet from the identified and unidentified mass lists and
 * standardizes them: calibrated retention time minus the list's average time, log summed
 * intensity, and calibrated retention time. Log10Pep turns the local density of the time
 * difference into a -log10 score per point. A one-neighbour KNN regression learns that score and
 * rescores the identified matches, whose values become running-mean q-values saved by multiplet
 * index.
 */
using System;
using System.Collections.Generic;
using BaseLib.Api;
using BaseLib.Num;
using BaseLib.Param;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Common;
using ObdaLio.Data;
using ObdaLio.Features;
using MsLib;
using NumPluginBase.Regression;
using NumPluginSvm;
using Run = ObdaLio.Data.Run;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Matching
{
  public static class BetweenRunsMatchingFdr
  {
    public static void Calculate(string combinedFolder, string mqparFile, int fileIndex)
    {
      var p = DorleRaParams.Read(mqparFile);
      var gps = p.GetGroupParamsForFile(fileIndex);
      var mt = p.GetGroupParamsForFile(fileIndex).GetMatchType();
      // Groups with match type NoMatching or MatchFrom produce no output file.
      if (mt == MatchType.NoMatching || mt == MatchType.MatchFrom)
        return;


      var run = new Run(p.FilePaths[fileIndex]);
      RunLayer rl = run.GetPosLayer();

      // The positions file holds byte offsets into the temporary mass-list file; each offset is
      // seeked to and one MassList is read from there.
      var br = FileUtils.GetBinaryReader(System.IO.Path.Combine(combinedFolder, Filenames.Suffix.MatchesFilePos));
      var filePoss = FileUtils.ReadInt64Array(br);
      br.Close();
      var br1 = FileUtils.GetBinaryReader(System.IO.Path.Combine(combinedFolder, Filenames.Suffix.TmpMassLists));
      var logInts = new List<float>();
      var times = new List<float>();
      var rts = new List<float>();

      foreach (long filePos in filePoss)
      {
        br1.BaseStream.Seek(filePos, System.IO.SeekOrigin.Begin);
        var ml = new MassList(br1);
        if (!ml.ContainsFileIndexFdr(fileIndex))
          continue;
        int mInd = ml.GetMultipletIndexFromFileIndexFdr(fileIndex);
        Multiplet multiplet = rl.PeakListLayer.GetMultiplet(mInd);
        var rt = rl.PeakListLayer.GetCalibratedRtFromRt(multiplet.RetentionTime);
        var intens = (float) multiplet.Intensities.Sum();
        var logInt = Math.Log(intens);
        var time = rt - ml.AvTime;
        // Only time differences of at least 1e-9 enter training.
        if (time < 1e-9)
          continue;
        logInts.Add((float) logInt);
        times.Add((float) time);
        rts.Add((float) rt);
      }

      // Same features and filter, taken from the unidentified mass lists through their own offset
      // list.
      br = FileUtils.GetBinaryReader(combinedFolder + "\\matchesFilePosU");
      var filePosU = FileUtils.ReadInt64Array(br);
      br.Close();
      var br2 = FileUtils.GetBinaryReader(System.IO.Path.Combine(combinedFolder,
        Filenames.Suffix.TmpMassLists + "_unidentified"));
      foreach (long filePos in filePosU)
      {
        br2.BaseStream.Seek(filePos, System.IO.SeekOrigin.Begin);
        var ml = new MassList(br2);
        if (!ml.ContainsFileIndexFdr(fileIndex))
          continue;
        int mInd = ml.GetMultipletIndexFromFileIndexFdr(fileIndex);
        Multiplet multiplet = rl.PeakListLayer.GetMultiplet(mInd);
        var rt = rl.PeakListLayer.GetCalibratedRtFromRt(multiplet.RetentionTime);
        var intens = (float) multiplet.Intensities.Sum();
        var logInt = Math.Log(intens);
        var time = rt - ml.AvTime;
        if (time < 1e-9)
          continue;
        logInts.Add((float) logInt);
        times.Add((float) time);
        rts.Add((float) rt);
      }

      // The means and deviations are reused in the scoring pass so new points land on the training
      // scale.
      double sdRt = 0, sdTime = 0, sdLogInt = 0;
      double avRt = ArrayUtils.MeanAndStddev(rts, ref sdRt);
      double avTime = ArrayUtils.MeanAndStddev(times, ref sdTime);
      double avLogInt = ArrayUtils.MeanAndStddev(logInts, ref sdLogInt);
      int n = times.Count;
      for (int i = 0; i < times.Count; i++)
      {
        times[i] = (float) ((times[i] - avTime) / sdTime);
        logInts[i] = (float) ((logInts[i] - avLogInt) / sdLogInt);
        rts[i] = (float) ((rts[i] - avRt) / sdRt);
      }


      // binWidth is the neighbour half-width of Log10Pep's density window; capping maxN at n means
      // that for n up to 1500 a single window covers every point.
      int binWidth = 8;
      int maxN = 1500;
      if (maxN > n)
        maxN = n;
      var log10PeputativeFdr = Log10Pep(times, logInts, rts, binWidth, maxN);

      int nToTrain = log10PeputativeFdr.Length;
      var x = new float[nToTrain][];
      for (int i = 0; i < x.Length; i++)
        x[i] = new[] {times[i], logInts[i], rts[i]};

      var m = GetKnnRegressionModel(out Parameters parameters);
      // Above 100000 points, the first 100000 entries of a random permutation pick the subset,
      // applied to features and targets alike.
      if (x.Length > 100000)
      {
        var r = new Random2();
        int[] ind = r.NextPermutation(x.Length).SubArray(100000);
        x = x.SubArray(ind);
        log10PeputativeFdr = log10PeputativeFdr.SubArray(ind);
      }

      var multiplicities = new List<int>();
      var fdrs = new List<double>();
      // Scoring re-reads only the identified mass lists and applies no time filter.
      RegressionModel rm = m.Train(x, log10PeputativeFdr, parameters, 1);
      foreach (long filePos in filePoss)
      {
        br1.BaseStream.Seek(filePos, System.IO.SeekOrigin.Begin);
        var ml = new MassList(br1);
        if (!ml.ContainsFileIndex(fileIndex))
          continue;
        int index = ml.GetMultipletIndex(ml.GetIndexFromFileIndex(fileIndex));
        Multiplet multiplet = rl.PeakListLayer.GetMultiplet(index);
        float rt = rl.PeakListLayer.GetCalibratedRtFromRt(multiplet.RetentionTime);
        var intens = (float) multiplet.Intensities.Sum();
        float logInt = (float) Math.Log(intens);
        float time = rt - (float) ml.AvTime;
        float rt1 = rt;
        time = (float) ((time - avTime) / sdTime);
        logInt = (float) ((logInt - avLogInt) / sdLogInt);
        rt1 = (float) ((rt1 - avRt) / sdRt);

        // The model predicts -log10 values; a prediction of 2 becomes 0.01.
        double fdr = rm.Predict(new[] {time, logInt, rt1});
        multiplicities.Add(index);
        fdrs.Add(Math.Pow(10, -fdr));
      }

      int[] multis = multiplicities.ToArray();
      double[] peptFdrs = fdrs.ToArray();
      // Visited in ascending order, each value gets the mean of itself and all smaller ones: 0.01,
      // 0.03, 0.05 give q-values 0.01, 0.02, 0.03.
      int[] o = ArrayUtils.Order(peptFdrs);
      var qvals = new double[peptFdrs.Length];
      double sum = 0;
      double count = 0;
      foreach (int i in o)
      {
        count++;
        sum += peptFdrs[i];
        qvals[i] = sum / count;
      }

      // Sorted by multiplet index, the three arrays are written back to back and must be read in
      // that order.
      o = ArrayUtils.Order(multis);
      multis = multis.SubArray(o);
      peptFdrs = peptFdrs.SubArray(o);
      qvals = qvals.SubArray(o);
      var bw = FileUtils.GetBinaryWriter(rl.BasePath + Filenames.Suffix.MbrFdr);
      FileUtils.Write(multis, bw);
      FileUtils.Write(peptFdrs, bw);
      FileUtils.Write(qvals, bw);
      bw.Close();
    }

    static IRegressionMethod GetKnnRegressionModel(out Parameters p)
    {
      IRegressionMethod m = new KnnRegression();
      p = m.Parameters;
      p.GetIntParam("Number of neighbours").Value = 1;
      return m;
    }

    static IRegressionMethod GetSvmRegressionModel(out Parameters p)
    {
      IRegressionMethod m = new SvmRegression();
      p = m.Parameters;
      p.GetDoubleParam("C").Value = 10.0;
      SingleChoiceWithSubParams kp = p.GetSingleChoiceWithSubParams("Kernel");
      kp.Value = 2;
      kp.GetSubParameters().GetDoubleParam("Gamma").Value = 0.1;
      return m;
    }


    /// <summary>
    /// For each point, measures how crowded its dts value is among points of similar ts and lnis.
    /// Windows of k consecutive points in ts order and in lnis order slide in steps of delta. Every
    /// window pair with at least binSize/2.5 points inside both ranges gives each such point one
    /// -log10 density ratio. The result is the median of a point's ratios, clamped at 0, with NaN
    /// or infinity replaced by 1.
    /// </summary>
    static float[] Log10Pep(IList<float> dts, IList<float> lnis, IList<float> ts, int bin, int binSize)
    {
      int n = dts.Count;
      var orderedInds = ArrayUtils.Order(ts);
      var orderedInds2 = ArrayUtils.Order(lnis);
      var expected = new List<double>[n];
      for (int i = 0; i < n; i++)
        expected[i] = new List<double>();
      // Example: n = 6000 and binSize 1500 give k = 3000 and delta = 300, so windows start at 0,
      // 300, …, 3000.
      int k = Math.Max((int) Math.Sqrt(n * binSize), 1);
      int delta = Math.Max(k / 10, 1);
      // Clamping the step at n - k makes the last window end on the final point; the break below
      // stops after it.
      for (int i0 = 0; i0 < n; i0 = Math.Min(i0 + delta, n - k))
      {
        double minT = ts[orderedInds[i0]];
        double maxT = ts[orderedInds[i0 + k - 1]];
        // A window centred in the lower half of the ts order measures density against the high end
        // of the sorted dts, otherwise against the low end.
        bool left = i0 + k / 2 < orderedInds.Length / 2;
        for (int j0 = 0; j0 < n; j0 = Math.Min(j0 + delta, n - k))
        {
          double minL = lnis[orderedInds2[j0]];
          double maxL = lnis[orderedInds2[j0 + k - 1]];
          var sel = new List<int>();
          for (int i = 0; i < n; i++)
          {
            double t = ts[i];
            double lni = lnis[i];
            if (t >= minT && t <= maxT && lni >= minL && lni <= maxL)
              sel.Add(i);
          }

          if (sel.Count >= binSize / 2.5)
          {
            var dts1 = dts.SubArray(sel);
            var ii = ArrayUtils.Order(dts1);
            dts1 = dts1.SubArray(ii);
            var dens = new double[dts1.Length];
            if (left)
            {
              // scale is the points-per-unit density of the top 2*bin+1 values. The average gap
              // over up to bin neighbours per side gives -log10(scale × gap), so equal density
              // yields 0 and tenfold denser yields 1.
              int i1 = Math.Max(0, dens.Length - 1 - 2 * bin);
              int i2 = dens.Length - 1;
              double scale = (i2 - i1) / (dts1[i2] - dts1[i1]);
              for (int i = 0; i < dens.Length; i++)
              {
                int a = Math.Max(0, i - bin);
                int b = Math.Min(dens.Length - 1, i + bin);
                double dens1 = scale / (b - a) * (dts1[b] - dts1[a]);
                dens[i] = -Math.Log10(dens1);
              }
            }
            else
            {
              int i2 = Math.Min(dens.Length - 1, 2 * bin);
              double scale = i2 / (dts1[i2] - dts1[0]);
              for (int i = 0; i < dens.Length; i++)
              {
                int a = Math.Max(0, i - bin);
                int b = Math.Min(dens.Length - 1, i + bin);
                double dens1 = scale / (b - a) * (dts1[b] - dts1[a]);
                dens[i] = -Math.Log10(dens1);
              }
            }

            // Values return from sorted order to selection order before being appended.
            var dens1a = new double[dts1.Length];
            for (int i = 0; i < dts1.Length; i++)
              dens1a[ii[i]] = dens[i];
            for (int i = 0; i < dens1a.Length; i++)
              expected[sel[i]].Add(dens1a[i]);
          }

          if (j0 == n - k)
            break;
        }

        if (i0 == n - k) break;
      }

      var res = new float[n];
      for (int i = 0; i < n; i++)
      {
        res[i] = (float) Math.Max(expected[i].Median(), 0);
        if (float.IsNaN(res[i]) || float.IsInfinity(res[i]))
          res[i] = 1;
      }

      return res;
    }
  }
}
