/*
 * Tests the table layer: sorting a view over an in-memory table, choosing axis tick positions, and
 * a writer that emits a tab-separated text file alongside a file of serialized rows. CreateTable
 * builds a one-column double table from the given values. ViewOrder reads back which model row
 * sits at each view position. The writer test also reopens the same files and checks that new rows
 * continue after the old ones.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using BaseLib.Forms.Axis;
using BaseLib.Forms.Table;
using Xunit;

namespace BaseLib.Tests
{
    public class TableTests
    {
        private static DataTable2 CreateTable(params object[] values)
        {
            DataTable2 table = new DataTable2("t");
            table.AddColumn("Value", 80, ColumnType.Double);
            foreach (object v in values)
            {
                // Every value, including null and NaN, becomes its own row in argument order.
                DataRow2 row = table.NewRow();
                row["Value"] = v;
                table.AddRow(row);
            }
            return table;
        }

        private static int[] ViewOrder(TableViewState state)
        {
            int[] order = new int[state.RowCount];
            for (int i = 0; i < order.Length; i++)
            {
                order[i] = state.GetModelRow(i);
            }
            return order;
        }

        [Fact]
        public void SortIsNumericStableAndKeepsEmptyEntriesLast()
        {
            // The model rows are 0 = 10, 1 = null, 2 = 2, 3 = NaN, 4 = 10 and 5 = -1.
            TableViewState state = new TableViewState { Model = CreateTable(10.0, null, 2.0, double.NaN, 10.0, -1.0) };
            state.Sort(0);
            // Ascending order is -1, 2, then the tied 10s in model order 0, 4, then null and NaN
            // last.
            Assert.Equal(new[] { 5, 2, 0, 4, 1, 3 }, ViewOrder(state));
            // Sorting the same column again switches to descending; the ties stay 0 before 4 and
            // the empty entries stay at the end.
            state.Sort(0);
            Assert.True(state.Descending);
            Assert.Equal(new[] { 0, 4, 2, 5, 1, 3 }, ViewOrder(state));
            // "abc" sorts before "ABD" despite the case difference, and an int compares by value
            // with a double.
            Assert.True(TableViewState.CompareValues("abc", "ABD") < 0);
            Assert.True(TableViewState.CompareValues(9, 10.5) < 0);
        }

        [Fact]
        public void TicksLieOnNiceNumbers()
        {
            // Major tics are in [0] and minor tics in [1]. For 0–100 over 400 pixels the majors
            // step by 20, and the 15 minors are the 21 multiples of 5 minus the 6 majors.
            double[][] tics = NumericAxisView.GetTics(0, 100, 400, false);
            Assert.Equal(new double[] { 0, 20, 40, 60, 80, 100 }, tics[0]);
            Assert.Equal(15, tics[1].Length);
            Assert.Equal(5, tics[1][0]);
            // Majors step by 0.1 from 0.1, and 0.35 is not reached.
            tics = NumericAxisView.GetTics(0.1, 0.35, 240, false);
            Assert.Equal(new[] { 0.1, 0.2, 0.3 }, tics[0]);
            Assert.Contains(0.14, tics[1]);
            // A NaN range gives no major tics.
            Assert.Empty(NumericAxisView.GetTics(double.NaN, 1, 100, false)[0]);
            // With the log flag, the majors are the powers of ten inside [1, 500].
            Assert.Equal(new double[] { 1, 10, 100 }, NumericAxisView.GetTics(1, 500, 300, true)[0]);
        }

        [Fact]
        public void WrittenTableReadsBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string txt = Path.Combine(dir, "t.txt");
            string ser = Path.Combine(dir, "t.ser");
            DataTableWriterSerializer table = new DataTableWriterSerializer(txt, ser, true);
            table.AddColumn("Name", 80, ColumnType.String, "The name");
            table.AddColumn("Mass", 80, ColumnType.Double, "The mass");
            table.AddColumn("Ids", 80, ColumnType.String, "Ids");
            DataRow2 row = table.NewRow();
            row["Name"] = "dropped";
            table.AddRow(row);
            // Clear discards the rows added so far, so "dropped" reaches neither file.
            table.Clear();
            row = table.NewRow();
            // A tab in a value becomes a space in the text file but is kept in the serialized row,
            // and an int array is written joined by ';'.
            row["Name"] = "A\tB";
            row["Mass"] = 1234.5;
            row["Ids"] = new[] { 1, 2 };
            table.AddRow(row);
            row = table.NewRow();
            row["Mass"] = double.NaN;
            table.AddRow(row);
            // GetFilePos gives one offset into the serialized file per written row.
            long[] pos = table.GetFilePos();
            table.Close();
            Assert.Equal(new[] { "Name\tMass\tIds", "The name\tThe mass\tIds", "A B\t1234.5\t1;2", "\tNaN\t" },
                File.ReadAllLines(txt));
            Assert.Equal(2, pos.Length);
            BinaryFormatter f = new BinaryFormatter();
            using (FileStream s = File.OpenRead(ser))
            {
                // The offsets allow rows to be read in any order. Each row is an object[] in
                // column order, with null for unset columns.
                s.Seek(pos[1], SeekOrigin.Begin);
                object[] r1 = (object[])f.Deserialize(s);
                Assert.Null(r1[0]);
                Assert.True(double.IsNaN((double)r1[1]));
                s.Seek(pos[0], SeekOrigin.Begin);
                object[] r0 = (object[])f.Deserialize(s);
                Assert.Equal("A\tB", r0[0]);
                Assert.Equal(new[] { 1, 2 }, (int[])r0[2]);
            }
            long serLength = new FileInfo(ser).Length;
            DataTableWriterSerializer part = new DataTableWriterSerializer(txt, ser, true, true, true);
            part.AddColumn("Name", 80, ColumnType.String);
            row = part.NewRow();
            row["Name"] = "C";
            part.AddRow(row);
            Assert.Equal(serLength, part.GetFilePos()[0]);
            part.Close();
            Assert.Equal("C", File.ReadAllLines(txt)[4]);
            Directory.Delete(dir, true);
        }
    }
}
