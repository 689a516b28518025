namespace Solnovio.FennoBex {
    using System;

	/// <summary>
	/// Derives from ApplicationException, so catching FenraRenTunnelException does not catch it.
	/// </summary>
	public class FenraRenTimeOutException : ApplicationException
	{
		public FenraRenTimeOutException(string message) : base(message)
		{
		}

        public FenraRenTimeOutException(string message, Exception innerException): base(message, innerException)
		{
		}
	}
}
