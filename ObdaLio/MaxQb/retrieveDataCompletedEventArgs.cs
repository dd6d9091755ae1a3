namespace ObdaLio.MaxQb
{
	/// <summary>
	/// Event data of the asynchronous retrieveData web-service call.
	/// </summary>
	public class retrieveDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		internal retrieveDataCompletedEventArgs(System.Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
		}
	}
}
