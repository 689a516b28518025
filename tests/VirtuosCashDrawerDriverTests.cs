using System;
using System.IO;
using System.IO.Ports;
using Xunit;

namespace Solnovio.FennoBex.Tests
{
    public class VirtuosCashDrawerDriverTests
    {
        [Fact]
        public void Opening_reaches_the_drawer_without_waiting_for_the_lid()
        {
            using (SerialDevice pair = new SerialDevice("COM6", "pty,raw,echo=0,link=COM6.drawer"))
            using (SerialPort drawer = new SerialPort("COM6.drawer") { ReadTimeout = 5000 })
            using (VirtuosCashDrawerDriver driver = new VirtuosCashDrawerDriver(new CashDrawerConfig() { Port = pair.Port }))
            {
                drawer.Open();

                CashDrawer_EventInfo info = driver.OpenDrawerAsync();

                Assert.Equal("Sezame, otev?i se!", drawer.ReadTo("!") + "!");
                // A pseudo-terminal has no carrier-detect line, so the lid's state can't be read.
                Assert.Equal(CashDrawerState.Unknown, info.StartState);
                Assert.Equal(CashDrawerState.Unknown, info.EndState);
                Assert.False(info.ExceptionOccured);
                Assert.Equal(Environment.MachineName, info.WorkstationInfo.ComputerName);
                Assert.Equal(Environment.UserName, info.WorkstationInfo.UserName);
            }
            File.Delete("COM6.drawer");
        }

        [Theory]
        [InlineData(Logging.All, true)]
        [InlineData(Logging.ErrorsOnly, false)]
        public void Failing_port_is_reported_and_logged(Logging logging, bool requestLogged)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "fennobex-drawer-" + Guid.NewGuid().ToString("N"));
            string logFile = Path.Combine(logPath, "ino_cash_drawer_com_log" + DateTime.Now.ToString("_yyyyMMdd") + ".log");
            CashDrawer_EventInfo info;
            using (VirtuosCashDrawerDriver driver = new VirtuosCashDrawerDriver(
                new CashDrawerConfig() { Port = "COM_NONE", Logging = logging, LoggingPeriod = LoggingPeriod.Daily, LogPath = logPath }))
            {
                info = driver.OpenDrawer();
            }

            Assert.True(info.ExceptionOccured);
            Assert.Contains("COM_NONE", info.ExceptionMessage);
            string log = File.ReadAllText(logFile);
            Assert.Contains("(Error): System.UnauthorizedAccessException: " + info.ExceptionMessage, log);
            Assert.Equal(requestLogged, log.Contains("(Info): Cash drawer open request"));
            Assert.Equal(requestLogged, log.Contains("(Warning)"));
            File.Delete(logFile);
            Directory.Delete(logPath);
        }
    }
}
