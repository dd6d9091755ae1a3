/*
 * Parses a line with raw file, index and "Silind" fields into a query that holds peptide hits
 * keyed by count, along with the fixed modifications passed in. Add drops peptides below
 * minLength, and Dispose releases the peptides and drops the modification array.
 */
namespace ObdaLio.Search
{
	using System.Text.RegularExpressions;
	using System.Collections.Generic;
	using MsLib.Search;
	using BaseLib.Util;
	using MsLib.Data.Protein;

	public class AndromedaQuerySp
	{
		public string RawFile { get; set; }
		public ushort[] FixedMods { get; private set; }
		public int ScanNum { get; private set; }
		public int Index { get; private set; }
		private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();
		private readonly Regex regex0 = new Regex(@"RawFile: (.*) Index: ([0-9]+)");
		private readonly Regex regex1 = new Regex(@"Silind: (.*)");

		public AndromedaQuerySp(string line, ushort[] fixedMods)
		{
			RawFile = regex0.Match(line).Groups[1].Value;
			// The number after "Index:" becomes ScanNum here, while Index comes from the Silind
			// field.
			ScanNum = int.Parse(regex0.Match(line).Groups[2].Value);
			Index = int.Parse(regex1.Match(line).Groups[1].Value);
			FixedMods = fixedMods;
		}

		public AndromedaPeptide[] GetPeptides()
		{
			return peptides.GetValues(); 
		}

		public void Dispose()
		{
			FixedMods = null;
			foreach (var peptide in peptides)
			{
				peptide.Value.Dispose();
			}
			peptides.Clear();
		}

		public void Add(int count, string line, ProteinSet proteinSet, int minLength)
		{
			var peptide = new AndromedaPeptide(line, proteinSet);
			if (peptide.Sequence.Length < minLength) { return; }
			// A repeated count makes Dictionary.Add throw.
			peptides.Add(count, peptide);
		}
	}
}
