/*
 * Parses a header line carrying a raw file name, an index and a type tag into a query, then keeps
 * its peptide hits keyed by a caller-supplied count. Add builds each peptide from a line and drops
 * any shorter than minLength. GetBestPeptide scans the kept hits for the top score, and Dispose
 * releases them all.
 */
namespace ObdaLio.Search
{
	using System.Text.RegularExpressions;
	using System.Collections.Generic;
	using MsLib.Search;
	using BaseLib.Util;
	using MsLib.Data.Protein;
	using ProteinSet = MsLib.Data.Protein.ProteinSet;
	using QueryType = MsLib.Util.QueryType;

	public class AndromedaQueryAif : AndromedaQuery
	{
		private QueryType queryType;
		private string rawFile;
		private readonly Regex regex0 = new Regex(@"RawFile: (.*) Index: ([0-9]+) (_[peak|iso|multi]+_)");
		private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();
		public AndromedaQueryAif(string line)
		{
			RawFile = regex0.Match(line).Groups[1].Value;
			Index = int.Parse(regex0.Match(line).Groups[2].Value);
			// A tag other than the three listed leaves queryType at its default value.
			switch (regex0.Match(line).Groups[3].Value)
			{
				case "_multi_":
					queryType = QueryType.Multiplet;
					break;
				case "_iso_":
					queryType = QueryType.Isotope;
					break;
				case "_peak_":
					queryType = QueryType.Peak;
					break;
			}
		}
		public override AndromedaPeptide GetBestPeptide()
		{
			if (peptides.Count == 0) { return null; }
			AndromedaPeptide bestPeptide = null;
			var bestScore = double.MinValue;
			foreach (var peptide in peptides.GetValues())
			{
				// The comparison is strictly greater, so among equal scores the first one returned
				// by GetValues wins; for example, scores 3, 5, 5 pick the first 5.
				if (!(peptide.Score > bestScore)) continue;
				bestPeptide = peptide;
				bestScore = peptide.Score;
			}
			return bestPeptide;
		}
		public override int Count { get { return peptides.Count; } }
		public override QueryType QueryType { get { return queryType; } set { queryType = value; } }
		public sealed override string RawFile { get { return rawFile; } set { rawFile = value; } }
		public override AndromedaPeptide[] GetPeptides()
		{
			return peptides.GetValues();
		}
		public override void Dispose()
		{
			foreach (var peptide in peptides)
			{
				peptide.Value.Dispose();
			}
			peptides.Clear();
		}
		public override void Add(int count, string line, ProteinSet proteinSet, int minLength)
		{
			var peptide = new AndromedaPeptide(line, proteinSet);
			if (peptide.Sequence.Length < minLength) { return; }
			// Dictionary.Add throws if the same count is added twice.
			peptides.Add(count, peptide);
		}
		public int Index { get; private set; }
	}
}
