// Stand-ins for the devices of the point of sale, which can't be had here. Each mode speaks its
// device's protocol with its own code, on standard input and output (a serial line made by socat)
// or on UDP, and logs what it takes and sends on standard error.
using System;
using System.Collections.Generic;
using System.IO;

namespace Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Devices csob | csob-udp ADDRESS [PORT] | ingenico | gsm [INBOX] | drawer LIDFILE [--option value ...]");
                return 2;
            }

            List<string> positional = new List<string>();
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    positional.Add(args[i]);
            }

            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            switch (args[0])
            {
                case "csob":
                    new CsobTerminal(options).RunSerial(input, output);
                    return 0;
                case "csob-udp":
                    new CsobTerminal(options).RunUdp(positional[0], positional.Count > 1 ? int.Parse(positional[1]) : 33333);
                    return 0;
                case "ingenico":
                    new IngenicoTerminal(options).Run(input, output);
                    return 0;
                case "gsm":
                    new GsmGate(positional.Count > 0 ? positional[0] : null).Run(input, output);
                    return 0;
                case "drawer":
                    new CashDrawer(positional[0], options).Run(input);
                    return 0;
                default:
                    Console.Error.WriteLine("unknown mode " + args[0]);
                    return 2;
            }
        }

        public static string Option(Dictionary<string, string> options, string name, string defaultValue)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : defaultValue;
        }

        public static void Log(string text)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }
    }
}
