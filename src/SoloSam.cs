/*
 * Groups static calls for testing one product type. Each call forwards to CurrentMeter, AD2,
 * MainUcChip or GsmChip. Only firmware paths, serial-number writes and the voltage conversion add
 * logic of their own. Every UART call takes the worker so that long waits stop on cancellation.
 */
using System;

namespace EOLTester
{
    public class SoloSam : Product
    {
        public const int NUMBER_OF_LEDS = 8;

        internal static int ReadSourceCurrent(CurrentMeter.CurrentRange range)
        {
            return CurrentMeter.Inst.ReadCurrent(range);
        }

        internal static int ReadSourceVoltage()
        {
            // Reads analog channel 0 and converts it to millivolts, so 3.3 becomes 3300.
            return (int)(AD2.Inst.GetAINChannel(0) * 1000);
        }

        internal static void UploadFirmware(bool releaseConfig, System.ComponentModel.BackgroundWorker worker)
        {
            // The path is built as FWBasePath\solo_sam\release\<version>\firmware.bin, with config
            // in place of release when releaseConfig is false.
            string fwPathBase = PDB.Inst.FWBasePath + @"\solo_sam\";
            MainUcChip.FlashFirmware(
                (releaseConfig ?
                    (fwPathBase + "release\\" + PDB.Inst.FWSoloSamReleaseVersion) :
                    (fwPathBase + "config\\" + PDB.Inst.FWSoloSamConfigVersion)) +
                    "\\firmware.bin", worker);
        }

        internal static void ClearEeprom()
        {
            MainUcChip.DeleteFlash();
        }

        internal static void ClearLog(System.ComponentModel.BackgroundWorker worker)
        {
            MainUcChip.UARTClearLog(worker);
        }

        internal static string ReadUcSerial(System.ComponentModel.BackgroundWorker worker)
        {
            return MainUcChip.ReadSerial(worker);
        }

        internal static void SetSerial(int serial, System.ComponentModel.BackgroundWorker worker)
        {
            // MainUcChip adds another "." when sending, so serial 42 goes out as "S!42..". The
            // reply must be exactly "Device ID saved".
            if (MainUcChip.UARTQuery("S!" + serial + ".", worker) != "Device ID saved")
                throw new Exception("A sorozatszám mentése sikertelen.");
            // If the worker is cancelled, the value is not read back.
            if (worker.CancellationPending)
                return;
            // The stored ID is read back with S? and must equal the value written, otherwise this
            // throws.
            int retVal = int.Parse(MainUcChip.UARTQuery("S?", worker));
            if (serial != retVal)
                throw new Exception("A sorozatszám mentése sikertelen: referencia:" + serial + ", érték:" + retVal);
        }

        internal static void SetLED(int i, MainUcChip.LEDColor? color, System.ComponentModel.BackgroundWorker worker)
        {
            MainUcChip.SetLED(i, color, worker);
        }

        internal static void SetGsmAutoBauding(System.ComponentModel.BackgroundWorker worker)
        {
            GsmChip.SetAutoBauding(worker);
        }

        internal static void SetGsmBaudrate(uint baudrate, System.ComponentModel.BackgroundWorker worker)
        {
            GsmChip.SetBaudrate(baudrate, worker);
        }

        internal static void SetGsmNetworkAnswerStyle(System.ComponentModel.BackgroundWorker worker)
        {
            GsmChip.SetNetworkRegistrationAnswerStyle(worker);
        }

        internal static void SetGsmDnsHandling(System.ComponentModel.BackgroundWorker worker)
        {
            GsmChip.SetDnsHandling(worker);
        }

        internal static void SetLowVoltageWarningOff(System.ComponentModel.BackgroundWorker worker)
        {
            GsmChip.SetLowVoltageWarningOff(worker);
        }

        internal static void ResetUartCommWithUc(System.ComponentModel.BackgroundWorker worker)
        {
            MainUcChip.ResetUartComm(worker);
        }

        internal static void ResetUartCommWithGsm(System.ComponentModel.BackgroundWorker worker)
        {
            GsmChip.ResetUARTComm(worker);
        }

        internal static string ReadGsmSerial(System.ComponentModel.BackgroundWorker worker)
        {
            return GsmChip.ReadSerial(worker);
        }

        internal static string ReadGsmImsi(System.ComponentModel.BackgroundWorker worker)
        {
            return GsmChip.ReadImsi(worker);
        }

        internal static string ReadGsmIccid(System.ComponentModel.BackgroundWorker worker)
        {
            return GsmChip.ReadIccid(worker);
        }

        internal static int ReadGsmVoltage(System.ComponentModel.BackgroundWorker worker)
        {
            return GsmChip.ReadVoltage(worker);
        }

        internal static int ReadGsmTemperature(System.ComponentModel.BackgroundWorker worker)
        {
            return GsmChip.ReadTemperature(worker);
        }

        internal static int ReadGsmSignalStrength(System.ComponentModel.BackgroundWorker worker)
        {
            return GsmChip.ReadSignalStrength(worker);
        }
    }
}
