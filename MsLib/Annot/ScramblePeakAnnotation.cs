/*
 * Annotates a peak as a scrambled peptide fragment: an amino-acid sequence with optional
 * per-residue modifications, a charge, and a mass and m/z that are each derived from the other
 * when first read. It is built either from residue and modification arrays or by parsing text in
 * the same "[PEM(ox)K]" form that ToString writes, so the two round-trip. Equality compares mass,
 * charge and the ToString text, and the cached hash is built from mass, residue letters and
 * charge.
 */
namespace MsLib.Annot
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using MsLib.Search;
	using BaseLib.Mol;
	using System.Text.RegularExpressions;

	using MsLib.Data.Peptide;


	public class ScramblePeakAnnotation : PeakAnnotation
	{
		public const string type = "Scramble";
		/// <summary>
		/// Cached hash; 0 means not computed yet, so a hash that is itself 0 is recomputed on each
		/// call.
		/// </summary>
		int hash = 0;
		readonly AminoAcid[] aa;
		Modification[] modifications;
		readonly bool hasModification;
		int charge = 1;
		/// <summary>
		/// mz and mass start as NaN; the Mz and Mass getters fill whichever one is NaN from the
		/// other, using the charge.
		/// </summary>
		double mz = double.NaN;
		double mass = double.NaN;

		public ScramblePeakAnnotation(AminoAcid[] aa, Modification[] modifications, double mass)
		{
			this.aa = aa;
			this.Modifications = modifications;
			this.hasModification = modifications != null && modifications.Any(x => x != null);
			this.mass = mass;
		}

		public ScramblePeakAnnotation(string name, double mz, int charge)
		{
			name = name.Replace("[", "");
			name = name.Replace("]", "");
			name = name.Trim();

			List<string> abbrs = new List<string>();
			List<int> inds = new List<int>();
			hasModification = false;
			// Each pass takes the first "(abbr)" group, records the residue just before it and
			// removes the group. Positions are read after earlier groups are gone, so they equal
			// residue indices: "M(ox)PM(ox)" gives index 0 and leaves "MPM(ox)", then gives index
			// 2 and leaves "MPM".
			while (Regex.IsMatch(name, "(\\(([\\w]+)\\))"))
			{
				hasModification = true;
				Match m = Regex.Match(name, "(\\(([\\w]+)\\))");
				int ind = name.IndexOf(m.Groups[1].Value) - 1;
				inds.Add(ind);
				abbrs.Add(m.Groups[2].Value);

				name = name.Remove(m.Groups[1].Index, m.Groups[1].Length);
			}

			this.charge = charge;
			aa = AminoAcids.FromLetters(name.ToCharArray());
			modifications = new Modification[aa.Length];
			// Only mass is set here; mz stays NaN until the Mz getter derives it.
			mass = Molecule.ConvertToMass(mz, charge);

			if (hasModification)
			{
				Modification[] mods = Tables.FromAbbreviation(abbrs.ToArray());
				// Pairs the i-th looked-up modification with the i-th recorded residue index.
				for (int i = 0; i < mods.Length; i++)
				{
					modifications[inds[i]] = mods[i];
				}
			}



		}

		public override int Charge
		{
			get
			{
				return charge;
			}
			set
			{
				this.charge = value;
			}
		}

		public override double Mz
		{
			get
			{
				if (double.IsNaN(mz))
				{
					mz = Molecule.ConvertToMz(mass, charge);
				}
				return mz;
			}
			set
			{
				this.mz = value;
			}
		}

		public override double Mass
		{
			get
			{
				if (double.IsNaN(mass))
				{
					mass = Molecule.ConvertToMass(mz, charge);
				}
				return mass;
			}
			set
			{
				this.mass = value;
			}
		}

		public override ushort NeutralLossLevel
		{
			get { return 0; }
		}

		public override string TypeName
		{
			get
			{
				return type;
			}
		}
		public char[] AA
		{
			get { return AminoAcids.GetSingleLetters(aa); }
		}

		Modification[] Modifications
		{
			get { return modifications; }
			set { modifications = value; }
		}


		public override string ToString()
		{
			string s = "[";
			for (int i = 0; i < aa.Length; i++)
			{
				s += aa[i].Letter;
				if (Modifications[i] != null)
				{
					s += "(" + Modifications[i].Abbreviation + ")";
				}
			}
			s += "]";
			return s;
		}

		public override string ToString2(object arg)
		{
			string s = "[";
			foreach (char c in AminoAcids.GetSingleLetters(aa))
			{
				s += c;
			}
			s += "]";
			return s;
		}

		/// <summary>
		/// Two annotations are equal when mass, the sequence with its modifications (compared
		/// through ToString) and charge all match.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if (obj is ScramblePeakAnnotation)
			{
				ScramblePeakAnnotation a = (ScramblePeakAnnotation)obj;
				if (a.mass != mass)
					return false;
				if (!ToString().Equals(a.ToString()))
					return false;
				if (a.charge != charge)
					return false;

				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			if (hash == 0)
			{
				int result = 0;
				result = 31 * result + (int)this.Mass;
				foreach (char c in AA)
				{
					result = 31 * result + c.GetHashCode();
				}
				result = 31 * result + charge;
				hash = result;
			}
			return hash;
		}

		public override string GetSequence(string peptideSeq)
		{
			return new string(AA);
		}

		public override bool ContainsModification(PeptideModificationState pms)
		{
			return hasModification;
		}

		public override object Clone()
		{
			// The clone shares the aa and modification arrays; reading Mass forces the mass to be
			// derived first, and the clone derives mz again from that mass and the copied charge.
			ScramblePeakAnnotation clone = new ScramblePeakAnnotation(aa, this.Modifications, this.Mass);
			clone.Charge = charge;
			return clone;
		}

		public override int GetProtonationSites(char[] aas, bool hasNTermModification, string peptideSequence, int parentCharge)
		{
			// Starts at 1 and adds every occurrence of each given residue in this annotation's own
			// sequence; for "PKRK" with {K, R} that is 1 + 2 + 1 = 4.
			int ret = 1;
			string subSeq = GetSequence(peptideSequence);
			if (subSeq != null)
			{
				foreach (char c in aas)
				{
					ret += BaseLib.Util.StringUtils.OccurenceCount(subSeq, c);
				}
			}
			return ret;
		}

	}
}
