/*
 * Collects text lines in memory and writes them in order to a StreamWriter on Flush, then empties
 * itself so it can be filled again.
 */
namespace MsLib.Search {
	using System.Collections.Generic;
	using System.IO;
	using BaseLib.Util;
	using BaseLib.Mol;
	using MsLib.Fragment;
	using BaseLib.Parse;
	using BaseLib.Num;

	public class AplBuffer {
		readonly List<string> lines = new List<string>();

		public void AppendLine(string s) {
			lines.Add(s);
		}

		public void Flush(StreamWriter writer) {
			foreach (string s in lines) {
				writer.WriteLine(s);
			}
			lines.Clear();
		}
	}
}
