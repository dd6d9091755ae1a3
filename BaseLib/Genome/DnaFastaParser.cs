using System;
using System.IO;
using System.Text;
using BaseLib.Util;

namespace BaseLib.Genome
{
    /// <summary>
    /// Reads a nucleotide FASTA file (plain or .gz) and hands each entry to a handler.
    /// </summary>
    public class DnaFastaParser
    {
        private readonly string file;
        private readonly Action<string, DnaSequence> handler;

        public DnaFastaParser(string file, Action<string, DnaSequence> handler)
        {
            this.file = file;
            this.handler = handler;
        }

        public void Parse()
        {
            ParseFasta(file, (header, sequence) => handler(header, new DnaSequence(sequence)));
        }

        /// <summary>
        /// Calls the handler once per FASTA entry with the header line without the leading '&gt;'
        /// and the sequence lines joined without white space. Lines before the first header are ignored.
        /// </summary>
        public static void ParseFasta(string file, Action<string, string> handler)
        {
            using (StreamReader reader = FileUtils.GetReader(file))
            {
                string header = null;
                var sequence = new StringBuilder();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith(">"))
                    {
                        if (header != null)
                        {
                            handler(header, sequence.ToString());
                        }
                        header = line.Substring(1);
                        sequence.Clear();
                    }
                    else if (header != null)
                    {
                        foreach (char c in line)
                        {
                            if (!char.IsWhiteSpace(c))
                            {
                                sequence.Append(c);
                            }
                        }
                    }
                }
                if (header != null)
                {
                    handler(header, sequence.ToString());
                }
            }
        }
    }
}
