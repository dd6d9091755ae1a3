namespace ObdaLio.MaxQb
{
	/// <summary>
	/// Event data of the asynchronous uploadData web-service call.
	/// </summary>
	public class uploadDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		internal uploadDataCompletedEventArgs(System.Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
		}
	}
}
