using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using BaseLib.Util;

namespace BaseLib.Parse.Uniprot
{
    /// <summary>
    /// Streams UniProt XML files (plain or .gz) entry by entry to a handler; the parsing happens in
    /// the constructor.
    /// </summary>
    public class UniprotParser
    {
        /// <summary>
        /// Parses the Swiss-Prot file and then, if <paramref name="includeTrembl"/>, the TrEMBL file.
        /// An empty file name is skipped.
        /// </summary>
        public UniprotParser(string swissprotFile, string tremblFile, bool includeTrembl, Action<UniprotEntry> handler)
        {
            Parse(swissprotFile, handler);
            if (includeTrembl)
            {
                Parse(tremblFile, handler);
            }
        }

        private static void Parse(string file, Action<UniprotEntry> handler)
        {
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            using (StreamReader sr = FileUtils.GetReader(file))
            using (XmlReader reader = XmlReader.Create(sr, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true }))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "entry")
                    {
                        handler(new UniprotEntry((XElement) XNode.ReadFrom(reader)));
                    }
                    else
                    {
                        reader.Read();
                    }
                }
            }
        }
    }
}
