using System.Collections.Generic;
using System.IO;
using BaseLib.Util;

namespace ObdaLio.ProteinTasks
{
    /// <summary>
    /// Preliminary protein group from the protein/peptide clustering: its protein ids, its peptide
    /// sequences and which of those sequences were assigned to it as razor peptides.
    /// </summary>
    public class TmpProteinGroup
    {
        private readonly HashSet<string> razorPeptides = new HashSet<string>();

        public string[] ProteinIds { get; private set; }
        public string[] PeptideSequences { get; private set; }

        public TmpProteinGroup(string[] proteinIds, string[] peptideSequences)
        {
            ProteinIds = proteinIds;
            PeptideSequences = peptideSequences;
        }

        public TmpProteinGroup(BinaryReader reader)
        {
            ProteinIds = FileUtils.ReadStringArray(reader);
            PeptideSequences = FileUtils.ReadStringArray(reader);
            foreach (string s in FileUtils.ReadStringArray(reader))
            {
                razorPeptides.Add(s);
            }
        }

        public int CountRazors
        {
            get { return razorPeptides.Count; }
        }

        public void SetRazorPeptide(string sequence)
        {
            razorPeptides.Add(sequence);
        }

        /// <summary>
        /// Sum of the scores of the group's peptides; sequences without a score count zero.
        /// </summary>
        public double GetScore(Dictionary<string, double> pepSeq2Score)
        {
            double score = 0;
            foreach (string s in PeptideSequences)
            {
                double x;
                if (pepSeq2Score.TryGetValue(s, out x))
                {
                    score += x;
                }
            }
            return score;
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(ProteinIds, writer);
            FileUtils.Write(PeptideSequences, writer);
            string[] razors = new string[razorPeptides.Count];
            razorPeptides.CopyTo(razors);
            FileUtils.Write(razors, writer);
        }
    }
}
