/*
 * Ms2Key is a value key made of mass analyzer, fragmentation type and signal type, with a hash
 * cached on first use. Ms2Value collects parallel lists of correctness flags, scores and sequence
 * lengths, holding at most one million entries. It hands these lists to BayesianInversion2D along
 * with thread count, data count and a covariance matrix. Add(Ms2Value) merges another collection
 * through the capped Add.
 */
using System.Collections.Generic;
using BaseLib.Util;
using ObdaLio.Basic;
using Utils.Num;

namespace ObdaLio.Search
  {
  public class Ms2Key
    {
    public Ms2Key(MsLib.Analyzer.MsmsMassAnalyzerEnum massAnalyzer, MsLib.Fragment.FragmentationTypeEnum fragmentationType, MsLib.Util.SignalType signalType)
      {
        this.massAnalyzer = massAnalyzer;
        this.fragmentationType = fragmentationType;
        this.signalType = signalType;
      }

    public override bool Equals(object obj)
      {
      if (ReferenceEquals(null, obj))
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      return obj.GetType() == typeof (Ms2Key) && Equals((Ms2Key) obj);
      }

    public bool Equals(Ms2Key other)
      {
      if (ReferenceEquals(null, other))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      // Two keys are equal only when all three fields match; reference identity is not required.
      return Equals(other.massAnalyzer, massAnalyzer) && Equals(other.fragmentationType, fragmentationType) && Equals(other.signalType, signalType);
      }

    public override int GetHashCode()
      {
      // Zero means the hash has not been computed yet, so a combined hash of zero is recomputed
      // each time.
      if (hash == 0)
        {
        hash = massAnalyzer.GetHashCode();
        hash = (hash*397) ^ fragmentationType.GetHashCode();
        hash = (hash*397) ^ signalType.GetHashCode();
        }
      return hash;
      }
    
    readonly MsLib.Analyzer.MsmsMassAnalyzerEnum massAnalyzer;
    readonly MsLib.Fragment.FragmentationTypeEnum fragmentationType;
    readonly MsLib.Util.SignalType signalType;
    int hash;
    }

  public class Ms2Value
    {
    readonly List<bool> correct = new List<bool>();
    readonly List<double> scores = new List<double>();
    readonly List<double> seqLen = new List<double>();

    public int Count { get { return correct.Count; }}

    public void Add(bool c, double s, double l)
      {
      // Once the cap is reached, new triples are dropped silently, which keeps the three lists the
      // same length.
      if (correct.Count >= 1000000)
        return;
      correct.Add(c);
      scores.Add(s);
      seqLen.Add(l);
      }

    public void GetCounts(out int ntrue, out int nfalse)
      {
      int n = correct.Count;
      ntrue = 0;
      for (int i = 0; i < n; i++)
        {
        if (correct[i])
          ntrue++;
        }
      // Every entry is either true or false, so the false count is the total minus the true count.
      nfalse = n - ntrue;
      }

    public BayesianInversion2D GetResult(int nthreads, int ndata, double[,] cov)
      {
      // Passes the three lists in matching order, so index i in each refers to the same entry.
      return new BayesianInversion2D(scores, seqLen, correct, nthreads, ndata, cov);
      }

    public void Add(Ms2Value value)
      {
      // Merging goes through the capped Add, so with 999,990 entries here and 20 in value, only
      // the first 10 are kept.
      for (int i = 0; i < value.correct.Count; i++)
        Add(value.correct[i], value.scores[i], value.seqLen[i]);
      }
    }
  }
