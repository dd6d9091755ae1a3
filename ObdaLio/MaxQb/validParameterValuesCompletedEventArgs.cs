namespace ObdaLio.MaxQb
{
	/// <summary>
	/// Event data of the asynchronous validParameterValues web-service call.
	/// </summary>
	public class validParameterValuesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		internal validParameterValuesCompletedEventArgs(System.Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
		}
	}
}
