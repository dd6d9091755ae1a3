/*
 * Tests a dispatcher that runs numbered tasks on several threads and writes a status file per task
 * into an info folder. CountingWorker subclasses it: GetArguments supplies each task's index and
 * 0.1, these reach Calculation as strings, and Calculation counts each index or throws for failAt.
 * The tests check that every task runs once, that started and finished files appear, and that a
 * failure comes back as an exception naming the task. A further test checks that the FileUtils
 * binary arrays round-trip, including nulls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLib.Util;
using Xunit;

namespace BaseLib.Tests
{
    public class WorkTests
    {
        private class CountingWorker : GenericWorkDispatcher
        {
            /// <summary>
            /// One counter per task, incremented with Interlocked because tasks run on parallel
            /// threads.
            /// </summary>
            public readonly int[] counts;
            public readonly int failAt;

            public CountingWorker(int nThreads, int nTasks, string infoFolder, int failAt)
                : base(nThreads, nTasks, infoFolder, false)
            {
                counts = new int[nTasks];
                this.failAt = failAt;
            }

            public override void Calculation(string[] args)
            {
                int i = int.Parse(args[0]);
                // Only the task at index failAt throws, and its message carries the second
                // argument; -1 means no task fails.
                if (i == failAt)
                {
                    throw new InvalidOperationException("bad " + args[1]);
                }
                Interlocked.Increment(ref counts[i]);
                Thread.Sleep(2);
            }

            protected override object[] GetArguments(int taskIndex)
            {
                // In Calculation, args[0] holds the index and args[1] the text of 0.1.
                return new object[] {taskIndex, 0.1};
            }

            protected override int Id => 1;
            /// <summary>
            /// The prefix is written as the second line of each finished file.
            /// </summary>
            protected override string MessagePrefix => "Counting";
            protected override string Executable64Bit => "none.exe";
        }

        private static string NewFolder()
        {
            // A unique folder per test keeps the status files of different runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "worktests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void DispatcherRunsEachTaskOnceAndWritesStatus()
        {
            string folder = NewFolder();
            var w = new CountingWorker(4, 40, folder, -1);
            // The counts are checked right after Start returns, so Start must block until every
            // task has ended.
            w.Start();
            Assert.All(w.counts, c => Assert.Equal(1, c));
            Assert.Equal(40, Directory.GetFiles(folder, "*.started.txt").Length);
            string[] finished = Directory.GetFiles(folder, "*.finished.txt");
            Assert.Equal(40, finished.Length);
            Assert.Equal("Counting", File.ReadAllLines(finished[0])[1]);
            FileUtils.Rmdir(folder);
        }

        [Fact]
        public void DispatcherReportsFailingTask()
        {
            string folder = NewFolder();
            var w = new CountingWorker(3, 20, folder, 7);
            // The failure is rethrown as an Exception naming the task index and the original
            // message, and the message is also written to a single error file.
            Exception e = Assert.Throws<Exception>(() => w.Start());
            Assert.Contains("task 7", e.Message);
            Assert.Contains("bad 0.1", e.Message);
            string error = Directory.GetFiles(folder, "*.error.txt").Single();
            Assert.Contains("bad 0.1", File.ReadAllText(error));
            FileUtils.Rmdir(folder);
        }

        [Fact]
        public void BinaryWriteReadRoundTrip()
        {
            string file = Path.GetTempFileName();
            // Each array or string is written so that the matching Read restores nulls, empty
            // arrays and empty strings.
            BinaryWriter w = FileUtils.GetBinaryWriter(file);
            FileUtils.Write(new[] {1.5f, -2f}, w);
            FileUtils.Write(new[] {new[] {1, 2}, new int[0]}, w);
            FileUtils.Write(new[] {"a", null, ""}, w);
            FileUtils.Write((double[]) null, w);
            FileUtils.Write(new[] {long.MaxValue}, w);
            FileUtils.WriteString(null, w);
            w.Close();
            BinaryReader r = FileUtils.GetBinaryReader(file);
            Assert.Equal(new[] {1.5f, -2f}, r.ReadFloatArray());
            int[][] x = FileUtils.Read2DInt32Array(r);
            Assert.Equal(new[] {1, 2}, x[0]);
            Assert.Empty(x[1]);
            Assert.Equal(new[] {"a", null, ""}, FileUtils.ReadStringArray(r));
            Assert.Null(FileUtils.ReadDoubleArray(r));
            Assert.Equal(new[] {long.MaxValue}, FileUtils.ReadInt64Array(r));
            Assert.Null(FileUtils.ReadString(r));
            // The stream ends exactly at the last read, so every writer and reader pair consumed
            // the same bytes.
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
            r.Close();
            File.Delete(file);
        }
    }
}
