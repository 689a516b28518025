using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using System.Globalization;

namespace Solnovio.FennoBex
{
  public class CsobTerminalComCommunicator : KbIngenicoComCommunicator, IDisposable
  {
    protected UdpClient _wcSend;
    protected UdpClient _wcReceive;
    protected IPEndPoint _epSend;
    protected IPEndPoint _epReceive;
    protected int _portNumber = 33333;
    private ushort _defaultCRC = KbTerminalMessage.NoCRC;

    public CsobTerminalComCommunicator(string comAddress)
      : base(comAddress)
    {
      _stringEncoding = Encoding.GetEncoding(28592);
      // Any address not starting with "COM" is parsed as an IP address, and IPAddress.Parse throws
      // on text that is not one.
      if (!comAddress.ToUpper().StartsWith("COM") ) 
        CreateUdpClient(comAddress); 
    }

    public CsobTerminalComCommunicator(string comAddress, Logging logging, string logPath, LoggingPeriod logPeriod)
      : base(comAddress, logging, logPath, logPeriod)
    {
      _stringEncoding = Encoding.GetEncoding(28592);
      if (!comAddress.ToUpper().StartsWith("COM"))
        CreateUdpClient(comAddress);
    }

    public CsobTerminalComCommunicator(string comAddress, int portNumber, Logging logging, string logPath, LoggingPeriod logPeriod, string currencyCode, string ecrId)
      : base(comAddress, logging, logPath, logPeriod)
    {
      _currency = currencyCode;
      _ecrId = ecrId;
      _stringEncoding = Encoding.GetEncoding(28592);
      _portNumber = portNumber;
      if (!comAddress.ToUpper().StartsWith("COM"))
        CreateUdpClient(comAddress);
    }

    public CsobTerminalComCommunicator(string comAddress, Logging logging, string logPath, LoggingPeriod logPeriod, string currencyCode, string ecrId)
       : base(comAddress, logging, logPath, logPeriod)
    {
      _currency = currencyCode;
      _ecrId = ecrId;
      _stringEncoding = Encoding.GetEncoding(28592);
      if (!comAddress.ToUpper().StartsWith("COM"))
        CreateUdpClient(comAddress);
    }

    private void CreateUdpClient(string ipAddress)
    {
      _wcSend = new UdpClient();
      _epSend = new IPEndPoint(IPAddress.Parse(ipAddress), _portNumber);
      // Send times out after 3 s. Incoming results are read on _wcReceive, which waits up to 60 s
      // per datagram.
      _wcSend.Client.SendTimeout = 3000;
      _wcSend.Client.ReceiveTimeout = 5000;
      _wcSend.Connect(_epSend);

      _epReceive = new IPEndPoint(IPAddress.Any, _portNumber);
      // The local receive socket binds the same port number as the terminal's port, on all
      // interfaces. Only one instance per machine can hold it, which is why ReconectUdpClient
      // closes it before binding again.
      _wcReceive = new UdpClient(_portNumber);
      _wcReceive.Client.ReceiveTimeout = 60000;

    }

    private void ReconectUdpClient() 
    {
      if (_com.ToUpper().StartsWith("COM"))
        return;
      _wcSend.Close();
      _wcReceive.Close();

      // The pause gives the terminal time to drop the old exchange before new sockets are opened.
      // For serial addresses this method does nothing.
      Thread.Sleep(3000);

      CreateUdpClient(_com);
    }

    /// <summary>
    /// Closes the UDP clients, so that another communicator can bind the port, then the base.
    /// </summary>
    public new void Dispose()
    {
      if (_wcSend != null)
        _wcSend.Close();
      if (_wcReceive != null)
        _wcReceive.Close();
      base.Dispose();
    }

    protected override void SendMessage(KbTerminalMessage msgInfo)
    {
      SendMessage(msgInfo, 2000);
    }

    protected override void SendMessage(KbTerminalMessage msgInfo, int pauseTime)
    {
      if (_com.ToUpper().StartsWith("COM"))
        base.SendMessage(msgInfo, pauseTime);
      else
      {
        // The UDP path puts a fixed CRC value on every outgoing message instead of computing one.
        // ValidateRecievedMessage expects the same fixed value on incoming messages.
        msgInfo.Header.DataCRC = _defaultCRC;
        var bytes = GetMessageBytes(msgInfo);
        _wcSend.Send(bytes, bytes.Length);
        WriteLog(@"Sent to POS: " + Encoding.ASCII.GetString(bytes), LogEntryType.Info);
      }
    }

    protected override KbTerminalMessage ReceiveMessage(int timeout, bool checkCRC)
    {
      if (_com.ToUpper().StartsWith("COM"))
        return base.ReceiveMessage(timeout, checkCRC);
      else
      {
        try
        {
          Byte[] resData;
          resData = _wcReceive.Receive(ref _epReceive);
          // Datagrams from any other host on this port are logged and skipped. The wait repeats
          // until the terminal's address answers or the receive times out, and a timeout surfaces
          // as a SocketException, which returns null.
          while (!_epReceive.Address.Equals(_epSend.Address))
          {
            WriteLog(@"Ignored datagram from " + _epReceive.Address, LogEntryType.Warning);
            resData = _wcReceive.Receive(ref _epReceive);
          }
          WriteLog(@"Received from POS: " + Encoding.ASCII.GetString(resData), LogEntryType.Info);
          // The first and last byte of each datagram are frame markers and are dropped before
          // parsing. For example, a 30-byte datagram yields 28 bytes of message.
          Byte[] resDataCopy = new Byte[resData.Length - 2];
          for (int i = 1; i < resData.Length - 1; i++)
          {
            resDataCopy[i - 1] = resData[i];
          }
          return new KbTerminalMessage(resDataCopy, checkCRC, _stringEncoding);
        }
        catch (SocketException)
        {
          // A receive timeout is reported as null, and callers treat null as "no message yet".
          return null;
        }
      }
    }

    /// <summary>
    /// The codes fit a short because R is parsed with short.Parse. Positive values come from the
    /// terminal's result code. Negative values are merchant-level errors kept for information.
    /// </summary>
    public enum ResponseErrorCodes : short
    {
      // Response error codes

      /// <summary>
      /// General processing error.
      /// </summary>
      GeneralProcessingError = 50,
      /// <summary>
      /// Payment server not connected.
      /// </summary>
      ServerNotConnected = 51,
      /// <summary>
      /// Exceeded number of PIN entry attempts.
      /// </summary>
      NumberOfPinTriesExceeded = 52,
      /// <summary>
      /// Error communicating with the payment server.
      /// </summary>
      ServerConnectedButRequestError = 53,
      /// <summary>
      /// The transaction has been terminated by the chip card after the amount has been confirmed.
      /// </summary>
      TransactionDeniedByEMVChipBeforeAuthorisation = 55,
      /// <summary>
      /// The transaction has been terminated by the chip card after the authorisation.
      /// </summary>
      TransactionDeniedByEMVChipAfterAuthorisation = 56,
      /// <summary>
      /// Transaction was cancelled by the sales assistant.
      /// </summary>
      MerchantCancellation = 60,
      /// <summary>
      /// Transaction was cancelled by the cardholder.
      /// </summary>
      CustomerCancellation = 61,
      /// <summary>
      /// The cardholder refused the payment amount.
      /// </summary>
      CustomerDeclinesAmount = 62,
      /// <summary>
      /// The time-out for transaction connection between the client system and the POS terminal has been exceeded.
      /// </summary>
      TimeoutCancellation = 63,
      /// <summary>
      /// The transaction was unsuccessfully reversed (Non-confirmed pre-registration).
      /// </summary>
      ReversalUnsuccessful = 70,
      /// <summary>
      /// The card type is not supported.
      /// </summary>
      TransactionNotSupportedOrAllowed = 100,
      /// <summary>
      /// Card read by magnetic stripe.
      /// </summary>
      InvalidCard = 101,
      /// <summary>
      /// The card has expired.
      /// </summary>
      ExpiredCard = 102,
      /// <summary>
      /// Error in the format of the request by the client system.
      /// </summary>
      ErrorInMessageFormat = 103,
      /// <summary>
      /// CVC code error.
      /// </summary>
      CVCError = 104,


      // Merchant errors (SW1 - just for information)

      /// <summary>
      /// User Cancellation.
      /// </summary>
      MerchError_UserCancellation = -1,
      /// <summary>
      /// Cannot do it now.
      /// </summary>
      MerchError_CannotDoIt = -2,
      /// <summary>
      ///  Card params is not defined for this action.
      /// </summary>
      MerchError_CardParamsNotDefined = -3,
      /// <summary>
      ///  Card params is not correctly defined for this action.
      /// </summary>
      MerchError_CardParamsError = -4,
      /// <summary>
      ///  Table error.
      /// </summary>
      MerchError_Table = -5,
      /// <summary>
      ///  Cannot dial.
      /// </summary>
      MerchError_CannotDial = -6,
      /// <summary>
      ///  Unknown card.
      /// </summary>
      MerchError_UnknownCard = -7,
      /// <summary>
      ///  Not privileged.
      /// </summary>
      MerchError_NotPrivileged = -8,
      /// <summary>
      ///  Not valid (TABNOVAL error).
      /// </summary>
      MerchError_NotValid = -9,
      /// <summary>
      ///  Card has expired.
      /// </summary>
      MerchError_CardExpired = -10,
      /// <summary>
      ///  Card too young.
      /// </summary>
      MerchError_CardTooYoung = -11,
      /// <summary>
      ///  Too little.
      /// </summary>
      MerchError_TooLittle = -12,
      /// <summary>
      ///  Too big.
      /// </summary>
      MerchError_TooBig = -13,
      /// <summary>
      ///  Same PAN / PAN already exists.
      /// </summary>
      MerchError_SamePAN = -14,
      /// <summary>
      ///  Service not allowed !
      /// </summary>
      MerchError_Service = -15,
      /// <summary>
      ///  Pinpad Error.
      /// </summary>
      MerchError_PinPad = -16,
      /// <summary>
      ///  No transaction key.
      /// </summary>
      MerchError_TransKey = -17,
      /// <summary>
      ///  Timeout.
      /// </summary>
      MerchError_Timeout = -18,
      /// <summary>
      ///  Authorisation error.
      /// </summary>
      MerchError_AuthorisationError = -19,
      /// <summary>
      ///  Capture is not opened.
      /// </summary>
      MerchError_Full = -20,
      /// <summary>
      ///  Internal error.
      /// </summary>
      MerchError_InternalError = -21,
      /// <summary>
      ///  Master data error.
      /// </summary>
      MerchError_MasterDataError = -22,
      /// <summary>
      ///  Sign (device dependent)
      /// </summary>
      MerchError_Sign = -23,
      /// <summary>
      ///  Dynamic PIN Error.
      /// </summary>
      MerchError_EMV = -24,
      /// <summary>
      ///  Argument check error (dynamic pin)
      /// </summary>
      MerchError_ARPC = -25,
      /// <summary>
      ///  SQL block error (for asynchronous).
      /// </summary>
      MerchError_Blocked = -29,
      /// <summary>
      /// Special for Split-Payment: FC and 9C fields have been received from RLE.
      /// </summary>
      SpecialSplit = -99
    }
    
    #region MessageSending


    /// <summary>
    /// Sends a request and returns the final transaction response in two phases. First it waits for
    /// a confirmation: an empty acknowledgement, or a response that already carries data. If only
    /// an empty acknowledgement came, it then waits for the result, skipping status-only messages.
    /// Throws FenraRenTimeOutException if either phase ends without a message. An ack is sent back
    /// only after a response has been accepted.
    /// </summary>
    private KbTerminalMessage SendMessageAndGetResponse_Full(KbTerminalMessage msgOut, string transactionType,
                                                  string responseProtocolType, string variabilniSymbol, string[] responseMandatoryDataFields)
    {
      string qMsgDateTime = msgOut.Header.TransactionTimestamp;
      string qTermId = null;

      #region Check for a confirmation/format error message

      // tryCount starts at 1 and the loop ends below zero, so there are at most two receive
      // attempts. A format-error reply from the terminal resends the request and uses up one
      // attempt.
      int tryCount = 1;
      SendMessage(msgOut);
      KbTerminalMessage resMsg = null;
      while (tryCount >= 0 && resMsg == null)
      {
        try
        {
          resMsg = ReceiveMessage(5, false);
          if (resMsg != null)
            ValidateRecievedMessage(resMsg, responseProtocolType);
          if (IsFormatErrorMessage(resMsg))
          {
            resMsg = null;
            SendMessage(msgOut);
          }
        }
        catch (KbTerminalMessageFormatException ex)
        {
          resMsg = null;
          WriteLog(ex.Message, LogEntryType.Error);
          // Passivation and the last-transaction request run through this method with types "81"
          // and "82", and TryPassivate calls both, so neither passivates again on a format error in
          // its own exchange. Otherwise resMsg holds the result that passivation recovered, and the
          // loop ends with it.
          if (transactionType == "81" || transactionType == "82" || TryPassivate(transactionType, out resMsg))
            throw ex;
        }
        tryCount--;
      }

      //Message was not rea. = expected payment confirmation
      bool messageAllreadyReceived = false;
      //no message received after three times - passivate
      if (resMsg == null)
      {
        // For "81" and "82" the method must not passivate again, so it gives up at once. Otherwise
        // TryPassivate returns true when it found nothing to recover, and false with resMsg set
        // when the terminal handed back the pending transaction's result.
        if (transactionType == "81" || transactionType == "82" || TryPassivate(transactionType, out resMsg))
          throw new FenraRenTimeOutException("No valid confirmation message from POS.");

        ValidateRecievedMessage(resMsg, responseProtocolType);
        messageAllreadyReceived = true;
      }
      else
      {
        //in case of some other problem (in emv phase)
        if (resMsg.Header.DataLength > 0)
        {
          ValidateRecievedMessage(resMsg, responseProtocolType);
          CheckMessageMandatoryDataFields(resMsg, responseMandatoryDataFields);
          messageAllreadyReceived = true;
        }
      }

      #endregion Check for a confirmation/format error message

      #region Check for transaction response based on 'G' data field

      if (!messageAllreadyReceived)
      {
        // The ack sent at the end echoes this terminal id. When the result came in the first
        // phase, qTermId stays null.
        qTermId = resMsg.Header.TerminalID;


        resMsg = null;
        DateTime startDateTime = DateTime.Now;
        TimeSpan timeLeft = DateTime.Now - startDateTime;

        //Continuing the Payment - Await Data
        tryCount = 1;
        int i = 0;//back up counter
        // Three limits bound this wait: tryCount, which status messages push back up so the loop
        // continues; i, which caps the number of status messages at 300; and the 180-second wall
        // clock checked below. On UDP each receive can block up to the 60-second socket timeout,
        // so the real wait can run past 180 seconds by one receive.
        while (tryCount >= 0 && resMsg == null && i < 300)
        {
          try
          {
            resMsg = ReceiveMessage(60, false);
            if (resMsg != null)
            {
              ValidateRecievedMessage(resMsg, responseProtocolType);
              // An "X0" reply with no data means the terminal is still busy. For example, with
              // "B2" expected, "B0" carries progress only.
              if (resMsg.Header.ProtocolType == String.Format("{0}0", responseProtocolType.Substring(0, 1)) && resMsg.Header.DataLength == 0)
              {
                //data status if no others information are present in header, continue the transaction...
                resMsg = null;
                tryCount++;
                i++;
              }
              else if (resMsg.Data.Count == 1 && resMsg.Data.ContainsKey("g"))
              {
                //data status if no others information are present in header, continue the transaction...
                resMsg = null;
                tryCount++;
                i++;
              }
              else
              {
                CheckMessageMandatoryDataFields(resMsg, responseMandatoryDataFields);
                // The variable symbol is checked only when the caller supplies one. Passivate,
                // last-transaction and refund requests pass null.
                if (!String.IsNullOrEmpty(variabilniSymbol))
                  ValidateRecievedMessage(resMsg, responseProtocolType, variabilniSymbol);
              }
            }
          }
          catch (KbTerminalMessageFormatException ex)
          {
            resMsg = null;
            WriteLog(ex.Message, LogEntryType.Error);
            // Here a format error ends the wait only when passivation is not allowed, or when it
            // found nothing to recover. Otherwise resMsg holds the recovered result and the loop
            // exits because it is non-null.
            if (transactionType == "81" || transactionType == "82" || TryPassivate(transactionType, out resMsg))
              throw ex;
          }

          tryCount--;

          //after 180 sec
          timeLeft = DateTime.Now - startDateTime;
          if (timeLeft.TotalSeconds > 180)
          {
            break;
          }
        }
        
      }
      //We have still not received result
      if (resMsg == null)
        throw new FenraRenTimeOutException("No valid transaction response from POS.");


      #endregion Check for transaction response based on 'G' data field

      //Post ACK message (confirming that we received the message)
      SendMessage(new KbTerminalMessage(qTermId, qMsgDateTime, String.Format("{0}0", responseProtocolType.Substring(0, 1)), "01", _defaultCRC));
      return resMsg;
    }

    /// <summary>
    /// Try to send Passivate and get response.
    /// In case the passivation returns transaction response, returns response and returns false.
    /// In case of error or returns passivate response, returns true.
    /// </summary>
    /// <returns>Passivated(true)/Not Passivated(False)</returns>
    private bool TryPassivate(string originalTransactionType, out KbTerminalMessage origResponse)
    {
      // Returns true when the terminal was idle and there was no result to recover. Returns false,
      // with origResponse set, when the result of the interrupted transaction could be fetched.
      // Throws FenraRenTunnelException on any other reply. The UDP link is rebuilt first so that
      // stale datagrams from the broken exchange are dropped.
      WriteLog("Passivate!", LogEntryType.Warning);
      origResponse = null;
      ReconectUdpClient();
      KbTerminalMessage passivate = new KbTerminalMessage(null, DateTime.Now.ToString("yyMMddHHmmss"), "B1", "01", _defaultCRC);
      passivate.AddDataField("T", "81");
      KbTerminalMessage passiResp = SendMessageAndGetResponse_Full(passivate, "81", "B2", null, new string[] { "R", "T" });
      // T=81 in the reply means the terminal accepted the passivate itself. Only then is the last
      // transaction asked for, which requires a non-passive terminal.
      if (passiResp.Data["T"].Value == "81")
      {
        passiResp = GetLastTransaction();

        // Only a reply that still carries T=82 is taken as the result here. A reply carrying a
        // stored transaction's own type leaves the recovery to the callers, which match it on the
        // type and their keys.
        if (passiResp.Data["T"].Value == "82")
        {
          origResponse = passiResp;
          WriteLog("Transaction response received after passivate.", LogEntryType.Warning);
          return false;
        }
        else
          return true;
      }
      //Transaction found
      else if (passiResp.Data["T"].Value == originalTransactionType)
      {
        origResponse = passiResp;
        WriteLog("Transaction response received after passivate.", LogEntryType.Warning);
        return false;
      }
      else
      {
        string errorMsg = String.Format("Error trying Passivete: unexpected transaction result.\r\nAnalytic data: T={0}, R={1}",
                                       (passiResp.Data.ContainsKey("T") ? passiResp.Data["T"].Value : "NULL"),
                                       (passiResp.Data.ContainsKey("R") ? passiResp.Data["R"].Value : "NULL"));
        WriteLog(errorMsg, LogEntryType.Error);
        throw new FenraRenTunnelException(errorMsg);
      }
    }

    /// <summary>
    /// Get Last transaction.
    /// Prerequisite: we should be in a non passive state.
    /// </summary>
    /// <returns>Result of the last transaction</returns>
    private KbTerminalMessage GetLastTransaction()
    {
      // Asks the terminal (T=82) for its most recent transaction. Callers use it after a timeout
      // or a corrupted reply, to find out whether the operation actually went through.
      WriteLog("Getting last transaction ...", LogEntryType.Warning);
      KbTerminalMessage lastTransactionMsg = new KbTerminalMessage(null, DateTime.Now.ToString("yyMMddHHmmss"), "B1", "01", _defaultCRC);
      lastTransactionMsg.AddDataField("T", "82");
      //"82"= "BF"+"T"+"2"+"82"
      return SendMessageAndGetResponse_Full(lastTransactionMsg, "82", "B2", null, new string[] { "R", "T" });
    }
  

    #endregion MessageSending

    #region OperationMethods

    /// <summary>
    /// Method for performing a card payment transaction on the card terminal.
    /// Payments can be sent to the specific terminal.
    /// Request has to be send in CSOB IO format.
    /// </summary>
    /// <param name="amount">Amount to be paid</param>
    /// <param name="referenceNo">Reference number which has to be use pro provide correct payment identifying. 15 chars allowed for TDS and 17 chars allowed for KB</param>
    /// <returns>AuthCode, CardType(null), CardNumber, ResultCode, ResponseMessage, TerminalId, TransactionDateAndTime</returns>
    //RESP: T0F5EB0303A2BF0030C05E

    //DELAY: ~3-4s (Pri karte kde screen1: Procesing... screen2: plati visa...)

    public override CardTransactionResult DoPayment(decimal amount, string referenceNo)
    {
      string paymentTransactionType = "00";
      // Only digits of the reference go to the terminal. For example, "AB-12/7" becomes "127".
      // This same string is later compared against field S in the reply and in the recovered last
      // transaction.
      string csobVariabilniSymbol = System.Text.RegularExpressions.Regex.Replace(referenceNo, "[^0-9]", "");
      // Amount in minor units, rounded to a whole number. For example, 12.34 becomes "1234". This
      // string must match field B exactly for recovery to accept the last transaction.
      string csobAmount = (amount * 100).ToString("#0"); //Payment amount in cents

      CheckTerminalReady();

      try
      {
        #region Payment transaction
        try
        {
          string qRequestDateTime = DateTime.Now.ToString("yyMMddHHmmss");
          var paymentMsg = new KbTerminalMessage(null, qRequestDateTime, "B1", "01", _defaultCRC);
          paymentMsg.AddDataField("B", csobAmount);
          if (!String.IsNullOrEmpty(_currency))
            paymentMsg.AddDataField("E", _currency);
          paymentMsg.AddDataField("S", csobVariabilniSymbol);
          paymentMsg.AddDataField("T", paymentTransactionType);

          KbTerminalMessage paymentResp = SendMessageAndGetResponse_Full(paymentMsg, paymentTransactionType, "B2", csobVariabilniSymbol,
                                                                new string[] { "F", "P", "R", "T", "S" });
          return GetTransactionResult_Payment(paymentResp);
        }
        catch (Exception ex) when (ex is FenraRenTimeOutException || ex is CsobTerminalMessageFormatException)
        {
          //Heavy network traffic can lead to message corruption
          var lastTras = GetLastTransaction();
          if (lastTras.Header.DataLength > 0
              && lastTras.Data.ContainsKey("B") && lastTras.Data["B"].Value == csobAmount
              && lastTras.Data.ContainsKey("S") && lastTras.Data["S"].Value == csobVariabilniSymbol)
            return GetTransactionResult_Payment(lastTras);
          else
            // Throw original error because this is actually what caused this.
            throw ex;
        }
        #endregion
      }
      catch (FenraRenTunnelException ex)
      {
        WriteLog(ex.Message, LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(paymentTransactionType, out kartaLastTrans);
        throw ex;
      }
      catch (Exception ex)
      {
        WriteLog(ex.ToString(), LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(paymentTransactionType, out kartaLastTrans);
        throw ex;
      }
    }

    protected override CardTransactionResult GetTransactionResult_Payment(KbTerminalMessage msgInfo)
    {
      CardTransactionResult results = default(CardTransactionResult);

      //G Text Info o stavu transakce        TextInfo    420   1
      //Z1 Karta 1                           TextInfo    ANO   1
      //R Reference                          Number      ANO   2         FC[count: 2] = '22', '23', '25' - R/1 or R/2 or R/5
      results.OriginalCsobResponseCode = short.Parse(msgInfo.Data["R"].Value);
      // R from 0 to 10 counts as success. Anything else is refused, and its enum name becomes the
      // refuse reason. A code with no enum member prints as the bare number, for example "57".
      results.ResultCode =
        (results.OriginalCsobResponseCode <= 10 && results.OriginalCsobResponseCode >= 0 ?
        CardTransactionResultCode.OK : CardTransactionResultCode.Refused);
      if (results.OriginalCsobResponseCode > 10 || results.OriginalCsobResponseCode < 0)
        results.RefuseReason = string.Format("{0}", (ResponseErrorCodes)results.OriginalCsobResponseCode);
      results.TerminalId = msgInfo.Header.TerminalID;
      // The header timestamp uses the same yyMMddHHmmss layout as the requests, so 250131142005
      // means 31 Jan 2025, 14:20:05.
      results.TransactionDateAndTime = DateTime.ParseExact(msgInfo.Header.TransactionTimestamp, "yyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat);
      results.SignatureCheckRequiered = msgInfo.SignatureCheckRequiered;
      if (results.ResultCode == CardTransactionResultCode.OK)
      {
        //F Autorizační kód                    Alphanumeric    ANO   6
        //P PAN (Maskované číslo karty)        Alphanumeric    ANO   19
        //K Terminal sequence (číslo transakce v terminálu)
        results.AuthCode = msgInfo.Data["F"].Value;
        results.CardNumber = msgInfo.Data["P"].Value;

        if (msgInfo.Data.ContainsKey("J"))
          results.CardType = msgInfo.Data["J"].Value;
      }
      if (msgInfo.Data.ContainsKey("g"))
        results.ResponseMessage = msgInfo.Data["g"].Value;

      return results;
    }

    public override CardTransactionResult DoCancellation(decimal amount, string referenceNo)
    {
      string cancellationTransactionType = "10";

      CheckTerminalReady();

      try
      {
        #region Cancellation transaction
        try
        {
          string qRequestDateTime = DateTime.Now.ToString("yyMMddHHmmss");
          var cancellationMsg = new KbTerminalMessage(null, qRequestDateTime, "B1", "01", _defaultCRC);
          cancellationMsg.AddDataField("T", cancellationTransactionType);
          cancellationMsg.AddDataField("F", referenceNo);

          KbTerminalMessage cancellationResp = SendMessageAndGetResponse_Full(cancellationMsg, cancellationTransactionType, "B2", null,
                                                                              new string[] { "F", "R", "T" });
          return GetTransactionResult_Cancellation(cancellationResp);
        }
        catch (Exception ex) when (ex is FenraRenTimeOutException || ex is CsobTerminalMessageFormatException)
        {
          //Heavy network traffic can lead to message corruption
          var lastTras = GetLastTransaction();
          // Cancellation recovery matches the transaction type and field F, because the reference
          // sent as F is the only key the request carries.
          if (lastTras.Header.DataLength > 0
              && lastTras.Data["T"].Value == cancellationTransactionType
              && lastTras.Data.ContainsKey("F") && lastTras.Data["F"].Value == referenceNo)
            return GetTransactionResult_Cancellation(lastTras);
          else
            // Throw original error because this is actually what caused this.
            throw ex;
        }
        #endregion
      }
      catch (FenraRenTunnelException ex)
      {
        WriteLog(ex.Message, LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(cancellationTransactionType, out kartaLastTrans);
        throw ex;
      }
      catch (Exception ex)
      {
        WriteLog(ex.ToString(), LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(cancellationTransactionType, out kartaLastTrans);
        throw ex;
      }
    }

    protected override CardTransactionResult GetTransactionResult_Cancellation(KbTerminalMessage msgInfo)
    {
      CardTransactionResult results = default(CardTransactionResult);
      results.OriginalCsobResponseCode = short.Parse(msgInfo.Data["R"].Value);
      results.ResultCode =
          (results.OriginalCsobResponseCode <= 10 && results.OriginalCsobResponseCode >= 0 ?
          CardTransactionResultCode.OK : CardTransactionResultCode.Refused);
      if (results.OriginalCsobResponseCode > 10 || results.OriginalCsobResponseCode < 0)
        results.RefuseReason = string.Format("{0}", (ResponseErrorCodes)results.OriginalCsobResponseCode);
      results.TerminalId = msgInfo.Header.TerminalID;
      results.TransactionDateAndTime = DateTime.ParseExact(msgInfo.Header.TransactionTimestamp, "yyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat);
      results.SignatureCheckRequiered = msgInfo.SignatureCheckRequiered;
      if (msgInfo.Data.ContainsKey("g"))
        results.ResponseMessage = msgInfo.Data["g"].Value;

      return results;
    }
    
    public override CardTransactionResult DoRefund(decimal amount)
    {
      string refundTransactionType = "04";
      string csobAmount = (amount * 100).ToString("#0"); //Payment amount in cents

      CheckTerminalReady();

      try
      {
        #region Refund transaction
        try
        {
          string qRequestDateTime = DateTime.Now.ToString("yyMMddHHmmss");
          var refundMsg = new KbTerminalMessage(null, qRequestDateTime, "B1", "01", _defaultCRC);
          refundMsg.AddDataField("T", refundTransactionType);
          refundMsg.AddDataField("B", csobAmount);
          if (!String.IsNullOrEmpty(_currency))
            refundMsg.AddDataField("E", _currency);

          KbTerminalMessage refundResp = SendMessageAndGetResponse_Full(refundMsg, refundTransactionType, "B2", null,
                                                                        new string[] { "F", "R", "T", "P" });
          return GetTransactionResult_Refund(refundResp);
        }
        catch (Exception ex) when (ex is FenraRenTimeOutException || ex is CsobTerminalMessageFormatException)
        {
          //Heavy network traffic can lead to message corruption
          var lastTras = GetLastTransaction();
          // Refund requests carry no variable symbol, so recovery matches the transaction type and
          // the amount.
          if (lastTras.Header.DataLength > 0
            && lastTras.Data["T"].Value == refundTransactionType
            && lastTras.Data.ContainsKey("B") && lastTras.Data["B"].Value == csobAmount)
            return GetTransactionResult_Refund(lastTras);
          else
            // Throw original error because this is actually what caused this.
            throw ex;
        }
        #endregion
      }
      catch (FenraRenTunnelException ex)
      {
        WriteLog(ex.Message, LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(refundTransactionType, out kartaLastTrans);
        throw ex;
      }
      catch (Exception ex)
      {
        WriteLog(ex.ToString(), LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(refundTransactionType, out kartaLastTrans);
        throw ex;
      }
    }

    protected override CardTransactionResult GetTransactionResult_Refund(KbTerminalMessage msgInfo)
    {
      CardTransactionResult results = default(CardTransactionResult);

      //G Text Info o stavu transakce        TextInfo    420   1
      //Z1 Karta 1                           TextInfo    ANO   1
      //R Reference                          Number      ANO   2         FC[count: 2] = '22', '23', '25' - R/1 or R/2 or R/5
      results.OriginalCsobResponseCode = short.Parse(msgInfo.Data["R"].Value);
      results.ResultCode =
        (results.OriginalCsobResponseCode <= 10 && results.OriginalCsobResponseCode >= 0 ?
        CardTransactionResultCode.OK : CardTransactionResultCode.Refused);
      if (results.OriginalCsobResponseCode > 10 || results.OriginalCsobResponseCode < 0)
        results.RefuseReason = string.Format("{0}", (ResponseErrorCodes)results.OriginalCsobResponseCode);
      results.TerminalId = msgInfo.Header.TerminalID;
      results.TransactionDateAndTime = DateTime.ParseExact(msgInfo.Header.TransactionTimestamp, "yyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat);
      results.SignatureCheckRequiered = msgInfo.SignatureCheckRequiered;
      if (results.ResultCode == CardTransactionResultCode.OK)
      {
        //F Autorizační kód                    Alphanumeric    ANO   6
        //P PAN (Maskované číslo karty)        Alphanumeric    ANO   19
        //K Terminal sequence (číslo transakce v terminálu)
        results.AuthCode = msgInfo.Data["F"].Value;
        results.CardNumber = msgInfo.Data["P"].Value;

        if (msgInfo.Data.ContainsKey("J"))
          results.CardType = msgInfo.Data["J"].Value;
      }
      if (msgInfo.Data.ContainsKey("g"))
        results.ResponseMessage = msgInfo.Data["g"].Value;

      return results;
    }
    
    public override CardTransactionResult DoTotal()
    {
      string totalTransactionType = "60";

      CheckTerminalReady();

      try
      {
        #region Total transaction
        try
        {
          string qRequestDateTime = DateTime.Now.ToString("yyMMddHHmmss");
          var totalMsg = new KbTerminalMessage(null, qRequestDateTime, "B1", "01", _defaultCRC);
          totalMsg.AddDataField("T", totalTransactionType);
          KbTerminalMessage totalResp = SendMessageAndGetResponse_Full(totalMsg, totalTransactionType, "B2", null,
                                                                      new string[] {"R", "T"});
          return GetTransactionResult_Total(totalResp);
        }
        catch (Exception ex) when (ex is FenraRenTimeOutException || ex is CsobTerminalMessageFormatException)
        {
          //Heavy network traffic can lead to message corruption
          //just check that we are not passive
          var lastTras = GetLastTransaction();
          // Totals carry no key to match on, so a last transaction of the totals type is accepted.
          if (lastTras.Header.DataLength > 0
            && lastTras.Data["T"].Value == totalTransactionType)
            return GetTransactionResult_Total(lastTras);
          else
            // Throw original error because this is actually what caused this.
            throw ex;
        }
        #endregion
      }
      catch (FenraRenTunnelException ex)
      {
        WriteLog(ex.Message, LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(totalTransactionType, out kartaLastTrans);
        throw ex;
      }
      catch (Exception ex)
      {
        WriteLog(ex.ToString(), LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(totalTransactionType, out kartaLastTrans);
        throw ex;
      }
    }

    public CardTransactionResult DoTMSCall()
    {
      string TMS_TransactionType = "90";

      try
      {
        #region TMS transaction
        try
        {
          string qRequestDateTime = DateTime.Now.ToString("yyMMddHHmmss");
          var TMSCallMsg = new KbTerminalMessage(null, qRequestDateTime, "B1", "01", _defaultCRC);
          TMSCallMsg.AddDataField("T", TMS_TransactionType);
          KbTerminalMessage tmsResp = SendMessageAndGetResponse_Full(TMSCallMsg, TMS_TransactionType, "B2", null,
                                                                      new string[] { "R", "T" });
          // The direct TMS response is mapped with the totals mapper, while the recovered one uses
          // GetTransactionResult_TMSCall. Both apply the same result-code rules.
          return GetTransactionResult_Total(tmsResp);
        }
        catch (Exception ex) when (ex is FenraRenTimeOutException || ex is CsobTerminalMessageFormatException)
        {
          //Heavy network traffic can lead to message corruption
          //just check that we are not passive
          var lastTras = GetLastTransaction();
          if (lastTras.Header.DataLength > 0
            && lastTras.Data["T"].Value == TMS_TransactionType)
            return GetTransactionResult_TMSCall(lastTras);
          else
            // Throw original error because this is actually what caused this.
            throw ex;
        }
        #endregion
      }
      catch (FenraRenTunnelException ex)
      {
        WriteLog(ex.Message, LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(TMS_TransactionType, out kartaLastTrans);
        throw ex;
      }
      catch (Exception ex)
      {
        WriteLog(ex.ToString(), LogEntryType.Error);
        KbTerminalMessage kartaLastTrans;
        TryPassivate(TMS_TransactionType, out kartaLastTrans);
        throw ex;
      }
    }

    protected CardTransactionResult GetTransactionResult_TMSCall(KbTerminalMessage msgInfo)
    {
      CardTransactionResult results = default(CardTransactionResult);

      //R Reference                          Number      ANO   2         FC[count: 2] = '22', '23', '25' - R/1 or R/2 or R/5
      results.OriginalCsobResponseCode = short.Parse(msgInfo.Data["R"].Value);
      results.ResultCode =
        (results.OriginalCsobResponseCode <= 10 && results.OriginalCsobResponseCode >= 0 ?
        CardTransactionResultCode.OK : CardTransactionResultCode.Refused);

      if (results.OriginalCsobResponseCode > 10 || results.OriginalCsobResponseCode < 0)
        results.RefuseReason = string.Format("{0}", (ResponseErrorCodes)results.OriginalCsobResponseCode);

      results.TerminalId = msgInfo.Header.TerminalID;
      results.TransactionDateAndTime = DateTime.ParseExact(msgInfo.Header.TransactionTimestamp, "yyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat);
      results.SignatureCheckRequiered = msgInfo.SignatureCheckRequiered;

      if (msgInfo.Data.ContainsKey("g"))
        results.ResponseMessage = msgInfo.Data["g"].Value;

      return results;
    }

    protected override CardTransactionResult GetTransactionResult_Total(KbTerminalMessage msgInfo)
    {
      CardTransactionResult results = default(CardTransactionResult);

      //G Text Info o stavu transakce        TextInfo    420   1
      //R Reference                          Number      ANO   2         FC[count: 2] = '22', '23', '25' - R/1 or R/2 or R/5
      results.OriginalCsobResponseCode = short.Parse(msgInfo.Data["R"].Value);
      results.ResultCode =
        (results.OriginalCsobResponseCode <= 10 && results.OriginalCsobResponseCode >= 0 ?
        CardTransactionResultCode.OK : CardTransactionResultCode.Refused);
      if (results.OriginalCsobResponseCode > 10 || results.OriginalCsobResponseCode < 0)
        results.RefuseReason = string.Format("{0}", (ResponseErrorCodes)results.OriginalCsobResponseCode);
      results.TerminalId = msgInfo.Header.TerminalID;
      results.TransactionDateAndTime = DateTime.ParseExact(msgInfo.Header.TransactionTimestamp, "yyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat);
      results.SignatureCheckRequiered = msgInfo.SignatureCheckRequiered;
      if (msgInfo.Data.ContainsKey("g"))
        results.ResponseMessage = msgInfo.Data["g"].Value;

      return results;
    }

    /// <summary>
    /// Sends a message to the card terminal and waits once for its response.
    /// </summary>
    /// <param name="msgOut">Original request message</param>
    /// <param name="responseProtocolType">Expected protocol type of response</param>
    /// <returns>Response message from the terminal</returns>
    private KbTerminalMessage SendMessageAndGetResponse_Simple(KbTerminalMessage msgOut, string responseProtocolType)
    {

      SendMessage(msgOut);
      KbTerminalMessage resMsg = null;
      try
      {
        // Single attempt with no retry and no passivation. Any missing or malformed reply becomes
        // "Terminal not ready!".
        resMsg = ReceiveMessage(5, false);
        if (resMsg != null)
          ValidateRecievedMessage(resMsg, "B2");
      }
      catch (KbTerminalMessageFormatException ex)
      {
        resMsg = null;
        WriteLog(ex.Message, LogEntryType.Error);
      }

      if (resMsg == null)
        throw new FenraRenTimeOutException("Terminal not ready!");

      return resMsg;
    }

    #endregion OperationMethods

    #region Utilities

    /// <summary>
    /// Validates recieved message (protocol type to be as all messages from terminal - B2, and CRC16 of data part)
    /// </summary>
    /// <param name="msgData">Received message</param>
    /// <param name="protocolType">Expected protocol type</param>
    protected void ValidateRecievedMessage(KbTerminalMessage msgData, string protocolType)
    {
      // Both the expected type and its "X0" status variant are accepted. For example, with "B2"
      // expected, both "B2" and "B0" pass.
      if (msgData.Header.ProtocolType != protocolType
        && msgData.Header.ProtocolType != String.Format("{0}0", protocolType.Substring(0, 1)))
        throw new CsobTerminalMessageFormatException(ResponseErrorCodes.ErrorInMessageFormat, "Wrong protocol type!");

      if (msgData.Header.DataCRC != _defaultCRC)
        throw new CsobTerminalMessageFormatException(ResponseErrorCodes.ErrorInMessageFormat, "Wrong CRC!");
    }
    #endregion Utilities

    protected override void ValidateRecievedMessage(KbTerminalMessage msgData, string protocolType, string variableSymbol)
    {
      if (msgData.Header.ProtocolType != protocolType
        && msgData.Header.ProtocolType != String.Format("{0}0", protocolType.Substring(0, 1)))
        throw new CsobTerminalMessageFormatException(ResponseErrorCodes.ErrorInMessageFormat, "Wrong protocol type!");
      if (msgData.Header.DataCRC != _defaultCRC)
        throw new CsobTerminalMessageFormatException(ResponseErrorCodes.ErrorInMessageFormat, "Wrong CRC!");
      // The variable symbol is checked only for R from 0 to 49. Codes of 50 and above, and
      // negative ones, are error replies that may not echo it.
      if (msgData.Data.ContainsKey("R")
        && Int16.Parse(msgData.Data["R"].Value) >= 0
        && Int16.Parse(msgData.Data["R"].Value) < 50) // to ignore "kb" errors
      {
        // Token requests use protocol "S…", where the variable symbol travels in field "9S"
        // instead of "S".
        string vsName = protocolType.StartsWith("S") ? "9S" : "S";
        if (!msgData.Data.ContainsKey(vsName)
          || msgData.Data[vsName].Value != variableSymbol)
          throw new CsobTerminalMessageFormatException(ResponseErrorCodes.ErrorInMessageFormat, "Wrong variable symbol (9S)!");
      }
    }

    /// <summary>
    /// _Not do any payment!_
    /// 
    /// Request to get the token for the card.
    /// Request has to be send in CSOB IO format.
    /// </summary>
    /// <returns>CardNumber, ResultCode, ResponseMessage, TerminalId, TransactionDateAndTime, Token</returns>
    public CardTransactionResult GetEmvToken()
    {
      CheckTerminalReady();
      string qRequestDateTime = DateTime.Now.ToString("yyMMddHHmmss");
      // The token request has no caller reference, so the timestamp makes a unique variable
      // symbol. For example, "TOK250131142005" must come back unchanged in 9S.
      string varSymb = $"TOK{qRequestDateTime}";
      var tokenMsg = new KbTerminalMessage(null, qRequestDateTime, "S1", "01", _defaultCRC);
      // T=28 asks for a card token without charging. It uses the S1/S2 protocol pair instead of
      // B1/B2.
      tokenMsg.AddDataField("T", "28");
      tokenMsg.AddDataField("9S", varSymb);

      KbTerminalMessage tokenResp = SendMessageAndGetResponse_Full(tokenMsg, "28", "S2", varSymb, new string[] { "P", "R", "9S" });
      return GetTransactionResult_Token(tokenResp);
    }

    public void CheckTerminalReady()
    {
      KbTerminalMessage statusInfoMsg = new KbTerminalMessage(null, DateTime.Now.ToString("yyMMddHHmmss"), "B1", "01", _defaultCRC);
      statusInfoMsg.AddDataField("T", "80");
      KbTerminalMessage statusInfoAnswr = SendMessageAndGetResponse_Simple(statusInfoMsg, "B2");

      // Ready means R is exactly "000". This is a string comparison, so "0" or "00" would be
      // treated as not ready.
      if (!statusInfoAnswr.Data.ContainsKey("R") || statusInfoAnswr.Data["R"].Value != "000")
      {
        string errorMsg = String.Format("Error GetAppInfo. Response Code: {0}, aditional message: {1}",
                                        (statusInfoAnswr.Data.ContainsKey("R") ? statusInfoAnswr.Data["R"].Value : "NULL"),
                                        (statusInfoAnswr.Data.ContainsKey("g") ? statusInfoAnswr.Data["g"].Value : "NULL"));
        WriteLog(errorMsg, LogEntryType.Error);
        throw new FenraRenTunnelException(errorMsg);
      }
    }
    
    protected CardTransactionResult GetTransactionResult_Token(KbTerminalMessage msgInfo)
    {
      CardTransactionResult results = default(CardTransactionResult);
      results.OriginalCsobResponseCode = short.Parse(msgInfo.Data["R"].Value);
      results.ResultCode =
        (results.OriginalCsobResponseCode <= 10 && results.OriginalCsobResponseCode >= 0 ?
        CardTransactionResultCode.OK : CardTransactionResultCode.Refused);
      if (results.OriginalCsobResponseCode > 10 || results.OriginalCsobResponseCode < 0)
        results.RefuseReason = string.Format("{0}", (ResponseErrorCodes)results.OriginalCsobResponseCode);
      results.TerminalId = msgInfo.Header.TerminalID;
      results.TransactionDateAndTime = DateTime.ParseExact(msgInfo.Header.TransactionTimestamp, "yyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat);
      results.SignatureCheckRequiered = msgInfo.SignatureCheckRequiered;

      if (results.ResultCode == CardTransactionResultCode.OK)
      {
        //P PAN (Maskované číslo karty)        Alphanumeric    ANO   19
        results.CardNumber = msgInfo.Data["P"].Value;
        // 9S is mandatory in token replies. 9d, which holds the token, may be absent even on
        // success, and then Token stays unset.
        results.VariableSymbol = msgInfo.Data["9S"].Value;
        if (msgInfo.Data.ContainsKey("9d"))
          results.Token = msgInfo.Data["9d"].Value;
      }

      if (msgInfo.Data.ContainsKey("g"))
        results.ResponseMessage = msgInfo.Data["g"].Value;

      return results;
    }

    #region Exceptions
    /// <summary>
    /// ResultCode is set only through the (code, msg) constructor, and the other constructors leave
    /// it at its default.
    /// </summary>
    internal class CsobTerminalMessageFormatException : FenraRenTunnelException
    {
      public ResponseErrorCodes ResultCode { get; set; }

      public CsobTerminalMessageFormatException()
        : base()
      {
      }

      public CsobTerminalMessageFormatException(string msg)
        : base(msg)
      {
      }

      public CsobTerminalMessageFormatException(string msg, Exception inEx)
        : base(msg, inEx)
      {
      }

      public CsobTerminalMessageFormatException(ResponseErrorCodes code, string msg)
        : base(msg)
      {
        ResultCode = code;
      }
    }
    #endregion Exceptions
  }
}
