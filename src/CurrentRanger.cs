/*
 * Drives a serial current meter through one shared instance. Inst creates it lazily, Init opens
 * the port and runs a configuration handshake, and then ReadCurrent and SetRange exchange short
 * text commands with the device. Each exchange writes to the port and then polls ReadExisting.
 * Each wait loop also ends when the passed BackgroundWorker reports cancellation.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace EOLTester
{
    /// <summary>
    /// Egy átlapolós szingleton osztály az áramméréshez.
    /// </summary>
    public sealed class CurrentRanger : IDisposable
    {
        private static readonly object singletonLockObj = new object();
        private static CurrentRanger singletonObj;

        /// <summary>
        /// The port is static, so all calls share it. Its settings come from PDB.Inst when the
        /// class is first used, and only Init opens it.
        /// </summary>
        private static readonly SerialPort _serialPort = new SerialPort(
                PDB.Inst.UartCurrentMeterPort,
                (int)PDB.Inst.UartCurrentMeterBaud,
                PDB.Inst.UartCurrentMeterParity,
                (int)PDB.Inst.UartCurrentMeterBits,
                PDB.Inst.UartCurrentMeterStopBits);

        private CurrentRanger()
        {
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;
        }

        /// <summary>
        /// A soros port megnyitása és a műszer beállítása.
        /// </summary>
        /// <param name="worker"></param>
        public void Init(BackgroundWorker worker)
        {
            // Open is skipped when the port is already open, so Init can be called again without
            // the exception a second Open would raise.
            if (!_serialPort.IsOpen)
                _serialPort.Open();

            Configure(worker);
        }

        private void Configure(BackgroundWorker worker)
        {
            _serialPort.DiscardInBuffer();
            StartStopContinuousMeasurement(true, worker);

            // The finally block turns logging off on every exit: the early return, cancellation,
            // or a serial exception.
            try
            {
                Thread.Sleep(200);
                _serialPort.Write("1");
                Thread.Sleep(200);
                _serialPort.Write("2");
                Thread.Sleep(200);
                _serialPort.Write("3");
                Thread.Sleep(200);
                _serialPort.Write("1");
                Thread.Sleep(200);
                _serialPort.DiscardInBuffer();
                Thread.Sleep(200);
                // Until a read contains "e", this sends "f", clears input and waits 200 ms before
                // trying again. Cancellation leaves the loop without telling the caller.
                while (!worker.CancellationPending)
                {
                    string answer = _serialPort.ReadExisting();
                    if (answer.Contains("e"))
                        return;

                    _serialPort.Write("f");
                    _serialPort.DiscardInBuffer();
                    Thread.Sleep(200);

                }
            }
            finally
            {
                StartStopContinuousMeasurement(false, worker);
            }

        }

        /// <summary>
        /// Returns the first output line that parses as an invariant-culture number, scaled by one
        /// million and rounded; "0.000123\r\n" gives 123. Lines that fail to parse, such as an
        /// empty trailing line, are skipped. Logging is on for only about 1 ms per try, so empty
        /// reads are retried. Returns 0 on cancellation, which looks the same as a zero reading.
        /// </summary>
        public int ReadCurrent(BackgroundWorker worker)
        {
            while (!worker.CancellationPending)
            {
                StartStopContinuousMeasurement(true, worker);
                Thread.Sleep(1);
                string answer = _serialPort.ReadExisting();
                StartStopContinuousMeasurement(false, worker);

                if (answer == "")
                    continue;

                string[] numbers = answer.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                foreach (var num in numbers)
                {
                    if (double.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number))
                        return (int)Math.Round(number * 1000000, 0);
                }
            }
            return 0;
        }




        /// <summary>
        /// Ezzel lehet adatforágalmat engedélyezni.
        /// </summary>
        /// <param name="startStop"></param>
        private void StartStopContinuousMeasurement(bool startStop, BackgroundWorker worker)
        {
            // Blocks until the reply contains the matching logging-state text or the worker is
            // cancelled.
            ToggleCommand("u", startStop ? "USB_LOGGING_ENABLED" : "USB_LOGGING_DISABLED", worker);
        }

        public enum Range
        {
            NANO, MICRO, MILLI
        }

        /// <summary>
        /// Writes the range digit (MILLI 1, MICRO 2, NANO 3), then sends "f" until the reply
        /// contains the matching LOGGING_FORMAT_ text.
        /// </summary>
        public void SetRange(Range range, BackgroundWorker worker)
        {
            string commandRange;
            string commandAck = "LOGGING_FORMAT_";
            switch (range)
            {
                case Range.MILLI:
                    commandRange = "1";
                    commandAck += "MILLIS";
                    break;
                case Range.MICRO:
                    commandRange = "2";
                    commandAck += "MICROS";
                    break;
                case Range.NANO:
                    commandRange = "3";
                    commandAck += "NANOS";
                    break;
                default:
                    throw new NotSupportedException("Range not supported");
            }
            _serialPort.Write(commandRange);
            ToggleCommand("f", commandAck, worker);
        }

        private void ToggleCommand(string commandString, string awaitedPattern, BackgroundWorker worker)
        {
            // There is no attempt limit, so the command is resent until the pattern appears or
            // cancellation.
            while (!worker.CancellationPending)
            {
                string answer = ReadCommand(commandString, worker);
                if (answer != null && answer.Contains(awaitedPattern))
                    break;
            }
        }

        /// <summary>
        /// Input is cleared first, so the returned text arrived after this command. After a 100 ms
        /// pause it polls without delay and returns the first non-empty chunk, or null if
        /// cancelled.
        /// </summary>
        private string ReadCommand(string commandString, BackgroundWorker worker)
        {
            _serialPort.DiscardInBuffer();
            _serialPort.Write(commandString);
            Thread.Sleep(100);
            while (!worker.CancellationPending)
            {
                string answer = _serialPort.ReadExisting();

                if (answer != "")
                    return answer;
            }
            return null;
        }

        public static CurrentRanger Inst
        {
            get
            {
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                        singletonObj = new CurrentRanger();
                    return singletonObj;
                }
            }
        }


        /// <summary>
        /// Close errors are swallowed, so disposal never throws. The singleton reference stays set.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _serialPort.Close();
            }
            catch
            {
            }
        }


    }
}
