/*
 * Talks to the GSM modem by sending AT commands as text through the AD2 UART and waiting until the
 * expected pieces of the reply have arrived. Every query goes through UARTQuery, which adds the
 * command's own echo as the first expected piece. AwaitContent keeps collecting text until
 * ProcessContent matches every piece in order, or until the line stays quiet too long, or until
 * the worker is cancelled. A null slot in the expected array captures the text between its
 * neighbours and is written back into the caller's array. That captured text is what the reading
 * methods then parse.
 */
using System;

namespace EOLTester
{
    public class GsmChip
    {
        private const int POWER_DOWN_TIME = 7000; //EC25 DS 3.6.1. Power Off Timing
        private const int POWER_ON_PULSE_WIDTH = 1100; //EC25 DS 3.6.1. Power On Timing
        private const int POWER_OFF_PULSE_WIDTH = 800; //EC25 DS 3.6.1. Power On Timing
        public static uint TUNING_BAUD = 110; //evil number, but have to make it reset autobauding for some reason

        /// <summary>
        /// Waits up to 20000 ms of silence for "Call Ready". The leading null slot soaks up
        /// whatever text comes before it.
        /// </summary>
        public static void WaitForPowerOn(System.ComponentModel.BackgroundWorker worker)
        {
            AwaitContent(new string[] { null, "Call Ready" }, worker, 8 * 2500);
        }

        /// <summary>
        /// Keeps sending "AT" until the modem answers OK, and throws on the fifth failure. It then
        /// stores the PDB baud rate with &amp;W. If the worker is cancelled, the loop ends and the
        /// final query throws OperationCanceledException.
        /// </summary>
        public static void SetAutoBauding(System.ComponentModel.BackgroundWorker worker)
        {
            int retry = 0;
            while(!worker.CancellationPending)
            {
                try
                {
                    ResetUARTComm(worker);
                }
                catch
                {
                    retry++;
                    if (retry >= 5)
                    {
                        throw new Exception("Nem sikerült kommunikálni a GSM chippel az auto-bauding beállításához.");
                    }
                    continue;
                }
                break;
                
            }
            UARTQuery($"AT+IPR={PDB.Inst.UartAD2Baud};&W", "OK", worker);
        }

        public static void ResetUARTComm(System.ComponentModel.BackgroundWorker worker)
        {
            UARTQuery("AT", new string[] { "OK" }, worker);
        }
        /// <summary>
        /// Set GSM modem's factor default config
        /// </summary>
        public static void SetFactoryDefaults(System.ComponentModel.BackgroundWorker worker)
        {
            UARTQuery("AT&F", new string[] { "OK" }, worker);
        }

        public static void SetBaudrate(uint baud, System.ComponentModel.BackgroundWorker worker)
        {
            UARTQuery($"AT+IPR={baud};&W", new string[] { "OK" }, worker);
        }

        /// <summary>
        /// Check GSM modem's baudrate
        /// </summary>
        /// <param name="worker"></param>
        /// <returns>True if read baudarate is as expected</returns>
        public static bool IsBaudrateSet(uint refBaud, System.ComponentModel.BackgroundWorker worker)
        {
            // The null slot captures the text between "+IPR: " and "OK", and only its start is
            // compared with refBaud.
            string[] response = new string[] { "+IPR: ", null, "OK" };
            UARTQuery($"AT+IPR?", response, worker);
            return response[1].StartsWith(refBaud.ToString());
        }

        /// <summary>
        /// Set GSM modem network registration answer style
        /// </summary>
        public static void SetNetworkRegistrationAnswerStyle(System.ComponentModel.BackgroundWorker worker)
        {
            UARTQuery("AT+CREG=1;&W", new string[] { "OK" }, worker);
        }

        /// <summary>
        /// Check GSM modem's network registration answer style
        /// </summary>
        /// <param name="worker"></param>
        /// <returns>True if not error code and valid status code</returns>
        public static bool IsNetworkRegistrationAnswerStyleSet(System.ComponentModel.BackgroundWorker worker)
        {
            // Reply layout: "+CREG: " <n>,<stat>. Only <n> is checked here.
            string[] response = new string[] { "+CREG: ", null, ",", null };
            UARTQuery("AT+CREG?", response, worker);
            return response[1] == "1";
        }

        /// <summary>
        /// Establish an HTTP request to a server with datapacket encoded into request URL, doesn't produce response
        /// </summary>
        /// <param name="content"></param>
        public static void SendHttpRequest(System.ComponentModel.BackgroundWorker worker, string content = null)
        {
            // A null content sends "TEST", and Content-Length is that string's character count.
            if (content == null)
                content = "TEST";
            UARTQuery($"AT+QIREGAPP=\"iot.1nce.net\",\"\",\"\"", "OK", worker);
            // ServerAddress is expected as host:port. Part [0] is the TCP host and part [1] is the
            // port.
            string[] serverPortSeparation = PDB.Inst.ServerAddress.Split(':');
            UARTQuery($"AT+QIOPEN=\"TCP\",\"" + serverPortSeparation[0] + "\",\"" + serverPortSeparation[1] + "\"", "CONNECT OK", worker);
            // The ">" prompt must arrive before the request text is written.
            UARTQuery("AT+QISEND", ">", worker);
            // The trailing \x1A ends the data. UARTQuery strips it from the expected echo, and the
            // call waits for "GMT", which appears in an HTTP Date header.
            UARTQuery($"POST /receive/internetMessage HTTP/1.1\r\nHost: {PDB.Inst.ServerAddress}\r\nContent-Length: {content.Length}\r\n\r\n{content}\x1A", 
                "GMT", worker);
        }

        public static void WaitForNetworkReg(System.ComponentModel.BackgroundWorker worker)
        {
            int networkStatus;
            // Status 1 ends the loop after one pass. Status 2 repeats the query after a 1 ms wait,
            // for as long as the modem reports status 2.
            do
            {
                networkStatus = CheckNetwork(worker);
                switch (networkStatus)
                {
                    case 0:
                    case 3:
                    case 4:
                        throw new Exception("WaitForNetworkReg not successful, can't connect to network.");
                }
                Helper.Wait(1, worker);
            } while (networkStatus == 2); // network busy
        }

        public static string ReadSerial(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { null, "OK" };
            UARTQuery("AT+EGMR=0,5", response, worker);
            // The captured text between the echo and OK is split on quotes, and the first quoted
            // value is returned.
            return response[0].Split('"')[1];
        }

        internal static void SetDnsHandling(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { null, "OK" };
            UARTQuery("AT+QIDNSIP=1", response, worker);
            response = new string[] { null, "OK" };
            UARTQuery("AT+QISCON", response, worker);
        }

        public static void SetLowVoltageWarningOff(System.ComponentModel.BackgroundWorker worker)
        {
            UARTQuery("AT+QVBATT=0,3451,0;&W", "OK", worker);
        }

        internal static bool IsDnsHandlingAsync(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { "+QIDNSIP: ", null };
            UARTQuery("AT+QIDNSIP?", response, worker);
            // The captured text starts right after "+QIDNSIP: ". Its first character '1' means
            // true.
            return response[1][0] == '1';
        }

        public static int ReadSignalStrength(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { "+CSQ: ", null, ",", null };
            UARTQuery("AT+CSQ", response, worker);
            // Example: CSQ 20 gives 20*2 - 113 = -73 dBm. The value 99 means unknown, so
            // int.MinValue is returned.
            int csq = int.Parse(response[1]);
            if (csq == 99)
                return int.MinValue;
            return (csq * 2) -113;
        }

        internal static string ReadImsi(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { null, "OK" };
            UARTQuery("AT+CIMI", response, worker);
            // Part [1] is the text after the first CR LF in the capture, which is the line holding
            // the value.
            return response[0].Split(new string[] { "\r\n" }, StringSplitOptions.None)[1];
        }

        internal static string ReadIccid(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { null, "OK" };
            UARTQuery("AT+QCCID", response, worker);
            return response[0].Split(new string[] { "\r\n" }, StringSplitOptions.None)[1];
        }

        internal static int ReadVoltage(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { "+CBC: ", null, ",", null, ",", null };
            UARTQuery("AT+CBC", response, worker);
            // The last null slot captures everything to the end, including any trailing lines.
            // Only the text before the first CR LF is parsed. For example, "3800\r\n\r\nOK\r\n"
            // gives 3800.
            return int.Parse(response[5].Split(new string[] { "\r\n" }, StringSplitOptions.None)[0]);
        }

        internal static int ReadTemperature(System.ComponentModel.BackgroundWorker worker)
        {
            string[] response = new string[] { "+QTEMP: ", null, ",", null, ",", null };
            UARTQuery("AT+QTEMP?", response, worker);
            return int.Parse(response[5].Split(new string[] { "\r\n" }, StringSplitOptions.None)[0]);
        }

        /// <summary>
        /// Returns network status based on UART communication with GSM modem
        /// </summary>
        /// <returns>1 means valid network status, 2 busy, 0 error.</returns>
        private static int CheckNetwork(System.ComponentModel.BackgroundWorker worker)
        {
            // Slot 3 holds <stat>. Its first character picks the result: '1' or '5' gives 1, '2'
            // gives 2, and anything else gives 0.
            string[] stat = new string[] { "+CREG: ", null, ",", null, "OK" };
            try
            {
                UARTQuery("AT+CREG?", stat, worker);
            }
            catch
            {
                // A timeout or a bad reply also counts as status 0.
                return 0; // error
            }

            if (stat[3][0] == '1' || stat[3][0] == '5')
                return 1; // valid
            else if (stat[3][0] == '2')
                return 2; // busy
            return 0; // error
        }

        private static void UARTQuery(string msg, string[] awaitedContent, System.ComponentModel.BackgroundWorker worker)
        {
            UARTSendCommand(msg);
            // Slot 0 is the command's echo, so every expected piece must come after the echo.
            string[] awaitedContents = new string[awaitedContent.Length + 1];
            awaitedContents[0] = msg.Replace("\x1A", "");
            for (int i = 0; i < awaitedContent.Length; i++)
            {
                awaitedContents[i+1] = awaitedContent[i];
            }
            AwaitContent(awaitedContents, worker);
            // Captured null slots are copied back, so callers read results from the array they
            // passed in.
            for (int i = 0; i < awaitedContent.Length; i++)
            {
                awaitedContent[i] = awaitedContents[i+1];
            }
        }

        private static void UARTQuery(string msg, string awaitedResponse, System.ComponentModel.BackgroundWorker worker)
        {
            UARTQuery(msg, new string[] { awaitedResponse }, worker);
        }
        
        /// <summary>
        /// Wait for awaited result. Start text null for ignoring echo
        /// </summary>
        /// <param name="awaitedContent"></param>
        /// <param name="worker"></param>
        /// <param name="timeout"></param>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        public static void AwaitContent(string[] awaitedContent, System.ComponentModel.BackgroundWorker worker, int timeout = 10000)
        {
            // The timeout counts from the last chunk received, so it limits silence on the line
            // rather than total time. Each chunk is added to everything received so far before
            // matching.
            DateTime time = DateTime.Now;
            string message = "";
            while (!worker.CancellationPending)
            {
                string rcv = AD2.Inst.UartReadString();
                if (rcv != "")
                {
                    message += rcv;
                    if (ProcessContent(awaitedContent, message)) {
                        return;
                    }
                    time = DateTime.Now;
                    Helper.Wait(1, null);
                }
                else if (((DateTime.Now) - time).TotalMilliseconds > timeout)
                {
                    // The message includes everything received so far, to help diagnose which
                    // piece failed to arrive.
                    throw new TimeoutException($"Awaited content ({string.Join(",", awaitedContent)}) never arrived: " + message);
                }

            }
            throw new OperationCanceledException("A teszt meg lett szakítva");
        }

        public static bool ProcessContent(string[] awaitedSubcontents, string content)
        {
            // Two null slots next to each other would leave the boundary between them undefined,
            // so that layout throws ArgumentException.
            int filledSlots = 0;
            foreach (string awaitedSubcontent in awaitedSubcontents)
            {
                if (awaitedSubcontent == null)
                {
                    if (filledSlots == 0)
                        filledSlots++;
                    else
                        throw new ArgumentException("Awaited subcontents defined incorrectly", nameof(awaitedSubcontents));
                }
                else
                    filledSlots = 0;
            }


            // NUL characters are removed before matching.
            string contentClear = content.Replace("\0", "");
            int currIndex = 0;
            for (int i = 0; i < awaitedSubcontents.Length; i++)
            { 
                if (awaitedSubcontents[i] != null)
                {
                    bool bFoundSubcontent = false;
                    // A literal piece is searched for from the end of the previous match, so
                    // pieces must appear in the order given.
                    for (int j = currIndex; j < contentClear.Length; j++)
                    {
                        if (contentClear.Substring(j).StartsWith(awaitedSubcontents[i]))
                        {
                            bFoundSubcontent = true;
                            currIndex = j + awaitedSubcontents[i].Length;
                            break;
                        }
                    }
                    if (!bFoundSubcontent)
                        return false;
                }
                else
                {
                    // A null slot takes the text from the current position up to the next literal
                    // piece, and the position stops in front of that piece. For example, with {
                    // "+CSQ: ", null, ",", null } and the text "+CSQ: 20,0\r\n", slot 1 becomes
                    // "20" and slot 3 becomes "0\r\n".
                    if (i < awaitedSubcontents.Length - 1)
                    {
                        bool bFoundSubcontent = false;
                        for (int j = currIndex; j < contentClear.Length; j++)
                        {
                            if (contentClear.Substring(j).StartsWith(awaitedSubcontents[i+1]))
                            {
                                awaitedSubcontents[i] = contentClear.Substring(currIndex, j - currIndex);
                                currIndex = j;
                                bFoundSubcontent = true;
                                break;
                            }
                        }
                        if (!bFoundSubcontent)
                            return false;
                    }
                    else
                    {
                        // A null slot at the end takes all of the remaining text.
                        awaitedSubcontents[i] = contentClear.Substring(currIndex);
                    }
                }
            }
            return true;
        }

        private static void UARTSendCommand(string command)
        {
            // Commands end with a carriage return.
            AD2.Inst.UARTSend(command + "\r");
        }

        /// <summary>
        /// Convert signal strength from dBm to a percentage value
        /// </summary>
        /// <param name="signalStrength"></param>
        /// <returns>Percentage value for a given signal strengh in dBm</returns>
        internal static int ConvertSignalStrengthToPercentage(int signalStrength)
        {
            if (signalStrength == 99)
                return 0;
            // Maps dBm linearly, so -113 gives 0 and -51 gives 100. Example: -73 gives 100*40/62 =
            // 64 with integer division.
            return 100 * (signalStrength + 113) / 62;
        }
    }
}
