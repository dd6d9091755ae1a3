namespace BaseLib.Util
{
    /// <summary>
    /// One job of a pipeline: Start runs it to the end (and throws when it fails), Abort stops it
    /// from another thread.
    /// </summary>
    public abstract class WorkDispatcher
    {
        /// <summary>
        /// True where a partial run may start with this job.
        /// </summary>
        public virtual bool IsFallbackPosition
        {
            get { return true; }
        }

        /// <summary>
        /// The job name shown to the user.
        /// </summary>
        public abstract string GetMessagePrefix();

        public abstract void Start();

        public abstract void Abort();
    }
}
