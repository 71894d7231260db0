// Stand-in for the Digilent WaveForms SDK (dwf): the Analog Discovery 2, the fixture and a SOLO SAM
// board behind it. Only the members AD2.cs calls, with the argument types it passes.
// The board's values come from the key=value file stubs/board.txt under the working folder, read anew
// at every question, so a run or a test can give a good or a bad board.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class dwf
{
    const string BOARD_FILE = "stubs/board.txt";

    static readonly List<byte> _rx = new List<byte>();
    static uint _douts;
    static string _deviceId = "";

    static Dictionary<string, string> Board()
    {
        return File.ReadAllLines(BOARD_FILE)
            .Where(line => line.Contains("=") && !line.StartsWith("#"))
            .Select(line => line.Split(new[] { '=' }, 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
    }

    public static void FDwfGetVersion(out string version) { version = "dwf stand-in"; }
    public static void FDwfDeviceConfigOpen(int device, int config, out int hdwf) { hdwf = 1; }
    public static void FDwfDeviceCloseAll() { _douts = 0; }

    #region Digital IO
    public static void FDwfDigitalOutReset(int hdwf) { }
    public static void FDwfDigitalIOOutputEnableSet(int hdwf, uint mask) { }
    public static void FDwfDigitalIOOutputSet(int hdwf, uint value) { _douts = value; }
    public static void FDwfDigitalIOInputStatus(int hdwf, out int value) { value = (int)_douts; }
    #endregion

    #region Analog
    public static void FDwfAnalogInChannelEnableSet(int hdwf, int channel, int enable) { }
    public static void FDwfAnalogInConfigure(int hdwf, int reconfigure, int start) { }
    public static void FDwfAnalogInStatus(int hdwf, int readData, out byte status) { status = 2; }
    public static void FDwfAnalogInStatusSample(int hdwf, int channel, out double voltage)
    {
        voltage = double.Parse(Board()["voltage"], CultureInfo.InvariantCulture);
    }
    public static void FDwfAnalogOutNodeEnableSet(int hdwf, int channel, int node, int enable) { }
    public static void FDwfAnalogOutNodeOffsetSet(int hdwf, int channel, int node, double offset) { }
    #endregion

    #region UART
    public static void FDwfDigitalUartReset(int hdwf) { }
    public static void FDwfDigitalUartRateSet(int hdwf, uint baud) { }
    public static void FDwfDigitalUartTxSet(int hdwf, byte pin) { }
    public static void FDwfDigitalUartRxSet(int hdwf, byte pin) { }
    public static void FDwfDigitalUartBitsSet(int hdwf, byte bits) { }
    public static void FDwfDigitalUartParitySet(int hdwf, int parity) { }
    public static void FDwfDigitalUartStopSet(int hdwf, int stopBits) { }

    /// <summary>Text ending in '.' goes to the board's uC, text ending in '\r' to its GSM modem (which echoes it first).</summary>
    public static void FDwfDigitalUartTx(int hdwf, byte[] data, int count)
    {
        string text = Encoding.ASCII.GetString(data, 0, count);
        string answer = null;
        if (text.EndsWith("."))
            answer = AnswerAsUc(text.Substring(0, text.Length - 1));
        else if (text.EndsWith("\r"))
            answer = text + "\r\n" + AnswerAsGsm(text.TrimEnd('\r')) + "\r\n";
        if (answer != null)
            lock (_rx) _rx.AddRange(Encoding.ASCII.GetBytes(answer));
    }

    /// <summary>Drains what the board has sent; with no buffer it starts the reception anew.</summary>
    public static void FDwfDigitalUartRx(int hdwf, byte[] data, int count, out int read, out int parityError)
    {
        lock (_rx)
        {
            read = data == null ? 0 : Math.Min(count, _rx.Count);
            if (data == null)
                _rx.Clear();
            _rx.CopyTo(0, data ?? new byte[0], 0, read);
            _rx.RemoveRange(0, read);
        }
        parityError = 0;
    }
    #endregion

    #region The board
    /// <summary>The uC answers each command in a line; a board with no uc_serial has no uC that answers.</summary>
    static string AnswerAsUc(string command)
    {
        if (!Board().TryGetValue("uc_serial", out string ucSerial))
            return null;
        string answer = "Command invalid";
        if (command == "M?")
            answer = ucSerial;
        else if (command == "S?")
            answer = _deviceId;
        else if (command == "L!")
            answer = "Log cleared";
        else if (Regex.IsMatch(command, @"^D![0-7][RGBO]$"))
            answer = "LED set";
        else if (Regex.IsMatch(command, @"^S!\d+\.$"))
        {
            _deviceId = command.Substring(2, command.Length - 3);
            answer = "Device ID saved";
        }
        return answer + "\r\n";
    }

    static string AnswerAsGsm(string command)
    {
        var board = Board();
        switch (command)
        {
            case "AT":
            case "AT+CREG=1;&W":
            case "AT+QIDNSIP=1":
            case "AT+QISCON":
            case "AT+QVBATT=0,3451,0;&W":
                return "OK";
            case "AT+EGMR=0,5":
                return "+EGMR: \"" + board["gsm_imei"] + "\"\r\n\r\nOK";
            case "AT+QCCID":
                return board["gsm_iccid"] + "\r\n\r\nOK";
            case "AT+CIMI":
                return board["gsm_imsi"] + "\r\n\r\nOK";
            case "AT+CBC":
                return "+CBC: 0,80," + board["gsm_voltage"] + "\r\n\r\nOK";
            case "AT+QTEMP?":
                string t = board["gsm_temperature"];
                return "+QTEMP: " + t + "," + t + "," + t + "\r\n\r\nOK";
        }
        return Regex.IsMatch(command, @"^AT\+IPR=\d+;&W$") ? "OK" : "ERROR";
    }
    #endregion
}
