namespace ObdaLio.MaxQb
{
	/// <summary>
	/// Event data of the asynchronous login web-service call.
	/// </summary>
	public class loginCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		internal loginCompletedEventArgs(System.Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
		}
	}
}
