using System;
using BaseLib.Genome;

namespace Utils.Parser.Misc
{
    /// <summary>
    /// Reads a FASTA file (plain or .gz): the handler gets each header without the leading '&gt;'
    /// and the sequence with its lines joined.
    /// </summary>
    public class FastaParser
    {
        private readonly string file;
        private readonly Action<string, string> handler;

        public FastaParser(string file, Action<string, string> handler)
        {
            this.file = file;
            this.handler = handler;
        }

        public void Parse()
        {
            DnaFastaParser.ParseFasta(file, handler);
        }
    }
}
