namespace MsLib.Annot
{
    /// <summary>
    /// The side-chain fragments the spectrum viewer annotates (R, N, K, W).
    /// </summary>
    public static class AnnotationConfig
    {
        private static readonly SideChain[] sideChains =
        {
            new SideChain('R', "C4H9N3"), new SideChain('N', "C4H6N2"), new SideChain('K', "C5H11N"),
            new SideChain('W', "C10H9N"), new SideChain('W', "C9H9N"), new SideChain('W', "C9H7N")
        };

        public static SideChain[] GetSideChainArray()
        {
            return sideChains;
        }
    }
}
