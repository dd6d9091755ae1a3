using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Writes a table row by row as it is filled: a tab-separated text file (a header line of
    /// column names, with verbose headers a second line of column descriptions, then one line per
    /// row) and a binary file holding each row as a serialized object[], whose start offsets
    /// GetFilePos returns in row order. The viewer seeks to such an offset and deserializes one
    /// object[].
    /// </summary>
    public class DataTableWriterSerializer : TableModelBase, IDataTable
    {
        private readonly bool append;
        private readonly bool verboseColumnHeaders;
        private readonly FileStream txtStream;
        private readonly StreamWriter txtWriter;
        private readonly FileStream serStream;
        private readonly BinaryFormatter formatter = new BinaryFormatter();
        private readonly List<long> filePos = new List<long>();
        private bool headerWritten;
        private long headerLength;

        public DataTableWriterSerializer(string txtFile, string serFile, bool verboseColumnHeaders)
            : this(txtFile, serFile, false, true, verboseColumnHeaders)
        {
        }

        /// <param name="append">Appends to the files and writes no header (the later parts of a
        /// table written per raw file).</param>
        /// <param name="serialize">Whether the binary row file is written.</param>
        public DataTableWriterSerializer(string txtFile, string serFile, bool append, bool serialize,
            bool verboseColumnHeaders) : base(Path.GetFileNameWithoutExtension(txtFile), "")
        {
            this.append = append;
            this.verboseColumnHeaders = verboseColumnHeaders;
            FileMode mode = append ? FileMode.Append : FileMode.Create;
            txtStream = new FileStream(txtFile, mode, FileAccess.Write);
            txtWriter = new StreamWriter(txtStream, new UTF8Encoding(false));
            headerLength = txtStream.Position;
            if (serialize)
            {
                serStream = new FileStream(serFile, mode, FileAccess.Write);
            }
        }

        public override int RowCount => filePos.Count;

        public void AddRow(DataRow2 row)
        {
            WriteHeader();
            object[] items = row.ItemArray;
            StringBuilder line = new StringBuilder();
            for (int i = 0; i < ColumnCount; i++)
            {
                if (i > 0)
                {
                    line.Append('\t');
                }
                line.Append(ToText(i < items.Length ? items[i] : null));
            }
            txtWriter.WriteLine(line.ToString());
            if (serStream != null)
            {
                filePos.Add(serStream.Position);
                formatter.Serialize(serStream, items);
            }
        }

        /// <summary>
        /// Offsets in the binary file of the rows written so far, in row order.
        /// </summary>
        public long[] GetFilePos()
        {
            return filePos.ToArray();
        }

        /// <summary>
        /// Drops the rows written so far; the header stays.
        /// </summary>
        public void Clear()
        {
            WriteHeader();
            txtWriter.Flush();
            txtStream.SetLength(headerLength);
            if (serStream != null && filePos.Count > 0)
            {
                serStream.SetLength(filePos[0]);
            }
            filePos.Clear();
        }

        public void Close()
        {
            WriteHeader();
            txtWriter.Close();
            serStream?.Close();
        }

        public override object GetEntry(int row, int col)
        {
            throw new NotSupportedException("The written table cannot be read.");
        }

        public override void SetEntry(int row, int col, object value)
        {
            throw new NotSupportedException("The written table cannot be read.");
        }

        private void WriteHeader()
        {
            if (headerWritten)
            {
                return;
            }
            headerWritten = true;
            if (append)
            {
                return;
            }
            string[] names = new string[ColumnCount];
            string[] descriptions = new string[ColumnCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = GetColumnName(i);
                descriptions[i] = ToText(GetColumnDescription(i));
            }
            txtWriter.WriteLine(string.Join("\t", names));
            if (verboseColumnHeaders)
            {
                txtWriter.WriteLine(string.Join("\t", descriptions));
            }
            txtWriter.Flush();
            headerLength = txtStream.Position;
        }

        /// <summary>
        /// Text of one cell: empty for null, numbers in invariant culture, arrays as their elements
        /// separated by ';'. Tabs and line breaks inside a text become spaces.
        /// </summary>
        public static string ToText(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            if (value is string s)
            {
                return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            }
            if (value is Array a)
            {
                string[] parts = new string[a.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = ToText(a.GetValue(i));
                }
                return string.Join(";", parts);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
