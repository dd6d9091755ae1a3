namespace MsLib.Sequence
{
    /// <summary>
    /// Parallel arrays indexed by domain: id, name, description and 1-based start and end.
    /// </summary>
    public class PfamDomainsTrackInfo
    {
        public string[] PfamIds { get; set; }
        public string[] PfamNames { get; set; }
        public string[] PfamDescriptions { get; set; }
        public int[] PfamStart { get; set; }
        public int[] PfamEnd { get; set; }

        public int Count
        {
            // Count follows PfamIds, so the renderer also checks the length of PfamStart.
            get { return PfamIds.Length; }
        }

        public PfamDomainsTrackInfo(string[] pfamIds, string[] pfamNames, string[] pfamDescriptions, int[] pfamStart, int[] pfamEnd)
        {
            PfamIds = pfamIds;
            PfamNames = pfamNames;
            PfamDescriptions = pfamDescriptions;
            PfamStart = pfamStart;
            PfamEnd = pfamEnd;
        }
    }
}
