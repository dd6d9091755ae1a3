using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BaseLib.Util
{
    /// <summary>
    /// String functions. Numbers are written in the invariant culture.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// Characters that would break a tab-separated table cell.
        /// </summary>
        public static readonly char[] invalidR = { '\t', '\n', '\r' };

        /// <summary>
        /// The values joined with <paramref name="separator"/>; values that are arrays are joined
        /// element by element with the same separator.
        /// </summary>
        public static string Concat<T>(string separator, IEnumerable<T> values)
        {
            StringBuilder sb = new StringBuilder();
            Append(sb, separator, values);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, string separator, object value)
        {
            if (value is IEnumerable list && !(value is string))
            {
                bool first = true;
                foreach (object x in list)
                {
                    if (!first)
                    {
                        sb.Append(separator);
                    }
                    Append(sb, separator, x);
                    first = false;
                }
            }
            else
            {
                sb.Append(value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value);
            }
        }

        /// <summary>
        /// The groups joined with <paramref name="separator1"/>, the values within a group with
        /// <paramref name="separator2"/>. Inverse of <see cref="Split(char, char, string)"/>.
        /// </summary>
        public static string Concat<T>(string separator1, string separator2, IList<T[]> values)
        {
            string[] groups = new string[values.Count];
            for (int i = 0; i < groups.Length; i++)
            {
                groups[i] = Concat(separator2, values[i]);
            }
            return Concat(separator1, groups);
        }

        /// <summary>
        /// Splits at <paramref name="separator1"/> into groups and each group at
        /// <paramref name="separator2"/>; an empty string gives no group, an empty group an empty array,
        /// and the literal "null" (how the writers mark a missing array) gives null.
        /// </summary>
        public static string[][] Split(char separator1, char separator2, string s)
        {
            if (s == "null")
            {
                return null;
            }
            if (s.Length == 0)
            {
                return new string[0][];
            }
            string[] groups = s.Split(separator1);
            string[][] result = new string[groups.Length][];
            for (int i = 0; i < groups.Length; i++)
            {
                result[i] = groups[i].Length > 0 ? groups[i].Split(separator2) : new string[0];
            }
            return result;
        }

        public static int[][] SplitToInt(char separator1, char separator2, string s)
        {
            string[][] split = Split(separator1, separator2, s);
            int[][] result = new int[split.Length][];
            for (int i = 0; i < split.Length; i++)
            {
                result[i] = new int[split[i].Length];
                for (int j = 0; j < split[i].Length; j++)
                {
                    result[i][j] = int.Parse(split[i][j], CultureInfo.InvariantCulture);
                }
            }
            return result;
        }

        /// <summary>
        /// Consecutive pieces of <paramref name="length"/> characters (the last one may be shorter).
        /// </summary>
        public static string[] Split(string s, int length)
        {
            string[] result = new string[(s.Length + length - 1) / length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = s.Substring(i * length, Math.Min(length, s.Length - i * length));
            }
            return result;
        }

        /// <summary>
        /// Splits a comma-separated line in which fields may be enclosed in double quotes (a doubled
        /// quote inside stands for one quote). Inverse of <see cref="JoinQuotedCsv"/>.
        /// </summary>
        public static string[] SplitQuotedCsv(string s)
        {
            List<string> result = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < s.Length && s[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    result.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            result.Add(field.ToString());
            return result.ToArray();
        }

        /// <summary>
        /// Joins with commas; fields containing a comma or a quote are enclosed in quotes.
        /// </summary>
        public static string JoinQuotedCsv(IList<string> values)
        {
            string[] fields = new string[values.Count];
            for (int i = 0; i < fields.Length; i++)
            {
                string v = values[i];
                fields[i] = v.IndexOf(',') >= 0 || v.IndexOf('"') >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
            }
            return Concat(",", fields);
        }

        /// <summary>
        /// Replaces each of the <paramref name="chars"/> by a blank.
        /// </summary>
        public static string Replace(this string s, char[] chars)
        {
            foreach (char c in chars)
            {
                s = s.Replace(c, ' ');
            }
            return s;
        }

        /// <summary>
        /// Replaces the characters that are not allowed in file names by '_'.
        /// </summary>
        public static string ReplaceCharactersForFilename(string s)
        {
            StringBuilder sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] < ' ' || "\\/:*?\"<>|".IndexOf(sb[i]) >= 0)
                {
                    sb[i] = '_';
                }
            }
            return sb.ToString();
        }

        public static string IntToStringLeadingZeroes(int value, int digits)
        {
            return value.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        }

        public static string Repeat(char c, int n)
        {
            return new string(c, n);
        }

        /// <summary>
        /// Breaks the text into lines of at most about 80 characters at blanks (for tool tips).
        /// </summary>
        public static string ReturnAtWhitespace(string s)
        {
            const int maxLength = 80;
            StringBuilder sb = new StringBuilder();
            int lineLength = 0;
            foreach (string word in s.Split(' '))
            {
                if (lineLength > 0 && lineLength + 1 + word.Length > maxLength)
                {
                    sb.Append('\n');
                    lineLength = 0;
                }
                else if (lineLength > 0 || sb.Length > 0)
                {
                    sb.Append(' ');
                    lineLength++;
                }
                sb.Append(word);
                lineLength += word.Length;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes the prefix and the suffix that all strings have in common, so that only the
        /// differing parts remain. Returns the strings unchanged if fewer than two are given or a
        /// string would become empty.
        /// </summary>
        public static string[] RemoveCommonSubstrings(string[] s)
        {
            if (s.Length < 2)
            {
                return s;
            }
            int minLength = int.MaxValue;
            foreach (string x in s)
            {
                minLength = Math.Min(minLength, x.Length);
            }
            int prefix = 0;
            while (prefix < minLength && AllEqualAt(s, x => x[prefix]))
            {
                prefix++;
            }
            int suffix = 0;
            while (prefix + suffix < minLength && AllEqualAt(s, x => x[x.Length - 1 - suffix]))
            {
                suffix++;
            }
            string[] result = new string[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                result[i] = s[i].Substring(prefix, s[i].Length - prefix - suffix);
                if (result[i].Length == 0)
                {
                    return s;
                }
            }
            return result;
        }

        private static bool AllEqualAt(string[] s, Func<string, char> charAt)
        {
            char c = charAt(s[0]);
            foreach (string x in s)
            {
                if (charAt(x) != c)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One "key=value" line per entry.
        /// </summary>
        public static string ToString(IDictionary dict)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DictionaryEntry e in dict)
            {
                sb.Append(e.Key).Append('=').Append(e.Value).Append('\n');
            }
            return sb.ToString();
        }

        public static bool ContainsAll(string s, IEnumerable<string> substrings)
        {
            foreach (string sub in substrings)
            {
                if (!s.Contains(sub))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The time as h:mm:ss.
        /// </summary>
        public static string GetTimeString(TimeSpan t)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes,
                t.Seconds);
        }

        public static int OccurenceCount(this string s, char c)
        {
            int count = 0;
            foreach (char x in s)
            {
                if (x == c)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// All start positions of <paramref name="sub"/> in <paramref name="s"/>, overlapping ones
        /// included.
        /// </summary>
        public static int[] AllIndicesOf(string s, string sub)
        {
            List<int> result = new List<int>();
            for (int i = s.IndexOf(sub, StringComparison.Ordinal); i >= 0;
                i = s.IndexOf(sub, i + 1, StringComparison.Ordinal))
            {
                result.Add(i);
            }
            return result.ToArray();
        }
    }
}
