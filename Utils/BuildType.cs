namespace Utils
{
    /// <summary>
    /// Settings of the build: which features are offered, whether workers run as child processes.
    /// </summary>
    public static class BuildType
    {
        public static VersionType versionType = VersionType.Release;

        /// <summary>
        /// True: the tasks of the work dispatchers run in child processes (DorleRaTask.exe).
        /// </summary>
        public static bool externalCalculations = true;

        public static bool debug = false;
    }
}
