namespace ObdaLio.MaxQb
{
	/// <summary>
	/// Result of the asynchronous retrieveData web-service call: the first entry of the returned values.
	/// </summary>
	public class retrieveDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal retrieveDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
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
