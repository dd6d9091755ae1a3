/*
 * Tests general utilities: ordering, ranking and binary searches on arrays, chunking and
 * triangular pair indexing, string joining and splitting, connected components of a neighbour
 * list, a size-bounded cache, and export of a control's drawing to PDF. Each test uses small
 * literal inputs whose expected results can be worked by hand. The PDF test draws a real Windows
 * Forms label and decodes the first pixel of the embedded image.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using BaseLib.Data;
using BaseLib.Util;
using Utils.Util;
using Xunit;

namespace BaseLib.Tests
{
    public class UtilTests
    {
        [Fact]
        public void OrderIsAscendingAndKeepsTiesInPlace()
        {
            double[] x = { 3, 1, 2, 1, double.NegativeInfinity };
            // The result lists the indices that sort the values: -∞ at 4, the two 1s at 1 and 3 in
            // original order, then 2 at index 2 and 3 at index 0.
            Assert.Equal(new[] { 4, 1, 3, 2, 0 }, x.Order());
            // Tied values share the mean of their 1-based ranks: the two 1s take ranks 1 and 2, so
            // each gets 1.5.
            Assert.Equal(new[] { 1.5, 1.5, 3, 4, 5 }, ArrayUtils.Rank(new double[] { 1, 1, 2, 3, 4 }));
            // The distinct values come back sorted.
            Assert.Equal(new[] { 1, 2, 5 }, ArrayUtils.UniqueValues(new[] { 5, 1, 2, 1, 5 }));
        }

        [Fact]
        public void BinarySearchesReturnMinusOneBeyondTheEnds()
        {
            double[] a = { 1, 2, 2, 4 };
            // FloorIndex is the last index whose value is at most x, or -1 below the start; among
            // the tied 2s it picks index 2.
            Assert.Equal(-1, a.FloorIndex(0.5));
            Assert.Equal(2, a.FloorIndex(2));
            Assert.Equal(3, a.FloorIndex(9));
            // CeilIndex is the first index whose value is at least x, or -1 beyond the end.
            Assert.Equal(1, a.CeilIndex(2));
            Assert.Equal(0, a.CeilIndex(-3));
            Assert.Equal(-1, a.CeilIndex(4.5));
            // 3.1 is nearer to 4 than to 2, and values below the start map to index 0.
            Assert.Equal(3, a.ClosestIndex(3.1));
            Assert.Equal(0, a.ClosestIndex(-7));
            int min = 0, max = 0;
            // min and max receive the range of indices holding the key, here 1 to 3.
            ArrayUtils.BinarySearchWithTies(new[] { 1, 3, 3, 3, 7 }, 3, ref min, ref max);
            Assert.Equal(1, min);
            Assert.Equal(3, max);
            ArrayUtils.BinarySearchWithTies(new[] { 1, 7 }, 3, ref min, ref max);
            // A key that is not present sets min to -1.
            Assert.Equal(-1, min);
        }

        [Fact]
        public void SplitGivesChunksOfTheGivenSizeAndPairsPackTriangularly()
        {
            // Five items in chunks of 2 give three parts, the last one holding the leftover item.
            string[][] parts = ArrayUtils.Split(new[] { "a", "b", "c", "d", "e" }, 2);
            Assert.Equal(3, parts.Length);
            Assert.Equal(new[] { "e" }, parts[2]);
            // The pair (i, j) with i > j maps to i(i-1)/2 + j, and swapped arguments give the same
            // index, so (2,1) and (1,2) both give 1 + 1 = 2.
            Assert.Equal(new[] { 0, 1, 2, 2 }, new[]
            {
                ArrayUtils.TriangleToLinearIndex(1, 0), ArrayUtils.TriangleToLinearIndex(2, 0),
                ArrayUtils.TriangleToLinearIndex(2, 1), ArrayUtils.TriangleToLinearIndex(1, 2)
            });
        }

        [Fact]
        public void StringConcatAndSplitRoundTrip()
        {
            string[][] groups = { new[] { "a", "b" }, new string[0], new[] { "c" } };
            string s = StringUtils.Concat(";", ",", groups);
            // The first separator splits groups and the second splits items, so the empty middle
            // group leaves two adjacent ';'.
            Assert.Equal("a,b;;c", s);
            Assert.Equal(groups, StringUtils.Split(';', ',', s));
            // The first separator splits groups and the second splits items within a group:
            // "1;2,3" gives [1,2] and [3].
            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3 } }, StringUtils.SplitToInt(',', ';', "1;2,3"));
            string[] files = { @"C:\a,b.fasta", "x\"y", "plain" };
            // Entries containing commas or quotes survive the quoted CSV round trip.
            Assert.Equal(files, StringUtils.SplitQuotedCsv(StringUtils.JoinQuotedCsv(files)));
            // Overlapping matches are all reported: "AA" occurs in "AAA" at 0 and at 1.
            Assert.Equal(new[] { 0, 1 }, StringUtils.AllIndicesOf("AAA", "AA"));
        }

        [Fact]
        public void NeighbourListGivesEachComponentOnce()
        {
            NeighbourList nl = new NeighbourList();
            // Each Add links two indices; together they form the components {0,2,5} and {3,4}.
            nl.Add(0, 2);
            nl.Add(5, 2);
            nl.Add(3, 4);
            Assert.True(nl.IsEmptyAt(1));
            // GetClusterAt returns a whole component in no fixed order, hence the sort, and
            // removes it, so index 0 is empty afterwards.
            int[] c = nl.GetClusterAt(2);
            System.Array.Sort(c);
            Assert.Equal(new[] { 0, 2, 5 }, c);
            Assert.True(nl.IsEmptyAt(0));
            Assert.Equal(2, nl.GetClusterAt(4).Length);
        }

        [Fact]
        public void CacheDropsTheOldestEntryWhenFull()
        {
            Cache<int, string> cache = new Cache<int, string> { MaxEntries = 2 };
            cache.Add(1, "a");
            cache.Add(2, "b");
            // With MaxEntries at 2, adding a third key evicts the first one added.
            cache.Add(3, "c");
            Assert.False(cache.ContainsKey(1));
            Assert.Equal("c", cache[3]);
        }

        [Fact]
        public void ExportGraphicToAPdfNameWritesAPdfPageOfTheDrawing()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            // A red 40×20 label is drawn and exported to a path ending in .pdf.
            using (Label label = new Label { Text = "y3", BackColor = Color.Red, Width = 40, Height = 20 })
            {
                ExportGraphics.ExportGraphic(label, file, false);
            }
            byte[] pdf = File.ReadAllBytes(file);
            File.Delete(file);
            string text = Encoding.ASCII.GetString(pdf);
            Assert.StartsWith("%PDF-", text);
            Assert.Contains("/Width 40 /Height 20", text);
            // The image samples (zlib: 2 header bytes, then deflate) start with the drawn background.
            int start = text.IndexOf("stream\n", text.IndexOf("/Subtype /Image")) + 9;
            byte[] pixel = new byte[3];
            new DeflateStream(new MemoryStream(pdf, start, pdf.Length - start), CompressionMode.Decompress).Read(pixel, 0, 3);
            // The first pixel is the label's red background as RGB bytes.
            Assert.Equal(new byte[] { 255, 0, 0 }, pixel);
        }
    }
}
