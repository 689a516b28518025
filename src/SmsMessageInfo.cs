using System;
using System.Linq;
using System.Security;

namespace Solnovio.FennoBex
{
    /// <summary>
    /// SMS message sending result
    /// </summary>
    public enum SmsStatus
    {
        /// <summary>
        /// SMS message was recieved
        /// </summary>
        RecievedUnread,
        /// <summary>
        /// SMS message was recieved and had been read
        /// </summary>
        RecievedRead,
        /// <summary>
        /// SMS message has not been processed
        /// </summary>
        Unsent,
        /// <summary>
        /// SMS message was send
        /// </summary>
        Sent,
        /// <summary>
        /// All types of messages
        /// </summary>
        All
    }

    /// <summary>
    /// Message information
    /// </summary>
    public class SmsMessageInfo
    {
        /// <summary>
        /// Unique index i sms storage
        /// </summary>
        public int Index = -1;
        /// <summary>
        /// SMS message status
        /// </summary>
        public SmsStatus Status;
        /// <summary>
        /// From/To phoneNr
        /// </summary>
        public string PhoneNr;
        /// <summary>
        /// Time state that is formated as: yy/MM/dd,HH:mm:ss+ff
        /// </summary>
        public DateTime TimeStamp;
        /// <summary>
        /// SMS message content
        /// </summary>
        public string Text;

        /// <summary>
        /// Returns a string representation of the sms infomation
        /// </summary>
        public override string ToString()
        {
            // The timestamp is printed with a four-digit year, while the modem sends it as
            // yy/MM/dd,HH:mm:ss+ff.
            return string.Format(
                "Message index: {0}\r\nFrom/To: {1} Recieved/Sent: {2} Status: {3}\r\n{4}",
                this.Index, this.PhoneNr, this.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss.ff"), this.Status, this.Text
                );
        }

        /// <summary>
        /// Returns information about this sms as an XML 
        /// </summary>
        public string ToXml()
        {
            // Control characters below 32 are mapped back to printable ones before escaping, so a
            // Gsm7 text that went through escapeGsm7ProblematicCharacters on this side reads as
            // '@', '$' and '_' again in the XML.
            return string.Format(
                "<sms index=\"{0}\" phone=\"{1}\" timestamp=\"{2}\" status=\"{3}\">{4}</sms>",
                this.Index, SecurityElement.Escape(this.PhoneNr), this.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss.ff"), this.Status, SecurityElement.Escape(removeProblematocCharactersForHeG(this.Text))
                );
        }

        /// <summary>
        /// Removes combinations of characters that cannot be parsed by HeG system
        /// </summary>
        /// <param name="text">Text message to be cleared</param>
        /// <returns>Text without problematic sequences</returns>
        private string removeProblematocCharactersForHeG(string text)
        {
            // Every control character from 0 to 31 except CR and LF is replaced; line breaks in
            // the message text are kept as they are.
            string res = text;
            for(byte i = 0; i < 32; i++)
            {
                char replaceWith = '?';
                switch (i)
                {
                    // 0, 2 and 17 are the bytes that escapeGsm7ProblematicCharacters writes for
                    // '@', '$' and '_', so they turn back into those characters; any other control
                    // character becomes '?'.
                    case 0: replaceWith = '@';
                        break;
                    case 2: replaceWith = '$';
                        break;
                    case 17: replaceWith = '_';
                        break;
                    default: replaceWith = '?';
                        break;
                }
                // CR and LF are skipped here, so multi-line texts keep their layout in the XML.
                if(i != '\r' && i!= '\n')
                    res = res.Replace(Convert.ToChar(i), replaceWith);
            }

            return res;
            
        }
    }
}
