/*
 * Dictionary key for cached fragment mass lists. Two keys are equal when the sequence, the
 * variable modification state, the three charge and loss flags and the fixed-mass amino acid list
 * all match; the hash is computed from the same fields and then cached.
 */
using BaseLib.Param;
using BaseLib.Util;
using MsLib.Annot;
using MsLib.Data.Peptide;

#pragma warning disable 1591
namespace MsLib.Search
{
	/// <summary>
	/// Key used to index the dictionary holding precalculated masslists
	/// </summary>
	internal class MassListKeyCid : MassListKey
	{
		private string sequence;
		private readonly PeptideModificationState varMods;
		private readonly bool higherCharges;
		private readonly bool neutralLoss;
		private readonly bool secondLoss;
		private char[] fixedMassesAas;
		/// <summary>
		/// Cached hash in which 0 means not yet computed, so a key whose real hash is 0 recomputes
		/// it on every call.
		/// </summary>
		private int hash;

		internal MassListKeyCid(string sequence, PeptideModificationState varMods,
			bool higherCharges,
			bool neutralLoss, bool secondLoss, char[] fixedMassesAas)
		{
			this.sequence = sequence;
			this.varMods = varMods;
			this.higherCharges = higherCharges;
			this.neutralLoss = neutralLoss;
			this.secondLoss = secondLoss;
			this.fixedMassesAas = fixedMassesAas;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Requires the exact type, so an instance of a subclass never equals this key.
			return obj.GetType() == typeof(MassListKeyCid) && Equals((MassListKeyCid)obj);
		}

		/// <summary>
		/// Clears the fields and disposes varMods, after which equality and hashing no longer
		/// reflect the original key.
		/// </summary>
		public override void Dispose()
		{
			hash = 0;
			sequence = null;
			fixedMassesAas = null;
			if(varMods != null)
				varMods.Dispose();
		}

		internal bool Equals(MassListKeyCid other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			// fixedMassesAas is compared element by element, so order matters, and GetHashCode
			// folds the characters in the same order.
			return Equals(other.sequence, sequence) && Equals(other.varMods, varMods) &&
			       other.higherCharges == higherCharges && other.neutralLoss == neutralLoss && other.secondLoss == secondLoss &&
			       ArrayUtils.EqualArrays(other.fixedMassesAas, fixedMassesAas);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				if (hash == 0)
				{
					var hashCode = (sequence != null ? sequence.GetHashCode() : 0);
					hashCode = (hashCode*397) ^ (varMods != null ? varMods.GetHashCode() : 0);
					hashCode = (hashCode * 397) ^ higherCharges.GetHashCode();
					hashCode = (hashCode*397) ^ neutralLoss.GetHashCode();
					hashCode = (hashCode*397) ^ secondLoss.GetHashCode();
					if (fixedMassesAas != null)
						foreach (char aa in fixedMassesAas)
							hashCode = (hashCode*397) ^ aa.GetHashCode();
					hash = hashCode;
				}
				return hash;
			}
		}
	}
}
