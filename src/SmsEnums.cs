namespace Solnovio.FennoBex
{
    /// <summary>
    /// Mode of the SMS communication with GSM gate.
    /// </summary>
    public enum SmsCommunicationMode : byte
    {
        /// <summary>
        /// PDU mode
        /// </summary>
        PDU = 0,
        /// <summary>
        /// Text mode
        /// </summary>
        Text = 1
    }

    /// <summary>
    /// Encoding of the SMS messages.
    /// </summary>
    public enum SmsEncoding : byte
    {
        /// <summary>
        /// GSM 7-bit alphabet
        /// </summary>
        Gsm7 = 0,
        /// <summary>
        /// Unicode (UTF-16)
        /// </summary>
        Unicode = 247
    }
}
