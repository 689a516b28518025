using System;
using System.Globalization;
using Solnovio.FennoBex;

namespace Example
{
    /// <summary>
    /// Pays an amount through a CSOB card terminal: Example ADDRESS AMOUNT REFERENCE, where ADDRESS
    /// is the terminal's IP address or a COM port name.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example ADDRESS AMOUNT REFERENCE");
                return 2;
            }

            CardTerminalConfig config = new CardTerminalConfig()
            {
                port = args[0],
                currencyIsoCode = "203",
                ecrId = "POS1",
                logging = Logging.None,
                loggingPeriod = LoggingPeriod.Daily,
                logPath = string.Empty
            };

            CsobTerminalComCommunicator terminal = new CsobTerminalComCommunicator(config.port, config.logging, config.logPath,
                config.loggingPeriod, config.currencyIsoCode, config.ecrId);
            try
            {
                CardTransactionResult result = terminal.DoPayment(decimal.Parse(args[1], CultureInfo.InvariantCulture), args[2]);
                Console.WriteLine("Result code:         {0}", result.ResultCode);
                Console.WriteLine("Refuse reason:       {0}", result.RefuseReason);
                Console.WriteLine("Terminal id:         {0}", result.TerminalId);
                Console.WriteLine("Authorisation code:  {0}", result.AuthCode);
                Console.WriteLine("Card number:         {0}", result.CardNumber);
                Console.WriteLine("Date and time:       {0:yyyy-MM-dd HH:mm:ss}", result.TransactionDateAndTime);
                Console.WriteLine("Response message:    {0}", result.ResponseMessage);
                return result.ResultCode == CardTransactionResultCode.OK ? 0 : 1;
            }
            finally
            {
                terminal.Dispose();
            }
        }
    }
}
