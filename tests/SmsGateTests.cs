/*
 * Drives SmsGateCommunicator over a socat pseudo-terminal connected to the Devices program in gsm
 * mode. That program serves the messages in Inbox and writes the AT commands it receives to the
 * log that AssertLogged searches. Each test connects with an encoding and a count of read messages
 * to keep, then sends, lists or deletes messages and checks indices, texts and logged commands.
 * One test uses a line that only echoes instead, to check that the communicator refuses it and
 * closes the port.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Solnovio.FennoBex.Tests
{
    public class SmsGateTests : IDisposable
    {
        /// <summary>
        /// Each line holds a status, phone number, timestamp and text, separated by tabs; the lines
        /// take indices 1 to 3 in order, while their timestamps order them 1, 3, 2.
        /// </summary>
        private const string Inbox =
            "REC READ\t+420601000001\t26/12/01,08:00:00+04\tOldest read\n" +
            "REC UNREAD\t+420601000002\t26/12/03,09:30:00+04\tNewest unread\n" +
            "REC READ\t+420601000003\t26/12/02,10:15:00+04\tMiddle read\n";

        private readonly string _inbox = Path.GetTempFileName();
        private readonly SerialDevice _device;

        public SmsGateTests()
        {
            File.WriteAllText(_inbox, Inbox);
            _device = SerialDevice.StandIn("COM7", "gsm " + _inbox);
        }

        public void Dispose()
        {
            _device.Dispose();
            File.Delete(_inbox);
        }

        private SmsGateCommunicator Connect(SmsEncoding encoding, int numberOfMessagesInMem)
        {
            return new SmsGateCommunicator(new SmsGateCommunicatorConfig()
            {
                ComAddress = _device.Port,
                SmsEncoding = encoding,
                TryConvertFromHexa = true,
                NumberOfMassgesInMem = numberOfMessagesInMem
            });
        }

        [Fact]
        public void Gsm7_texts_are_sent_split_and_listed_back()
        {
            // The text is 164 characters, over the 160 a GSM 7-bit message holds, so it is
            // expected back as two messages of 160 and 4 characters.
            string longText = new string('x', 160) + "tail";
            using (SmsGateCommunicator gate = Connect(SmsEncoding.Gsm7, 0))
            {
                gate.SendShortMessage("+420777123456", "Pay @ 5$ to a_b");
                gate.SendShortMessage("777123456", longText);

                var sent = gate.GetShortMessages(SmsStatus.Sent);
                Assert.Equal(new[] { "+420777123456", "777123456", "777123456" }, sent.OrderBy(m => m.Index).Select(m => m.PhoneNr));
                // Listed texts come back as GSM 7-bit default alphabet codes, @ as 0, $ as 2 and _
                // as 17, while ToXml writes the original characters.
                Assert.Equal(new[] { "Pay \0 5\u0002 to a\u0011b", new string('x', 160), "tail" }, sent.OrderBy(m => m.Index).Select(m => m.Text));
                Assert.EndsWith(">Pay @ 5$ to a_b</sms>", sent.Single(m => m.Text.StartsWith("Pay")).ToXml());
            }
            // Type of address 145 marks a number with a leading plus and 129 a number without one.
            _device.AssertLogged("<- AT+CMGS=\"+420777123456\",145");
            _device.AssertLogged("<- AT+CMGS=\"777123456\",129");
        }

        [Fact]
        public void Unicode_texts_go_as_hex_in_parts_of_70()
        {
            // The text is 81 characters, over the 70 a UCS-2 part holds, so two parts of 70 and 11
            // characters are expected.
            string text = "Příliš žluťoučký kůň " + new string('ů', 60);
            using (SmsGateCommunicator gate = Connect(SmsEncoding.Unicode, 0))
            {
                gate.SendShortMessage("+420777123456", text);

                var sent = gate.GetShortMessages(SmsStatus.Sent).OrderBy(m => m.Index).ToList();
                Assert.Equal(new[] { text.Substring(0, 70), text.Substring(70) }, sent.Select(m => m.Text));
            }
            // Data coding scheme 8 selects UCS-2; the hex below is the first four characters of
            // the text, P, ř, í and l, as four hex digits each.
            _device.AssertLogged("<- AT+CSMP=17,167,0,8");
            _device.AssertLogged("\\r\\n0050015900ED006C");
        }

        [Fact]
        public void Inbox_is_read_oldest_first()
        {
            using (SmsGateCommunicator gate = Connect(SmsEncoding.Gsm7, 0))
            {
                var all = gate.GetShortMessages(SmsStatus.All);

                // Listing sorts by timestamp, not by index.
                Assert.Equal(new[] { 1, 3, 2 }, all.Select(m => m.Index));
                Assert.Equal(new[] { "Oldest read", "Middle read", "Newest unread" }, all.Select(m => m.Text));
                Assert.Equal(SmsStatus.RecievedUnread, all[2].Status);
                Assert.Equal("+420601000002", all[2].PhoneNr);
                // The +04 zone suffix does not shift the parsed time.
                Assert.Equal("2026-12-03 09:30:00", all[2].TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"));
                // After the full listing, the message that was unread is no longer returned as
                // unread.
                Assert.Empty(gate.GetShortMessages(SmsStatus.RecievedUnread));
                Assert.Contains("Message index: 2\r\nFrom/To: +420601000002", all[2].ToString());
            }
        }

        [Fact]
        public void Delete_takes_a_held_index_and_refuses_another()
        {
            using (SmsGateCommunicator gate = Connect(SmsEncoding.Gsm7, 0))
            {
                gate.DeleteShortMessage(3);

                Assert.Equal(new[] { 1, 2 }, gate.GetShortMessages(SmsStatus.All).Select(m => m.Index));
                // Deleting an index the gate no longer holds throws.
                Assert.Throws<ApplicationException>(() => gate.DeleteShortMessage(3));
            }
        }

        [Fact]
        public void Gate_that_only_echoes_is_refused_and_its_port_closed()
        {
            // socat with cat sends back every byte it gets, so the communicator receives its own
            // commands instead of replies.
            using (SerialDevice loopback = new SerialDevice("COM5", "EXEC:cat"))
            {
                // The resolved path of the pseudo-terminal is compared below with the targets of
                // this process's open descriptors in /proc/self/fd, to show the port was closed
                // after the refusal.
                string line = new FileInfo(loopback.Port).ResolveLinkTarget(true).FullName;

                Assert.Throws<ApplicationException>(() => new SmsGateCommunicator(loopback.Port));
                Assert.DoesNotContain(line, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
            }
        }

        [Theory]
        [InlineData(1, new[] { 2, 3 })]
        [InlineData(0, new[] { 1, 2, 3 })]
        public void Old_messages_go_keeping_the_newest_read_ones(int keep, int[] left)
        {
            using (SmsGateCommunicator gate = Connect(SmsEncoding.Gsm7, keep))
            {
                gate.SendShortMessage("+420777123456", "to be deleted");
                // With keep 1, the older read message 1 goes, while the newer read message 3 and
                // unread message 2 stay; with keep 0, all three received messages stay; in both
                // cases the sent message is gone.
                gate.DeleteOldMessages();

                Assert.Equal(left, gate.GetShortMessages(SmsStatus.All).Select(m => m.Index).OrderBy(i => i));
            }
        }
    }
}
