/*
 * Defines an ApplicationException subclass with the same two constructors as
 * FenraRenLrcErrorException, so both are built the same way.
 */
namespace Solnovio.FennoBex {
    using System;

	public class FenraRenMessageNotCompleteException : ApplicationException
	{
		#region constructor
		public FenraRenMessageNotCompleteException(string message) : base(message)
		{
		}

        /// <summary>
        /// Passes the cause to the base class, which exposes it as InnerException.
        /// </summary>
        public FenraRenMessageNotCompleteException(string message, Exception innerException): base(message, innerException)
		{
		}
		#endregion constructor
	}
}
