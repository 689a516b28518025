/*
 * Defines an ApplicationException subclass that is raised with a message and can optionally wrap
 * the exception that caused it.
 */
namespace Solnovio.FennoBex {
    using System;

	public class FenraRenLrcErrorException : ApplicationException
	{
		#region constructor
		public FenraRenLrcErrorException(string message) : base(message)
		{
		}

        public FenraRenLrcErrorException(string message, Exception innerException): base(message, innerException)
		{
		}
		#endregion constructor
	}
}
