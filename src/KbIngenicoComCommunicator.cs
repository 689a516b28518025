using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Solnovio.FennoBex
{
    /// <summary>
    /// Serial transport of the card terminal protocol: each message goes as STX, the 36-character
    /// header, the data fields and ETX.
    /// </summary>
    public abstract class KbIngenicoComCommunicator : CardTerminalComCommunicatorBase
    {
        protected const byte STX = 0x02;
        protected const byte ETX = 0x03;

        protected Encoding _stringEncoding = Encoding.ASCII;

        static KbIngenicoComCommunicator()
        {
            // The terminal's ISO-8859-2 code page is not built into .NET.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public KbIngenicoComCommunicator(string comAddress)
            : base(comAddress) { }

        public KbIngenicoComCommunicator(string comAddress, Logging logging, string logPath, LoggingPeriod logPeriod)
            : base(comAddress, logging, logPath, logPeriod) { }

        protected override void SetPortSettings()
        {
            _baudRate = 9600;
            _parity = Parity.None;
            _dataBits = 8;
            _stopBits = StopBits.One;
            _handShake = Handshake.None;
            _readTimeOut = 5000;
            _writeTimeOut = 5000;
            _maxRepeatAttempts = 3;
        }

        protected virtual void SendMessage(KbTerminalMessage msgInfo)
        {
            SendMessage(msgInfo, 2000);
        }

        /// <summary>
        /// Sends the message with the CRC of its data, then pauses pauseTime ms so that the terminal
        /// has taken the frame before the next exchange.
        /// </summary>
        protected virtual void SendMessage(KbTerminalMessage msgInfo, int pauseTime)
        {
            byte[] data = msgInfo.GetDataBytes(_stringEncoding);
            msgInfo.Header.DataCRC = data.Length == 0 ? KbTerminalMessage.NoCRC : KbTerminalMessage.ComputeCRC(data);
            byte[] bytes = GetMessageBytes(msgInfo);
            _port.Write(bytes, 0, bytes.Length);
            WriteLog("Sent to POS: " + Encoding.ASCII.GetString(bytes), LogEntryType.Info);
            Thread.Sleep(pauseTime);
        }

        /// <summary>
        /// Waits up to timeout seconds for one frame (STX … ETX). Returns null when no whole frame
        /// came in time.
        /// </summary>
        protected virtual KbTerminalMessage ReceiveMessage(int timeout, bool checkCRC)
        {
            List<byte> frame = null;
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalSeconds <= timeout)
            {
                if (_port.BytesToRead <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }

                byte b = (byte)_port.ReadByte();
                if (b == STX)
                    frame = new List<byte>();
                else if (frame != null && b == ETX)
                {
                    WriteLog("Received from POS: " + Encoding.ASCII.GetString(frame.ToArray()), LogEntryType.Info);
                    return new KbTerminalMessage(frame.ToArray(), checkCRC, _stringEncoding);
                }
                else if (frame != null)
                    frame.Add(b);
            }
            return null;
        }

        /// <summary>
        /// STX, the header, the data fields and ETX. DataLength is written here; DataCRC stays as the
        /// caller set it.
        /// </summary>
        protected byte[] GetMessageBytes(KbTerminalMessage msgInfo)
        {
            byte[] data = msgInfo.GetDataBytes(_stringEncoding);
            msgInfo.Header.DataLength = data.Length;
            byte[] header = _stringEncoding.GetBytes(msgInfo.Header.ToString());

            byte[] bytes = new byte[header.Length + data.Length + 2];
            bytes[0] = STX;
            header.CopyTo(bytes, 1);
            data.CopyTo(bytes, 1 + header.Length);
            bytes[bytes.Length - 1] = ETX;
            return bytes;
        }

        /// <summary>
        /// True for a reply whose R is 103, the terminal's "error in message format".
        /// </summary>
        protected bool IsFormatErrorMessage(KbTerminalMessage msgInfo)
        {
            short code;
            return msgInfo != null && msgInfo.Data.ContainsKey("R")
                && short.TryParse(msgInfo.Data["R"].Value, out code)
                && code == (short)CsobTerminalComCommunicator.ResponseErrorCodes.ErrorInMessageFormat;
        }

        protected void CheckMessageMandatoryDataFields(KbTerminalMessage msgInfo, string[] mandatoryDataFields)
        {
            foreach (string field in mandatoryDataFields)
            {
                if (!msgInfo.Data.ContainsKey(field))
                    throw new KbTerminalMessageFormatException(string.Format("Mandatory data field {0} is missing!", field));
            }
        }

        protected abstract void ValidateRecievedMessage(KbTerminalMessage msgData, string protocolType, string variableSymbol);

        protected abstract CardTransactionResult GetTransactionResult_Payment(KbTerminalMessage msgInfo);

        protected abstract CardTransactionResult GetTransactionResult_Cancellation(KbTerminalMessage msgInfo);

        protected abstract CardTransactionResult GetTransactionResult_Refund(KbTerminalMessage msgInfo);

        protected abstract CardTransactionResult GetTransactionResult_Total(KbTerminalMessage msgInfo);

        public abstract CardTransactionResult DoCancellation(decimal amount, string referenceNo);

        public abstract CardTransactionResult DoRefund(decimal amount);

        public abstract CardTransactionResult DoTotal();
    }
}
