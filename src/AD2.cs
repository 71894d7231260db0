/*
 * Wraps one instrument handle behind a lazily created singleton and drives its digital outputs,
 * one analog output node, two analog inputs and a digital UART for the test bench. Init opens the
 * device, resets the outputs, enables the output pins from the PDB mask, then sets up the analog
 * output and inputs; every other method uses the handle it stores. SwitchMainPower and Reset
 * reopen the device through Dispose and Init, and Init also resets the UART, so a UART configured
 * earlier must be configured again afterwards. Digital outputs are changed by read-modify-write of
 * the whole pin word.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace EOLTester
{
    public sealed class AD2 : IDisposable
    {
        private const int AOUT_CHANNEL = 0;
        private const int AOUT_NODE = 0;
        /// <summary>
        /// Seconds; ConfigureAINs multiplies by 1000, giving a 2000 wait after the inputs are
        /// configured.
        /// </summary>
        private const double AIN_INIT_WAIT_TIME = 2;
        /// <summary>
        /// Seconds; SetAOUT waits 0.15 * 1000 = 150 after each offset change.
        /// </summary>
        private const double AOUT_WAIT_TIME = .15;

        private static AD2 singletonObj;
        public string DeviceName { get; private set; }
        public double Vsense2ISense { get; set; }
        /// <summary>
        /// Device handle filled by the open call in Init; 0 means the open failed and Init throws.
        /// </summary>
        private int _hdwf;
        public enum DOUT
        {
            ELECTROMAGNET,
            BAT_EN,
            QI_EN,
            LOAD_EN
        }

        public enum MainPowerState
        {
            OFF,
            BATTERY_ON_BOARD,
            CHARGER_ON_BOARD
        }

        private AD2()
        {
        }

        /// <summary>
        /// Returns the version string. Order matters: the handle must exist before any pin, analog
        /// or UART call, and ResetDouts runs before ConfigureDouts so the PDB enable mask is
        /// applied to freshly reset outputs. Blocks for the analog input wait, passing worker
        /// through.
        /// </summary>
        public string Init(BackgroundWorker worker)
        {
            dwf.FDwfGetVersion(out string version);
            dwf.FDwfDeviceConfigOpen(-1, 3, out _hdwf);
            if (_hdwf == 0) 
            { 
                throw new Exception("Failed to open AD2");
            }
            ResetDouts();
            ConfigureDouts(PDB.Inst.AD2DoutPinBitfieldsSum);
            ConfigureAOUT();
            ConfigureAINs(worker);
            return version;
        }

        public void ConfigureUcUart()
        {
            // Only the pins differ between the uc, GSM and GPS variants; baud, bit count, parity
            // and stop bits come from the same PDB settings on the one handle, so switching
            // targets means calling another of these methods.
            ConfigureUart(baudRate: PDB.Inst.UartAD2Baud,
                            rxPin: PDB.Inst.UartUcRxPin,
                            txPin: PDB.Inst.UartUcTxPin,
                            numberOfBits: PDB.Inst.UartAD2Bits,
                            parity: PDB.Inst.UartAD2Parity,
                            stopBits: PDB.Inst.UartAD2StopBits);
        }

        public void ConfigureGsmUart()
        {
            ConfigureUart(baudRate: PDB.Inst.UartAD2Baud,
                            rxPin: PDB.Inst.UartGsmRxPin,
                            txPin: PDB.Inst.UartGsmTxPin,
                            numberOfBits: PDB.Inst.UartAD2Bits,
                            parity: PDB.Inst.UartAD2Parity,
                            stopBits: PDB.Inst.UartAD2StopBits);
        }

        public void ConfigureGpsUart()
        {
            ConfigureUart(baudRate: PDB.Inst.UartAD2Baud,
                            rxPin: PDB.Inst.UartGpsRxPin,
                            txPin: PDB.Inst.UartGpsTxPin,
                            numberOfBits: PDB.Inst.UartAD2Bits,
                            parity: PDB.Inst.UartAD2Parity,
                            stopBits: PDB.Inst.UartAD2StopBits);
        }

        public void Reset(BackgroundWorker worker)
        {
            // Dispose swallows errors, so a failed close still lets Init try to reopen; Init
            // throws if that fails.
            Dispose();
            Init(worker);
        }

        public void UARTSend(string msg)
        {
            // Each char is cast straight to a byte, keeping only its low 8 bits, so 'A' goes as 65
            // and characters above 255 lose their high byte.
            byte[] dataOut = msg.Select(c => (byte)c).ToArray();
            dwf.FDwfDigitalUartTx(_hdwf, dataOut, dataOut.Length);
        }

        private System.Collections.Generic.IEnumerable<byte> UARTRead()
        {
            // Buffer of 8192 with a read limit of 8191; only the first numReadByte entries are
            // returned, so an empty receive gives an empty sequence.
            byte[] dataIn = new byte[8192];
            dwf.FDwfDigitalUartRx(_hdwf, dataIn, dataIn.Length - 1, out int numReadByte, out int parityErr);
            // Any parity error discards the whole read by throwing.
            if (parityErr != 0)
            {
                throw new Exception("Parity error occured during UART reading");
            }
            return dataIn.Take(numReadByte);
        }

        public string UartReadString()
        {
            // Bytes are decoded with the system's default code page, the counterpart of the
            // per-char byte cast in UARTSend.
            return Encoding.Default.GetString(UARTRead().ToArray());
        }

        private void ConfigureUart(uint baudRate, byte rxPin, byte txPin, byte numberOfBits, Parity parity, StopBits stopBits)
        {
            dwf.FDwfDigitalUartRateSet(_hdwf, baudRate);
            dwf.FDwfDigitalUartTxSet(_hdwf, txPin);
            dwf.FDwfDigitalUartRxSet(_hdwf, rxPin);
            dwf.FDwfDigitalUartBitsSet(_hdwf, numberOfBits);
            // The System.IO.Ports enum values go as raw integers, e.g. Parity.Even as 2 and
            // StopBits.One as 1.
            dwf.FDwfDigitalUartParitySet(_hdwf, (int)parity);
            dwf.FDwfDigitalUartStopSet(_hdwf, (int)stopBits);
            // An empty send and a receive call with no buffer are issued once the parameters are
            // set, ahead of any real traffic.
            InitUARTSend();
            InitUARTRead();
        }

        private void InitUARTSend()
        {
            UARTSend("");
        }

        private void InitUARTRead()
        {
            dwf.FDwfDigitalUartRx(_hdwf, null, 0, out _, out _);
        }

        private void ConfigureAINs(BackgroundWorker worker)
        {
            // Enables input channels 0 and 1; GetAINChannel takes the channel index directly.
            dwf.FDwfAnalogInChannelEnableSet(_hdwf, 0, 1);
            dwf.FDwfAnalogInChannelEnableSet(_hdwf, 1, 1);

            dwf.FDwfAnalogInConfigure(_hdwf, 0, 0);
            Helper.Wait((int)(AIN_INIT_WAIT_TIME * 1000), worker);
        }

        public double GetAINChannel(int channelId)
        {
            // Each call reads the device status and then a single sample for channelId, returning
            // the raw value without scaling.
            dwf.FDwfAnalogInStatus(_hdwf, 1, out _);
            dwf.FDwfAnalogInStatusSample(_hdwf, channelId, out double outValue);
            return outValue;
        }

        private void ConfigureAOUT()
        {
            dwf.FDwfAnalogOutNodeEnableSet(_hdwf, AOUT_CHANNEL, AOUT_NODE, 1);
        }

        public void SetAOUT(double voltage, BackgroundWorker worker)
        {
            // The voltage is applied as the node's offset, then the call waits 150 before
            // returning.
            dwf.FDwfAnalogOutNodeOffsetSet(_hdwf, AOUT_CHANNEL, AOUT_NODE, voltage);
            Helper.Wait((int)(AOUT_WAIT_TIME * 1000), worker);
        }

        private void ResetDouts()
        {
            // Resetting the UART here means Init clears any earlier UART setup along with the
            // digital outputs.
            dwf.FDwfDigitalUartReset(_hdwf);
            dwf.FDwfDigitalOutReset(_hdwf);
        }

        private void ConfigureDouts(int pinBitfield)
        {
            // Enables as outputs the pins whose bits are set in the mask passed from PDB.
            dwf.FDwfDigitalIOOutputEnableSet(_hdwf, (uint)pinBitfield);
        }

        public void SetDouts(int pinBitfield)
        {
            // Read-modify-write: the current pin levels are ORed with the mask, e.g. current
            // 0b0101 with mask 0b0010 writes 0b0111, so other outputs keep their state.
            dwf.FDwfDigitalIOInputStatus(_hdwf, out int currentBitfield);
            dwf.FDwfDigitalIOOutputSet(_hdwf, (uint)(pinBitfield | currentBitfield));
        }

        public void ClearDouts(int pinBitfield)
        {
            // Clears only the masked bits: current 0b0111 with mask 0b0010 writes 0b0101.
            dwf.FDwfDigitalIOInputStatus(_hdwf, out int currentBitfield);
            dwf.FDwfDigitalIOOutputSet(_hdwf, (uint)(~pinBitfield & currentBitfield));
        }

        public void SwitchMainPower(MainPowerState mainPowerState, BackgroundWorker worker)
        {
            // Reopening first puts the outputs back through ResetDouts and repeats the analog
            // input wait; LOAD_EN is then pulsed high and low before either supply path is
            // enabled.
            Reset(worker);
            SetDouts(PDB.Inst.AD2DoutPinBitfields[DOUT.LOAD_EN]);
            Helper.Wait(1, worker);
            ClearDouts(PDB.Inst.AD2DoutPinBitfields[DOUT.LOAD_EN]);
            switch (mainPowerState)
            {
                case MainPowerState.BATTERY_ON_BOARD:
                    SetDouts(PDB.Inst.AD2DoutPinBitfields[DOUT.BAT_EN]);
                    // Thread.Sleep(200) blocks without reference to worker, adding to the common
                    // wait after the switch.
                    Thread.Sleep(200);
                    break;
                case MainPowerState.CHARGER_ON_BOARD:
                    SetDouts(PDB.Inst.AD2DoutPinBitfields[DOUT.QI_EN]);
                    break;
                // OFF enables no supply line after the pulse.
                case MainPowerState.OFF:
                    break;
                default:
                    // Reached only for values cast to the enum that are not among its three
                    // members.
                    throw new ArgumentOutOfRangeException(nameof(mainPowerState));
            }
            Helper.Wait(100, worker);
        }

        public void SwitchElectromagnet(bool onOff)
        {
            // Drives only the ELECTROMAGNET bit; other outputs keep their levels through the
            // read-modify-write in SetDouts and ClearDouts.
            if (onOff)
            {
                SetDouts(PDB.Inst.AD2DoutPinBitfields[DOUT.ELECTROMAGNET]);
            }
            else
            {
                ClearDouts(PDB.Inst.AD2DoutPinBitfields[DOUT.ELECTROMAGNET]);
            }
        }

        private static readonly object singletonLockObj = new object();
        /// <summary>
        /// The lock makes creation happen once even on concurrent first access; the instance still
        /// needs Init before use.
        /// </summary>
        public static AD2 Inst
        {
            get
            {
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                    {
                        singletonObj = new AD2();
                    }
                    return singletonObj;
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // The close call takes no handle, and any exception is swallowed so Reset can
                // always proceed to Init; _hdwf keeps its old value.
                dwf.FDwfDeviceCloseAll();
            }
            catch { }
        }
    }
}
