using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solnovio.FennoBex.Tests
{
    /// <summary>
    /// A stand-in device of stubs/Devices on a socat pseudo-terminal named port in the working
    /// directory; Log is what the stand-in wrote on its standard error.
    /// </summary>
    public sealed class SerialDevice : IDisposable
    {
        private readonly Process _socat;
        private readonly StringBuilder _log = new StringBuilder();

        /// <summary>
        /// The stand-in run as "Devices devicesArguments" on the pseudo-terminal.
        /// </summary>
        public static SerialDevice StandIn(string port, string devicesArguments)
        {
            return new SerialDevice(port, "EXEC:dotnet " + Path.Combine(AppContext.BaseDirectory, "Devices.dll") + " " + devicesArguments);
        }

        /// <summary>
        /// socat between the pseudo-terminal and otherAddress.
        /// </summary>
        public SerialDevice(string port, string otherAddress)
        {
            Port = port;
            File.Delete(port);
            ProcessStartInfo info = new ProcessStartInfo("socat") { RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add("pty,raw,echo=0,link=" + port);
            info.ArgumentList.Add(otherAddress);
            _socat = new Process() { StartInfo = info };
            _socat.ErrorDataReceived += (sender, e) => { lock (_log) _log.AppendLine(e.Data); };
            _socat.Start();
            _socat.BeginErrorReadLine();
            for (int i = 0; i < 100 && !File.Exists(port); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(port), "socat made no " + port + ": " + Log);
            Thread.Sleep(500);
        }

        public string Port { get; private set; }

        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        /// <summary>
        /// Asserts that the stand-in logs text within five seconds; its standard error comes
        /// through socat after what it sent on the line.
        /// </summary>
        public void AssertLogged(string text)
        {
            for (int i = 0; i < 50 && !Log.Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Log);
        }

        public void Dispose()
        {
            _socat.Kill(true);
            _socat.WaitForExit();
            File.Delete(Port);
        }
    }

    /// <summary>
    /// The stand-in CSOB terminal on UDP in a network namespace of its own (stubs/terminal-host.sh).
    /// </summary>
    public sealed class TerminalHost : IDisposable
    {
        public const string Address = "10.250.0.2";
        private readonly string _log = Path.Combine(Path.GetTempPath(), "fennobex-terminal-tests.log");

        public TerminalHost()
        {
            Script("up");
        }

        public string Log
        {
            get { return File.ReadAllText(_log); }
        }

        public void Dispose()
        {
            Script("down");
        }

        private void Script(string verb)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Solnovio.FennoBex.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            ProcessStartInfo info = new ProcessStartInfo("bash") { RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(root, "stubs", "terminal-host.sh"));
            info.ArgumentList.Add(verb);
            info.Environment["DEVICES_DLL"] = Path.Combine(AppContext.BaseDirectory, "Devices.dll");
            info.Environment["TERMINAL_LOG"] = _log;
            using (Process script = Process.Start(info))
            {
                string errors = script.StandardError.ReadToEnd();
                script.WaitForExit();
                Assert.True(script.ExitCode == 0, "terminal-host.sh " + verb + " failed: " + errors);
            }
        }
    }

    [CollectionDefinition("UDP terminal")]
    public class UdpTerminalCollection : ICollectionFixture<TerminalHost>
    {
    }
}
