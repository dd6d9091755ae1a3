using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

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
    /// profiles, MS2 scans with singly charged b and y ions) and writes them in the formats of the
    /// raw-file stand-ins: the Thermo text format (stubs/ThermoMsFileReader) and a Bruker .d folder
    /// (analysis.baf array file of stubs/baf2sql plus the analysis.sqlite cache).
    /// </summary>
    public static class RawFileWriter
    {
        public const double Proton = 1.00727646688;
        public const double Water = 18.0105646863;
        public const double IsotopeSpacing = 1.0033548378;
        public const double ElutionSigma = 0.12;

        private static readonly Dictionary<char, double> residues = new Dictionary<char, double>
        {
            {'G', 57.02146}, {'A', 71.03711}, {'S', 87.03203}, {'P', 97.05276}, {'V', 99.06841},
            {'T', 101.04768}, {'L', 113.08406}, {'I', 113.08406}, {'N', 114.04293}, {'D', 115.02694},
            {'Q', 128.05858}, {'K', 128.09496}, {'E', 129.04259}, {'M', 131.04049}, {'H', 137.05891},
            {'F', 147.06841}, {'R', 156.10111}, {'Y', 163.06333}, {'W', 186.07931}
        };

        public static double Mz(string sequence, int charge)
        {
            return (sequence.Sum(c => residues[c]) + Water) / charge + Proton;
        }

        /// <summary>
        /// Singly charged b and y ions (b2.., y1..), ascending.
        /// </summary>
        public static double[] Fragments(string sequence)
        {
            var result = new List<double>();
            for (int i = 1; i < sequence.Length; i++)
            {
                if (i > 1) result.Add(sequence.Substring(0, i).Sum(c => residues[c]) + Proton);
                result.Add(sequence.Substring(i).Sum(c => residues[c]) + Water + Proton);
            }
            result.Sort();
            return result.ToArray();
        }

        /// <summary>
        /// Cycles of one MS1 scan over [300, 1600] followed by one MS2 scan for every peptide
        /// eluting at more than a third of its apex; the isotope envelope follows a Poisson
        /// distribution with mean mass/1800. Scans are numbered from 1.
        /// </summary>
        public static List<SimScan> Simulate(SimPeptide[] peptides, double rtStart, double rtEnd, double cycle, int seed)
        {
            var random = new Random(seed);
            var scans = new List<SimScan>();
            for (double rt = rtStart; rt < rtEnd; rt += cycle)
            {
                var peaks = new SortedDictionary<double, double>();
                for (int k = 0; k < 10; k++) peaks[Math.Round(300 + random.NextDouble() * 1300, 4)] = 1e4 * (1 + random.NextDouble());
                var selected = new List<SimPeptide>();
                foreach (SimPeptide p in peptides)
                {
                    double elution = Math.Exp(-(rt - p.ApexRt) * (rt - p.ApexRt) / (2 * ElutionSigma * ElutionSigma));
                    if (elution < 0.01) continue;
                    double mz = Mz(p.Sequence, p.Charge);
                    double lambda = (mz - Proton) * p.Charge / 1800;
                    double poisson = Math.Exp(-lambda);
                    for (int iso = 0; iso < 4; iso++)
                    {
                        peaks[Math.Round(mz + iso * IsotopeSpacing / p.Charge, 4)] = p.Intensity * elution * poisson;
                        poisson *= lambda / (iso + 1);
                    }
                    if (elution > 0.33) selected.Add(p);
                }
                scans.Add(new SimScan {Number = scans.Count + 1, Level = 1, Rt = Math.Round(rt, 4),
                    Mz = peaks.Keys.ToArray(), Intensity = peaks.Values.Select(x => Math.Round(x)).ToArray()});
                for (int k = 0; k < selected.Count; k++)
                {
                    SimPeptide p = selected[k];
                    double[] fragments = Fragments(p.Sequence).Select(x => Math.Round(x, 4)).ToArray();
                    scans.Add(new SimScan {Number = scans.Count + 1, Level = 2, Rt = Math.Round(rt + 0.004 * (k + 1), 4),
                        PrecursorMz = Math.Round(Mz(p.Sequence, p.Charge), 4), Charge = p.Charge, Mz = fragments,
                        Intensity = fragments.Select(x => (double) random.Next(20000, 30000)).ToArray()});
                }
            }
            return scans;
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
            var sql = new StringBuilder(
                "CREATE TABLE AcquisitionKeys (Id INTEGER, Polarity INTEGER, ScanMode INTEGER, AcquisitionMode INTEGER, MsLevel INTEGER);" +
                "INSERT INTO AcquisitionKeys VALUES (1, 0, 0, 0, 0), (2, 0, 2, 0, 1);" +
                "CREATE TABLE Spectra (Id INTEGER, Rt REAL, AcquisitionKey INTEGER, ProfileMzId INTEGER, ProfileIntensityId INTEGER, " +
                "LineMzId INTEGER, LineIntensityId INTEGER, SumIntensity REAL, MaxIntensity REAL);" +
                "CREATE TABLE Steps (TargetSpectrum INTEGER, Mass REAL);" +
                "CREATE TABLE Variables (Spectrum INTEGER, Variable INTEGER, Value REAL);");
            for (int i = 0; i < scans.Count; i++)
            {
                SimScan s = scans[i];
                sql.AppendFormat(CultureInfo.InvariantCulture, "INSERT INTO Spectra VALUES ({0}, {1}, {2}, NULL, NULL, {3}, {4}, {5}, {6});",
                    s.Number, s.Rt * 60, s.Level, 2 * i + 1, 2 * i + 2, s.Intensity.Sum(), s.Intensity.Max());
                if (s.Level == 2)
                {
                    sql.AppendFormat(CultureInfo.InvariantCulture,
                        "INSERT INTO Steps VALUES ({0}, {1});INSERT INTO Variables VALUES ({0}, 2, 4), ({0}, 5, 28), ({0}, 7, {1}), ({0}, 8, 2);",
                        s.Number, s.PrecursorMz);
                }
            }
            using (var connection = new SQLiteConnection {ConnectionString = "Data Source=" + Path.Combine(folder, "analysis.sqlite")})
            {
                connection.Open();
                using (var command = new SQLiteCommand(connection) {CommandText = sql.ToString()})
                {
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
