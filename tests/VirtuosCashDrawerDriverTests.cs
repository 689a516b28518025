/*
 * Tests VirtuosCashDrawerDriver against the Devices program in drawer mode on COM6, with the lid
 * state held in the file named by CARRIER_DETECT_FILE. Opening and waiting, opening without
 * waiting, and opening a port that cannot be used are each checked through the returned
 * CashDrawer_EventInfo. The last case also checks the log file the driver writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Solnovio.FennoBex.Tests
{
    public class VirtuosCashDrawerDriverTests
    {
        /// <summary>
        /// The drawer stand-in on COM6, its lid the file that the preloaded carrier-detect library
        /// reads (tests/carrier-detect.runsettings).
        /// </summary>
        private static SerialDevice Drawer()
        {
            string lid = Environment.GetEnvironmentVariable("CARRIER_DETECT_FILE");
            // The file is deleted first, so the loop below waits until the drawer program has
            // created it again; once kicked, the drawer stays open for 2 seconds.
            File.Delete(lid);
            SerialDevice device = SerialDevice.StandIn("COM6", "drawer " + lid + " --open-seconds 2");
            for (int i = 0; i < 50 && !File.Exists(lid); i++)
                Thread.Sleep(100);
            return device;
        }

        [Fact]
        public void Opening_waits_until_the_lid_is_shut()
        {
            using (SerialDevice device = Drawer())
            using (VirtuosCashDrawerDriver driver = new VirtuosCashDrawerDriver(new CashDrawerConfig() { Port = device.Port }))
            {
                CashDrawer_EventInfo info = driver.OpenDrawer();

                // ExceptionMessage is given as the assertion message, so a failure shows the
                // driver's error.
                Assert.False(info.ExceptionOccured, info.ExceptionMessage);
                Assert.Equal(CashDrawerState.Closed, info.StartState);
                Assert.Equal(CashDrawerState.Closed, info.EndState);
                // OpenDuration is how long the lid stayed open, close to the 2 seconds given to
                // the drawer program.
                Assert.InRange(info.OpenDuration.Value, 1.8m, 3m);
                device.AssertLogged("<- kick \"Sezame, otev?i se!\"");
            }
        }

        [Fact]
        public void Opening_async_reads_the_lid_open_without_waiting()
        {
            using (SerialDevice device = Drawer())
            using (VirtuosCashDrawerDriver driver = new VirtuosCashDrawerDriver(new CashDrawerConfig() { Port = device.Port }))
            {
                Stopwatch watch = Stopwatch.StartNew();
                CashDrawer_EventInfo info = driver.OpenDrawerAsync();

                // Returning well before the 2-second open time shows the call did not wait for the
                // lid to shut, which is also why EndState is Open and there is no duration.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2), watch.Elapsed.ToString());
                Assert.False(info.ExceptionOccured, info.ExceptionMessage);
                Assert.Equal(CashDrawerState.Closed, info.StartState);
                Assert.Equal(CashDrawerState.Open, info.EndState);
                Assert.Null(info.OpenDuration);
                Assert.Equal(Environment.MachineName, info.WorkstationInfo.ComputerName);
                Assert.Equal(Environment.UserName, info.WorkstationInfo.UserName);
            }
        }

        [Theory]
        [InlineData(Logging.All, true)]
        [InlineData(Logging.ErrorsOnly, false)]
        public void Failing_port_is_reported_and_logged(Logging logging, bool requestLogged)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "fennobex-drawer-" + Guid.NewGuid().ToString("N"));
            // With daily logging, the file name carries the date as _yyyyMMdd.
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
            // The error is logged with the exception type and the same message that is returned in
            // info.
            Assert.Contains("(Error): System.UnauthorizedAccessException: " + info.ExceptionMessage, log);
            // Only Logging.All writes the open request and a warning; ErrorsOnly writes the error
            // alone.
            Assert.Equal(requestLogged, log.Contains("(Info): Cash drawer open request"));
            Assert.Equal(requestLogged, log.Contains("(Warning)"));
            File.Delete(logFile);
            // Directory.Delete without recursion throws if anything else is left in the folder.
            Directory.Delete(logPath);
        }
    }
}
