/*
 * Writes a reduced FASTA file named tmpMulti.fasta into the combined folder. It keeps only the
 * entries whose parsed identifier belongs to some protein group of the combined results. The
 * parameters read from mqparFile supply the list of FASTA files and one parse rule for each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BaseLib.Mol;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Data.Protein;
using Utils.Parser.Misc;

namespace ObdaLio.Search
{
    public static class MultiModificationSearch
    {
        public static void PrepareMultiModificationSearch(string mqparFile, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            CombinedData data = new CombinedData(combinedFolder);
            // A set, so an identifier shared by several protein groups is stored once.
            HashSet<string> allProteinIds = new HashSet<string>();
            for (int i = 0; i < data.ProteinGroupCount; i++)
            {
                ProteinGroup entry = data.GetProteinGroupAt(i);
                foreach (string proteinId in entry.ProteinIds)
                {
                    allProteinIds.Add(proteinId);
                }
            }
            string fastaFileSmall = combinedFolder + @"\tmpMulti.fasta";
            StreamWriter writer = new StreamWriter(fastaFileSmall);
            // nameRegexs is indexed in step with mqpar.fastaFiles, so rule f is applied to file f.
            string[] nameRegexs = Tables.GetParseRules(mqpar.fastaFiles);
            for(int f = 0; f < mqpar.fastaFiles.Length; f++)
            {
                Regex nameRegex1 = new Regex(nameRegexs[f]);
                string fastaFile1 = mqpar.fastaFiles[f];
                FastaParser reader1 = new FastaParser(fastaFile1, delegate (string header, string sequence)
                {
                    // The header is matched with a leading ">" prepended, and capture group 1 is
                    // taken as the identifier.
                    string name = nameRegex1.Match(">" + header).Groups[1].ToString();
                    if (allProteinIds.Contains(name))
                    {
                        // The header is rewritten to the bare identifier. An identifier found in
                        // more than one FASTA file is written once per file.
                        writer.WriteLine(@">" + name);
                        writer.WriteLine(sequence);
                    }
                });
                // Parse calls the delegate for each entry, and every file writes through the same
                // writer, which is closed only after the last file.
                reader1.Parse();
            }
            writer.Close();
        }
    }
}
