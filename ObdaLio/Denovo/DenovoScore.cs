/*
 * Bundles the tables and step scores used by de novo scoring: aamass and aalett tables in general,
 * N-terminal and C-terminal variants, dimass, dilett and diind, plus the one-step, two-step and
 * terminal scores. The constructor only stores what it receives.
 */
using System.Collections.Concurrent;

namespace ObdaLio.Denovo
{
    public class DenovoScore
    {
        internal readonly double[][] aamass;
        internal readonly string[][] aalett;
        internal readonly double[][] dimass;
        internal readonly string[][] dilett;
        internal readonly int[][][] diind;
        internal readonly double[][] aamassNterm;
        internal readonly string[][] aalettNterm;
        internal readonly double[][] aamassCterm;
        internal readonly string[][] aalettCterm;
		internal readonly double oneStepScore;
		internal readonly double oneStepScoreNterm;
		internal readonly double oneStepScoreCterm;
		internal readonly double twoStepScore;
        /// <summary>
        /// Unlike the other fields, termScore is not readonly, so it can change after construction.
        /// </summary>
        internal double termScore;

        internal DenovoScore(double[][] aamass, string[][] aalett, double[][] aamassNterm, string[][] aalettNterm, double[][] aamassCterm, string[][] aalettCterm, double[][] dimass, string[][] dilett, int[][][] diind, 
            double oneStepScore, double oneStepScoreNterm, double oneStepScoreCterm, double twoStepScore, double termScore)
        {
            this.aamass = aamass;
            this.aalett = aalett;
            this.aamassNterm = aamassNterm;
            this.aalettNterm = aalettNterm;
            this.aamassCterm = aamassCterm;
            this.aalettCterm = aalettCterm;
            this.dimass = dimass;
            this.dilett = dilett;
            this.diind = diind;
            this.oneStepScore = oneStepScore;
            this.oneStepScoreNterm = oneStepScoreNterm;
            this.oneStepScoreCterm = oneStepScoreCterm;
            this.twoStepScore = twoStepScore;
            this.termScore = termScore;
        }
    }
}
