using System.IO;
using System.Text;

namespace MsLib.Util
{
    /// <summary>
    /// Returns lines from last to first; each call yields the bytes between the current position
    /// and the preceding newline.
    /// </summary>
    public class StreamBackwardReader
    {
        #region Variables

        private FileStream _stream;

        #endregion Variables

        #region Methods

        /// <summary>
        /// Constructs a new backward reader, setting the anchor to the end of the file.
        /// </summary>
        /// <param name="filename">The file to read.</param>
        public StreamBackwardReader(string filename)
        {
            _stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            _stream.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// Closes the file, freeing up resources.
        /// </summary>
        public void Close()
        {
            _stream.Close();
        }

        /// <summary>
        /// Reads the previous line in the file.
        /// </summary>
        /// <returns>The previous line.</returns>
        public string ReadLine()
        {
            StringBuilder builder = new StringBuilder();
            int b;
            do
            {
                if (_stream.Position == 0)
                {
                    return builder.Length > 0 ? builder.ToString() : null;
                }
                // ReadByte advances one byte, so stepping back again leaves the position on the
                // byte just read. The newline found is therefore skipped on the next call.
                _stream.Seek(-1, SeekOrigin.Current);
                b = _stream.ReadByte();
                _stream.Seek(-1, SeekOrigin.Current);
                if (b != '\n')
                {
                    // Each byte becomes one char, and a '\r' before the newline stays at the end
                    // of the line.
                    builder.Insert(0, (char)b);
                }
            } while (b != '\n');
            return builder.ToString();
        }

        #endregion Methods
    }
}
