/*
 * Spreads the indices 0..nTasks-1 over a fixed set of background threads. Each worker claims the
 * next index from a shared counter until none remain or a task has failed. Start waits for every
 * worker and then reports the first recorded error, and it calls Abort if its own thread is
 * aborted while waiting.
 */
using System;
using System.Threading;

namespace BaseLib.Util
{
    /// <summary>
    /// Runs calculation(i) for every i in 0..nTasks-1 on up to nThreads threads. Start blocks until
    /// all are done and rethrows the first exception of a task.
    /// </summary>
    public class ThreadDistributor
    {
        private readonly int nThreads;
        private readonly int nTasks;
        private readonly Action<int> calculation;
        private Thread[] threads;
        private int next;
        private Exception error;

        public ThreadDistributor(int nThreads, int nTasks, Action<int> calculation)
        {
            // There are never more threads than tasks, but always at least one, even when nTasks
            // is 0; with 8 threads and 3 tasks, 3 threads start.
            this.nThreads = Math.Max(1, Math.Min(nThreads, nTasks));
            this.nTasks = nTasks;
            this.calculation = calculation;
        }

        public void Start()
        {
            // Starting at -1 makes the first Interlocked.Increment hand out index 0.
            next = -1;
            error = null;
            threads = new Thread[nThreads];
            for (int i = 0; i < nThreads; i++)
            {
                threads[i] = new Thread(Work) {IsBackground = true};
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
                // The original exception is kept as the inner exception.
                throw new Exception(error.Message, error);
            }
        }

        private void Work()
        {
            int i;
            // Each increment claims a distinct index, so no task runs twice; once an error is
            // recorded, workers take no new indices.
            while (error == null && (i = Interlocked.Increment(ref next)) < nTasks)
            {
                try
                {
                    calculation(i);
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    // Only the first exception is kept, because later ones find error already set.
                    Interlocked.CompareExchange(ref error, e, null);
                }
            }
        }

        public void Abort()
        {
            if (threads == null)
            {
                return;
            }
            foreach (Thread t in threads)
            {
                if (t.IsAlive)
                {
                    t.Abort();
                }
            }
        }
    }
}
