using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Solnovio.FennoBex
{
    /// <summary>
    /// One message between the register and the card terminal: a 36-character header and the data
    /// fields, each sent as FS (0x1C), its name and its value.
    /// </summary>
    public class KbTerminalMessage
    {
        /// <summary>
        /// The CRC value that stands for "no CRC".
        /// </summary>
        public const ushort NoCRC = 0xA5A5;
        public const int HeaderLength = 36;
        public const byte FS = 0x1C;

        /// <summary>
        /// Message header: ProtocolType (2), ProtocolVersion (2), TerminalID (8),
        /// TransactionTimestamp (12, yyMMddHHmmss), Tags (4 hex digits), DataLength (4 hex digits)
        /// and DataCRC (4 hex digits).
        /// </summary>
        public class MessageHeader
        {
            public string ProtocolType;
            public string ProtocolVersion;
            public string TerminalID;
            public string TransactionTimestamp;
            public ushort Tags;
            public int DataLength;
            public ushort DataCRC;

            public override string ToString()
            {
                return ProtocolType + ProtocolVersion + (TerminalID ?? string.Empty).PadRight(8) + TransactionTimestamp
                    + Tags.ToString("X4") + DataLength.ToString("X4") + DataCRC.ToString("X4");
            }
        }

        /// <summary>
        /// One data field of the message.
        /// </summary>
        public class DataField
        {
            public string Name;
            public string Value;
        }

        public MessageHeader Header = new MessageHeader();
        public Dictionary<string, DataField> Data = new Dictionary<string, DataField>();

        /// <summary>
        /// Creates an outgoing message with no data fields.
        /// </summary>
        public KbTerminalMessage(string terminalId, string transactionTimestamp, string protocolType, string protocolVersion, ushort dataCRC)
        {
            Header.TerminalID = terminalId;
            Header.TransactionTimestamp = transactionTimestamp;
            Header.ProtocolType = protocolType;
            Header.ProtocolVersion = protocolVersion;
            Header.DataCRC = dataCRC;
        }

        /// <summary>
        /// Parses a received message, the bytes between STX and ETX.
        /// </summary>
        public KbTerminalMessage(byte[] message, bool checkCRC, Encoding encoding)
        {
            if (message == null || message.Length < HeaderLength)
                throw new KbTerminalMessageFormatException("Message header is not complete!");

            string header = encoding.GetString(message, 0, HeaderLength);
            if (!DateTime.TryParseExact(header.Substring(12, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                || !ushort.TryParse(header.Substring(24, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out Header.Tags)
                || !int.TryParse(header.Substring(28, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out Header.DataLength)
                || !ushort.TryParse(header.Substring(32, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out Header.DataCRC))
                throw new KbTerminalMessageFormatException(string.Format("Wrong message header: {0}", header));

            Header.ProtocolType = header.Substring(0, 2);
            Header.ProtocolVersion = header.Substring(2, 2);
            Header.TerminalID = header.Substring(4, 8);
            Header.TransactionTimestamp = header.Substring(12, 12);

            byte[] data = new byte[message.Length - HeaderLength];
            Array.Copy(message, HeaderLength, data, 0, data.Length);
            if (data.Length != Header.DataLength)
                throw new KbTerminalMessageFormatException(string.Format("Wrong data length: {0} expected, {1} received!", Header.DataLength, data.Length));

            if (checkCRC && Header.DataCRC != NoCRC && Header.DataCRC != ComputeCRC(data))
                throw new KbTerminalMessageFormatException("Wrong CRC of the message data!");

            if (data.Length > 0 && data[0] != FS)
                throw new KbTerminalMessageFormatException("Message data must start with FS!");

            foreach (string field in encoding.GetString(data).Split((char)FS))
            {
                if (field.Length == 0)
                    continue;
                int nameLength = field[0] == '9' && field.Length > 1 ? 2 : 1;
                AddDataField(field.Substring(0, nameLength), field.Substring(nameLength));
            }
        }

        /// <summary>
        /// Null for a message with no data, else the flag 0x0001 of the header's Tags.
        /// </summary>
        public bool? SignatureCheckRequiered
        {
            get
            {
                if (Data.Count == 0)
                    return null;
                return (Header.Tags & 0x0001) != 0;
            }
        }

        public void AddDataField(string name, string value)
        {
            Data[name] = new DataField() { Name = name, Value = value };
        }

        /// <summary>
        /// The data part as it goes on the wire: FS, name and value for each field.
        /// </summary>
        public byte[] GetDataBytes(Encoding encoding)
        {
            StringBuilder data = new StringBuilder();
            foreach (DataField field in Data.Values)
                data.Append((char)FS).Append(field.Name).Append(field.Value);
            return encoding.GetBytes(data.ToString());
        }

        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, initial value 0) of the data bytes.
        /// </summary>
        public static ushort ComputeCRC(byte[] data)
        {
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
