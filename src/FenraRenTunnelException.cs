namespace Solnovio.FennoBex {
    using System;

    /// <summary>
    /// Represents errors that occur during tunnel operation.
    /// </summary>
    public class FenraRenTunnelException : System.Exception
    {
        #region constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="FenraRenTunnelException"/> class.
        /// </summary>
        public FenraRenTunnelException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FenraRenTunnelException"/> class.
        /// </summary>
        /// <param name="msg">Message string</param>
        public FenraRenTunnelException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FenraRenTunnelException"/> class with an inner exception.
        /// </summary>
        /// <param name="msg">Message text</param>
        /// <param name="inEx">Inner exception</param>
        public FenraRenTunnelException(string msg, System.Exception inEx) : base(msg, inEx)
        {
        }
        #endregion
    }
}
