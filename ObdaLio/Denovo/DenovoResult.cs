/*
 * Carries two ranked de novo candidates, each with its sequence, score, normalized score and N-
 * and C-terminal masses. The constructors build a result either from values or from a binary
 * record, and Write saves it again.
 */
using System.IO;

namespace ObdaLio.Denovo
{
    public class DenovoResult
    {
        public string Sequence { get; private set; }

        public float Score { get; private set; }

        public float NormalizedScore { get; private set; }

        public double NtermMass { get; private set; }

        public double CtermMass { get; private set; }

        public string Sequence2 { get; private set; }

        public float Score2 { get; private set; }

        public float NormalizedScore2 { get; private set; }

        public double NtermMass2 { get; private set; }

        public double CtermMass2 { get; private set; }

        public DenovoResult(string sequence, float score, float normalizedScore, double ntermMass, double ctermMass, 
            string sequence2, float score2, float normalizedScore2, double ntermMass2, double ctermMass2)
        {
            Sequence = sequence;
            Score = score;
            NormalizedScore = normalizedScore;
            NtermMass = ntermMass;
            CtermMass = ctermMass;
            Sequence2 = sequence2;
            Score2 = score2;
            NormalizedScore2 = normalizedScore2;
            NtermMass2 = ntermMass2;
            CtermMass2 = ctermMass2;
        }

        /// <summary>
        /// The read order puts the scores before the sequence, unlike the constructor's parameter
        /// order, and it must match Write field for field.
        /// </summary>
        public DenovoResult(BinaryReader reader)
        {
            Score = reader.ReadSingle();
            NormalizedScore = reader.ReadSingle();
            Sequence = reader.ReadString();
            NtermMass = reader.ReadDouble();
            CtermMass = reader.ReadDouble();
            Score2 = reader.ReadSingle();
            NormalizedScore2 = reader.ReadSingle();
            Sequence2 = reader.ReadString();
            NtermMass2 = reader.ReadDouble();
            CtermMass2 = reader.ReadDouble();
        }

        /// <summary>
        /// BinaryWriter.Write(string) throws on null, so both Sequence and Sequence2 must be set
        /// before writing. Each string is written with a length prefix, which ReadString uses to
        /// read it back.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(Score);
            writer.Write(NormalizedScore);
            writer.Write(Sequence);
            writer.Write(NtermMass);
            writer.Write(CtermMass);
            writer.Write(Score2);
            writer.Write(NormalizedScore2);
            writer.Write(Sequence2);
            writer.Write(NtermMass2);
            writer.Write(CtermMass2);
        }
    }
}
