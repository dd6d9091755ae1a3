/*
 * Holds a peptide's index, its mass and its modification state; Clone copies the index and mass
 * and gets a separate modification state from that state's own Clone.
 */
using System;
using MsLib.Data.Peptide;

#pragma warning disable 1591

namespace MsLib.Data.ModPep
{
	/// <summary>
	/// Represents a modified peptide.
	/// </summary>
	public class ModifiedPeptide : ICloneable
	{
		public long peptideIndex;

		public PeptideModificationState modifications;

		public double mass;

		/// <summary>
		/// Only Clone calls this, and Clone assigns every field itself, so it skips the
		/// modification state that the public constructor allocates.
		/// </summary>
		private ModifiedPeptide()
		{
		}

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public ModifiedPeptide(double mass, long peptideIndex, int seqLen)
		{
			this.peptideIndex = peptideIndex;
			modifications = new PeptideModificationState(seqLen);
			this.mass = mass;
		}

		public object Clone()
		{
			var ret = new ModifiedPeptide
			          	{
							peptideIndex = peptideIndex,
							modifications = modifications.Clone(),
							mass = mass
			          	};
			return ret;
		}
	}
}
