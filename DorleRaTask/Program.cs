using BaseLib.Util;
using ObdaLio.Work;

namespace DorleRaTask
{
    /// <summary>
    /// Runs one task of a DorleRaWorkDispatcher; the argument is the one the dispatcher passes
    /// (see GenericWorkDispatcher.RunChild). The exit code is non-zero when the task fails.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return GenericWorkDispatcher.RunChild(args, DorleRaWorkDispatcher.PerformTask);
        }
    }
}
