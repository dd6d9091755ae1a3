using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BaseLib.Mol;
using MsLib.Fragment;

namespace MsLib.Tests
{
    /// <summary>
    /// A peptide of a simulated run: elutes as a Gaussian around ApexRt (minutes).
    /// </summary>
    public class SimPeptide
    {
        public string Sequence;
        public int Charge;
        public double ApexRt;
        public double Intensity;
        public bool Oxidized;
        public bool NoMs2;
        /// <summary>Lys8 and Arg10 (13C, 15N) in MS1 and the precursor m/z; fragments stay light.</summary>
        public bool Heavy;
        /// <summary>TMT6plex on the N-terminus and every lysine; MS2 scans carry the reporter ions 126..131 with these intensities.</summary>
        public double[] Tmt;
    }

    public class SimScan
    {
        public int Number;
        public int Level;
        public double Rt;
        public double PrecursorMz;
        public int Charge;
        public double[] Mz;
        public double[] Intensity;
    }

    /// <summary>
    /// Simulates small LC-MS/MS runs of tryptic peptides (MS1 isotope envelopes over elution
    /// profiles, MS2 scans with b and y ions) and writes them in the formats of the
    /// raw-file stand-ins: the Thermo text format (stubs/ThermoMsFileReader) and a Bruker .d folder
    /// (analysis.baf array file of stubs/baf2sql plus the analysis.sqlite cache).
    /// </summary>
    public static class RawFileWriter
    {
        public const double ElutionSigma = 0.12;
        private static readonly Molecule water = new Molecule("H2O");
        private static readonly Molecule carbamidomethyl = new Molecule("C2H3NO");
        private static readonly Molecule oxygen = new Molecule("O");
        private static readonly Molecule lys8 = new Molecule("Cx6Nx2C(-6)N(-2)");
        private static readonly Molecule arg10 = new Molecule("Cx6Nx4C(-6)N(-4)");
        private static readonly Molecule tmt = new Molecule("C8Cx4H20NNxO2");
        /// <summary>m/z of the TMT6plex reporter ions 126..131.</summary>
        public static readonly double[] TmtReporterMz = {126.127726, 127.124761, 128.134436, 129.131471, 130.141145, 131.138180};

        /// <summary>
        /// Elemental composition of the peptide with carbamidomethylated cysteines and, when
        /// oxidized, oxidized methionines, when heavy, Lys8 and Arg10, with tmt, TMT6plex on the
        /// N-terminus and the lysines.
        /// </summary>
        public static Molecule Composition(string sequence, bool oxidized = false, bool heavy = false, bool tmt = false)
        {
            Molecule m = tmt ? Molecule.Sum(water, RawFileWriter.tmt) : water;
            foreach (char c in sequence)
            {
                m = Molecule.Sum(m, AminoAcids.FromLetter(c));
                if (c == 'C') m = Molecule.Sum(m, carbamidomethyl);
                if (c == 'M' && oxidized) m = Molecule.Sum(m, oxygen);
                if (heavy && (c == 'K' || c == 'R')) m = Molecule.Sum(m, c == 'K' ? lys8 : arg10);
                if (tmt && c == 'K') m = Molecule.Sum(m, RawFileWriter.tmt);
            }
            return m;
        }

        public static double Mz(string sequence, int charge, bool oxidized = false, bool heavy = false, bool tmt = false)
        {
            return Molecule.ConvertToMz(Composition(sequence, oxidized, heavy, tmt).MonoIsotopicMass, charge);
        }

        /// <summary>
        /// b and y ions (doubly charged too for precursors above charge 2) in [100, 2000], ascending.
        /// </summary>
        public static double[] Fragments(string sequence, int charge, bool oxidized, bool tmt = false)
        {
            var deltas = new List<double> {carbamidomethyl.MonoIsotopicMass};
            var aas = new List<char> {'C'};
            if (oxidized)
            {
                deltas.Add(oxygen.MonoIsotopicMass);
                aas.Add('M');
            }
            if (tmt)
            {
                deltas.Add(RawFileWriter.tmt.MonoIsotopicMass);
                aas.Add('K');
            }
            FragmentSeriesCid.GetCidQueryMassesNoDiagnosticNoAnnot(sequence, null, null, charge, out double[] masses, out int[] _, false, false, true,
                false, false, false, deltas.ToArray(), aas.ToArray(), tmt ? Tables.Modifications["TMT6plex-Nter126"] : null, null);
            return masses.Where(m => m >= 100 && m <= 2000).OrderBy(m => m).ToArray();
        }

        /// <summary>
        /// Cycles of one MS1 scan over [300, 1600] followed by one MS2 scan for every peptide
        /// eluting at more than a third of its apex (unless NoMs2); the isotope envelope is the
        /// peptide's isotope distribution down to 1 % of the total. Scans are numbered from 1.
        /// </summary>
        public static List<SimScan> Simulate(SimPeptide[] peptides, double rtStart, double rtEnd, double cycle, int seed)
        {
            var random = new Random(seed);
            var scans = new List<SimScan>();
            var isotopes = peptides.Select(p => Composition(p.Sequence, p.Oxidized, p.Heavy, p.Tmt != null).GetIsotopeDistribution(0.1)).ToArray();
            for (double rt = rtStart; rt < rtEnd; rt += cycle)
            {
                var peaks = new SortedDictionary<double, double>();
                for (int k = 0; k < 10; k++) peaks[Math.Round(300 + random.NextDouble() * 1300, 4)] = 1e4 * (1 + random.NextDouble());
                var selected = new List<SimPeptide>();
                for (int i = 0; i < peptides.Length; i++)
                {
                    SimPeptide p = peptides[i];
                    double elution = Math.Exp(-(rt - p.ApexRt) * (rt - p.ApexRt) / (2 * ElutionSigma * ElutionSigma));
                    if (elution < 0.01) continue;
                    for (int iso = 0; iso < isotopes[i][0].Length; iso++)
                    {
                        if (isotopes[i][1][iso] < 0.01) continue;
                        peaks[Math.Round(Molecule.ConvertToMz(isotopes[i][0][iso], p.Charge), 4)] = p.Intensity * elution * isotopes[i][1][iso];
                    }
                    if (elution > 0.33 && !p.NoMs2) selected.Add(p);
                }
                scans.Add(new SimScan {Number = scans.Count + 1, Level = 1, Rt = Math.Round(rt, 4),
                    Mz = peaks.Keys.ToArray(), Intensity = peaks.Values.Select(x => Math.Round(x)).ToArray()});
                for (int k = 0; k < selected.Count; k++)
                {
                    SimPeptide p = selected[k];
                    double[] fragments = Fragments(p.Sequence, p.Charge, p.Oxidized, p.Tmt != null).Select(x => Math.Round(x, 4)).ToArray();
                    double[] intensities = fragments.Select(x => (double) random.Next(20000, 30000)).ToArray();
                    if (p.Tmt != null)
                    {
                        fragments = TmtReporterMz.Concat(fragments).ToArray();
                        intensities = p.Tmt.Concat(intensities).ToArray();
                        Array.Sort(fragments, intensities);
                    }
                    scans.Add(new SimScan {Number = scans.Count + 1, Level = 2, Rt = Math.Round(rt + 0.004 * (k + 1), 4),
                        PrecursorMz = Math.Round(Mz(p.Sequence, p.Charge, p.Oxidized, p.Heavy, p.Tmt != null), 4), Charge = p.Charge, Mz = fragments,
                        Intensity = intensities});
                }
            }
            return scans;
        }

        /// <summary>
        /// The peptides of example/: sequence, charge, apex in run A [min], intensity in run A and
        /// the amount of their protein in run B relative to run A (horse cytochrome c 2, horse
        /// myoglobin 0.5, bovine beta-lactoglobulin 1). ALPMHIR is the one with oxidized methionine.
        /// </summary>
        public static readonly (string Sequence, int Charge, double Rt, double Intensity, double Ratio)[] ExamplePeptides =
        {
            ("IDALNENK", 2, 10.4, 4e6, 1), ("TGQAPGFTYTDANK", 2, 11.0, 6e6, 2), ("TPEVDDEALEK", 2, 11.6, 8e6, 1),
            ("TGPNLHGLFGR", 2, 12.2, 1e7, 2), ("VEADIAGHGQEVLIR", 3, 12.8, 6e6, 0.5), ("ALPMHIR", 2, 13.3, 2e6, 1),
            ("LFTGHPETLEK", 2, 13.9, 8e6, 0.5), ("EDLIAYLK", 2, 14.5, 5e6, 2), ("VLVLDTDYK", 2, 15.1, 1.2e7, 1),
            ("EETLMEYLENPK", 2, 15.7, 7e6, 2), ("HGTVVLTALGGILK", 2, 16.3, 9e6, 0.5), ("LSFNPTQLEEQCHI", 2, 16.9, 5e6, 1),
            ("YLEFISDAIIHVLHSK", 3, 17.5, 7e6, 0.5)
        };

        /// <summary>
        /// Writes sampleA.raw and sampleB.raw of example/: run B elutes 0.15 min plus 2 % later and
        /// has no MS2 scans of LFTGHPETLEK, which only matching between runs can identify there.
        /// </summary>
        public static void WriteExample(string folder)
        {
            for (int run = 0; run < 2; run++)
            {
                SimPeptide[] peptides = ExamplePeptides.Select(p => new SimPeptide {Sequence = p.Sequence, Charge = p.Charge,
                    ApexRt = run == 0 ? p.Rt : p.Rt + 0.15 + 0.02 * (p.Rt - 10), Intensity = run == 0 ? p.Intensity : p.Intensity * p.Ratio,
                    Oxidized = p.Sequence == "ALPMHIR", NoMs2 = run == 1 && p.Sequence == "LFTGHPETLEK"}).ToArray();
                WriteThermo(Path.Combine(folder, run == 0 ? "sampleA.raw" : "sampleB.raw"), Simulate(peptides, 9.5, 18.5, 0.05, run + 1));
            }
        }

        private static string F(double x)
        {
            return x.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Centroided FTMS scans, HCD at 28 for MS2, isolation width 2.
        /// </summary>
        public static void WriteThermo(string path, IEnumerable<SimScan> scans)
        {
            var sb = new StringBuilder("ThermoStandInRaw 1\n");
            sb.Append("Info\tInstrument name\tOrbitrap\n");
            foreach (SimScan s in scans)
            {
                sb.Append("Scan\t" + s.Number + "\n");
                sb.Append(s.Level == 1
                    ? "Filter\tFTMS + c NSI Full ms [300.00-1600.00]\n"
                    : "Filter\tFTMS + c NSI d Full ms2 " + s.PrecursorMz.ToString("0.0000", CultureInfo.InvariantCulture) +
                      "@hcd28.00 [100.00-2000.00]\n");
                sb.Append("RT\t" + F(s.Rt) + "\n");
                sb.Append("Trailer\tIon Injection Time (ms):\t20.5\n");
                sb.Append("Trailer\tFT Resolution:\t" + (s.Level == 1 ? "60000" : "15000") + "\n");
                if (s.Level == 2)
                {
                    sb.Append("Trailer\tMonoisotopic M/Z:\t" + F(s.PrecursorMz) + "\n");
                    sb.Append("Trailer\tCharge State:\t" + s.Charge + "\n");
                    sb.Append("Trailer\tMS2 Isolation Width:\t2.0\n");
                }
                sb.Append("Peaks\t" + s.Mz.Length + "\n");
                for (int i = 0; i < s.Mz.Length; i++) sb.Append(F(s.Mz[i]) + "\t" + F(s.Intensity[i]) + "\n");
            }
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// Line (centroid) spectra only, retention times in seconds, positive polarity; MS2 scans
        /// have a Steps row and the isolation, energy and summation variables.
        /// </summary>
        public static void WriteBruker(string folder, IList<SimScan> scans)
        {
            Directory.CreateDirectory(folder);
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "analysis.baf"))))
            {
                writer.Write(Encoding.ASCII.GetBytes("BAFSTUB1"));
                ulong id = 1;
                foreach (SimScan s in scans)
                {
                    foreach (double[] array in new[] {s.Mz, s.Intensity})
                    {
                        writer.Write(id++);
                        writer.Write((ulong) array.Length);
                        foreach (double x in array) writer.Write(x);
                    }
                }
            }
            using (var connection = new SQLiteConnection {ConnectionString = "Data Source=" + Path.Combine(folder, "analysis.sqlite")})
            {
                connection.Open();
                Execute(connection,
                    "CREATE TABLE AcquisitionKeys (Id INTEGER, Polarity INTEGER, ScanMode INTEGER, AcquisitionMode INTEGER, MsLevel INTEGER);" +
                    "INSERT INTO AcquisitionKeys VALUES (1, 0, 0, 0, 0), (2, 0, 2, 0, 1);" +
                    "CREATE TABLE Spectra (Id INTEGER, Rt REAL, AcquisitionKey INTEGER, ProfileMzId INTEGER, ProfileIntensityId INTEGER, " +
                    "LineMzId INTEGER, LineIntensityId INTEGER, SumIntensity REAL, MaxIntensity REAL);" +
                    "CREATE TABLE Steps (TargetSpectrum INTEGER, Mass REAL);" +
                    "CREATE TABLE Variables (Spectrum INTEGER, Variable INTEGER, Value REAL);");
                for (int i = 0; i < scans.Count; i++)
                {
                    SimScan s = scans[i];
                    Execute(connection, "INSERT INTO Spectra VALUES (@0, @1, @2, NULL, NULL, @3, @4, @5, @6);",
                        s.Number, s.Rt * 60, s.Level, 2 * i + 1, 2 * i + 2, s.Intensity.Sum(), s.Intensity.Max());
                    if (s.Level == 2)
                    {
                        Execute(connection,
                            "INSERT INTO Steps VALUES (@0, @1);INSERT INTO Variables VALUES (@0, 2, 4), (@0, 5, 28), (@0, 7, @1), (@0, 8, 2);",
                            s.Number, s.PrecursorMz);
                    }
                }
            }
        }

        /// <summary>Runs the statements with the values bound to the parameters @0, @1, ...</summary>
        private static void Execute(SQLiteConnection connection, string sql, params object[] values)
        {
            using (var command = new SQLiteCommand(connection) {CommandText = sql})
            {
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }
    }
}
