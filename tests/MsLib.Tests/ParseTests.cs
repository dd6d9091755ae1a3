/*
 * Tests the Unimod and mzML readers against small files that the tests write themselves. The
 * Unimod tests parse a three-entry XML fixture, then check titles, net mass deltas and
 * specificities, and check that an entry with an unrecognized atom is dropped while the others are
 * kept. The mzML test builds an indexed file by hand: it compresses peak arrays the way the file
 * declares them, computes byte offsets for the index, then reads back scan headers and peaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using BaseLib.Mol;
using MsLib.Parse;
using MsLib.Util;
using Xunit;

namespace MsLib.Tests
{
    public class ParseTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ParseTests" + Guid.NewGuid().ToString("N"));

        public ParseTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Three entries: Acetyl has two specificities in separate groups, Oxidation has two
        /// neutral losses (one self-closing with no elements), and Amidated has a negative element
        /// count.
        /// </summary>
        private const string unimod = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no"" ?>
<umod:unimod xmlns:umod=""http://www.unimod.org/xmlns/schema/unimod_2"" majorVersion=""2"" minorVersion=""0"">
  <umod:modifications>
    <umod:mod title=""Acetyl"" full_name=""Acetylation"" record_id=""1"">
      <umod:specificity hidden=""1"" site=""K"" position=""Anywhere"" classification=""Multiple"" spec_group=""2"">
        <umod:misc_notes>PT and artefact</umod:misc_notes>
      </umod:specificity>
      <umod:specificity hidden=""0"" site=""N-term"" position=""Protein N-term"" classification=""Post-translational"" spec_group=""5""/>
      <umod:delta mono_mass=""42.010565"" avge_mass=""42.0367"" composition=""H(2) C(2) O"">
        <umod:element symbol=""H"" number=""2""/>
        <umod:element symbol=""C"" number=""2""/>
        <umod:element symbol=""O"" number=""1""/>
      </umod:delta>
    </umod:mod>
    <umod:mod title=""Oxidation"" full_name=""Oxidation or Hydroxylation"" record_id=""35"">
      <umod:specificity hidden=""0"" site=""M"" position=""Anywhere"" classification=""Post-translational"" spec_group=""1"">
        <umod:NeutralLoss mono_mass=""0"" avge_mass=""0"" flag=""false"" composition=""0""/>
        <umod:NeutralLoss mono_mass=""63.998285"" avge_mass=""64.1069"" flag=""false"" composition=""H(4) C O S"">
          <umod:element symbol=""H"" number=""4""/>
          <umod:element symbol=""C"" number=""1""/>
          <umod:element symbol=""O"" number=""1""/>
          <umod:element symbol=""S"" number=""1""/>
        </umod:NeutralLoss>
      </umod:specificity>
      <umod:delta mono_mass=""15.994915"" avge_mass=""15.9994"" composition=""O"">
        <umod:element symbol=""O"" number=""1""/>
      </umod:delta>
    </umod:mod>
    <umod:mod title=""Amidated"" full_name=""Amidation"" record_id=""2"">
      <umod:specificity hidden=""0"" site=""C-term"" position=""Protein C-term"" classification=""Post-translational"" spec_group=""1""/>
      <umod:delta mono_mass=""-0.984016"" avge_mass=""-0.9848"" composition=""H N O(-1)"">
        <umod:element symbol=""H"" number=""1""/>
        <umod:element symbol=""N"" number=""1""/>
        <umod:element symbol=""O"" number=""-1""/>
      </umod:delta>
    </umod:mod>
  </umod:modifications>
</umod:unimod>
";

        /// <summary>
        /// The formulas are private fields with no getter, so reflection reads them. The net delta
        /// is the plus mass minus the minus mass.
        /// </summary>
        private static double Delta(UnimodEntry e)
        {
            Func<string, double> mass = name => ((Molecule) typeof(UnimodEntry).GetField(name,
                BindingFlags.NonPublic | BindingFlags.Instance).GetValue(e)).MonoIsotopicMass;
            return mass("deltaPlus") - mass("deltaMinus");
        }

        [Fact]
        public void UnimodParserReadsTitlesDeltasAndSpecificities()
        {
            string file = Path.Combine(folder, "unimod.xml");
            File.WriteAllText(file, unimod);
            List<UnimodEntry> entries = new List<UnimodEntry>();
            new UnimodParser(file, entries.Add);
            Assert.Equal(new[] {"Acetyl", "Oxidation", "Amidated"}, entries.ConvertAll(e => e.Title));
            Assert.Equal(42.010565, Delta(entries[0]), 4);
            Assert.Equal(15.994915, Delta(entries[1]), 4);
            // Amidated puts H and N in plus and O in minus: 1.007825 + 14.003074 − 15.994915 =
            // −0.984016.
            Assert.Equal(-0.984016, Delta(entries[2]), 4);
            // Specificities are keyed by spec_group, so Acetyl's K site sits under 2 and its
            // N-term site under 5, each list holding one item.
            UnimodSpecificity k = entries[0].Specificities[2][0];
            UnimodSpecificity nterm = entries[0].Specificities[5][0];
            Assert.True(k.Hidden);
            Assert.Equal("K", k.Site);
            Assert.Equal(ModificationPosition.Anywhere, k.Position);
            // An N-term site is read as a null Site; the terminus is carried by Position instead.
            Assert.Null(nterm.Site);
            Assert.Equal(ModificationPosition.ProteinNterm, nterm.Position);
            Assert.Equal("M", entries[1].Specificities[1][0].Site);
            Assert.Equal(ModificationPosition.ProteinCterm, entries[2].Specificities[1][0].Position);
        }

        [Fact]
        public void UnimodParserSkipsAnEntryWithAnUnknownAtomAndReadsTheRest()
        {
            string file = Path.Combine(folder, "unimod.xml");
            // Only Acetyl has an H element with number 2, so only that entry gains the unknown
            // symbol and is expected to drop out.
            File.WriteAllText(file, unimod.Replace("<umod:element symbol=\"H\" number=\"2\"/>", "<umod:element symbol=\"Hex\" number=\"1\"/>"));
            List<UnimodEntry> entries = new List<UnimodEntry>();
            new UnimodParser(file, entries.Add);
            Assert.Equal(new[] {"Oxidation", "Amidated"}, entries.ConvertAll(e => e.Title));
        }

        /// <summary>
        /// Builds a zlib stream by hand: a two-byte header, raw deflate data, and an Adler-32
        /// checksum of the uncompressed bytes.
        /// </summary>
        private static string Zlib(double[] values)
        {
            byte[] raw = new byte[values.Length * 8];
            // BlockCopy copies the doubles' bytes in the platform's byte order, 8 bytes per value.
            Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            // leaveOpen is true because disposing the deflate stream flushes its last block; the
            // memory stream must stay open so the checksum can be written after that.
            using (DeflateStream d = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                d.Write(raw, 0, raw.Length);
            }
            // Adler-32: a sums the bytes starting from 1, b sums the running a values, both modulo
            // 65521, and b goes into the upper 16 bits.
            uint a = 1, b = 0;
            foreach (byte x in raw)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = b << 16 | a;
            // The checksum is written most significant byte first.
            ms.Write(new[] {(byte) (adler >> 24), (byte) (adler >> 16), (byte) (adler >> 8), (byte) adler}, 0, 4);
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// The spectrum index is scan − 1, and the id carries the scan number, so scan 1 has index
        /// 0. Both arrays are declared 64-bit float with zlib compression, to match Zlib.
        /// </summary>
        private static string Spectrum(int scan, string cvParams, double[] mzs, double[] intensities)
        {
            string id = "controllerType=0 controllerNumber=1 scan=" + scan;
            StringBuilder sb = new StringBuilder();
            sb.Append("      <spectrum index=\"" + (scan - 1) + "\" id=\"" + id + "\" defaultArrayLength=\"" + mzs.Length + "\">\n");
            sb.Append(cvParams);
            sb.Append("        <binaryDataArrayList count=\"2\">\n");
            foreach (Tuple<string, double[]> t in new[] {Tuple.Create("MS:1000514", mzs), Tuple.Create("MS:1000515", intensities)})
            {
                sb.Append("          <binaryDataArray>\n            <cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/>\n");
                sb.Append("            <cvParam cvRef=\"MS\" accession=\"MS:1000574\" name=\"zlib compression\" value=\"\"/>\n");
                sb.Append("            <cvParam cvRef=\"MS\" accession=\"" + t.Item1 + "\" value=\"\"/>\n");
                sb.Append("            <binary>" + Zlib(t.Item2) + "</binary>\n          </binaryDataArray>\n");
            }
            sb.Append("        </binaryDataArrayList>\n      </spectrum>\n");
            return sb.ToString();
        }

        [Fact]
        public void MzMlReadsIndexedSpectraWithZlibArrays()
        {
            double[] mz1 = new double[150], int1 = new double[150];
            for (int i = 0; i < 150; i++)
            {
                // The quadratic term makes the spacing grow slightly. For example i = 2 gives 300
                // + 2.5 + 0.0004 = 302.5004, so the values are strictly increasing and not evenly
                // spaced.
                mz1[i] = 300 + i * 1.25 + i * i * 1e-4;
                int1[i] = 1000 + 7 * i;
            }
            const string cv = "          <cvParam cvRef=\"MS\" accession=\"";
            string ms1 = cv + "MS:1000579\" name=\"MS1 spectrum\" value=\"\"/>\n" + cv + "MS:1000511\" name=\"ms level\" value=\"1\"/>\n" +
                "          <scanList count=\"1\">\n            <scan>\n  " + cv + "MS:1000016\" name=\"scan start time\" value=\"1.5\" unitAccession=\"UO:0000031\"/>\n" +
                "            </scan>\n          </scanList>\n";
            // The MS2 spectrum gives precursor m/z, charge and a collision-induced dissociation
            // activation, which the header asserts below read back.
            string ms2 = cv + "MS:1000580\" name=\"MSn spectrum\" value=\"\"/>\n" + cv + "MS:1000511\" name=\"ms level\" value=\"2\"/>\n" +
                "          <scanList count=\"1\">\n            <scan>\n  " + cv + "MS:1000016\" name=\"scan start time\" value=\"1.52\"/>\n" +
                "            </scan>\n          </scanList>\n          <precursorList count=\"1\">\n            <precursor>\n" +
                "              <selectedIonList count=\"1\">\n                <selectedIon>\n" +
                "      " + cv + "MS:1000744\" name=\"selected ion m/z\" value=\"445.12\"/>\n" +
                "      " + cv + "MS:1000041\" name=\"charge state\" value=\"2\"/>\n                </selectedIon>\n              </selectedIonList>\n" +
                "              <activation>\n    " + cv + "MS:1000133\" name=\"collision-induced dissociation\" value=\"\"/>\n              </activation>\n" +
                "            </precursor>\n          </precursorList>\n";
            string text = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<indexedmzML xmlns=\"http://psi.hupo.org/ms/mzml\">\n" +
                "  <mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\">\n    <run id=\"test\">\n      <spectrumList count=\"2\">\n" +
                Spectrum(1, ms1, mz1, int1) + Spectrum(2, ms2, new[] {500.3, 200.1, 350.2}, new double[] {10, 30, 20}) +
                "      </spectrumList>\n    </run>\n  </mzML>\n";
            // Offsets count characters, and the file is written as ASCII, so they equal byte
            // offsets.
            int indexOffset = text.Length;
            text += "  <indexList count=\"2\">\n    <index name=\"spectrum\">\n";
            for (int scan = 1; scan <= 2; scan++)
            {
                // IndexOf finds the spectrum element itself, because that text appears in the
                // spectrum list before any index entry.
                text += "      <offset idRef=\"controllerType=0 controllerNumber=1 scan=" + scan + "\">" +
                    text.IndexOf("<spectrum index=\"" + (scan - 1) + "\"") + "</offset>\n";
            }
            text += "    </index>\n    <index name=\"chromatogram\">\n      <offset idRef=\"TIC\">0</offset>\n    </index>\n  </indexList>\n" +
                "  <indexListOffset>" + indexOffset + "</indexListOffset>\n  <fileChecksum>0</fileChecksum>\n</indexedmzML>\n";
            string file = Path.Combine(folder, "test.mzML");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes(text));

            MzMl mzMl = new MzMl(file);
            Assert.Equal(2, mzMl.GetNumSpectra());
            MzMl.ScanHeader h1 = mzMl.GetScanHeader(1);
            MzMl.ScanHeader h2 = mzMl.GetScanHeader(2);
            Assert.Equal(1, h1.MsLevel);
            Assert.Equal(1.5f, h1.RetentionTime);
            Assert.Equal(ScanType.FullScan, h1.ScanType);
            Assert.Equal(2, h2.MsLevel);
            Assert.Equal(ScanType.Ms2, h2.ScanType);
            Assert.Equal(445.12, h2.PrecursorMz);
            Assert.Equal(2, h2.PrecursorCharge);
            Assert.Equal(Fragment.FragmentationTypeEnum.cid, h2.FragmentationType);
            double[,] peaks = mzMl.GetMassListFromScanNum(1);
            // Peaks come back as a 2 × n array with m/z in row 0 and intensity in row 1. Exact
            // equality is expected, since the raw doubles go through compression without change.
            Assert.Equal(150, peaks.GetLength(1));
            for (int i = 0; i < 150; i++)
            {
                Assert.Equal(mz1[i], peaks[0, i]);
                Assert.Equal(int1[i], peaks[1, i]);
            }
            Search.Spectrum s = mzMl.GetSpectrumFromScanNum(2);
            // The MS2 peaks were written unsorted. They come back sorted by mass, and each
            // intensity stays with its own peak: 200.1 keeps 30 and 500.3 keeps 10.
            Assert.Equal(new[] {200.1, 350.2, 500.3}, s.masses);
            Assert.Equal(new float[] {30, 20, 10}, s.intensities);
        }
    }
}
