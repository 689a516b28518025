/*
 * Provides the shared serial-port and logging core for card terminal communicators. A derived
 * class supplies the port settings through SetPortSettings and builds DoPayment on the opened
 * port. Every constructor that opens the port calls SetPortSettings before OpenPort. WriteLog
 * collects entries in memory, and they reach the file only when Dispose appends the buffer, so a
 * communicator that is never disposed leaves just the file header. The constructors taking
 * externalPortRemote can skip port setup entirely.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace Solnovio.FennoBex
{
    public abstract class CardTerminalComCommunicatorBase : IDisposable
    {
        protected SerialPort _port;
        /// <summary>
        /// In-memory buffer created by PrepareLogFile and filled by WriteLog; Dispose copies its
        /// whole text into the log file in one append.
        /// </summary>
        protected StringWriter _logWriter;
        protected string _log = string.Empty;
        protected string _logFile = string.Empty;
        /// <summary>
        /// Set by WriteLog when an Error entry is written. In ErrorsOnly mode Dispose writes the
        /// buffer only when this is true, and then writes all of it, Info entries included.
        /// </summary>
        protected bool _errorLogged = false;

        protected int _baudRate;
        protected Parity _parity;
        protected int _dataBits;
        protected StopBits _stopBits;
        protected Handshake _handShake;
        protected int _readTimeOut;
        protected int _writeTimeOut;
        protected int _maxRepeatAttempts;

        protected string _com;
        public string ComAddress
        {
            get { return _com; }
            set { _com = value; }
        }

        protected Logging _logging = Logging.None;
        public Logging Logging
        {
            get { return _logging; }
            set { _logging = value; }
        }

        protected string _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cslog");
        public string LogPath
        {
            get { return _logPath; }
            set { _logPath = value; }
        }

        protected LoggingPeriod _logPeriod = LoggingPeriod.None;
        public LoggingPeriod LoggingPeriod
        {
            get { return _logPeriod; }
            set { _logPeriod = value; }
        }


        protected string _currency = "203";
        public string Currency
        {
            get { return _currency; }
            set { _currency = value; }
        }
        protected string _ecrId = string.Empty;
        public string EcrId
        {
            get { return _ecrId; }
            set { _ecrId = value; }
        }
        /// <summary>
        /// The port settings are set and the port is opened here. Logging, LogPath and
        /// LoggingPeriod set after construction take effect: the log file is prepared at the first
        /// log entry.
        /// </summary>
        public CardTerminalComCommunicatorBase(string comAddress)
        {
            // SetPortSettings is dispatched virtually from the base constructor, so the override
            // runs before any derived constructor body and must rely only on what it assigns
            // itself.
            _com = comAddress;
            SetPortSettings();
            OpenPort();
        }
        /// <summary>
        /// With externalPortRemote true, SetPortSettings and OpenPort are both skipped, leaving
        /// _port null and the settings fields at their defaults.
        /// </summary>
        public CardTerminalComCommunicatorBase(string comAddress, bool externalPortRemote)
        {
            _com = comAddress;
            if (!externalPortRemote)
            {
                SetPortSettings();
                OpenPort();
            }
        }
        public CardTerminalComCommunicatorBase(string comAddress, Logging logging, string logPath, LoggingPeriod logPeriod)
        {
            _com = comAddress;
            SetPortSettings();
            // The port opens before the logging settings are applied, so a failure in OpenPort
            // throws before any log file exists.
            OpenPort();

            _logging = logging;

            // An empty or null logPath keeps the default "cslog" folder under the application base
            // directory.
            if (!string.IsNullOrEmpty(logPath))
                _logPath = logPath;

            _logPeriod = logPeriod;

            if (_logging != Logging.None)
            {
                PrepareLogFile();
                WriteLog(string.Format("Communicator created for port {0}.", _com), LogEntryType.Info);
            }
        }
        public CardTerminalComCommunicatorBase(string comAddress, Logging logging, string logPath, LoggingPeriod logPeriod,
                                                bool externalPortRemote)
        {
            _com = comAddress;
            if (!externalPortRemote)
            {
                SetPortSettings();
                OpenPort();
            }

            _logging = logging;

            if (!string.IsNullOrEmpty(logPath))
                _logPath = logPath;

            _logPeriod = logPeriod;

            if (_logging != Logging.None)
            {
                PrepareLogFile();
                WriteLog(string.Format("Communicator created for port {0}.", _com), LogEntryType.Info);
            }
        }


        // method for initialising port settings (baud rate, parity, data bits, etc.)
        protected abstract void SetPortSettings();

        //method for starting payment by card
        public abstract CardTransactionResult DoPayment(decimal amount, string referenceNo);

        #region [ Implementation of IDisposable]

        public void Dispose()
        {
            // _port is null when the address does not start with COM or when externalPortRemote
            // skipped port setup.
            if (_port != null && _port.IsOpen)
            {
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
                _port.Close();
            }
            // WriteLog prepares the log file when Logging was switched on after construction.
            if (_logging != Logging.None)
            {
                WriteLog(string.Format("Communicator closed for port {0}.", _com), LogEntryType.Info);
                _logWriter.WriteLine("----------------  END  -------------------");

                // In every mode except ErrorsOnly the buffer always reaches the file; in
                // ErrorsOnly it is written only if some Error entry was logged.
                if (_logging != Logging.ErrorsOnly || _errorLogged)
                {
                    File.AppendAllText(_logFile, _logWriter.ToString());
                }

                _logWriter.Close();
            }
        }

        #endregion

        protected void OpenPort()
        {
            // Addresses not starting with COM, in any letter case, leave _port null and open
            // nothing, without raising an error.
            if (!_com.ToUpper().StartsWith("COM"))
            {
                return;
            }
                
            _port = new SerialPort(_com, _baudRate, _parity, _dataBits, _stopBits);
            _port.Handshake = _handShake;
            _port.ReadTimeout = _readTimeOut;
            _port.WriteTimeout = _writeTimeOut;
            _port.Open();
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }
        protected void PrepareLogFile()
        {
            if (_logging == Logging.None)
                return;

            if (!Directory.Exists(_logPath))
                Directory.CreateDirectory(_logPath);


            // The name is this fixed stem plus a period suffix plus .log: Daily adds an underscore
            // and yyyyMMdd, Monthly an underscore and yyyyMM, Annually the four-digit year, None
            // nothing. The date is taken once, here, so Dispose later appends to the file chosen
            // at this moment.
            _logFile = Path.Combine(_logPath, "ino_cs_terminal_com_log");

            switch (_logPeriod)
            {

                case LoggingPeriod.Daily:
                    _logFile += DateTime.Now.ToString("_yyyyMMdd");
                    break;
                case LoggingPeriod.Monthly:
                    _logFile += DateTime.Now.ToString("_yyyyMM");
                    break;
                case LoggingPeriod.Annually:
                    _logFile += DateTime.Now.Year.ToString();
                    break;
                case LoggingPeriod.None:
                    break;
                default:
                    break;
            }

            _logFile += ".log";

            // The header line is written only when the file is new, so later runs append below the
            // existing content.
            if (!File.Exists(_logFile))
                File.WriteAllText(_logFile, "INO CS INGENICO TERMINAL LOG FILE\r\n", Encoding.ASCII);


            _logWriter = new StringWriter();

            _logWriter.WriteLine();
            _logWriter.WriteLine("---------------- BEGIN -------------------");

        }

        protected void WriteLog(string message, LogEntryType type)
        {
            if (_logging == Logging.None)
                return;

            if (_logWriter == null)
                PrepareLogFile();

            _logWriter.WriteLine(string.Format("{0} ({1}): {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), type, message));
            if (type == LogEntryType.Error)
                _errorLogged = true;
        }

        protected string MaskCardNumber(string cardNumber)
        {
            // Keeps the first and last four characters and replaces the middle with X; for
            // example, a 16-digit number becomes four digits, eight X and four digits. Input
            // shorter than 8 is returned as is, and an 8-character input gets an empty middle, so
            // it also comes back unchanged.
            if (cardNumber.Length < 8)
                return cardNumber;
            string mask = "XXXXXXXXXXXXXXXXXXXX";
            return cardNumber.Substring(0, 4) + mask.Substring(0, cardNumber.Length - 8) + cardNumber.Substring(cardNumber.Length - 4, 4);
        }
    }
}
