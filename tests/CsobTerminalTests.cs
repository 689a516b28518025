using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Solnovio.FennoBex.Tests
{
    /// <summary>
    /// The collection hands every test the same TerminalHost through the constructor, so all of
    /// them share one terminal and its log. This is why the totals test compares before and after
    /// instead of absolute figures.
    /// </summary>
    [Collection("UDP terminal")]
    public class CsobTerminalUdpTests
    {
        private readonly TerminalHost _host;

        public CsobTerminalUdpTests(TerminalHost host)
        {
            _host = host;
        }

        private static CsobTerminalComCommunicator Connect()
        {
            // The arguments are the host's address, no logging, an empty log path, a daily period,
            // the currency "203" and "POS1".
            return new CsobTerminalComCommunicator(TerminalHost.Address, Logging.None, string.Empty, LoggingPeriod.Daily, "203", "POS1");
        }

        [Fact]
        public void Payment_is_approved_with_the_terminals_answer()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                // The request sends the amount in hundredths (B12550), the currency from Connect
                // (E203) and only the digits of the reference (S20260042), as the log check below
                // shows.
                CardTransactionResult result = terminal.DoPayment(125.50m, "INV-2026/0042");

                Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
                Assert.Equal("TERM0001", result.TerminalId);
                Assert.Matches("^A[0-9]{5}$", result.AuthCode);
                // The first six and last four digits of the card are kept; the six in between
                // become asterisks.
                Assert.Equal("411111******1111", result.CardNumber);
                Assert.Equal("VISA", result.CardType);
                Assert.Equal("Payment approved", result.ResponseMessage);
                // The window of one minute either side allows for clock differences.
                Assert.InRange(result.TransactionDateAndTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                Assert.Contains("|B12550|E203|S20260042|T00", _host.Log);
            }
        }

        [Fact]
        public void Payment_over_the_cards_limit_is_refused()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                CardTransactionResult result = terminal.DoPayment(1000.01m, "77");

                Assert.Equal(CardTransactionResultCode.Refused, result.ResultCode);
                Assert.Equal("GeneralProcessingError", result.RefuseReason);
                Assert.Equal(50, result.OriginalCsobResponseCode);
                // A refused payment carries no authorisation code.
                Assert.Null(result.AuthCode);
            }
        }

        [Fact]
        public void Cancellation_of_a_payments_code_is_approved_once()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                string authCode = terminal.DoPayment(12.00m, "501").AuthCode;

                Assert.Equal(CardTransactionResultCode.OK, terminal.DoCancellation(12.00m, authCode).ResultCode);
                CardTransactionResult again = terminal.DoCancellation(12.00m, authCode);
                Assert.Equal(CardTransactionResultCode.Refused, again.ResultCode);
            }
        }

        [Fact]
        public void Cancellation_of_an_unknown_code_is_refused()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                // NONE00 is a code that no payment has produced.
                CardTransactionResult result = terminal.DoCancellation(1m, "NONE00");

                Assert.Equal(CardTransactionResultCode.Refused, result.ResultCode);
                Assert.Equal("GeneralProcessingError", result.RefuseReason);
            }
        }

        [Fact]
        public void Refund_is_approved_with_a_new_code()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                CardTransactionResult result = terminal.DoRefund(3.25m);

                Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
                Assert.Equal("TERM0001", result.TerminalId);
                Assert.Equal("Refund approved", result.ResponseMessage);
                // A refund is sent with type T04 and the amount in hundredths (B325).
                Assert.Contains("|T04|B325|E203", _host.Log);
            }
        }

        [Fact]
        public void Totals_count_payments_less_refunds_and_cancellations()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                // The starting figures are read first because the shared host keeps counting
                // across tests.
                Match before = Totals(terminal);
                terminal.DoPayment(20.00m, "1");
                // The 5.00 payment is cancelled, so it adds nothing to the total.
                terminal.DoCancellation(5.00m, terminal.DoPayment(5.00m, "2").AuthCode);
                terminal.DoRefund(2.50m);
                Match after = Totals(terminal);

                // The count grows by two, and the total by 20.00 − 2.50 = 17.50.
                Assert.Equal(int.Parse(before.Groups[1].Value) + 2, int.Parse(after.Groups[1].Value));
                Assert.Equal(decimal.Parse(before.Groups[2].Value, CultureInfo.InvariantCulture) + 17.50m,
                    decimal.Parse(after.Groups[2].Value, CultureInfo.InvariantCulture));
            }
        }

        private static Match Totals(CsobTerminalComCommunicator terminal)
        {
            CardTransactionResult result = terminal.DoTotal();
            Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
            // The expected message looks like "Count 3, total 17.50": the total can be negative
            // and uses a decimal point, so it is parsed with the invariant culture.
            Match match = Regex.Match(result.ResponseMessage, "^Count ([0-9]+), total (-?[0-9.]+)$");
            // When the match fails, the message itself is shown as the failure text.
            Assert.True(match.Success, result.ResponseMessage);
            return match;
        }

        [Fact]
        public void TMS_call_is_answered()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                CardTransactionResult result = terminal.DoTMSCall();

                Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
                Assert.Equal("TERM0001", result.TerminalId);
                // A TMS call is sent with type T90.
                Assert.Contains("|T90", _host.Log);
            }
        }

        [Fact]
        public void Token_comes_with_the_variable_symbol_sent()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                CardTransactionResult result = terminal.GetEmvToken();

                Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
                Assert.Matches("^TOK[0-9]{12}$", result.VariableSymbol);
                Assert.Matches("^[0-9A-F]{24}$", result.Token);
                Assert.Equal("411111******1111", result.CardNumber);
            }
        }

        [Fact]
        public void Ready_check_passes_and_is_sent_as_T80()
        {
            using (CsobTerminalComCommunicator terminal = Connect())
            {
                terminal.CheckTerminalReady();

                // A ready check is sent with type T80 and R000.
                Assert.Contains("|T80|R000", _host.Log);
            }
        }
    }

    public class CsobTerminalSerialTests
    {
        [Fact]
        public void Payment_over_a_COM_port_is_approved()
        {
            // Built from the port alone, the communicator still sends currency 203, as the logged
            // fields show.
            using (SerialDevice device = SerialDevice.StandIn("COM9", "csob --terminal-id SERIAL01"))
            using (CsobTerminalComCommunicator terminal = new CsobTerminalComCommunicator(device.Port))
            {
                CardTransactionResult result = terminal.DoPayment(42.10m, "A-99");

                Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
                Assert.Equal("SERIAL01", result.TerminalId);
                Assert.Equal("411111******1111", result.CardNumber);
                // The serial path sends the data's CRC-16, which the stand-in checks.
                device.AssertLogged("|B4210|E203|S99|T00");
                Assert.DoesNotContain("does not match", device.Log);
            }
        }

        [Fact]
        public void Timed_out_transactions_are_not_taken_from_the_last_payment()
        {
            using (SerialDevice device = SerialDevice.StandIn("COM9", "csob --silent 04+10+60+90"))
            using (CsobTerminalComCommunicator terminal = new CsobTerminalComCommunicator(device.Port))
            {
                // The payment is answered normally and becomes the last completed transaction.
                string authCode = terminal.DoPayment(12.00m, "501").AuthCode;

                // Each unanswered request has to end in a timeout and not in the payment's result
                // read back as if it were the new one.
                Assert.Throws<FenraRenTimeOutException>(() => terminal.DoRefund(12.00m));
                Assert.Throws<FenraRenTimeOutException>(() => terminal.DoCancellation(12.00m, authCode));
                Assert.Throws<FenraRenTimeOutException>(() => terminal.DoTotal());
                Assert.Throws<FenraRenTimeOutException>(() => terminal.DoTMSCall());
            }
        }

        [Fact]
        public void Refund_with_a_garbled_answer_is_recovered_by_passivation()
        {
            using (SerialDevice device = SerialDevice.StandIn("COM9", "csob --garble 04"))
            using (CsobTerminalComCommunicator terminal = new CsobTerminalComCommunicator(device.Port))
            {
                CardTransactionResult result = terminal.DoRefund(3.25m);

                Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
                Assert.Equal("Refund approved", result.ResponseMessage);
            }
        }

        [Fact]
        public void Unanswered_last_transaction_request_ends_in_a_timeout()
        {
            // Here the total and request type 82 go unanswered. The assertion message below names
            // 82 as the last-transaction request.
            using (SerialDevice device = SerialDevice.StandIn("COM9", "csob --silent 60+82"))
            using (CsobTerminalComCommunicator terminal = new CsobTerminalComCommunicator(device.Port))
            {
                // Running the total on a task lets the test stop waiting after 120 seconds if the
                // communicator never returns.
                Task<CardTransactionResult> total = Task.Run(() => terminal.DoTotal());

                Assert.True(Task.WaitAny(new Task[] { total }, TimeSpan.FromSeconds(120)) == 0, "passivation and the last-transaction request kept calling each other");
                // The task wraps the exception in an AggregateException, so the timeout is its
                // InnerException.
                Assert.IsType<FenraRenTimeOutException>(total.Exception.InnerException);
            }
        }
    }

    public class KbTerminalMessageTests
    {
        private static readonly Encoding Latin2;

        static KbTerminalMessageTests()
        {
            // On .NET, code page 28592 (ISO-8859-2) is available only after the code-pages
            // provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Latin2 = Encoding.GetEncoding(28592);
        }

        private static byte[] Frame(string header, string data)
        {
            return Latin2.GetBytes(header + data);
        }

        [Fact]
        public void Fields_signature_flag_and_CRC_are_read_from_the_frame()
        {
            // 0x1C separates the fields. A key starting with 9 takes two characters, so "9Stok1"
            // gives key 9S with value tok1.
            string data = "\u001CT00\u001CR000\u001C9Stok1\u001C9dABC";
            ushort crc = KbTerminalMessage.ComputeCRC(Latin2.GetBytes(data));
            KbTerminalMessage message = new KbTerminalMessage(
                Frame("B201TERM0001261214101500" + "0001" + data.Length.ToString("X4") + crc.ToString("X4"), data), true, Latin2);

            Assert.Equal("B2", message.Header.ProtocolType);
            Assert.Equal("TERM0001", message.Header.TerminalID);
            Assert.Equal("261214101500", message.Header.TransactionTimestamp);
            Assert.Equal("000", message.Data["R"].Value);
            Assert.Equal("tok1", message.Data["9S"].Value);
            Assert.Equal("ABC", message.Data["9d"].Value);
            Assert.True(message.SignatureCheckRequiered);
            // A B0 frame with 0000 in that place and no data gives null, not false.
            Assert.Null(new KbTerminalMessage(Frame("B001TERM000126121410150000000000A5A5", ""), true, Latin2).SignatureCheckRequiered);
            // CRC-16/CCITT with initial value 0 of "123456789" is 0x31C3.
            Assert.Equal(0x31C3, KbTerminalMessage.ComputeCRC(Encoding.ASCII.GetBytes("123456789")));
        }

        /// <summary>
        /// Each frame differs from a well-formed one: the first has a CRC field of three digits,
        /// the second letters in the timestamp, the third a declared length of 9 for 4 characters
        /// of data, and the fourth CRC 12AB where the others have A5A5.
        /// </summary>
        [Theory]
        [InlineData("B201TERM000126121410150000000004A5A", "\u001CT00")]
        [InlineData("B201TERM0001261214XX150000000004A5A5", "\u001CT00")]
        [InlineData("B201TERM000126121410150000000009A5A5", "\u001CT00")]
        [InlineData("B201TERM00012612141015000000000412AB", "\u001CT00")]
        public void Malformed_frames_are_refused(string header, string data)
        {
            Assert.Throws<KbTerminalMessageFormatException>(() => new KbTerminalMessage(Frame(header, data), true, Latin2));
        }
    }
}
