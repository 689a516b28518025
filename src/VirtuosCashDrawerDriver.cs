/*
 * Opens a cash drawer through a serial port and reports what happened. The drawer's state comes
 * from the port's carrier-detect line: CDHolding means Closed, and its absence means Open.
 * OpenDrawer writes a fixed text to the port and then blocks until the line shows closed again,
 * timing how long that took. OpenDrawerAsync writes the same text and reads the state only once.
 * Both return a CashDrawer_EventInfo instead of throwing, and both log through a file writer set
 * up in the constructor from the config.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Solnovio.FennoBex
{
    public class VirtuosCashDrawerDriver : IDisposable
    {
        /// <summary>
        /// Port is read once, in the constructor; Logging is read at each logging decision.
        /// </summary>
        CashDrawerConfig _config;

        private SerialPort _port;
        /// <summary>
        /// Appending writer; it stays null when logging is off or LogPath is empty, and WriteLog
        /// then does nothing. Buffered entries reach the disk when its buffer fills or at Dispose.
        /// </summary>
        protected StreamWriter _logWriter;
        public VirtuosCashDrawerDriver(CashDrawerConfig config)
        {
            _config = config;
            // The port is only constructed here; GetDrawerState or the open methods open it on
            // first use.
            _port = new SerialPort(_config.Port, 9600, Parity.None, 8, StopBits.One);
            PrepareLogFile();
        }
        public CashDrawer_WorkstationInfo GetWorkstationInfo()
        {
            return new CashDrawer_WorkstationInfo()
            {
                ComputerName = Environment.MachineName,
                DomainName = Environment.UserDomainName,
                UserName = Environment.UserName
            };
        }
        public CashDrawer_EventInfo OpenDrawer()
        {
            CashDrawer_EventInfo evInfo = new CashDrawer_EventInfo();

            try
            {
                evInfo.WorkstationInfo = GetWorkstationInfo();

                if (_config.Logging == Logging.All)
                    WriteLog(string.Format("Cash drawer open request, user name {0}\\{1}", evInfo.WorkstationInfo.DomainName, evInfo.WorkstationInfo.UserName), LogEntryType.Info);

                //check cd state before open
                evInfo.StartState = GetDrawerState();
                // WarningsAndErrors and All are checked here by the caller, because WriteLog
                // filters only None and ErrorsOnly.
                if ((_config.Logging == Logging.WarningsAndErrors || _config.Logging == Logging.All) && evInfo.StartState != CashDrawerState.Closed)
                    WriteLog(string.Format("Check cash drawer state before opening: cash drawer state is {0}!", evInfo.StartState), LogEntryType.Warning);

                //open cash drawer
                if (!_port.IsOpen)
                    _port.Open();

                DateTime openRequestStart = DateTime.Now;
                _port.Write("Sezame, otevři se!");
                // Waits 500 ms for the drawer to open, then polls every 250 ms until carrier
                // detect returns. There is no upper bound, so this call blocks for as long as the
                // drawer stays open.
                Thread.Sleep(500);
                while (!_port.CDHolding)
                    Thread.Sleep(250);

                DateTime openRequestEnd = DateTime.Now;
                evInfo.EndState = GetDrawerState();
                if ((_config.Logging == Logging.WarningsAndErrors || _config.Logging == Logging.All) && evInfo.EndState != CashDrawerState.Closed)
                    WriteLog(string.Format("Check cash drawer state after lid closed: cash drawer state is {0}!", evInfo.EndState), LogEntryType.Warning);

                // The port is closed after each request; the next GetDrawerState reopens it.
                _port.Close();

                // A duration is recorded only when the drawer was closed both before and after. It
                // runs from the write, including the 500 ms pause, to the first poll that saw the
                // drawer closed. Example: a drawer closed 8 s after the write gives about 8, and
                // anything over 60 logs a warning.
                if (evInfo.StartState == CashDrawerState.Closed && evInfo.EndState == CashDrawerState.Closed)
                {
                    TimeSpan openDuration = openRequestEnd - openRequestStart;
                    evInfo.OpenDuration = Convert.ToDecimal(openDuration.TotalSeconds);

                    if ((_config.Logging == Logging.WarningsAndErrors || _config.Logging == Logging.All) && evInfo.OpenDuration > 60)
                        WriteLog("Cash drawer was open more tham one minute!", LogEntryType.Warning);
                }

                if (_config.Logging == Logging.All)
                    WriteLog("Cash drawer operation finished.", LogEntryType.Info);

            }
            catch (Exception ex) {
                WriteLog(ex.ToString(), LogEntryType.Error);
                evInfo.ExceptionOccured = true;
                evInfo.ExceptionMessage = ex.Message;
            }

            return evInfo;
        }

        public CashDrawer_EventInfo OpenDrawerAsync()
        {
            CashDrawer_EventInfo evInfo = new CashDrawer_EventInfo();

            try
            {
                evInfo.WorkstationInfo = GetWorkstationInfo();

                if (_config.Logging == Logging.All)
                    WriteLog(string.Format("Cash drawer open async request, user name {0}\\{1}", evInfo.WorkstationInfo.DomainName, evInfo.WorkstationInfo.UserName), LogEntryType.Info);

                //check cd state before open
                evInfo.StartState = GetDrawerState();
                if ((_config.Logging == Logging.WarningsAndErrors || _config.Logging == Logging.All) && evInfo.StartState != CashDrawerState.Closed)
                    WriteLog(string.Format("Check cash drawer state before opening: cash drawer state is {0}!", evInfo.StartState), LogEntryType.Warning);

                //open cash drawer
                if (!_port.IsOpen)
                    _port.Open();

                DateTime openRequestStart = DateTime.Now;
                _port.Write("Sezame, otevři se!");
                Thread.Sleep(500);
                // Reads the state once, 500 ms after the write, without waiting for the drawer to
                // close, so OpenDuration stays null.
                evInfo.EndState = GetDrawerState();
                if (_config.Logging == Logging.All)
                    WriteLog(string.Format("Cash drawer state is {0}.", evInfo.EndState), LogEntryType.Info);

                _port.Close();

                if (_config.Logging == Logging.All)
                    WriteLog("Cash drawer operation finished.", LogEntryType.Info);

            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString(), LogEntryType.Error);
                evInfo.ExceptionOccured = true;
                evInfo.ExceptionMessage = ex.Message;
            }

            return evInfo;
        }

        /// <summary>
        /// Opens the port if needed and leaves it open; any failure is logged and reported as
        /// Unknown rather than thrown.
        /// </summary>
        private CashDrawerState GetDrawerState()
        {
            CashDrawerState state = CashDrawerState.Unknown;
            try
            {
                if (!_port.IsOpen)
                    _port.Open();

                state = _port.CDHolding? CashDrawerState.Closed : CashDrawerState.Open;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString(), LogEntryType.Error);
            }

            return state;
        }

        protected void WriteLog(string message, LogEntryType type)
        {
            if (_config.Logging == Logging.None || _logWriter == null)
                return;

            if (_config.Logging == Logging.ErrorsOnly && type != LogEntryType.Error)
                return;

            _logWriter.WriteLine(string.Format("{0} ({1}): {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), type, message));
        }
        /// <summary>
        /// Uses the same naming as the card terminal log: a stem, a period suffix and .log, with
        /// the header written only for a new file. Every construction adds a blank line and a BEGIN
        /// marker, and no END marker is written.
        /// </summary>
        private void PrepareLogFile()
        {
            if (_config.Logging == Logging.None || string.IsNullOrEmpty(_config.LogPath))
                return;

            if (!Directory.Exists(_config.LogPath))
                Directory.CreateDirectory(_config.LogPath);

            string logFile = Path.Combine(_config.LogPath, "ino_cash_drawer_com_log");

            switch (_config.LoggingPeriod)
            {

                case LoggingPeriod.Daily:
                    logFile += DateTime.Now.ToString("_yyyyMMdd");
                    break;
                case LoggingPeriod.Monthly:
                    logFile += DateTime.Now.ToString("_yyyyMM");
                    break;
                case LoggingPeriod.Annually:
                    logFile += DateTime.Now.Year.ToString();
                    break;
                case LoggingPeriod.None:
                    break;
                default:
                    break;
            }

            logFile += ".log";

            if (!File.Exists(logFile))
                File.WriteAllText(logFile, "INO CASH DRAWER LOG FILE\r\n", Encoding.ASCII);


            _logWriter = new StreamWriter(logFile, true, Encoding.ASCII);

            _logWriter.WriteLine();
            _logWriter.WriteLine("---------------- BEGIN -------------------");

        }

        #region [ Implementation of IDisposable]

        /// <summary>
        /// Closing the writer flushes any entries still in its buffer to the file.
        /// </summary>
        public void Dispose()
        {
            if (_port.IsOpen)
                _port.Close();
            if (_logWriter != null)
                _logWriter.Close();
        }

        #endregion
    }
}
