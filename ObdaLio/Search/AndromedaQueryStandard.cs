/*
 * Parses a header with raw file, index, precursor and type tag into a query that stores fixed
 * modifications and peptide hits keyed by count. Add drops hits shorter than minLength.
 * GetBestPeptide returns the highest-scoring hit, or null when none are kept. Dispose releases the
 * hits and the modification array.
 */
namespace ObdaLio.Search
{
	using System;
	using System.Text.RegularExpressions;
	using System.Collections.Generic;
	using MsLib.Search;
	using BaseLib.Util;
	using MsLib.Data.Protein;
	using MsLib.Util;

	public class AndromedaQueryStandard : AndromedaQuery
	{
		private static readonly Regex regex0 = new Regex(@"RawFile: (.*) Index: ([0-9]+) Precursor: ([0-9]+) (_[peak|iso|multi]+_)");
		public ushort[] FixedMods { get; private set; }
		public int ScanNum { get; private set; }
		public sealed override QueryType QueryType { get; set; }
		public sealed override string RawFile { get; set; }

		private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

		public AndromedaQueryStandard(string line, ushort[] fixedMods)
		{
			RawFile = regex0.Match(line).Groups[1].Value;
			// ScanNum is taken from the number after "Index:", and the type tag is group 4 because
			// the Precursor field takes group 3.
			ScanNum = int.Parse(regex0.Match(line).Groups[2].Value);
			var type = regex0.Match(line).Groups[4].Value;
			switch (type) {
				case "_multi_":
					QueryType = QueryType.Multiplet;
					break;
				case "_iso_":
					QueryType = QueryType.Isotope;
					break;
				case "_peak_":
					QueryType = QueryType.Peak;
					break; 
				default:
					// Any tag other than the three listed throws, so a constructed query always
					// has one of these types.
					throw new Exception("Unknown type: " + type);
			}
			FixedMods = fixedMods;
		}

		public override int Count
		{
			get { return peptides.Count;}
		} 

		public override AndromedaPeptide[] GetPeptides()
		{
			return peptides.GetValues();
		}

		public override void Dispose()
		{
			FixedMods = null;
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
			peptides.Add(count, peptide);
		}

		public override AndromedaPeptide GetBestPeptide() {
            if (peptides.Count == 0) { return null; }
            AndromedaPeptide bestPeptide = null;
            var bestScore = double.MinValue;
            foreach (var peptide in peptides.GetValues())
            {
                // The strict comparison keeps the first of equal top scores, and a peptide whose
                // score is NaN is never chosen.
                if (!(peptide.Score > bestScore)) continue;
                bestPeptide = peptide;
                bestScore = peptide.Score;
            }
            return bestPeptide;
        }
	}
}
