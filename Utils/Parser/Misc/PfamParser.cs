/*
 * Streams a Stockholm-format file line by line, filling one PfamEntry and passing it to the
 * handler at every '//' terminator before starting a fresh one. '#=GF' lines set the name,
 * accession and description, and '#=GS' lines with an AC field add members. Other lines, including
 * the alignment rows, are ignored.
 */
using System;
using System.IO;
using BaseLib.Util;

namespace Utils.Parser.Misc
{
    /// <summary>
    /// Reads a Pfam alignment file in Stockholm format (e.g. Pfam-A.full, plain or .gz) and hands
    /// each family to the handler; the parsing happens in the constructor. The members are taken
    /// from the "#=GS name/start-end AC accession" lines.
    /// </summary>
    public class PfamParser
    {
        public PfamParser(string file, Action<PfamEntry> handler)
        {
            using (StreamReader reader = FileUtils.GetReader(file))
            {
                var entry = new PfamEntry();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("//"))
                    {
                        // Lines after the last '//' are never handed over.
                        handler(entry);
                        entry = new PfamEntry();
                    }
                    else if (line.StartsWith("#=GF "))
                    {
                        // The tag is the two characters after '#=GF ', and the value is everything
                        // after them, trimmed.
                        string tag = line.Substring(5, 2);
                        string value = line.Substring(7).Trim();
                        if (tag == "ID")
                        {
                            entry.Name = value;
                        }
                        else if (tag == "AC")
                        {
                            entry.Identifier = value;
                        }
                        else if (tag == "DE")
                        {
                            entry.Description = value;
                        }
                    }
                    else if (line.StartsWith("#=GS "))
                    {
                        string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // Keep only lines whose third word is AC and whose sequence name has a
                        // '/'; for example, 'NAME/12-250' gives the range 12 and 250.
                        int slash = w.Length < 4 || w[2] != "AC" ? -1 : w[1].LastIndexOf('/');
                        if (slash < 0)
                        {
                            continue;
                        }
                        string[] range = w[1].Substring(slash + 1).Split('-');
                        string acc = w[3];
                        // The version suffix after the first '.' is dropped, so 'P12345.2' becomes
                        // 'P12345'.
                        int dot = acc.IndexOf('.');
                        entry.Uniprots.Add((dot < 0 ? acc : acc.Substring(0, dot)) + ";" + range[0] + ";" + range[1]);
                    }
                }
            }
        }
    }
}
