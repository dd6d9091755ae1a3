using System.IO;
using System.Threading;

namespace BaseLib.Util
{
    /// <summary>
    /// A lock between processes on a folder: Lock waits until it can create the file
    /// FOLDER/.lock (the folder is created if missing), Release deletes it.
    /// </summary>
    public class LockFile
    {
        private readonly string folder;
        private FileStream stream;

        public LockFile(string folder)
        {
            this.folder = folder;
        }

        public void Lock()
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, ".lock");
            while (true)
            {
                try
                {
                    stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Release()
        {
            stream?.Dispose();
            stream = null;
        }
    }
}
