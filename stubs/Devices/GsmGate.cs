// Stand-in for a GSM gate (a modem taking AT commands), which can't be had here. Like a modem with
// echo on, it echoes each command line, then answers; it keeps its messages in memory, starting
// with those of the INBOX file (one a line: status, number, timestamp, text, tab-separated).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Devices
{
    public class GsmGate
    {
        private const int CtrlZ = 26;

        private class Sms
        {
            public int Index;
            public string Status;
            public string Number;
            public string Timestamp;
            public string Text;
        }

        private readonly Encoding _encoding = Encoding.Latin1;
        private readonly List<Sms> _store = new List<Sms>();
        private int _nextIndex = 1;
        private int _reference;
        private string _dcs = "0";

        public GsmGate(string inbox)
        {
            if (inbox == null)
                return;
            foreach (string line in File.ReadAllLines(inbox).Where(l => l.Trim().Length > 0))
            {
                string[] parts = line.Split('\t');
                Store(parts[0], parts[1], parts[2], parts[3]);
            }
        }

        public void Run(Stream input, Stream output)
        {
            Program.Log("gsm gate with " + _store.Count + " messages");
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b != '\r')
                {
                    if (b != '\n')
                        line.Append((char)b);
                    continue;
                }
                string command = line.ToString();
                line.Clear();
                Program.Log("<- " + command);
                string answer = Answer(command, input, output);
                Write(output, answer);
            }
        }

        private string Answer(string command, Stream input, Stream output)
        {
            string echo = command + "\r";
            Match match;
            if (command == "AT")
                return echo + "\r\nOK\r\n";
            // The mode argument is accepted and then ignored, so answers stay in text mode. A
            // modem, after AT+CMGF=0, lists and takes messages as PDUs instead.
            if ((match = Regex.Match(command, "^AT\\+CMGF=([01])$")).Success)
                return echo + "\r\nOK\r\n";
            if ((match = Regex.Match(command, "^AT\\+CSMP=\\d+,\\d+,\\d+,(\\d+)$")).Success)
            {
                _dcs = match.Groups[1].Value;
                return echo + "\r\nOK\r\n";
            }
            if ((match = Regex.Match(command, "^AT\\+CMGS=\"([^\"]*)\",\\d+$")).Success)
            {
                Write(output, echo + "\r\n> ");
                StringBuilder body = new StringBuilder();
                int b;
                // Only Ctrl-Z ends the body, and the typed characters are not echoed. A modem with
                // echo on echoes them, and there Escape cancels the message.
                while ((b = input.ReadByte()) >= 0 && b != CtrlZ)
                    body.Append((char)b);
                Sms sms = Store("STO SENT", match.Groups[1].Value, DateTime.Now.ToString("yy/MM/dd,HH:mm:ss") + "+04", body.ToString());
                Program.Log("sent to " + sms.Number + " as " + sms.Index + ": " + Readable(sms.Text));
                return string.Format("\r\n+CMGS: {0}\r\n\r\nOK\r\n", ++_reference);
            }
            if ((match = Regex.Match(command, "^AT\\+CMGL=\"([A-Z ]+)\"$")).Success)
            {
                StringBuilder list = new StringBuilder(echo);
                foreach (Sms sms in _store.Where(s => match.Groups[1].Value == "ALL" || s.Status == match.Groups[1].Value))
                {
                    list.AppendFormat("\r\n+CMGL: {0},\"{1}\",\"{2}\",,\"{3}\"\r\n{4}", sms.Index, sms.Status, sms.Number, sms.Timestamp, sms.Text);
                    if (sms.Status == "REC UNREAD")
                        sms.Status = "REC READ";
                }
                return list + "\r\n\r\nOK\r\n";
            }
            if ((match = Regex.Match(command, "^AT\\+CMGD=(\\d+)$")).Success)
            {
                Sms sms = _store.FirstOrDefault(s => s.Index == int.Parse(match.Groups[1].Value));
                if (sms == null)
                    return echo + "\r\n+CMS ERROR: 321\r\n";
                _store.Remove(sms);
                Program.Log("deleted " + sms.Index + "; " + _store.Count + " messages left: " + string.Join(", ", _store.Select(s => s.Index + " " + s.Status)));
                return echo + "\r\nOK\r\n";
            }
            // Any other command gets ERROR, even one a modem would carry out.
            return echo + "\r\nERROR\r\n";
        }

        private Sms Store(string status, string number, string timestamp, string text)
        {
            Sms sms = new Sms() { Index = _nextIndex++, Status = status, Number = number, Timestamp = timestamp, Text = text };
            _store.Add(sms);
            return sms;
        }

        /// <summary>
        /// The text of a body: UTF-16 hex decoded when the coding scheme is 8.
        /// </summary>
        private string Readable(string text)
        {
            if (_dcs != "8")
                return text;
            return Encoding.BigEndianUnicode.GetString(Convert.FromHexString(text));
        }

        private void Write(Stream output, string text)
        {
            byte[] bytes = _encoding.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
            Program.Log("-> " + text.Replace("\r", "\\r").Replace("\n", "\\n"));
        }
    }
}
