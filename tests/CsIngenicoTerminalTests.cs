using System;
using System.IO;
using Xunit;

namespace Solnovio.FennoBex.Tests
{
    public class CsIngenicoTerminalTests : IDisposable
    {
        private readonly SerialDevice _device = SerialDevice.StandIn("COM8", "ingenico --terminal-id ING00042 --card 5500000000000004 --card-type 01");
        /// <summary>
        /// The GUID makes the folder unique to each test instance, so tests never read each other's
        /// log files.
        /// </summary>
        private readonly string _logPath = Path.Combine(Path.GetTempPath(), "fennobex-log-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            _device.Dispose();
            // The folder exists only when a test asked for a log file in it.
            if (Directory.Exists(_logPath))
                Directory.Delete(_logPath, true);
        }

        /// <summary>
        /// The daily log file inside the log folder.
        /// </summary>
        private string LogFile
        {
            // With LoggingPeriod.Daily the file name ends in today's date as _yyyyMMdd.
            get { return Path.Combine(_logPath, "ino_cs_terminal_com_log" + DateTime.Now.ToString("_yyyyMMdd") + ".log"); }
        }

        private string LogText
        {
            // This gives an empty string before the file exists, so the DoesNotContain check below
            // can run while the session is still open.
            get { return File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty; }
        }

        [Fact]
        public void Payment_returns_the_terminals_result()
        {
            using (CsIngenicoComCommunicator terminal = new CsIngenicoComCommunicator(_device.Port))
            {
                CardTransactionResult result = terminal.DoPayment(12.5m, "REF-001");

                Assert.Equal(CardTransactionResultCode.OK, result.ResultCode);
                Assert.Equal("ING00042", result.TerminalId);
                Assert.Equal(CardTransactionType.Payment, result.TransactionType);
                // The card type "01" from the options comes back as MasterCard.
                Assert.Equal("MasterCard", result.CardType);
                Assert.Equal(12.5m, result.TransactionAmount);
                Assert.Equal(0m, result.CashBackAmount);
                Assert.Equal("203", result.Currency);
                Assert.Equal(DateTime.Today, result.TransactionDateAndTime.Date);
                // Only the first and last four digits of the card number are kept, and the eight
                // in between become X.
                Assert.Equal("5500XXXXXXXX0004", result.CardNumber);
                _device.AssertLogged("<- RQV010000      00000000125000000000000020307REF-00100");
            }
        }

        [Fact]
        public void Too_long_reference_stops_the_transaction()
        {
            using (CsIngenicoComCommunicator terminal = new CsIngenicoComCommunicator(_device.Port))
            {
                Assert.Throws<ApplicationException>(() => terminal.DoPayment(1m, "12345678901234567"));
            }
            _device.AssertLogged("<- NACK");
            _device.AssertLogged("<- DLE EOT: transaction stopped by the register");
        }

        [Fact]
        public void Log_file_gets_the_session_as_logging_asks()
        {
            using (CsIngenicoComCommunicator terminal = new CsIngenicoComCommunicator(_device.Port, Logging.All, _logPath, LoggingPeriod.Daily))
            {
                terminal.DoPayment(3m, "1");
                // Nothing is written while the communicator is open; the session reaches the file
                // only after disposal.
                Assert.DoesNotContain("Sent to POS", LogText);
            }
            Assert.StartsWith("INO CS INGENICO TERMINAL LOG FILE", LogText);
            Assert.Contains("(Info): Sent to POS: RQV01", LogText);
            Assert.EndsWith("----------------  END  -------------------\n", LogText);

            string before = LogText;
            using (CsIngenicoComCommunicator terminal = new CsIngenicoComCommunicator(_device.Port, Logging.ErrorsOnly, _logPath, LoggingPeriod.Daily))
            {
                terminal.DoPayment(4m, "2");
            }
            // With ErrorsOnly, a successful payment adds nothing to the file.
            Assert.Equal(before, LogText);

            using (CsIngenicoComCommunicator terminal = new CsIngenicoComCommunicator(_device.Port))
            {
                terminal.Logging = Logging.All;
                terminal.LogPath = _logPath;
                terminal.LoggingPeriod = LoggingPeriod.Daily;
                terminal.DoPayment(5m, "3");
            }
            // The third session appends to the file, so the earlier text stays at its start. This
            // shows that the properties set after construction take effect.
            Assert.StartsWith(before, LogText);
            // Here the amount 5 is sent as 000000000500.
            Assert.Contains("(Info): Sent to POS: RQV010000      000000000500", LogText);

            // A null path keeps the default folder.
            new CsIngenicoComCommunicator(_device.Port, Logging.All, null, LoggingPeriod.None).Dispose();
            // Constructing and disposing the communicator is enough to create the file.
            // LoggingPeriod.None gives a name with no date suffix.
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cslog", "ino_cs_terminal_com_log.log")));
        }
    }
}
