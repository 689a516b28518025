// Stand-in for the cash drawer, which can't be had here. Its lid is the LIDFILE that the
// carrier-detect library (stubs/carrier-detect.c) reads as the port's carrier-detect line: "1" is
// closed, "0" open. Each kick (bytes from the register) opens the lid, which closes again after the
// open time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Devices
{
    public class CashDrawer
    {
        // Bytes that come closer together than this are one kick.
        private static readonly TimeSpan KickGap = TimeSpan.FromMilliseconds(100);

        private readonly string _lidFile;
        private readonly TimeSpan _openTime;

        public CashDrawer(string lidFile, Dictionary<string, string> options)
        {
            _lidFile = lidFile;
            _openTime = TimeSpan.FromSeconds(double.Parse(Program.Option(options, "open-seconds", "2"), CultureInfo.InvariantCulture));
        }

        public void Run(Stream input)
        {
            SetLid(true);
            Program.Log("cash drawer, lid closed, open " + _openTime.TotalSeconds + " s after a kick");
            byte[] buffer = new byte[256];
            Task<int> read = input.ReadAsync(buffer, 0, buffer.Length);
            StringBuilder kick = new StringBuilder();
            DateTime closeAt = DateTime.MaxValue;
            while (true)
            {
                TimeSpan wait = kick.Length > 0 ? KickGap
                    : closeAt == DateTime.MaxValue ? Timeout.InfiniteTimeSpan
                    : TimeSpan.FromTicks(Math.Max(0, (closeAt - DateTime.Now).Ticks));
                if (read.Wait(wait))
                {
                    if (read.Result == 0)
                        return;
                    if (kick.Length == 0)
                    {
                        SetLid(false);
                        closeAt = DateTime.Now + _openTime;
                    }
                    kick.Append(Encoding.ASCII.GetString(buffer, 0, read.Result));
                    read = input.ReadAsync(buffer, 0, buffer.Length);
                }
                else if (kick.Length > 0)
                {
                    Program.Log("<- kick \"" + kick + "\": lid open");
                    kick.Clear();
                }
                else
                {
                    SetLid(true);
                    closeAt = DateTime.MaxValue;
                    Program.Log("lid closed");
                }
            }
        }

        /// <summary>
        /// The lid file is replaced whole, so a reader never sees it half written.
        /// </summary>
        private void SetLid(bool closed)
        {
            string next = _lidFile + ".next";
            File.WriteAllText(next, closed ? "1" : "0");
            File.Move(next, _lidFile, true);
        }
    }
}
