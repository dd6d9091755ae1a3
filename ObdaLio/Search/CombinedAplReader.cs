/*
 * Helpers for reading and combining peak-list output. AplReader splits a text file into blocks
 * that end at a "peaklist end" line. CovarianceCollector gathers score and sequence-length pairs
 * for a covariance matrix. IdentificationIndex is a scan-number key that can be sorted, hashed and
 * written in binary.
 */
namespace ObdaLio.Search
{
	using System.IO;
	using System.Collections.Generic;

	using MsLib.Search;
	using BaseLib.Util;
	using BaseLib.Num;

	public class AplReader {
		public AplReader(string filename)
		{
			reader = new StreamReader(filename);
		}

		/// <summary>
		/// Returns the lines of the next block, including its end line, or null at end of file; any
		/// lines read after the last end marker are discarded.
		/// </summary>
		public string[] GetNextBlock() 
		{
			var sw = new List<string>();
			while (true)
			{
				var line = reader.ReadLine();
				if (line == null) {
					return null;
				}
				sw.Add(line);
				if (line.StartsWith("peaklist end"))
				{
					return sw.ToArray();
				}
			}
		}

		private readonly StreamReader reader;
	}

	internal class CombinedAplWriteData {
		internal CombinedAplWriteData(string outPath, string aparFile, IList<string> inFiles, long maxSize) {
			this.outPath = outPath;
			this.aparFile = aparFile;
			this.inFiles = inFiles;
			this.maxSize = maxSize;
		}
		internal string outPath;
		internal string aparFile;
		internal IList<string> inFiles;
		internal long maxSize;
	} 

	public class CovarianceCollector {
		private readonly List<double> scores = new List<double>();
		private readonly List<double> seqLen = new List<double>();

		public int Count {
			get { return scores.Count; }
		}

		public void Add(double s, double l) {
			// Pairs beyond ten million are silently ignored, which bounds memory; the cap also
			// applies when merging collectors.
			if (scores.Count >= 10000000) { return; }
			scores.Add(s);
			seqLen.Add(l);
		}

	    public double[,] GetCovariance()
	    {
	        // Row i holds score i in column 0 and length i in column 1; for example, pairs (12.5,
	        // 9) and (30, 14) give rows {12.5, 9} and {30, 14}.
	        var input = new double[scores.Count, 2];
	        for (var i = 0; i < scores.Count; ++i)
	        {
	            input[i, 0] = scores[i];
	            input[i, 1] = seqLen[i];
	        }
	        return NumUtils.CalcCovariance(input);
	    }

		public void Add(CovarianceCollector c) {
			for (var i = 0; i < c.scores.Count; i++) {
				Add(c.scores[i], c.seqLen[i]);
			}
		}
	}

	public class IdentificationIndex : System.IComparable<IdentificationIndex> {
		private readonly int scanNumber;

		public IdentificationIndex(int scanNumber) {
			this.scanNumber = scanNumber;
		}

		/// <summary>
		/// Reads one Int32, matching what Write stores.
		/// </summary>
		public IdentificationIndex(BinaryReader reader) {
			scanNumber = reader.ReadInt32();
		}

		public int ScanNumber {
			get { return scanNumber; }
		}

		public int CompareTo(IdentificationIndex other) {
			return scanNumber.CompareTo(other.scanNumber);
		}

		public override bool Equals(object obj) {
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Requires the exact type, so a subclass instance never equals an IdentificationIndex.
			return obj.GetType() == typeof (IdentificationIndex) && Equals((IdentificationIndex) obj);
		}

		public bool Equals(IdentificationIndex other) {
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return other.scanNumber == scanNumber;
		}

		public override int GetHashCode() {
			return scanNumber.GetHashCode();
		}

		public void Write(BinaryWriter writer) {
			writer.Write(scanNumber);
		}
	}
}
