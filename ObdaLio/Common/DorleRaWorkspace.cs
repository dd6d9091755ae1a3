using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;

namespace ObdaLio.Common
{
    /// <summary>
    /// Runs the jobs of a workflow one after the other, printing each step's name as it starts
    /// and finishes. A failing job stops the run with an exception.
    /// </summary>
    public class DorleRaWorkspace
    {
        private IList<WorkDispatcher> jobs = new WorkDispatcher[0];
        private WorkDispatcher current;
        private volatile bool aborted;

        public void SetJobs(IList<WorkDispatcher> jobs)
        {
            this.jobs = jobs;
        }

        /// <summary>
        /// The jobs write their task status files into infoFolder, which is created if missing.
        /// </summary>
        public void Work(string infoFolder)
        {
            aborted = false;
            if (!string.IsNullOrEmpty(infoFolder))
            {
                Directory.CreateDirectory(infoFolder);
            }
            for (int i = 0; i < jobs.Count && !aborted; i++)
            {
                current = jobs[i];
                string name = current.GetMessagePrefix();
                Console.WriteLine("[{0}/{1}] {2}: started {3:T}", i + 1, jobs.Count, name, DateTime.Now);
                try
                {
                    current.Start();
                }
                catch (Exception e)
                {
                    Console.WriteLine("[{0}/{1}] {2}: failed", i + 1, jobs.Count, name);
                    throw new Exception(name + " failed: " + e.Message, e);
                }
                finally
                {
                    current = null;
                }
                Console.WriteLine("[{0}/{1}] {2}: finished {3:T}", i + 1, jobs.Count, name, DateTime.Now);
            }
        }

        /// <summary>
        /// Stops the running job; no further job is started.
        /// </summary>
        public void Abort()
        {
            aborted = true;
            WorkDispatcher job = current;
            if (job != null)
            {
                job.Abort();
            }
        }
    }
}
