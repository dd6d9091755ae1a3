/*
 * Checks viewer helpers: small-molecule ion m/z tables, MS/MS scan selection, label exclusion
 * maps, binning of scans onto a time/m/z grid, map drawing without calibration, and expert
 * annotation of MS/MS spectra. Expert annotation reaches the viewer's non-public WorkingMemory
 * type through reflection, calling Clear and then Run before reading Results. YMz supplies
 * theoretical y-ion m/z values of unmodified sequences, which are fed in as the observed peaks.
 * Only the map test touches disk: it copies an example raw file into a fresh temporary folder and
 * deletes that folder at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BaseLib.Mol;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using ObdaLio.Data;
using ObdaLio.Forms;
using ObdaLio.Masses;
using ObdaLio.Viewer.Forms;
using Xunit;

namespace ObdaLio.Tests
{
    public class ViewerTests
    {
        [Fact]
        public void SmallMoleculeTablesAreSortedAndHoldTheIonMz()
        {
            double[] pos1 = SmallMolecules.GetData(1, true, out SmallMolecule[] mols1);
            // Comparing the array with its ascending ordering element by element proves the m/z
            // table is sorted.
            Assert.Equal(pos1.OrderBy(x => x), pos1);
            // The molecule array runs parallel to the m/z array, so the index found by name also
            // picks that molecule's m/z.
            int g = Array.FindIndex(mols1, m => m.Name == "Glucose");
            // The positive singly charged ion is the neutral mass plus one proton, hence the
            // composition H13C6O6+ on the next line.
            Assert.Equal(181.07066, pos1[g], 4);
            Assert.Equal("Glucose H13C6O6+", mols1[g].GetComposition(1, true));
            double[] neg1 = SmallMolecules.GetData(1, false, out SmallMolecule[] negMols);
            // The negative table holds the deprotonated ion, two proton masses below the positive
            // value asserted for glucose above.
            Assert.Equal(179.05611, neg1[Array.FindIndex(negMols, m => m.Name == "Glucose")], 4);
            // Only molecules declared with charge 2 appear in the charge-2 table, at (M + 2H)/2.
            double[] pos2 = SmallMolecules.GetData(2, true, out SmallMolecule[] mols2);
            Assert.DoesNotContain(mols2, m => m.Name == "Glucose");
            Assert.Equal(154.54920, pos2[Array.FindIndex(mols2, m => m.Name == "Glutathione")], 4);
            // This overload merges both charge states and returns a parallel charge array, so its
            // length is the sum of the two single-charge tables.
            Assert.Equal(pos1.Length + pos2.Length, SmallMolecules.GetData(true, out _, out byte[] charges).Length);
            Assert.Equal(pos2.Length, charges.Count(c => c == 2));
        }

        [Fact]
        public void Ms2SelectionReplacesAddsAndToggles()
        {
            var sel = new Ms2Selection();
            Func<int[], List<Tuple<int, byte>>> pairs = a => a.Select(i => Tuple.Create(i, (byte)0)).ToList();
            // Trace: {5, 2} replaces the empty selection (returns true), and the selection comes
            // back sorted as {2, 5}.
            Assert.True(sel.Select(pairs(new[] {5, 2}), false, false, null));
            Assert.Equal(new[] {2, 5}, sel.GetSelection().Select(p => p.Item1));
            // Adding 2, which is already selected, changes nothing, so Select returns false.
            Assert.False(sel.Select(pairs(new[] {2}), true, false, null));
            // Toggling {2, 7} removes 2 and adds 7, which leaves {5, 7}.
            Assert.True(sel.Select(pairs(new[] {2, 7}), false, true, null));
            Assert.Equal(new[] {5, 7}, sel.GetSelection().Select(p => p.Item1));
            Assert.True(sel.Select(pairs(new[] {1}), false, false, null));
            Assert.Equal(new[] {1}, sel.GetSelection().Select(p => p.Item1));
            sel.ClearSelection();
            Assert.False(sel.Any());
        }

        [Fact]
        public void LabelsOnTheSameSiteExcludeEachOther()
        {
            Func<string, ModificationPosition, char, LabelModification> label = (name, pos, aa) =>
                new LabelModification(new Modification {Name = name, Position = pos, Sites = new[] {new ModificationSite {Aa = aa}}});
            var labels = new[]
            {
                label("Lys4", ModificationPosition.Anywhere, 'K'), label("Arg10", ModificationPosition.Anywhere, 'R'),
                label("Lys8", ModificationPosition.Anywhere, 'K'), label("DimethNter4", ModificationPosition.AnyNterm, '-'),
                label("DimethNter8", ModificationPosition.AnyNterm, '-')
            };
            // Lys4 (index 0) and Lys8 (index 2) share site K, and the two N-terminal dimethyl
            // labels (3 and 4) share the N-terminus. Arg10 shares no site, so it has no entry.
            Dictionary<int, int[]> map = BigMultipletControl.CreateDeselectionMap(labels);
            Assert.Equal(new[] {2}, map[0]);
            Assert.Equal(new[] {0}, map[2]);
            Assert.Equal(new[] {4}, map[3]);
            Assert.False(map.ContainsKey(1));
        }

        [Fact]
        public void ScanPeaksFillTheCellsOfTheirTimeSpanAndMz()
        {
            // Rows of 0.5 min from 10, columns of 1 m/z from 400.
            var grid = new float[4, 3];
            // The scan spans rows 0 to 2 (10.0 to 11.5 min). Peaks at 399.5 and 403.1 fall outside
            // the columns. 400.2 (5) and 400.7 (7) share column 0, and the cell keeps 7, not the
            // sum 12.
            MsUtil.AddScan(grid, 10.2, 11.1, new[] {399.5, 400.2, 400.7, 402.9, 403.1}, new[] {9f, 5f, 7f, 3f, 8f}, 10, 0.5, 400, 1);
            // A scan of zero width (first or last scan of a run) still reaches its own row.
            MsUtil.AddScan(grid, 11.7, 11.7, new[] {401.5}, new[] {2f}, 10, 0.5, 400, 1);
            // Row 3 (11.5 to 12 min) holds only the zero-width scan's peak, in column 1 (401 to
            // 402).
            Assert.Equal(new[,] {{7f, 0, 3}, {7f, 0, 3}, {7f, 0, 3}, {0, 2f, 0}}, grid);
        }

        /// <summary>
        /// A raw file before feature detection has no calibration: the map with recalibrated masses
        /// and times is drawn uncalibrated (as the GridValues child computes it).
        /// </summary>
        [Fact]
        public void MapOfARunWithoutCalibrationIsDrawnUncalibrated()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(WorkflowRun.Example, "sampleA.raw"), Path.Combine(folder, "sampleA.raw"));
            Run run = new Run(Path.Combine(folder, "sampleA.raw"));
            RunLayer layer = run.GetPosLayer();
            Func<bool, float[,]> grid = recal => MsUtil.GetValuesOnGrid(layer.RawFileLayer, layer.PeakListLayer, 9, 0.1, 100,
                300, 5, 260, 0, VisibleData.Ms, recal, recal, true);
            // The two recalibration flags change nothing when the run has no calibration, so both
            // grids must be identical.
            Assert.Equal(grid(false), grid(true));
            run.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Expert annotation of the viewer's MS/MS panel (the internal WorkingMemory it runs).
        /// </summary>
        private static string[] ExpertAnnotation(string sequence, FragmentationTypeEnum fragmentation, params double[] observed)
        {
            // WorkingMemory is not public, so it is found by name in the assembly of the public
            // Ms2SpectrumPanel type.
            Type type = typeof(ObdaLio.Viewer.Msms.Ms2SpectrumPanel).Assembly.GetType("ObdaLio.Viewer.Msms.WorkingMemory");
            object memory = Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] {new PeptideHit(sequence, 2), observed, MsmsMassAnalyzerEnum.Ftms, fragmentation, sequence, new Tolerance(20, Unit.Ppm)}, null);
            // Clear runs before Run; the test depends on this order.
            type.GetMethod("Clear", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(memory, null);
            type.GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(memory, null);
            // Results is a set, so callers test only membership and never order.
            var results = (HashSet<PeakAnnotation>) type.GetProperty("Results", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(memory);
            return results.Select(a => a.ToString()).ToArray();
        }

        private static double YMz(string sequence, int index)
        {
            IonType.GetSeries(IonType.Y, sequence, new PeptideModificationState(sequence.Length), new PeptideModificationState(sequence.Length), false, out PeakAnnotation[] ys);
            return ys[index].Mz;
        }

        [Fact]
        public void ExpertAnnotationOfACidSpectrumFindsItsYIons()
        {
            Assert.Contains("y3", ExpertAnnotation("GLDEK", FragmentationTypeEnum.cid, YMz("GLDEK", 3)));
        }

        [Fact]
        public void ExpertAnnotationTakesARepeatedLossFromAResidueOnlyAsOftenAsItOccurs()
        {
            // Peaks are placed at y and at one and two CO2 masses below it.
            double co2 = Molecule.massC + 2 * Molecule.massO;
            double y = YMz("GDDDK", 4);
            // The y4 fragment of GDDDK holds three D residues, so a double CO2 loss is annotated.
            Assert.Contains("y4-2CO2", ExpertAnnotation("GDDDK", FragmentationTypeEnum.hcd, y, y - co2, y - 2 * co2));
            y = YMz("GADEK", 4);
            // The y4 fragment of GADEK holds one D, so the double loss must not be annotated even
            // though its peak is present.
            Assert.DoesNotContain("y4-2CO2", ExpertAnnotation("GADEK", FragmentationTypeEnum.hcd, y, y - co2, y - 2 * co2));
        }
    }
}
