using BaseLib.Util;
using MsLib.Work;

namespace MsLibTask
{
    /// <summary>
    /// Runs one task of a MsLibWorkDispatcher; the argument is the one the dispatcher passes
    /// (see GenericWorkDispatcher.RunChild). The exit code is non-zero when the task fails.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return GenericWorkDispatcher.RunChild(args, MsLibWorkDispatcher.PerformTask);
        }
    }
}
