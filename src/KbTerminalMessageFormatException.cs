namespace Solnovio.FennoBex {
    using System;

    /// <summary>
    /// Thrown when a terminal message does not have the expected form (header, data length, CRC or
    /// a mandatory data field).
    /// </summary>
    public class KbTerminalMessageFormatException : FenraRenTunnelException
    {
        #region constructor
        public KbTerminalMessageFormatException(string message) : base(message)
        {
        }

        public KbTerminalMessageFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }
        #endregion constructor
    }
}
