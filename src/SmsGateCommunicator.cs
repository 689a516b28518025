/*
 * Talks to a GSM gate over one serial port using AT commands. Each constructor stores the
 * configuration and opens the port, then checks it with a bare AT, sets the message mode with
 * +CMGF and the data coding scheme with +CSMP; if any check fails, the port is closed and the
 * exception rethrown. SendShortMessage splits long text, waits for the ">" prompt after +CMGS,
 * writes the encoded body ended by Ctrl+Z and reads lines until a +CMGS confirmation or an error.
 * GetShortMessages sends +CMGL and parses header and text line pairs until OK, and
 * DeleteOldMessages pairs that listing with +CMGD. Every method shares the same port, and the
 * fixed pauses and buffer drains let each call consume only its own command's reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Globalization;

namespace Solnovio.FennoBex
{
    /// <summary>
    /// SDK that makes it easy to comunicate with GSM gate using AT siries commands. Uses SerialPort object for port communication.
    /// </summary>
    public class SmsGateCommunicator : IDisposable
    {
        /// <summary>
        /// Replacing the configuration after construction does not rerun openPort or recompute
        /// _maxMessageLength, so the gate keeps the mode and coding set at construction while later
        /// calls read the new values.
        /// </summary>
        private SmsGateCommunicatorConfig _config;
        public SmsGateCommunicatorConfig Config
        {
            get { return _config; }
            set { _config = value; }
        }

        /// <summary>
        /// Opened by the constructors and closed by Dispose; every read and write below goes
        /// through this one instance.
        /// </summary>
        private SerialPort _port;

        /// <summary>
        /// Creates gate communicator object with preset property values.
        /// </summary>
        /// <param name="comAddress">Port that the gate is connected to.</param>
        public SmsGateCommunicator(string comAddress)
        {
            this._config = new SmsGateCommunicatorConfig();
            this._config.ComAddress = comAddress;
            // _maxMessageLength keeps its 160 default here, which matches the Gsm7 encoding of a
            // freshly created config.
            openPort();
        }

        /// <summary>
        /// Creates communicator object with set up parameters.
        /// </summary>
        /// <param name="config">Configuration for the comunicarot where,port name must be set</param>
        public SmsGateCommunicator(SmsGateCommunicatorConfig config)
        {
            this._config = config;
            // UCS-2 text fits 70 characters in one message and the GSM 7-bit alphabet fits 160, so
            // this limit drives splitting in SendShortMessage.
            _maxMessageLength = _config.SmsEncoding == SmsEncoding.Unicode ? 70 : 160;
            openPort();
        }

        private int _baudRate = 19200;
        private Parity _parity = Parity.None;
        private int _dataBits = 8;
        private StopBits _stopBits = StopBits.One;
        private Handshake _handShake = Handshake.RequestToSend;
        /// <summary>
        /// 150000 ms (150 s) serves as the SerialPort timeouts and also as the limit of the polling
        /// loops that wait for replies.
        /// </summary>
        private int _readTimeOut = 150000;
        private int _writeTimeOut = 150000;

        /// <summary>
        /// Pause in milliseconds between writing a command and reading, and after reads, giving the
        /// gate time to fill the buffer.
        /// </summary>
        private int _pauseForRead = 100;

        private int _maxMessageLength = 160;
        /// <summary>
        /// Opens a port that communicates with GSM gate.
        /// </summary>
        private void openPort()
        {
            // Fixed line settings: 19200 baud, 8 data bits, no parity, one stop bit, with RTS/CTS
            // handshake set just after.
            this._port = new SerialPort(this.Config.ComAddress, _baudRate, _parity, _dataBits, _stopBits);
            this._port.Handshake = _handShake;
            this._port.ReadTimeout = _readTimeOut;
            this._port.WriteTimeout = _writeTimeOut;

            this._port.Open();

            try
            {
                // An empty command name sends just "AT" plus CR; after the echo is stripped the
                // reply must be exactly "OK".
                string response = sendAtCommandAndGetResponse(string.Empty);
                if (response != "OK")
                    throw new ApplicationException(
                        string.Format("The communication with GSM gate could not be verified.\r\nThe AT response is: {0}", response)
                        );

                // Sends the enum's byte value, so Text becomes "AT+CMGF=1" and PDU becomes
                // "AT+CMGF=0".
                response = sendAtCommandAndGetResponse("+CMGF", ((byte)_config.CommunicationMode).ToString());
                if (response != "OK")
                    throw new ApplicationException(string.Format(
                        "Could not set the desired mode {0}.\r\nResponse from gate: {1}",
                        _config.CommunicationMode, response
                        ));

                // The last +CSMP parameter is the data coding scheme: "8" selects UCS-2 for
                // Unicode, "0" the default 7-bit alphabet.
                string dcsValue = this._config.SmsEncoding == SmsEncoding.Unicode ? "8" : "0";
                response = sendAtCommandAndGetResponse("+CSMP", "17", "167", "0", dcsValue);
                if(response != "OK")
                    throw new ApplicationException(string.Format(
                        "Could not set the desired encoding {0}.\r\nResponse from gate: {1}",
                        _config.SmsEncoding, response
                        ));
            }
            catch
            {
                // A failed check leaves the constructor with no object to dispose, so the port is
                // closed here.
                this._port.Close();
                // A bare throw rethrows the original exception with its stack trace after the port
                // is closed.
                throw;
            }
        }

        /// <summary>
        /// Disposes the SerialPort object.
        /// </summary>
        public void Dispose()
        {
            // Guarded by IsOpen so a second Dispose call does nothing; the pause after Close gives
            // the port time to release.
            if (this._port.IsOpen)
            {
                this._port.Close();
                Thread.Sleep(_pauseForRead);
            }
        }

        /// <summary>
        /// Control codes. Usefull if operating communication withou SDK.
        /// </summary>
        internal static class ControlCodes
        {
            /// <summary>
            /// CR ends every AT command line, CtrlZ ends a message body after the "&gt;" prompt,
            /// and the two ToDA values are sent as the address type in +CMGS.
            /// </summary>
            public static byte CR = 13;
            public static byte ESC = 27;
            public static byte CtrlZ = 26;
            public static byte ToDAInternational = 145;
            public static byte ToDANational = 129;
        }



        #region at Commands
        /// <summary>
        /// Sends an AT command to GSM gate.
        /// </summary>
        /// <param name="commandName">Name of the command</param>
        /// <param name="param">Array of parameters</param>
        private void sendAtCommand(string commandName, params string[] param)
        {
            // Builds "AT" + name, then "=" and the parameters joined by commas, e.g. ("+CMGL",
            // "\"ALL\"") gives AT+CMGL="ALL". Nothing is read back; the caller reads the reply
            // itself.
            string atCommand = "AT" + commandName;
            if (param.Length > 0)
            {
                atCommand += "=";
                for (int i = 0; i < param.Length; i++)
                {
                    if (i > 0)
                        atCommand += ",";
                    atCommand += param[i];
                }
            }
            // ASCII encoding yields one byte per character, so the buffer is the command length
            // plus one byte for the trailing CR.
            byte[] data = new byte[atCommand.Length + 1];
            System.Text.Encoding.ASCII.GetBytes(atCommand).CopyTo(data, 0);
            data[data.Length - 1] = SmsGateCommunicator.ControlCodes.CR;
            _port.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Sends an AT command to GSM gate.
        /// </summary>
        /// <param name="commandName">Name of the command</param>
        /// <param name="param">Array of parameters</param>
        /// <returns>Result of the send command</returns>
        private string sendAtCommandAndGetResponse(string commandName, params string[] param)
        {
            string atCommand = "AT" + commandName;
            if (param.Length > 0)
            {
                atCommand += "=";
                for (int i = 0; i < param.Length; i++)
                {
                    if (i > 0)
                        atCommand += ",";
                    atCommand += param[i];
                }
            }
            byte[] data = new byte[atCommand.Length + 1];
            System.Text.Encoding.ASCII.GetBytes(atCommand).CopyTo(data, 0);
            data[data.Length - 1] = SmsGateCommunicator.ControlCodes.CR;
            _port.Write(data, 0, data.Length);

            // The reply is read only after the pause; whatever has arrived by then is taken as the
            // full reply.
            Thread.Sleep(_pauseForRead);
            string response = readFromPortActive();
            // With echo on, the reply starts with the sent command. Everything up to and including
            // the first CR is dropped, then every CRLF is removed, so "AT+CMGF=1\r\r\nOK\r\n"
            // becomes "OK". A reply without echo is returned unchanged.
            if (response.StartsWith("AT"))
            {
                response = response.Remove(0, response.IndexOf((char)ControlCodes.CR) + 1);
                response = response.Replace("\r\n", string.Empty);
            }
            Thread.Sleep(_pauseForRead);
            return response;
        }


        #endregion

        #region communication
        /// <summary>
        /// Reads a string from serial port action intensive loop expecting more than 0 bytes in buffer, returns read data.
        /// </summary>
        private string readFromPortActive()
        {
            //read those responses fom GSM gate, which should have been already sent
            DateTime startDateTime = DateTime.Now;
            TimeSpan waitingTime = DateTime.Now - startDateTime;
            // Polls every _pauseForRead ms until at least one byte is waiting or _readTimeOut has
            // passed; the time is measured here rather than through the port's ReadTimeout.
            while (_port.BytesToRead <= 0 && waitingTime.TotalMilliseconds <= _readTimeOut)
            {
                waitingTime = DateTime.Now - startDateTime;
                Thread.Sleep(_pauseForRead);
            }
            if (_port.BytesToRead == 0)
                throw new ApplicationException("No response from GSM Gate!");
            // One more pause lets the rest of the reply arrive; only the bytes counted after it
            // are read, and later bytes stay buffered for the next read.
            Thread.Sleep(_pauseForRead);
            int bytesToRead = _port.BytesToRead;
            byte[] data = new byte[bytesToRead];
            for (int i = 0; i < bytesToRead; i++)
            {
                data[i] = (byte)_port.ReadByte();
            }
            return System.Text.Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Reads a line from serial port action intensive loop waiting for bytes to be recieved.
        /// </summary>
        private string readLineFromPortActive()
        {
            // Blocks up to the port's ReadTimeout; SerialPort splits lines on "\n" by default, so
            // returned lines keep a trailing "\r", which is why callers use Trim or StartsWith.
            return _port.ReadLine();
        }
        #endregion

        #region Send SMS
        /// <summary>
        /// Sends a short message to recipient.
        /// </summary>
        /// <param name="phoneNumber">Addressee phone number in international format (with the "+" prefix) or in national format.</param>
        /// <param name="messageText">Message text (longer texts are split into several messages)</param>
        public void SendShortMessage(string phoneNumber, string messageText)
        {
            // Every piece from splitMessage is at most _maxMessageLength long, so the recursive
            // call takes the else branch; trimmed pieces that end up empty are skipped.
            if (messageText.Length > _maxMessageLength)
            {
                string[] msgs = splitMessage(messageText);
                for (int i = 0; i <= msgs.Length - 1; i++)
                {
                    if(msgs[i].Trim().Length > 0)
                        SendShortMessage(phoneNumber, msgs[i].Trim());
                }
            }
            else
            {
                // Produces e.g. AT+CMGS="<number>",145 for a number with a leading "+" or 129
                // otherwise; the gate must reply with the ">" prompt before the body is written.
                string response = sendAtCommandAndGetResponse("+CMGS", "\"" + phoneNumber + "\"",
                    phoneNumber.StartsWith("+") ? ControlCodes.ToDAInternational.ToString() : ControlCodes.ToDANational.ToString());
                if (response.Trim() != ">")
                    throw new ApplicationException("Got " + response + " inestad of carringe when sending SMS.");

                // The body is written raw without a CR; the CtrlZ byte at the end makes the gate
                // send it.
                byte[] messageData = getMessageAsByteArray(messageText);
                byte[] dataToSend = new byte[messageData.Length + 1];
                Array.Copy(messageData, 0, dataToSend, 0, messageData.Length);
                dataToSend[dataToSend.Length - 1] = ControlCodes.CtrlZ;

                _port.Write(dataToSend, 0, dataToSend.Length);
                // DelayAfterSend (ms, default 0) gives the gate time to transmit before the
                // confirmation lines are read.
                Thread.Sleep(this._config.DelayAfterSend);
                checkSendMessageResponse();
                Thread.Sleep(_pauseForRead);
            }
        }

        /// <summary>
        /// Transforms message text to appropriate byte array in depending on SMS mode.
        /// </summary>
        /// <param name="msgText">Message text</param>
        private byte[] getMessageAsByteArray(string msgText)
        {
            string s = msgText;
            // Accented letters are flattened only for Gsm7, because ASCII encoding would turn them
            // into '?'; Unicode keeps them for the hex conversion.
            if (_config.SmsEncoding == SmsEncoding.Gsm7)
                s = replaceDiacritics(s);
            
            byte[] res;

            if (_config.CommunicationMode == SmsCommunicationMode.Text)
            {
                if (_config.SmsEncoding == SmsEncoding.Gsm7)
                {
                    // Text mode with Gsm7: ASCII bytes, then @, $ and _ moved to their GSM 7-bit
                    // code points.
                    res = ASCIIEncoding.ASCII.GetBytes(s);
                    escapeGsm7ProblematicCharacters(ref res);
                }
                else
                {                                      
                    // Text mode with Unicode: the body is sent as hex of UTF-16 big-endian, four
                    // hex digits per character, e.g. "Ž" (U+017D) becomes "017D".
                    string resUtf16 = getStringAsUtf16Hexa(s);
                    res = ASCIIEncoding.ASCII.GetBytes(resUtf16);
                }
            }
            else
            {
                res = new byte[0];
            }
            return res;
        }

        private string getStringAsUtf16Hexa(string text)
        {
            byte[] data = System.Text.UnicodeEncoding.BigEndianUnicode.GetBytes(text);
            
            StringBuilder strBldr = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Bytes below 16 get a leading "0" so each byte is two digits; 0x0A gives "0A",
                // not "A".
                strBldr.AppendFormat("{0}{1:X}",
                    data[i] < 16 ? "0" : string.Empty,
                    data[i]
                    );
            }

            return strBldr.ToString();
        }

        /// <summary>
        /// Splits long messages 
        /// </summary>
        private string[] splitMessage(string messageText)
        {
            // Example with limit 160: length 350 gives 350/160+1 = 3 pieces and remainder 30, so
            // pieces of 160, 160 and 30. Length 320 gives remainder 0, so the count drops to 2 and
            // the last piece is a full 160.
            int numberOfItems = messageText.Length / _maxMessageLength + 1;
            int lastItemLength = messageText.Length % _maxMessageLength;
            if (lastItemLength == 0)
            {
                lastItemLength = _maxMessageLength;
                numberOfItems--;
            }

            string[] res = new string[numberOfItems];

            for (int i = 0; i < numberOfItems; i++)
                res[i] = messageText.Substring(_maxMessageLength * i,
                                               i == numberOfItems - 1 ? lastItemLength : _maxMessageLength);
            return res;
        }

        /// <summary>
        /// Checks the send message response.
        /// </summary>
        private void checkSendMessageResponse()
        {
            // Lines such as blanks or echoes are skipped until one starts with +CMGS, +CMS or
            // ERROR; the timeout is checked only between lines, each of which can itself block up
            // to ReadLine's timeout.
            string response = readLineFromPortActive();
            DateTime startDateTime = DateTime.Now;
            TimeSpan waitingTime = DateTime.Now - startDateTime;
            try
            {
                while (!response.StartsWith("+CMGS") && !response.StartsWith("+CMS") &&
                       !response.StartsWith("ERROR") && (waitingTime = DateTime.Now - startDateTime).TotalMilliseconds < _readTimeOut)
                    response = readLineFromPortActive();

                // After the +CMGS line one blank line is tolerated, then the next line must be
                // "OK". A timeout or error line leads to the else branch, which appends any
                // buffered bytes to the exception text.
                if (response.StartsWith("+CMGS"))
                {
                    response = readLineFromPortActive();
                    if (response.Trim().Length <= 0)
                        response = readLineFromPortActive();
                    if (response.Trim() != "OK")
                        throw new ApplicationException(
                            string.Format("Error sending message! OK excepted after +CMGS, bud {0} found.", response));
                }
                else
                {
                    response += _port.ReadExisting();
                    throw new ApplicationException(string.Format("Error sending message!\r\n{0}", response));
                }
            }
            finally
            {
                // Runs on success and failure alike, draining leftover bytes so the next command's
                // reply is not mixed with this one.
                if (this._port.BytesToRead > 0)
                    response = this._port.ReadExisting();
            }
        }
        #endregion

        #region Get SMS

        /// <summary>
        /// Order matches the SmsStatus enum, since a status is turned into its +CMGL string by
        /// index and back by position.
        /// </summary>
        private string[] _smsStatusStrings = { "REC UNREAD", "REC READ", "STO UNSENT", "STO SENT", "ALL" };

        /// <summary>
        /// Gets short messages based on gived status.
        /// </summary>
        /// <param name="status">Message status</param>
        /// <returns>List of message</returns>
        public List<SmsMessageInfo> GetShortMessages(SmsStatus status)
        {
            List<SmsMessageInfo> messages = new List<SmsMessageInfo>();

            // Sent without the read-back helper because the listing spans many lines, which are
            // read line by line below.
            sendAtCommand("+CMGL", "\"" + _smsStatusStrings[(int)status] + "\"");
            Thread.Sleep(_pauseForRead);

            messages = readMessagesFromListMessagesResponse();
            Thread.Sleep(_pauseForRead);
            // Ascending by TimeStamp, so the oldest messages come first; DeleteOldMessages relies
            // on that order.
            messages.Sort(compareMessagesByTimeStamp);
            return messages;
        }

        /// <summary>
        /// Reads all messages back. Each message info consists of 2 lines. This methot is used on a stream basis.
        /// </summary>
        private List<SmsMessageInfo> readMessagesFromListMessagesResponse()
        {
            List<SmsMessageInfo> messages = new List<SmsMessageInfo>();
            string response = readLineFromPortActive();
            DateTime startDateTime = DateTime.Now;
            TimeSpan waitingTime = DateTime.Now - startDateTime;
            try
            {
                // Reads until a line starting with OK. Each +CMGL header line is followed by one
                // text line; other lines are skipped, and an error line throws with the rest of
                // the buffer.
                while (!response.StartsWith("OK") && (waitingTime = DateTime.Now - startDateTime).TotalMilliseconds < _readTimeOut)
                {
                    if (response.StartsWith("+CMGL"))
                    {
                        SmsMessageInfo m = getSmsHeaderFromString(response);
                        m.Text = readLineFromPortActive().Trim();
                        if(_config.CommunicationMode == SmsCommunicationMode.Text && _config.TryConvertFromHexa)
                            tryParseTextFromUtf16Hex(ref m.Text);

                        messages.Add(m);                      
                    }
                    else if (response.StartsWith("ERROR") || response.StartsWith("+CMS ERROR"))
                    {
                        response += _port.ReadExisting();
                        throw new ApplicationException(string.Format("Error sending message!\r\n{0}", response));
                    }
                    response = readLineFromPortActive();
                }
            }
            finally
            {
                if (this._port.BytesToRead > 0)
                    response = this._port.ReadExisting();
            }
            return messages;
        }

        /// <summary>
        /// Converts only when the length is a multiple of 4 and every character is 0-9 or A-F;
        /// trimming those characters from both ends leaves an empty string only then. Lowercase hex
        /// stays as text, and a failed conversion keeps the original, e.g. "0041" becomes "A".
        /// </summary>
        private void tryParseTextFromUtf16Hex(ref string maybeHex)
        {
            if (maybeHex.Length % 4 != 0)
                return;

            char[] allowedChars = new char[]{ 
                '0','1','2','3','4','5','6','7','8','9', 'A', 'B', 'C', 'D', 'E','F'
            };

            if (maybeHex.Trim(allowedChars) != string.Empty)
                return;
            string res = maybeHex;
            try
            {
                res = this.getTextFromUtf16Hexa(maybeHex);
            }
            catch
            {
                res = maybeHex;
            }
            maybeHex = res;            
        }

        /// <summary>
        /// Creates a message from an +CMGL string
        /// </summary>
        /// <param name="cmglString">string beggining with +CMGL</param>
        private SmsMessageInfo  getSmsHeaderFromString(string cmglString)
        {
 	        SmsMessageInfo m = new SmsMessageInfo();
            if(!cmglString.StartsWith("+CMGL"))
                throw new ApplicationException("Message info must start with +CMGL!");
            // Removing 7 characters drops the "+CMGL: " prefix; with quotes gone, splitting on
            // commas gives index, status, number, an empty field, date and time as parts 0 to 5.
            string s = cmglString.Remove(0, 7).Trim();
            s = s.Replace("\"",string.Empty);
            string[] parts = s.Split(new char[]{','});
            if (!int.TryParse(parts[0], out m.Index))
                throw new ApplicationException(string.Format("Cannot convert message index {0} to number!", parts[0]));
            m.Status = getSmsStatusFromString(parts[1]);
            m.PhoneNr = parts[2];
            // Date and time are rejoined for the pattern; the two digits after "+" are read by the
            // ff specifier as hundredths of a second.
            if (!DateTime.TryParseExact(
                             parts[4] + "," + parts[5], 
                             "yy/MM/dd,HH:mm:ss+ff",
                             CultureInfo.InvariantCulture.DateTimeFormat,
                             DateTimeStyles.None,
                             out m.TimeStamp))
                throw new ApplicationException(string.Format("Cannot convert string {0} to timestamp!", parts[4]));
            return m;
        }

        /// <summary>
        /// Converts string to enum item
        /// </summary>
        /// <param name="statusString">Status as string</param>
        private SmsStatus getSmsStatusFromString(string statusString)
        {
            // Linear search over the status strings; an unmatched string leaves -1 and throws.
            int intId = -1;
            for(int i = 0; i<_smsStatusStrings.Length; i++)
                if(_smsStatusStrings[i] == statusString)
                    intId = i;
            if(intId == -1)
                throw new ApplicationException(string.Format("Unknown message status {0}!", statusString));
             return (SmsStatus) intId;
           
        }

        #endregion

        #region DeleteSMS

        /// <summary>
        /// Deletes a message based on its index
        /// </summary>
        /// <param name="messageIdx">Unique message index within GSM gate SMS memory</param>
        public void DeleteShortMessage(int messageIdx)
        {
            // The reply has passed through echo stripping, so a successful deletion reads exactly
            // "OK".
            string response = sendAtCommandAndGetResponse("+CMGD", messageIdx.ToString());
            if (response != "OK")
                throw new ApplicationException(string.Format(
                    "Error deleting message with index {0}: {1}",
                    messageIdx, response
                    ));
        }

        /// <summary>
        /// Deletes every stored sent and unsent message, then trims read received messages to the
        /// configured limit; unread messages are never deleted here.
        /// </summary>
        public void DeleteOldMessages()
        {
            List<SmsMessageInfo> messages = GetShortMessages(SmsStatus.Sent);
            for (int i = 0; i < messages.Count; i++)
                DeleteShortMessage(messages[i].Index);
            messages = GetShortMessages(SmsStatus.Unsent);
            for (int i = 0; i < messages.Count; i++)
                DeleteShortMessage(messages[i].Index);
            // With 0 there is no limit, and every read message stays.
            if (_config.NumberOfMassgesInMem == 0)
                return;
            // The list is oldest first, so with 12 read messages and a limit of 10 the loop runs
            // for i = 0 and 1, deleting the two oldest.
            messages = GetShortMessages(SmsStatus.RecievedRead);
            for (int i = 0; i < messages.Count - _config.NumberOfMassgesInMem; i++)
                DeleteShortMessage(messages[i].Index);
        }
        #endregion

        /// <summary>
        /// Orders by TimeStamp ascending so older messages sort first.
        /// </summary>
        private int compareMessagesByTimeStamp(SmsMessageInfo x, SmsMessageInfo y)
        {
            if (x.TimeStamp < y.TimeStamp)
                return -1;
            return 1;
        }

        /// <summary>
        /// Replaces the listed Czech and Slovak accented letters with base letters before ASCII
        /// encoding; any other non-ASCII character still becomes '?'. Empty input is returned as
        /// is.
        /// </summary>
        private string replaceDiacritics(string vstup)
        {
            string vystup;
            if (vstup.Length > 0)
            {
                vystup = vstup;
                vystup = vystup.Replace("á", "a");
                vystup = vystup.Replace("Á", "A");
                vystup = vystup.Replace("č", "c");
                vystup = vystup.Replace("Č", "C");
                vystup = vystup.Replace("ď", "d");
                vystup = vystup.Replace("Ď", "D");
                vystup = vystup.Replace("ě", "e");
                vystup = vystup.Replace("Ě", "E");
                vystup = vystup.Replace("é", "e");
                vystup = vystup.Replace("É", "E");
                vystup = vystup.Replace("í", "i");
                vystup = vystup.Replace("Í", "I");
                vystup = vystup.Replace("ľ", "l");
                vystup = vystup.Replace("Ľ", "L");
                vystup = vystup.Replace("ň", "n");
                vystup = vystup.Replace("Ň", "N");
                vystup = vystup.Replace("ó", "o");
                vystup = vystup.Replace("Ó", "O");
                vystup = vystup.Replace("ř", "r");
                vystup = vystup.Replace("Ř", "R");
                vystup = vystup.Replace("š", "s");
                vystup = vystup.Replace("Š", "S");
                vystup = vystup.Replace("ť", "t");
                vystup = vystup.Replace("Ť", "T");
                vystup = vystup.Replace("ú", "u");
                vystup = vystup.Replace("Ú", "U");
                vystup = vystup.Replace("ů", "u");
                vystup = vystup.Replace("Ů", "U");
                vystup = vystup.Replace("ý", "y");
                vystup = vystup.Replace("Ý", "Y");
                vystup = vystup.Replace("ž", "z");
                vystup = vystup.Replace("Ž", "Z");
            }
            else vystup = vstup;
            return vystup;
        }

        /// <summary>
        /// Some characters must be escaped before sent to SMS gate. This method ensures it.
        /// </summary>
        /// <param name="text">Input text</param>
        private void escapeGsm7ProblematicCharacters(ref byte[] text)
        {
            // Maps ASCII @ (64), $ (36) and _ (95) to their GSM 7-bit positions 0, 2 and 17;
            // SmsMessageInfo.ToXml maps those three values back.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == 64)
                    text[i] = 00;
                else if (text[i] == 36)
                    text[i] = 02;
                else if (text[i] == 95)
                    text[i] = 17;
            }
        }

        /// <summary>
        /// Gets text from UTF-16 code
        /// </summary>
        /// <param name="hexCode">String containing 4 hexadecimal characters per one text character</param>
        private string getTextFromUtf16Hexa(string hexCode)
        {
            // Each pair of hex digits becomes one byte, decoded as UTF-16 big-endian; non-hex
            // input makes Convert.ToByte throw, which tryParseTextFromUtf16Hex catches.
            if (hexCode.Length % 4 != 0)
                throw new ApplicationException("Error converting from Unicode hexa string: length must be a product od 4!");
            byte[] bytes = new byte[hexCode.Length / 2];
            for (int i = 0; i < bytes.Length; i++ )
                bytes[i] = Convert.ToByte(hexCode.Substring(i * 2, 2), 16);
            return System.Text.UnicodeEncoding.BigEndianUnicode.GetString(bytes);
        }

    }
}
