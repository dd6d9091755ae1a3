/*
 * Holds two parallel fixed-size arrays of sequences and modification states; Add fills one slot,
 * and Count is the capacity given at construction, not the number of slots filled.
 */
using MsLib.Data.Peptide;

namespace ObdaLio.Aif 
{
    class AifSequenceInfo
    {
        public string[] Sequences { get; set; }
        public PeptideModificationState[] Mods { get; set; }
        public AifSequenceInfo(int count)
        {
            Sequences=new string[count];
            Mods=new PeptideModificationState[count];
        }
        
        public int Count
        {
            get
            {
                return Sequences.Length;
            }
        }

        public void Add(int index, string sequence, PeptideModificationState mod)
        {
            Sequences[index] = sequence;
            Mods[index] = mod;
        }
    }
}
