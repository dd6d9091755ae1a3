namespace ObdaLio.MaxQb
{
	/// <summary>
	/// Result of the asynchronous uploadData web-service call: the first entry of the returned values.
	/// </summary>
	public class uploadDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal uploadDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}

		public object Result
		{
			get
			{
				RaiseExceptionIfNecessary();
				return results[0];
			}
		}
	}
}
