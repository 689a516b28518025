using System;

namespace Solnovio.FennoBex
{
    /// <summary>
    /// Method of logging.
    /// </summary>
    public enum Logging
    {
        /// <summary>
        /// None is 0, so a default config struct has logging turned off.
        /// </summary>
        None,
        ErrorsOnly,
        All,
        WarningsAndErrors
    }

    /// <summary>
    /// Period of logging.
    /// </summary>
    public enum LoggingPeriod
    {
        /// <summary>
        /// Daily is 0, so a default config struct rotates logs daily even when Logging is None.
        /// </summary>
        Daily,
        Monthly,
        Annually,
        None
    }

    /// <summary>
    /// Type of log entry.
    /// </summary>
    public enum LogEntryType
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Card terminal configuration.
    /// </summary>
    public struct CardTerminalConfig
    {
        /// <summary>
        /// Serial port name of the terminal.
        /// </summary>
        public string port;
        /// <summary>
        /// Currency as an ISO code, the same form as Currency in CardTransactionInfo.
        /// </summary>
        public string currencyIsoCode;
        public string ecrId;
        public Logging logging;
        public LoggingPeriod loggingPeriod;
        public string logPath;
    }

    /// <summary>
    /// Card type.
    /// </summary>
    public enum CardType
    {
        Visa,
        MasterCard,
        DinersClub,
        Jcb,
        AmEx,
        CsOrOtger,
        /// <summary>
        /// 9 is set explicitly, so 6 to 8 are not defined; casting a raw code gives an unnamed
        /// value.
        /// </summary>
        NotDef = 9
    }

    /// <summary>
    /// Card transaction type.
    /// </summary>
    public enum CardTransactionType
    {
        /// <summary>
        /// The values are set explicitly and 7 to 10 are skipped, so casting a raw code may give an
        /// unnamed value.
        /// </summary>
        Payment = 1,
        CashBack = 2,
        Preauthorisation = 3,
        Offline = 4,
        Refund = 5,
        QuasiCash = 6,
        /// <summary>
        /// Cancellation is 11, not 7; code that relies on the numbers must keep them.
        /// </summary>
        Cancellation = 11,
    }

    /// <summary>
    /// Card transaction information.
    /// </summary>
    public struct CardTransactionInfo
    {
        /// <summary>
        /// Transaction type.
        /// </summary>
        public CardTransactionType TransactionType;
        /// <summary>
        /// Receipt number of the transaction to be cancelled (N10V).
        /// </summary>
        public string ReceiptNo;
        /// <summary>
        /// Authorization code of the transaction to be cancelled (N6V).
        /// </summary>
        public string AuthCode;
        /// <summary>
        /// Amount in major currency units (7,2).
        /// </summary>
        public decimal TransactionAmount;
        /// <summary>
        /// Cash back amount in major currency units (5,2).
        /// </summary>
        public decimal CashBackAmount;
        /// <summary>
        /// Type of currency - use ISO code.
        /// </summary>
        public string Currency;
        /// <summary>
        /// Reference number that identifies the transaction.
        /// </summary>
        public string ReferenceNo;
    }

    /// <summary>
    /// Card transaction result.
    /// </summary>
    /// <remarks>Any empty string value (string.Empty) means that value is not available, No exception for decimal type variables..</remarks>
    public struct CardTransactionResult
    {
        /// <summary>
        /// Result of card transaction.
        /// </summary>
        public CardTransactionResultCode ResultCode;
        /// <summary>
        /// Terminal identifier (N8).
        /// </summary>
        public string TerminalId;
        /// <summary>
        /// Batch id. Number of batch in terminal printer (N4).
        /// </summary>
        public string BatchId;
        /// <summary>
        /// Card transaction type
        /// </summary>
        public CardTransactionType TransactionType;
        /// <summary>
        /// Card type (<c>VISA, MasterCard, Diners…</c>).
        /// </summary>
        public string CardType;
        /// <summary>
        /// Reception number (N10D).
        /// </summary>
        public string SystemTraceNo;
        /// <summary>
        /// Authorization code (N6D).
        /// </summary>
        public string AuthCode;
        /// <summary>
        /// Date and time of operation (Format <b>“YYMMdd,hh:mm:ss”</b>)
        /// </summary>
        public DateTime TransactionDateAndTime;
        /// <summary>
        /// Transaction amount in major currency units (7,2).
        /// </summary>
        public decimal TransactionAmount;
        /// <summary>
        /// Cash back amount in major currency units (5,2).
        /// </summary>
        public decimal CashBackAmount;
        /// <summary>
        /// Type of currency (ISO code;EUR;USD)
        /// </summary>
        public string Currency;
        /// <summary>
        /// Card number.
        /// </summary>
        public string CardNumber;
        /// <summary>
        /// The validity of card.
        /// </summary>
        public string CardExpirationInfo;
        /// <summary>
        /// Reason for rejection of a transaction.
        /// </summary>
        public string RefuseReason;
        /// <summary>
        /// Signature verification (true - Yes, false - No, null - Undefined),
        /// </summary>
        public bool? SignatureCheckRequiered;
        /// <summary>
        /// Reconciliation required (true - Yes, false - No, null - Undefined).
        /// </summary>
        public bool? SettlementRequiered;
        /// <summary>
        /// Transaction response message.
        /// </summary>
        public string ResponseMessage;
        /// <summary>
        /// Token for saved card.
        /// </summary>
        public string Token;
        /// <summary>
        /// Variable Symbol payment.
        /// </summary>
        public string VariableSymbol;
        /// <summary>
        /// Original response code from CSOB.
        /// </summary>
        public Int16 OriginalCsobResponseCode;
    }
    /// <summary>
    /// Cash drawer configuration.
    /// </summary>
    public struct CashDrawerConfig
    {
        /// <summary>
        /// Port name of the serial port the cash drawer is connected to.
        /// </summary>
        public string Port;
        public Logging Logging;
        public LoggingPeriod LoggingPeriod;
        public string LogPath;
    }

    /// <summary>
    /// State of the Cash drawer.
    /// </summary>
    public enum CashDrawerState
    {
        /// <summary>
        /// Open is 0, so a default value means Open rather than Unknown.
        /// </summary>
        Open,
        Closed,
        Unknown
    }

    /// <summary>
    /// Result of card transaction.
    /// </summary>
    public enum CardTransactionResultCode
    {
        /// <summary>
        /// OK is 0, so a default CardTransactionResult reads as OK until ResultCode is set.
        /// </summary>
        OK,
        Refused,
        NonProceeded,
        WrongData
    }

    /// <summary>
    /// Contains information about Windows workstation.
    /// </summary>
    public struct CashDrawer_WorkstationInfo
    {
        public string ComputerName;
        public string DomainName;
        public string UserName;
    }
}
