/*
 * Drives one card payment over a serial link, using STX/ETX-framed text with an XOR check byte and
 * single-byte ACK, NACK and ENG replies. DoPayment runs a fixed sequence: initializeComm sends the
 * init message and waits for ENG, and sendAuthorisationMessage sends the request and waits for
 * ACK. The result message is then read, parsed by fixed offsets, acknowledged and closed with DLE
 * EOT. Every receive goes through readMessageFromPort, which resends or NACKs on silence and
 * retries incomplete text messages. Any failure is logged, answered with NACK plus DLE EOT, and
 * rethrown.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace Solnovio.FennoBex
{
    public class CsIngenicoComCommunicator : CardTerminalComCommunicatorBase, IDisposable
    {
        /// <summary>
        /// MessageType decides what readMessageFromPort sends after a silent period: InitMessage
        /// resends the caller's bytes, and the other two send NACK.
        /// </summary>
        internal enum MessageType { InitMessage, TextMassage, Other };
        internal static class ControlCodes
        {
            public static byte CR = 0x0D;
            public static byte ENG = 0x05;
            public static byte STX = 0x02;
            public static byte ETX = 0x03;
            public static byte ACK = 0x06;
            public static byte DLE = 0x10;
            public static byte EOT = 0x04;
            public static byte NACK = 0x15;

            /// <summary>
            /// Fixed prefix of the init message; initializeComm appends the ECR id and CR to it.
            /// </summary>
            public static byte[] InitialMessage = {66, 49, 68 };
            
            /// <summary>
            /// Headers for the request built here, for an intermediate message that DoPayment skips
            /// over, and for the result message parsed by getTransactionResultFromMsg3.
            /// </summary>
            public static string Msg1Header = "RQV";
            public static string Msg2Header = "MES";
            public static string Msg3Header = "RSC";
        }

        protected override void SetPortSettings()
        {
            _baudRate = 9600;
            _parity = Parity.None;
            _dataBits = 8;
            _stopBits = StopBits.One;
            _handShake = Handshake.None;
            // Port timeouts are in milliseconds (150 s), separate from the seconds-based timeOut
            // the receive methods take; a ReadByte that waits longer than this throws
            // TimeoutException.
            _readTimeOut = 150000;
            _writeTimeOut = 150000;
            _maxRepeatAttempts = 3;
        }

        public CsIngenicoComCommunicator(string comAddress)
            : base(comAddress) { }

        public CsIngenicoComCommunicator(string comAddress, Logging logging, string logPath, LoggingPeriod logPeriod)
            : base(comAddress, logging, logPath, logPeriod) { }

        private byte[] readMessageFromPort(byte[] outMessage, int timeOut, MessageType msgType)
        {
            return readMessageFromPort(outMessage, timeOut,  msgType, 0);
        }
        /// <summary>
        /// The one-byte placeholder is resent only for InitMessage; callers of this overload pass
        /// TextMassage, so silence makes it send NACK instead.
        /// </summary>
        private byte[] readMessageFromPort(int timeOut, MessageType msgType)
        {
            byte[] emptyMsg = new byte[1];
            return readMessageFromPort(emptyMsg, timeOut, msgType, 0);
        }
        /// <summary>
        /// timeOut is in seconds. nestLevel counts restarts after incomplete text messages, and
        /// once it exceeds _maxRepeatAttempts the call throws immediately.
        /// </summary>
        private byte[] readMessageFromPort(byte[] outMessage, int timeOut, MessageType msgType, int nestLevel)
        {
            if(nestLevel > _maxRepeatAttempts)
                throw new FenraRenTimeOutException( string.Format("Time out ({0} x {1} s) recieving message from POS!", _maxRepeatAttempts, timeOut));

            byte[] msg;
            //wait for response
            DateTime t1 = DateTime.Now;
            int attemptCount = 0;
            // Busy-waits without sleeping. Each time timeOut seconds pass with no input, it
            // resends or NACKs and restarts the clock. After the third such period
            // (_maxRepeatAttempts is 3) the loop ends, and the check below throws unless bytes
            // have arrived. Example: initializeComm with timeOut 2 gives up after about 6 s of
            // silence.
            while (_port.BytesToRead <= 0 && attemptCount < _maxRepeatAttempts)
            {
                if((DateTime.Now - t1).TotalSeconds > timeOut)
                {
                    switch(msgType)
                    {
                        case MessageType.InitMessage:
                            _port.Write(outMessage, 0, outMessage.Length);
                            break;
                        case MessageType.TextMassage:
                        case MessageType.Other:
                            byte[] nackMsg = new byte[1];
                            nackMsg[0] = ControlCodes.NACK;
                            _port.Write(nackMsg, 0, 1);
                            break;
                    }
                    attemptCount++;
                    t1 = DateTime.Now;
                }
            }

            if(_port.BytesToRead <= 0)
                throw new FenraRenTimeOutException(string.Format("Time out ({0} x {1} s) recieving message from POS!", attemptCount, timeOut));

            // got response, do something with it
            byte responseCode = (byte)_port.ReadByte();

            if (responseCode == ControlCodes.STX)
            {
                try
                {
                    msg = readRestOfTextMessage(timeOut);
                }
                catch (FenraRenMessageNotCompleteException mnc)
                {
                    // An incomplete frame (no ETX) is answered with NACK, and the whole receive
                    // restarts one level deeper. An LRC mismatch is not caught here and propagates
                    // to the caller.
                    if (nestLevel <= _maxRepeatAttempts)
                    {
                        byte[] nackMsg = new byte[1];
                        nackMsg[0] = ControlCodes.NACK;
                        _port.Write(nackMsg, 0, 1);
                        msg = readMessageFromPort(outMessage, timeOut, msgType, nestLevel + 1);
                    }
                    else
                        throw mnc;
                }
            }
            else
            {
                msg = new byte[1];
                msg[0] = responseCode;
            }

            return msg;
        }
        /// <summary>
        /// Reads payload bytes after STX until ETX, then one check byte, and returns only the
        /// payload. The elapsed-time check runs only between bytes, so a single ReadByte can still
        /// block up to the port's ReadTimeout.
        /// </summary>
        private byte[] readRestOfTextMessage(int timeOut)
        {
            byte[] msg;

            byte recCode = 0x00;
            int msgLength = 0;

            //always catch the 250 rest bytes
            byte[] restMsg = new byte[250];

            // wait for the rest part of message
            DateTime t1 = DateTime.Now;
            TimeSpan totalWaiting = DateTime.Now - t1;
            while (recCode != ControlCodes.ETX && totalWaiting.TotalSeconds <= timeOut)
            {
                recCode = (byte)_port.ReadByte();

                if (recCode != ControlCodes.ETX)
                {
                    restMsg[msgLength] = recCode;
                    msgLength++;
                }

                totalWaiting = DateTime.Now - t1;
            }

            if (recCode != ControlCodes.ETX)
                throw new FenraRenMessageNotCompleteException("Message from POS is not complete (missing ETX)!");

            byte lrc = (byte)_port.ReadByte();
            msg = new byte[msgLength];

            for (int i = 0; i < msgLength; i++)
                msg[i] = restMsg[i];

            if (lrc != calculateLrc(msg))
                throw new FenraRenLrcErrorException("LRC check for incomming message not passed!");

            return msg;
        }
        /// <summary>
        /// XORs every payload byte and then ETX, matching the frame's check byte, which leaves STX
        /// out. Example: payload 0x41 0x42 gives 0x41^0x42 = 0x03, then 0x03^0x03 = 0x00.
        /// </summary>
        private byte calculateLrc(byte[] bytes)
        {
            byte lrc = 0;

            for (int i = 0; i < bytes.Length; i++)
                lrc = (byte)(lrc ^ bytes[i]);

            lrc = (byte)(lrc ^ ControlCodes.ETX);

            return lrc;
        }
        /// <summary>
        /// Builds the request text in a fixed order: header, two-digit type, receipt number or
        /// 0000, auth code or six spaces, 12-digit amount, 12-digit cash-back, currency, two-digit
        /// reference length, reference, and a trailing 00. Receipt and auth code lengths are
        /// checked only for the Cancellation and Offline types.
        /// </summary>
        private string createAuthorisationMessage(CardTransactionInfo tranInfo)
        {
            string message = ControlCodes.Msg1Header;
            message += ((int)tranInfo.TransactionType).ToString("00");

            if(tranInfo.TransactionType == CardTransactionType.Cancellation)
            {
                if (tranInfo.ReceiptNo.Length != 4 )
                    throw new ApplicationException("Receipt number for cancellation must have 4 digits!");
               
                message += tranInfo.ReceiptNo;
            }
            else
                message += "0000";

            if (tranInfo.TransactionType == CardTransactionType.Offline)
            {
                if (tranInfo.AuthCode.Length != 6)
                    throw new ApplicationException("Authorisation code for Offline transaction must have 6 digits!");

                message += tranInfo.AuthCode;
            }
            else
                message += "      ";

            // Amounts become 12 digits in minor units. For example, 12.5 becomes "0000000012.50"
            // and then "000000001250". Both separators are removed so any culture's decimal mark
            // drops out.
            message += tranInfo.TransactionAmount.ToString("0000000000.00").Replace(".",string.Empty).Replace(",",string.Empty);
            message += tranInfo.CashBackAmount.ToString("0000000000.00").Replace(".", string.Empty).Replace(",", string.Empty);
            message += _currency;

            // A reference of up to 16 characters keeps its length within the two-digit prefix; for
            // example, AB12 is sent as 04AB12.
            if (tranInfo.ReferenceNo.Length > 16)
                throw new ApplicationException("Reference number must not be longer than 16 digits!");

            message += tranInfo.ReferenceNo.Length.ToString("00");
            message += tranInfo.ReferenceNo;
            message += "00";

            return message;
        }
        private void sendByte(byte b)
        {
            byte[] msg = new byte[1];
            msg[0] = b;
            _port.Write(msg, 0, 1);
        }
        /// <summary>
        /// Frames the text as STX, text, ETX, check byte. Encoding.ASCII turns any non-ASCII
        /// character into a question mark before framing.
        /// </summary>
        private void sendText(string message)
        {
            byte[] textMsg = Encoding.ASCII.GetBytes(message);

            byte[] fullMsg = new byte[textMsg.Length + 3];
            fullMsg[0] = ControlCodes.STX;
            Array.Copy(textMsg, 0, fullMsg, 1, textMsg.Length);
            fullMsg[fullMsg.Length - 2] = ControlCodes.ETX;
            fullMsg[fullMsg.Length - 1] = calculateLrc(textMsg);

            _port.Write(fullMsg, 0, fullMsg.Length);
            WriteLog("Sent to POS: " + message, LogEntryType.Info);
        }
        public override CardTransactionResult DoPayment(decimal amount, string referenceNo)
        {
            CardTransactionInfo tranInfo = new CardTransactionInfo()
            {
                TransactionType = CardTransactionType.Payment,
                AuthCode = string.Empty,
                CashBackAmount = 0.0M,
                Currency = _currency,
                ReceiptNo = string.Empty,
                ReferenceNo = referenceNo,
                TransactionAmount = amount
            };

            CardTransactionResult result = new CardTransactionResult();

            try
            {
                //initialise
                initializeComm();
                //send authorisation message
                sendAuthorisationMessage(tranInfo);

                // The result may be preceded by one message with the MES header, which is logged
                // and replaced by the next message read. A reply shorter than three characters
                // makes Substring throw, which lands in the general catch.
                byte[] msg3 = readMessageFromPort(150, MessageType.TextMassage);

                string msg3Str = Encoding.ASCII.GetString(msg3);
                WriteLog(string.Format("Recieved from POS: {0}.", msg3Str), LogEntryType.Info);

                if (msg3Str.Substring(0, 3) == ControlCodes.Msg2Header)
                {
                    msg3 = readMessageFromPort(150, MessageType.TextMassage);
                    msg3Str = Encoding.ASCII.GetString(msg3);
                    WriteLog(string.Format("Recieved from POS: {0}.", msg3Str), LogEntryType.Info);
                }

                result = getTransactionResultFromMsg3(msg3Str);

                //send ACK after Msg3
                sendByte(ControlCodes.ACK);

                sendEndOfTransaction();           
            }
            catch (ApplicationException ae)
            {
                WriteLog(ae.Message, LogEntryType.Error);
                emergencyStopTransaction();
                throw ae;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString(), LogEntryType.Error);
                emergencyStopTransaction();
                throw ex;
            }
                   
            return result;
        }
        private void initializeComm()
        {
            //send INITIALIZE message to POS
            byte[] initialMessage = new byte[ControlCodes.InitialMessage.Length + 1 + _ecrId.Length ];            
            Array.Copy(ControlCodes.InitialMessage, 0, initialMessage, 0, ControlCodes.InitialMessage.Length);
            if(_ecrId.Length > 0)
                Array.Copy(Encoding.ASCII.GetBytes(this._ecrId), 0, initialMessage, ControlCodes.InitialMessage.Length, Encoding.ASCII.GetBytes(this._ecrId).Length);
            initialMessage[initialMessage.Length - 1] = ControlCodes.CR;
            _port.Write(initialMessage, 0, initialMessage.Length);
            WriteLog(string.Format("Sent initialize with ECR_ID {0}.",_ecrId), LogEntryType.Info);

            //check and deal with reply
            byte[] reply = readMessageFromPort(initialMessage, 2, MessageType.InitMessage);
            if (reply.Length != 1)
                throw new ApplicationException(string.Format("Recieved data not valid! Message: {0}", Encoding.ASCII.GetString(reply)));
            else
                if( reply[0] == ControlCodes.ENG)
                    WriteLog("ENG recieved.",LogEntryType.Info);
                else
                    {
                        string errStr = reply[0] == ControlCodes.NACK ?
                                "NACK recieved!" : string.Format("Code {0} recieved instead of ENG/NACK!", reply[0]);
                        throw new ApplicationException(errStr);
                    }
        }
        private void sendAuthorisationMessage(CardTransactionInfo tranInfo)
        {
            string auth = createAuthorisationMessage(tranInfo);
            sendText(auth);

            //read reply
            byte[] reply = readMessageFromPort(Encoding.ASCII.GetBytes(auth), 5, MessageType.Other);
            if (reply.Length != 1)
                throw new ApplicationException("Invalid response from POS!");
            else
                if (reply[0] == ControlCodes.NACK)
                    throw new ApplicationException("NACK recieved!");
                else
                    if (reply[0] == ControlCodes.ACK)
                        WriteLog("ACK recieved.", LogEntryType.Info);
                    else
                        throw new ApplicationException(string.Format("Code {0} recieved instead of ACK/NACK!", reply[0]));
        }

        /// <summary>
        /// Parses by fixed offsets: 0-2 header, 3-4 result code, 5-12 terminal id, 13-15 batch,
        /// 16-17 type, 18-19 card type, 20-25 trace number, 26-31 auth code, 32-45 timestamp, 46-57
        /// amount, 58-69 cash-back, 70-72 currency, 73-74 card-number length, then the card number.
        /// A message too short for an offset makes Substring throw.
        /// </summary>
        private CardTransactionResult getTransactionResultFromMsg3(string msg3)
        {
            CardTransactionResult result = new CardTransactionResult();

            //check Message3 header 

            if (msg3.Substring(0, 3) != ControlCodes.Msg3Header)
                throw new ApplicationException(string.Format("Invalid data recieved. MESSAGE 3 format with header {0} expected!", ControlCodes.Msg3Header));

            // Enum casts from int do not check that the value is defined; an unknown card type
            // becomes its number through ToString.
            result.ResultCode = (CardTransactionResultCode)int.Parse(msg3.Substring(3, 2));
            result.TerminalId = msg3.Substring(5, 8);
            result.BatchId = msg3.Substring(13, 3);
            result.TransactionType = (CardTransactionType)int.Parse(msg3.Substring(16, 2));
            result.CardType = ((CardType)System.Convert.ToInt32(msg3.Substring(18, 2))).ToString();
            result.SystemTraceNo = msg3.Substring(20, 6);
            result.AuthCode = msg3.Substring(26, 6);
            // The date is read with the invariant culture, so its years are Gregorian whatever the
            // current culture's calendar.
            result.TransactionDateAndTime = DateTime.ParseExact(msg3.Substring(32, 14),
                                                                "yyyyMMddHHmmss",
                                                                System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
            // Amounts are in minor units: 000000001250 divided by 100 gives 12.50.
            result.TransactionAmount = decimal.Parse(msg3.Substring(46, 12)) / 100;
            result.CashBackAmount = decimal.Parse(msg3.Substring(58, 12)) / 100;
            result.Currency = msg3.Substring(70, 3);
            int cardNoLenth = int.Parse(msg3.Substring(73, 2));
            if (cardNoLenth > 0)
            {
                //..mask card number                
                result.CardNumber = MaskCardNumber( msg3.Substring(75, cardNoLenth));
            }
            else
                result.CardNumber = string.Empty;


            return result;
        }

        private void sendEndOfTransaction()
        {
            byte[] msg = new byte[2];
            msg[0] = ControlCodes.DLE;
            msg[1] = ControlCodes.EOT;
            _port.Write(msg, 0, 2);
        }
        /// <summary>
        /// Ends the session after a failure; if the port itself has failed, these writes can throw
        /// and replace the exception being handled.
        /// </summary>
        private void emergencyStopTransaction()
        {
            sendByte(ControlCodes.NACK);
            this.sendEndOfTransaction();
        }
               
    }
}
