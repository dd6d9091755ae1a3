/*
 * Holds one protein's sequence and the peptides placed on it, and turns them into one brush per
 * residue. Four passes paint overlapping peptides so that later categories overwrite earlier ones.
 * Group- and protein-unique peptides (green) win over group-unique ones (blue), then razor (red),
 * then the rest (orange-red). Residues covered by no peptide stay null.
 */
using System.Collections.Generic;
using System.Drawing;
using BaseLib.Util;

namespace MsLib.Sequence {
	public class SequenceTrackInfo {
		public string Sequence { get; set; }
		private readonly int[] pepStarts;
		private readonly int[] pepLengths;
		private readonly bool[] uniqueGroup;
		private readonly bool[] uniqueProtein;
		private readonly bool[] razor;

		public SequenceTrackInfo(string sequence, IList<int> pepStarts, IList<int> pepLengths, IList<bool> uniqueGroup, IList<bool> uniqueProtein, IList<bool> razor) {
			Sequence = sequence;

			// The same permutation reorders all five lists, so they stay parallel; all inputs must
			// have equal length.
			int[] order = ArrayUtils.Order(pepStarts);
			this.pepStarts = ArrayUtils.SubArray(pepStarts, order);
			this.pepLengths = ArrayUtils.SubArray(pepLengths, order);
			this.uniqueGroup = ArrayUtils.SubArray(uniqueGroup, order);
			this.uniqueProtein = ArrayUtils.SubArray(uniqueProtein, order);
			this.razor = ArrayUtils.SubArray(razor, order);
		}

		public Brush[] GetBrushes() {
			var result = new Brush[Sequence.Length];
			for (int j = 0; j < pepStarts.Length; j++) {
				if (!uniqueGroup[j] && !razor[j])
					Fill(result, pepStarts[j], pepLengths[j], Brushes.OrangeRed);
			}
			for (int j = 0; j < pepStarts.Length; j++) {
				if (!uniqueGroup[j] && razor[j])
					Fill(result, pepStarts[j], pepLengths[j], Brushes.Red);
			}
			for (int j = 0; j < pepStarts.Length; j++) {
				if (uniqueGroup[j] && !uniqueProtein[j])
					Fill(result, pepStarts[j], pepLengths[j], Brushes.Blue);
			}
			for (int j = 0; j < pepStarts.Length; j++) {
				if (uniqueGroup[j] && uniqueProtein[j])
					Fill(result, pepStarts[j], pepLengths[j], Brushes.Green);
			}
			return result;
		}

		/// <summary>
		/// Requires pepStart + pepLength to be at most the sequence length. GetSequenceInfo meets
		/// this by taking starts from IndexOf on the same sequence.
		/// </summary>
		private static void Fill(IList<Brush> result, int pepStart, int pepLength, Brush brush) {
			for (int k = pepStart; k < pepStart + pepLength; k++)
				result[k] = brush;
		}
	}
}
