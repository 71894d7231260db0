/*
 * Drives a bench current meter over a serial port as a single shared instance reached through
 * Inst. The port is built once, from PDB settings, when the type is first used. Init must run
 * before any reading: it opens the port, selects DC current measurement and the 5 A range, then
 * takes one reading that is discarded. Every reading switches to the requested range, waits,
 * queries, and then puts the meter back on the 5 A range.
 */
using System;
using System.IO.Ports;

namespace EOLTester
{
    public sealed class CurrentMeter : IDisposable
    {
        /// <summary>
        /// The numeric values are what goes over the wire, so each range's number must match the
        /// meter's RANGE argument.
        /// </summary>
        public enum CurrentRange
        {
            uA500 = 1,
            mA5 = 2,
            mA50 = 3,
            mA500 = 4,
            A5 = 5,
            A10 = 6
        }

        private static readonly object singletonLockObj = new object();
        
        private static readonly SerialPort _serialPort = new SerialPort(PDB.Inst.UartCurrentMeterPort, (int)PDB.Inst.UartCurrentMeterBaud,
            PDB.Inst.UartCurrentMeterParity, (int)PDB.Inst.UartCurrentMeterBits, PDB.Inst.UartCurrentMeterStopBits);
        
        private static CurrentMeter singletonObj;

        private CurrentMeter() 
        {
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;
        }

        public void Init()
        {
            if (!_serialPort.IsOpen)
                _serialPort.Open();
            SendCommand("CONF:CURR:DC");
            SetCurrentRange(CurrentRange.A5);
            ReadCurrent(CurrentRange.A5);
        }

        /// <summary>
        /// A reading takes about 3.1 s: 3000 ms for the range change to settle, then 100 ms for the
        /// reply, which is read as whatever has arrived by then. The last two characters of the
        /// reply are dropped and the rest is parsed with invariant culture, then scaled by one
        /// million. For example, "0.00125" followed by two trailing characters gives 1250.
        /// </summary>
        public int ReadCurrent(CurrentRange range)
        {
            SetCurrentRange(range);
            System.Threading.Thread.Sleep(3000);
            SendCommand("MEAS?");
            System.Threading.Thread.Sleep(100);
            string answer = _serialPort.ReadExisting();
            // The range goes back to 5 A before parsing, so a parse failure still leaves the meter
            // on that range.
            SetCurrentRange(CurrentRange.A5);
            return (int)(double.Parse(answer.Remove(answer.Length-2), System.Globalization.CultureInfo.InvariantCulture) * 1000000);
        }

        private void SetCurrentRange(CurrentRange range)
        {
            // The enum's number is sent, so CurrentRange.A5 becomes "RANGE 5".
            SendCommand(string.Format("RANGE {0}", (int)range));
        }

        public void SendCommand(string command)
        {
            // Both buffers are cleared first so leftover bytes do not mix into the next
            // ReadExisting.
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
            _serialPort.Write(command + '\n');
        }
        public static CurrentMeter Inst 
        {
            get
            {
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                    {
                        singletonObj = new CurrentMeter();
                    }
                    return singletonObj;
                }
            }
        }

        public void Dispose()
        {
            try
            {
                _serialPort.Close();
            }
            catch { }
        }
    }
}
