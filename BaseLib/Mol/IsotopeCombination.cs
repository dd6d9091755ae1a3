namespace BaseLib.Mol
{
    /// <summary>
    /// Numbers of heavy isotopes (2H, 13C, 15N, 18O) in a labelled composition.
    /// </summary>
    public class IsotopeCombination
    {
        public int H2 { get; }
        public int C13 { get; }
        public int N15 { get; }
        public int O18 { get; }

        public IsotopeCombination(int h2, int c13, int n15, int o18)
        {
            H2 = h2;
            C13 = c13;
            N15 = n15;
            O18 = o18;
        }
    }
}
