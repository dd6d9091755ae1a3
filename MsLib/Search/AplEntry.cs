/*
 * Holds one spectrum in the peak-list text format: precursor m/z and charge, header fields, and
 * peaks kept in parallel lists where index i in each list belongs to the same peak. Peaks come in
 * through one of two Add overloads, and the array properties return copies of the lists. The two
 * write methods print the entry either as an MGF block or as a peaklist block that AplParser reads
 * back.
 */
namespace MsLib.Search {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using BaseLib.Util;
	using BaseLib.Mol;
	using System.Text.RegularExpressions;
	using MsLib.Fragment;
	using BaseLib.Parse;
	using BaseLib.Num;

	public class AplEntry {
		string fragmentation;
		string aacount;
		string title;
		double mz;
		int precursorCharge;

		public string Fragmentation {
			get { return fragmentation; }
			set { this.fragmentation = value; }
		}
		public string Aacount {
			get { return aacount; }
			set { this.aacount = value; }
		}
		public string Title {
			get { return title; }
			set { this.title = value; }
		}
		public double Mz {
			get { return mz; }
			set { this.mz = value; }
		}
		public int PrecursorCharge {
			get { return precursorCharge; }
			set { this.precursorCharge = value; }
		}
		readonly List<double> masses = new List<double>();
		readonly List<float> intensities = new List<float>();
		readonly List<int> weights = new List<int>();
		readonly List<int> silInds = new List<int>();
		readonly List<string> aacounts = new List<string>();
		readonly List<float> correlation = new List<float>();

		public AplEntry() { }
		/// <summary>
		/// Only the list references are copied, so this entry and other share their peaks, and an
		/// Add on either one shows in both.
		/// </summary>
		public AplEntry(AplEntry other) {
			this.Mz = other.Mz;
			this.PrecursorCharge = other.PrecursorCharge;
			this.masses = other.masses;
			this.intensities = other.intensities;
			this.weights = other.weights;
			this.silInds = other.silInds;
			this.aacounts = other.aacounts;
			this.correlation = other.correlation;
			this.Title = other.Title;
			this.Fragmentation = other.Fragmentation;
			this.Aacount = other.Aacount;
		}

		public double PrecursorMass {
			// Neutral mass from m/z: with Mz 500.5 and charge 2 this is (500.5 − about 1.0073) ×
			// 2, roughly 998.99.
			get { return (Mz - Molecule.massProton) * PrecursorCharge; }
		}

		public double[] Masses {
			get { return masses.ToArray(); }
		}
		public float[] Intensities {
			get { return intensities.ToArray(); }
		}
		public int[] Weights {
			get { return weights.ToArray(); }
		}
		public int[] SilInds {
			get { return silInds.ToArray(); }
		}
		public string[] Aacounts {
			get { return aacounts.ToArray(); }
		}
		public float[] Correlation {
			get { return correlation.ToArray(); }
		}
		/// <summary>
		/// requires the format .* Index: ([0-9]+) .*
		/// </summary>
		public int Index {
			get {
				// The number must be followed by a space, so a title like "scan Index: 42 rt"
				// gives 42, while a title ending in "Index: 42" gives -1.
				Regex r = new Regex(".* Index: ([0-9]+) .*");
				if (r.IsMatch(Title))
					return int.Parse(r.Match(Title).Groups[1].Value);

				return -1;
			}
		}

		/// <summary>
		/// Fills only masses and intensities, so the other four lists stay shorter than the peak
		/// count.
		/// </summary>
		public void Add(double mass, double intens) {
			masses.Add(mass);
			intensities.Add((float)intens);
		}
		public void Add(double mass, double intens, int w, int s, string aac, float corr) {
			masses.Add(mass);
			intensities.Add((float)intens);
			weights.Add(w);
			silInds.Add(s);
			aacounts.Add(aac);
			correlation.Add(corr);
		}

		public void WriteAsMascotMgf(StreamWriter writer) {
			writer.WriteLine("BEGIN IONS");
			writer.WriteLine("PEPMASS=" + Mz);
			// A charge of zero or less is written as the pair 2+ and 3+.
			if (PrecursorCharge <= 0) {
				writer.WriteLine("CHARGE=2+ and 3+");
			} else {
				writer.WriteLine("CHARGE=" + PrecursorCharge + "+");
			}
			writer.WriteLine("TITLE=" + Title);

			for (int i = 0; i < masses.Count; i++) {
				writer.WriteLine(masses[i].RoundSignificantDigits(8) + "\t" + intensities[i]);
			}

			writer.WriteLine("END IONS");
			writer.WriteLine();
		}

		/// <summary>
		/// Reads all six lists at each peak index, so every peak must have been added through the
		/// six-argument Add.
		/// </summary>
		public void WriteBlockAif(TextWriter writer) {
			writer.WriteLine("peaklist start");
			writer.WriteLine("mz=" + Mz);
			writer.WriteLine("charge=" + PrecursorCharge + "+");
			writer.WriteLine("aacounts=" + Aacount);
			writer.WriteLine("header=" + Title);
			for (int i = 0; i < masses.Count; i++) {
				writer.WriteLine(masses[i].RoundSignificantDigits(8)
					+ "\t" + intensities[i]
					+ "\t" + weights[i]
					+ "\t" + silInds[i]
					+ "\t" + correlation[i]
					+ "\t" + aacounts[i]
					);
			}
			writer.WriteLine("peaklist end");
			writer.WriteLine();
		}


	}
}
