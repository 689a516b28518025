using System.Text;

namespace Solnovio.FennoBex {
    /// <summary>
    /// Configuration of the GSM gate communicator.
    /// </summary>
    public class SmsGateCommunicatorConfig {
        private string _com;
        private string _adminPhone;
        private int _delayAfterSend;

        /// <summary>
        /// Encoding of the sent messages: GSM 7-bit alphabet or Unicode.
        /// </summary>
        public SmsEncoding SmsEncoding {
            get {
                return _smsEncoding;
            }
            set {
                this._smsEncoding = value;
            }
        }

        /// <summary>
        /// Gsm7 is the default, which gives 160 characters per part; Unicode lowers this to 70 in
        /// the communicator.
        /// </summary>
        private SmsEncoding _smsEncoding = SmsEncoding.Gsm7;
        /// <summary>
        /// Maximum number messages to be kept in memory before old messages are deleted. Set 0 for no deletion/limitation.
        /// </summary>
        public int NumberOfMassgesInMem {
            get {
                return _maxMesgInMem;
            }
            set {
                _maxMesgInMem = value;
            }
        }

        /// <summary>
        /// Used by DeleteOldMessages as the number of newest read messages to keep; with 0, every
        /// read message is kept.
        /// </summary>
        private int _maxMesgInMem = 0;
        
        /// <summary>
        /// COM port name that the GSM gate is connected to.
        /// </summary>
        public string ComAddress {
            get {
                return _com;
            }
            set {
                this._com = value;
            }
        }
        /// <summary>
        /// User phone number, is not needed for anithing, fill it if you wish
        /// </summary>
        public string AdminPhoneNumber {
            get {
                return _adminPhone;
            }
            set {
                this._adminPhone = value;
            }
        }
        /// <summary>
        /// Means if the simple ASCII text messages are send or a PDU. For most users simply ASCII is enough.
        /// </summary>
        public SmsCommunicationMode CommunicationMode {
            get {
                return _mode;
            }
            set {
                this._mode = value;
            }
        }
        /// <summary>
        /// The numeric value of this enum is sent as the AT+CMGF argument, so Text must stay 1 and
        /// PDU 0.
        /// </summary>
        private SmsCommunicationMode _mode = SmsCommunicationMode.Text;
        /// <summary>
        /// Set to true if you are expecting recieved messages to be in hexa format
        /// </summary>
        public bool TryConvertFromHexa {
            get {
                return this._tryHex;
            }
            set {
                this._tryHex = value;
            }
        }
        /// <summary>
        /// The conversion happens only in Text mode, and only when a received text has a length
        /// divisible by 4 and contains nothing but uppercase hex digits.
        /// </summary>
        private bool _tryHex = false;
        /// <summary>
        /// Delay after the SMS is sent (milliseconds)
        /// </summary>
        public int DelayAfterSend
        {
            // The value is passed straight to Thread.Sleep after each message part is written, so
            // it must be 0 or more, or -1, which blocks forever.
            get
            {
                return _delayAfterSend;
            }
            set
            {
                _delayAfterSend = value;
            }
        }
    }
}
