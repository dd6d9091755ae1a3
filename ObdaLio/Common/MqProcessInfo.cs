using System;
using System.Globalization;
using System.IO;

namespace ObdaLio.Common
{
    /// <summary>
    /// One task status file of the info folder (NAME.started.txt, NAME.finished.txt or
    /// NAME.error.txt as GenericWorkDispatcher writes them): the lines are the process id, the
    /// title, the description, the start time, then the end time and the error text.
    /// </summary>
    public class MqProcessInfo
    {
        public MqProcessInfo(string file)
        {
            string name = Path.GetFileName(file);
            Finished = name.EndsWith(".finished.txt");
            Error = name.EndsWith(".error.txt");
            UniqueIdentifier = name.Substring(0, name.LastIndexOf('.', name.Length - 5));
            string[] lines = File.ReadAllText(file).Split('\n');
            Id = lines[0];
            Title = lines.Length > 1 ? lines[1] : "";
            Description = lines.Length > 2 ? lines[2] : "";
            StartTime = lines.Length > 3 ? ParseTime(lines[3]) : File.GetCreationTime(file);
            DateTime end = lines.Length > 4 && lines[4].Length > 0 ? ParseTime(lines[4]) : DateTime.Now;
            RunningTime = end - StartTime;
            if (Error)
            {
                ErrorMessage = string.Join("\n", lines, 5, lines.Length - 5);
            }
        }

        private static DateTime ParseTime(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// The process id of the task, empty for a task run inside the main process.
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// The file name without the status and .txt, the same for all files of one task.
        /// </summary>
        public string UniqueIdentifier { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public DateTime StartTime { get; private set; }
        public TimeSpan RunningTime { get; private set; }
        public bool Finished { get; private set; }
        public bool Error { get; private set; }
        /// <summary>
        /// Null unless the task failed.
        /// </summary>
        public string ErrorMessage { get; private set; }
    }
}
