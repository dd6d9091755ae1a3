/*
 * Abstract contract for one search query's peptide hits: subclasses parse a header line, collect
 * peptides through Add, pick the best one and dispose them together.
 */
using System;

namespace ObdaLio.Search
{
	using MsLib.Search;
	using MsLib.Util;
	using MsLib.Data.Protein;

	public abstract class AndromedaQuery : IDisposable
	{
		public abstract AndromedaPeptide GetBestPeptide();
		public abstract AndromedaPeptide[] GetPeptides();
		public abstract void Dispose();
		public abstract void Add(int count, string line, ProteinSet proteinSet, int minLength);
		public abstract int Count { get; }
		public abstract QueryType QueryType { get; set; }
		public abstract string RawFile { get; set; }
	}
}
