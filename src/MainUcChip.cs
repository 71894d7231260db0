/*
 * Controls the main microcontroller. It sends short text commands ending in "." through the AD2
 * UART, waits fixed times, and reads back a single reply line. It also runs the edbg and openocd
 * command-line tools to erase and flash the chip. The log reader turns raw reply strings into
 * LogEntry objects, one character per byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EOLTester
{
    public class MainUcChip
    {
        public enum LEDColor {
            RED,
            GREEN,
            BLUE
        }

        public enum FirmwareType
        {
            SAM,
            HAND_SAM,
            SOLO_SAM,
            SUPER_SAM
        }


        /// LOG EVENTS MUST MATCH WITH FW-SAM CORE.h!! ///
        public enum LogEvent
        {
            INIT_DONE,
            DEVICE_ID_SET,
            RF_PAIRED,
            GSM_PAIRED,
            RF_UNPAIRED,
            BATTERY_OK,
            BATTERY_LOW,
            BATTERY_EMPTY,
            RF_ERROR,
            GSM_ERROR,
            FW_ERROR,
            SHUTDOWN,
            DEBUG,
            BATTERY_CALIB,
            COUNTRY_SET,
            GSM_UNPAIRED
        }

        /// <summary>
        /// One timestamp tick is 125 ms, used for both log entries and the T? reply.
        /// </summary>
        private const int TIMESTAMP_TO_MS = 125;
        private const int UART_SEND_TIME = 100;
        private const int UART_RESPONSE_TIME = 10;
        private const int FW_FLASH_WAIT_TIME = 1000;
        /// <summary>
        /// LOG_SIZE is both the length of a log-entry string and the number of reads done by
        /// ReadRawLog.
        /// </summary>
        private const int LOG_SIZE = 20;

        public static int NUMBER_OF_LEDS = 8;
        public static int BOOT_TO_CONFIG_MODE_TIME = 1000;//ms
        public static int SHUTDOWN_TIME= 10000;//ms
        public static int V1_CALIB_REF = 3300;//mV
        public static int V2_CALIB_REF = 2900;//mV
        public static int V1_MEAS_REF = 3200;//mV
        public static int V2_MEAS_REF = 3000;//mV
        public static int V_MEAS_TOL = 100;//mV
        public static FirmwareType REF_FW_TYPE = FirmwareType.SOLO_SAM;
        public static bool REF_IS_CONFIG_FW = true;


        public class LogEntry
        {
            public int ID { get; private set; }
            public LogEvent Event { get; private set; }
            public int EventValue { get; private set; }
            public int Timestamp { get; private set; }

            /// <summary>
            /// Each character is used as a byte. Characters 3 to 6 form a big-endian tick count
            /// that is converted to ms. For example, ticks 0,0,0,8 give 8*125 = 1000.
            /// </summary>
            public LogEntry(string logEntryString)
            {
                if (logEntryString.Length != LOG_SIZE)
                    throw new Exception("Log entry invalid");
                ID = logEntryString[0];
                Event = (LogEvent)logEntryString[1];
                EventValue = logEntryString[2];
                Timestamp = (logEntryString[3] << 24) + (logEntryString[4] << 16) + (logEntryString[5] << 8) + logEntryString[6];
                Timestamp *= TIMESTAMP_TO_MS;
            }
        }

        private static void UARTSendCommand(string msg, System.ComponentModel.BackgroundWorker worker)
        {
            AD2.Inst.UARTSend(msg + ".");
            // Each command is followed by a 100 ms wait before anything else happens.
            Helper.Wait(UART_SEND_TIME, worker);
        }

        public static void ResetUartComm(System.ComponentModel.BackgroundWorker worker)
        {
            try {
                // An invalid command is sent, and the "Command invalid" reply, raised as
                // ArgumentException, is the expected outcome. Any other failure is passed on.
                UARTQuery("QQQ?", worker); //command invalid protokoll tisztázza a hbal-t
            }
            catch (ArgumentException){ }
        }


        public static void SetLED(int ledNumber, MainUcChip.LEDColor? color, System.ComponentModel.BackgroundWorker worker)
        {
            // Sends the LED number and a letter: 'O' for null, otherwise the first letter of the
            // colour name. For example, LED 3 in green sends "D!3G.".
            UARTQuery($"D!{ledNumber}{(color == null? 'O': color.ToString()[0])}", worker);
        }

        public static bool UARTQuerySensor(System.ComponentModel.BackgroundWorker worker)
        {
            string response = UARTQuery("I?", worker);
            return response == "1";
        }

        /// <summary>
        /// Reads whatever is buffered after about 110 ms. The reply must end in CR LF. The final CR
        /// LF is cut off and the last line is returned, so "x\r\n1\r\n" gives "1".
        /// </summary>
        public static string UARTQuery(string msg, System.ComponentModel.BackgroundWorker worker)
        {
            UARTSendCommand(msg, worker);
            Helper.Wait(UART_RESPONSE_TIME, worker);
            string response = AD2.Inst.UartReadString();
            if (response.EndsWith("Command invalid\r\n"))
                throw new ArgumentException("Command invalid:" + msg, nameof(msg));
            if (!response.EndsWith("\r\n"))
                throw new TimeoutException("UART communication problem to command:" + msg + ". Message received:" +response);
            return response.Substring(0, response.Length - 2).Split('\n').Last();
        }
        public static FirmwareType UARTQueryFWType(System.ComponentModel.BackgroundWorker worker)
        {
            return (FirmwareType)uint.Parse(UARTQuery("FWT?", worker));     
        }
        public static List<LogEntry> UARTQueryLog(System.ComponentModel.BackgroundWorker worker)
        {
            List<LogEntry> logs = new List<LogEntry>();
            bool endFlag = false;
            // Reads entries until an ID repeats. Cancellation returns the entries read so far.
            while(!worker.CancellationPending)
            {
                LogEntry entry;
                try
                {
                    entry = new LogEntry(UARTQuery("L?", worker));
                }
                catch
                {
                     // A failed read or parse is retried once. A second failure is passed on.
                     entry = new LogEntry(UARTQuery("L?", worker));
                }
                foreach (var log in logs)
                {
                    if (log.ID == entry.ID)
                    {
                        endFlag = true;
                        break;
                    }
                }
                if (endFlag)
                    break;
                logs.Add(entry);
            }
            return logs;
        }

        internal static IEnumerable<string> ReadRawLog(System.ComponentModel.BackgroundWorker worker)
        {
            string[] raws = new string[LOG_SIZE];
            for (int i = 0; i < LOG_SIZE; i++)
            {
                raws[i] = UARTQuery("L?", worker);
            }
            return raws;
        }

        internal static void UARTClearLog(System.ComponentModel.BackgroundWorker worker)
        {
            UARTQuery("L!", worker);
        }

        public static uint UARTQueryTimestamp(System.ComponentModel.BackgroundWorker worker)
        {
            return uint.Parse(UARTQuery("T?", worker)) * TIMESTAMP_TO_MS;
        }

        public static string ReadSerial( System.ComponentModel.BackgroundWorker worker)
        {
            return UARTQuery("M?", worker);
        }

        private static List<string> ExecuteCMDProcess(string arguments)
        {
            using (Process process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c " + arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                }
            })
            {
                process.Start();
                // Both streams are read asynchronously before WaitForExit, so a full pipe cannot
                // stall the child process.
                Task<string> stdErrText = process.StandardError.ReadToEndAsync();
                Task<string> stdOutText = process.StandardOutput.ReadToEndAsync();
                process.WaitForExit();
                List<string> stdErr = new List<string>();
                StringReader stdErrReader = new StringReader(stdErrText.Result);
                while (stdErrReader.Peek() != -1)
                {
                    stdErr.Add(stdErrReader.ReadLine() ?? "");
                }
                // Any text on stderr is treated as failure and thrown as one joined message.
                if (stdErr.Count != 0)
                {
                    throw new Exception(string.Join(" ", stdErr));
                }
                List<string> stdOut = new List<string>();
                StringReader stdOutReader = new StringReader(stdOutText.Result);
                while (stdOutReader.Peek() != -1)
                {
                    stdOut.Add(stdOutReader.ReadLine() ?? "");
                }
                return stdOut;
            }
        }

        public static void DeleteFlash()
        {
            // The chip is unlocked before openocd fills the listed flash regions with 0x00.
            ExecuteCMDProcess("edbg --unlock --target samd21");
            try {
                ExecuteCMDProcess("openocd -d2 -s ~/.platformio/packages/tool-openocd/scripts -f interface/cmsis-dap.cfg -c \"set CHIPNAME at91samd21g18\" -f target/at91samdXX.cfg -c \"init; halt; flash fillb 0x00022000 0x00 0x4000; flash fillb 0x00026000 0x00 0x4000; flash fillb 0x00030000 0x00 0x4000; flash fillb 0x00034000 0x00 0x4000; flash fillb 0x00038000 0x00 0x4000; flash fillb 0x0003c000 0x00 0x4000; shutdown\"");
            }
            catch(Exception e) when (e.Message.StartsWith("Open On-Chip Debugger")) { }
        }

        public static void FlashFirmware(string relativePath, System.ComponentModel.BackgroundWorker worker)
        {
            ExecuteCMDProcess("edbg -b -t samd21 -pv -f \"" + relativePath + "\"");
            // After flashing there is a 1000 ms wait, cut short if the worker is cancelled.
            Helper.Wait(FW_FLASH_WAIT_TIME, worker);
        }
    }
}
