/*
 * Reads whole columns from a text file with one header line, split on tabs by default. The column
 * getters all go through GetColumns, which finds the columns' positions in the header. It then
 * reads the file a second time and collects the named cells of every data line. The typed getters
 * convert the strings afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BaseLib.Util;

namespace BaseLib.Parse
{
    /// <summary>
    /// Reads columns of a separated text file whose first line holds the column names (files
    /// ending in .gz are decompressed). Cells missing at the end of short lines read as "".
    /// </summary>
    public static class TabSep
    {
        public static string[] GetColumnNames(string file)
        {
            return GetColumnNames(file, '\t');
        }

        public static string[] GetColumnNames(string file, char separator)
        {
            using (StreamReader reader = FileUtils.GetReader(file))
            {
                string line = reader.ReadLine();
                // An empty file gives no column names instead of failing.
                return line == null ? new string[0] : line.Split(separator);
            }
        }

        public static bool HasColumn(string columnName, string file, char separator)
        {
            // Names must match a header cell exactly, case included.
            return Array.IndexOf(GetColumnNames(file, separator), columnName) >= 0;
        }

        public static string[] GetColumn(string columnName, string file)
        {
            return GetColumn(columnName, file, '\t');
        }

        public static string[] GetColumn(string columnName, string file, char separator)
        {
            return GetColumns(new[] { columnName }, file, 0, separator)[0];
        }

        /// <summary>
        /// Unparsable or empty cells give NaN.
        /// </summary>
        public static double[] GetDoubleColumn(string columnName, string file)
        {
            return GetDoubleColumn(columnName, file, '\t');
        }

        public static double[] GetDoubleColumn(string columnName, string file, char separator)
        {
            // Parsing uses the invariant culture and allows no thousands separators, so "1.5"
            // reads as 1.5 while "1,5" and "" read as NaN.
            return Array.ConvertAll(GetColumn(columnName, file, separator),
                s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN);
        }

        public static int[] GetIntColumn(string columnName, string file)
        {
            // Unlike the double version, an empty or non-integer cell makes int.Parse throw.
            return Array.ConvertAll(GetColumn(columnName, file, '\t'), s => int.Parse(s, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The named columns (result[i] is column columnNames[i]), skipping the first
        /// <paramref name="nSkip"/> lines after the header. An unknown column name throws.
        /// </summary>
        public static string[][] GetColumns(IList<string> columnNames, string file, int nSkip, char separator)
        {
            string[] header = GetColumnNames(file, separator);
            var inds = new int[columnNames.Count];
            var columns = new List<string>[columnNames.Count];
            for (int i = 0; i < inds.Length; i++)
            {
                // With repeated header names, the first such column is used.
                inds[i] = Array.IndexOf(header, columnNames[i]);
                if (inds[i] < 0)
                {
                    // Every name is checked before the data are read, so an unknown name throws
                    // without reading any data line.
                    throw new ArgumentException("Column '" + columnNames[i] + "' not found in " + file + ".");
                }
                columns[i] = new List<string>();
            }
            using (StreamReader reader = FileUtils.GetReader(file))
            {
                // The reader is new, so the header line is skipped here before the nSkip lines.
                reader.ReadLine();
                for (int i = 0; i < nSkip; i++)
                {
                    reader.ReadLine();
                }
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A blank line still adds one entry to each column, so the columns stay
                    // aligned with the file's lines.
                    string[] cells = line.Split(separator);
                    for (int i = 0; i < inds.Length; i++)
                    {
                        // With header a, b, c and the line "1\t2", column c gets "" because its
                        // index 2 is past the two cells.
                        columns[i].Add(inds[i] < cells.Length ? cells[inds[i]] : "");
                    }
                }
            }
            var result = new string[columns.Length][];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = columns[i].ToArray();
            }
            return result;
        }
    }
}
