// Stand-in for a CS Ingenico card terminal, which can't be had here: the serial protocol of
// CsIngenicoComCommunicator, with its own framing (STX, text, ETX, LRC) and answers computed from
// the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Devices
{
    public class IngenicoTerminal
    {
        private const byte ENQ = 0x05, STX = 0x02, ETX = 0x03, ACK = 0x06, NACK = 0x15, DLE = 0x10, EOT = 0x04, CR = 0x0D;

        private readonly string _terminalId;
        private readonly string _card;
        private readonly string _cardType;
        private readonly string _text;
        private int _trace;

        public IngenicoTerminal(Dictionary<string, string> options)
        {
            _terminalId = Program.Option(options, "terminal-id", "TERM0001");
            _card = Program.Option(options, "card", "4111111111111111");
            _cardType = Program.Option(options, "card-type", "00");
            _text = Program.Option(options, "text", "INSERT CARD");
            _trace = Environment.ProcessId % 1000 * 100;
        }

        public void Run(Stream input, Stream output)
        {
            Program.Log("ingenico terminal " + _terminalId + " on the serial line");
            bool stopping = false;
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b == 'B')
                {
                    List<byte> init = new List<byte>() { (byte)b };
                    while ((b = input.ReadByte()) >= 0 && b != CR)
                        init.Add((byte)b);
                    Program.Log("<- initialisation " + Encoding.ASCII.GetString(init.ToArray()));
                    Send(output, new byte[] { ENQ }, "ENQ");
                }
                else if (b == STX)
                {
                    List<byte> text = new List<byte>();
                    while ((b = input.ReadByte()) >= 0 && b != ETX)
                        text.Add((byte)b);
                    int lrc = input.ReadByte();
                    string request = Encoding.ASCII.GetString(text.ToArray());
                    Program.Log("<- " + request);
                    if (lrc != Lrc(text) || !request.StartsWith("RQV"))
                    {
                        Send(output, new byte[] { NACK }, "NACK (LRC or header wrong)");
                        continue;
                    }
                    Send(output, new byte[] { ACK }, "ACK");
                    if (_text.Length > 0)
                        SendText(output, "MES" + _text);
                    // The result goes out at once, always for the card given in the options,
                    // whereas a real terminal first waits for a card to be presented.
                    SendText(output, Result(request));
                }
                else if (b == ACK)
                    Program.Log("<- ACK");
                else if (b == NACK)
                {
                    Program.Log("<- NACK");
                    stopping = true;
                }
                else if (b == DLE && input.ReadByte() == EOT)
                {
                    Program.Log(stopping ? "<- DLE EOT: transaction stopped by the register (emergency stop)" : "<- DLE EOT: end of transaction");
                    stopping = false;
                }
            }
        }

        /// <summary>
        /// The RSC result for an RQV request: its type, amounts and currency, with a new trace
        /// number and authorisation code.
        /// </summary>
        private string Result(string request)
        {
            _trace++;
            return "RSC" + "00" + _terminalId.PadRight(8).Substring(0, 8) + "001" + request.Substring(3, 2) + _cardType
                + _trace.ToString("D6") + "A" + (_trace % 100000).ToString("D5") + DateTime.Now.ToString("yyyyMMddHHmmss")
                + request.Substring(15, 12) + request.Substring(27, 12) + request.Substring(39, 3)
                + _card.Length.ToString("D2") + _card;
        }

        private static byte Lrc(IEnumerable<byte> text)
        {
            return (byte)(text.Aggregate(0, (lrc, b) => lrc ^ b) ^ ETX);
        }

        private void SendText(Stream output, string text)
        {
            byte[] body = Encoding.ASCII.GetBytes(text);
            Send(output, new[] { STX }.Concat(body).Concat(new[] { ETX, Lrc(body) }).ToArray(), text);
        }

        private static void Send(Stream output, byte[] bytes, string description)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
            Program.Log("-> " + description);
        }
    }
}
