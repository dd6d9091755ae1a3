using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BaseLib.Util
{
    /// <summary>
    /// Runs the task indices 0..nTasks-1 on up to nThreads threads. Each task gets its values from
    /// GetArguments as strings and runs Calculation, either in this process or, with
    /// externalCalculations, in a child process (Executable64Bit beside BaseLib, whose Main calls
    /// RunChild). Every task writes status files into infoFolder (none if it is null or empty):
    /// NAME.started.txt, then NAME.finished.txt or NAME.error.txt, with the lines: process id
    /// (empty for a task run in this process), title, description, start time, and in the
    /// finished and error files the end time, followed in the error file by the error text.
    /// Times are DateTime.ToString("o").
    /// </summary>
    public abstract class GenericWorkDispatcher : WorkDispatcher
    {
        protected readonly int nThreads;
        protected readonly string infoFolder;
        protected readonly bool externalCalculations;
        private readonly int nTasks;
        private Thread[] threads;
        private Process[] processes;
        private int next;
        private volatile bool aborted;
        private Exception error;
        private int errorTask;

        protected GenericWorkDispatcher(int nThreads, int nTasks, string infoFolder, bool externalCalculations)
        {
            this.nThreads = nThreads;
            this.nTasks = nTasks;
            this.infoFolder = infoFolder;
            this.externalCalculations = externalCalculations;
        }

        /// <summary>
        /// Runs one task; args are the GetArguments values of the task as strings.
        /// </summary>
        public abstract void Calculation(string[] args);

        protected abstract object[] GetArguments(int taskIndex);

        /// <summary>
        /// The task code with which the child process finds the worker class again.
        /// </summary>
        protected abstract int Id { get; }

        protected abstract string MessagePrefix { get; }

        /// <summary>
        /// File name of the child executable, in the folder FileUtils.executablePath.
        /// </summary>
        protected abstract string Executable64Bit { get; }

        /// <summary>
        /// The description of the task in the status files.
        /// </summary>
        protected virtual string GetComment(int taskIndex)
        {
            return "";
        }

        public override string GetMessagePrefix()
        {
            return MessagePrefix;
        }

        public override void Start()
        {
            aborted = false;
            error = null;
            next = -1;
            int n = Math.Max(1, Math.Min(nThreads, nTasks));
            threads = new Thread[n];
            processes = new Process[n];
            for (int i = 0; i < n; i++)
            {
                int slot = i;
                threads[i] = new Thread(() => Work(slot)) {IsBackground = true};
                threads[i].Start();
            }
            try
            {
                foreach (Thread t in threads)
                {
                    t.Join();
                }
            }
            catch (ThreadAbortException)
            {
                Abort();
                throw;
            }
            if (error != null)
            {
                throw new Exception(MessagePrefix + ": task " + errorTask + " failed: " + error.Message, error);
            }
        }

        public override void Abort()
        {
            aborted = true;
            if (threads == null)
            {
                return;
            }
            foreach (Process p in processes)
            {
                try
                {
                    p?.Kill();
                }
                catch (Exception)
                {
                    // it has just exited
                }
            }
            if (!externalCalculations)
            {
                foreach (Thread t in threads)
                {
                    if (t.IsAlive)
                    {
                        t.Abort();
                    }
                }
            }
        }

        private void Work(int slot)
        {
            int task;
            while (error == null && !aborted && (task = Interlocked.Increment(ref next)) < nTasks)
            {
                try
                {
                    RunTask(slot, task);
                }
                catch (Exception e)
                {
                    lock (threads)
                    {
                        if (error == null)
                        {
                            error = e;
                            errorTask = task;
                        }
                    }
                }
            }
        }

        private void RunTask(int slot, int task)
        {
            object[] values = GetArguments(task);
            string[] args = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                args[i] = ToArgument(values[i]);
            }
            string name = Id + "_" + task + "_" + Guid.NewGuid().ToString("N");
            string comment = GetComment(task) ?? "";
            if (!externalCalculations)
            {
                RunWithStatus(infoFolder, name, MessagePrefix, comment, "", () => Calculation(args));
                return;
            }
            string[] fields = new string[args.Length + 5];
            fields[0] = infoFolder ?? "";
            fields[1] = name;
            fields[2] = MessagePrefix;
            fields[3] = comment;
            fields[4] = Id.ToString();
            Array.Copy(args, 0, fields, 5, args.Length);
            string exe = Path.Combine(FileUtils.executablePath, Executable64Bit);
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + Encode(fields))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
            };
            DateTime start = DateTime.Now;
            using (Process p = Process.Start(info))
            {
                processes[slot] = p;
                string err = p.StandardError.ReadToEnd().Trim();
                p.WaitForExit();
                processes[slot] = null;
                if (p.ExitCode == 0)
                {
                    return;
                }
                string msg = Executable64Bit + " exited with code " + p.ExitCode + (err.Length > 0 ? ": " + err : "");
                // a child that was killed or crashed has not written its error file
                if (!string.IsNullOrEmpty(infoFolder) && !File.Exists(StatusFile(infoFolder, name, "error")))
                {
                    WriteStatus(infoFolder, name, "error", p.Id.ToString(), MessagePrefix, comment, start, msg);
                }
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Main of the child executable: args[0] holds the fields written by RunTask. Runs the task
        /// with performTask(task code, task arguments) and returns the exit code.
        /// </summary>
        public static int RunChild(string[] args, Action<int, string[]> performTask)
        {
            try
            {
                string[] f = Decode(args[0]);
                string[] taskArgs = new string[f.Length - 5];
                Array.Copy(f, 5, taskArgs, 0, taskArgs.Length);
                RunWithStatus(f[0], f[1], f[2], f[3], Process.GetCurrentProcess().Id.ToString(),
                    () => performTask(int.Parse(f[4]), taskArgs));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }

        private static string ToArgument(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case double d:
                    return d.ToString("R");
                case float f:
                    return f.ToString("R");
                default:
                    return value.ToString();
            }
        }

        private static string Encode(string[] fields)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            FileUtils.Write(fields, w);
            w.Flush();
            return Convert.ToBase64String(stream.ToArray());
        }

        private static string[] Decode(string s)
        {
            return FileUtils.ReadStringArray(new BinaryReader(new MemoryStream(Convert.FromBase64String(s))));
        }

        private static void RunWithStatus(string folder, string name, string title, string comment, string pid, Action action)
        {
            DateTime start = DateTime.Now;
            WriteStatus(folder, name, "started", pid, title, comment, start, null);
            try
            {
                action();
            }
            catch (Exception e)
            {
                WriteStatus(folder, name, "error", pid, title, comment, start, e.ToString());
                throw;
            }
            WriteStatus(folder, name, "finished", pid, title, comment, start, null);
        }

        private static string StatusFile(string folder, string name, string kind)
        {
            return Path.Combine(folder, name + "." + kind + ".txt");
        }

        private static void WriteStatus(string folder, string name, string kind, string pid, string title, string comment,
            DateTime start, string message)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            string text = pid + "\n" + title + "\n" + comment + "\n" + start.ToString("o") + "\n";
            if (kind != "started")
            {
                text += DateTime.Now.ToString("o") + "\n" + (message ?? "");
            }
            File.WriteAllText(StatusFile(folder, name, kind), text);
        }
    }
}
