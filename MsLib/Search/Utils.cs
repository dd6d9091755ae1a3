namespace MsLib.Search
{
    /// <summary>
    /// The build settings of Utils.BuildType, reachable under MsLib.Search.
    /// </summary>
    public static class Utils
    {
        public static class BuildType
        {
            public static bool externalCalculations
            {
                get { return global::Utils.BuildType.externalCalculations; }
            }
        }
    }
}
