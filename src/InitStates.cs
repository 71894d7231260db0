/*
 * Defines the tester's workflow steps as State and CheckState subclasses. Each one overrides Do to
 * run hardware or database work on a background worker, and some override UpdateUIEntry or
 * UpdateUIExit to set the operator's prompt and buttons. Steps share results through the RDB.Inst
 * singleton, chiefly the CandidateResult record that InitJobState replaces and later checks fill
 * in. PDB.Inst supplies the configuration that InitDBState loads. Waiting steps poll
 * _worker.CancellationPending together with volatile flags set by GUI button or combo box
 * handlers, and failed limit checks throw exceptions with a Hungarian message.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EOLTester
{
    public class InitPrinterState : State
    {
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Printer indítása...");
        }
        protected override void Do()
        {
            Printer.Inst.Init();
        }
    }


    public class InitCurrentMeterState : State
    {
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Kapcsold be az árammérőt!");
        }

        protected override void Do()
        {
            // Retries Init until it succeeds or the worker is cancelled. Any exception is
            // swallowed and the next attempt starts at once, so the step stays here while the
            // meter is still switched off.
            while (!_worker.CancellationPending)
            {
                try
                {
                    CurrentMeter.Inst.Init();
                }
                catch
                {
                    continue;
                }
                break;
            }
        }
    }

    public class IdentUserState : State
    {
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            // With exactly one configured user no prompt is shown and Do takes that user;
            // otherwise the operator picks from the combo box.
            if (PDB.Inst.PossibleUsers.Length != 1)
            {
                GUI.Inst.ShowInstruction("Válaszd ki lent, hogy melyik tesztelő vagy!");
                GUI.Inst.SetComboBoxItems(PDB.Inst.PossibleUsers);
            }
        }

        protected override void Do()
        {
            if (PDB.Inst.PossibleUsers.Length == 1)
            {
                RDB.Inst.User = PDB.Inst.PossibleUsers[0];
            }
            else
            {
                // Clears any user left from a previous run, then spins until cancellation; the
                // choice arrives through HandleComboBoxSelectedText, so in this branch the step
                // ends only when the worker is cancelled.
                RDB.Inst.User = null;
                while (!_worker.CancellationPending) ;
            }
        }

        protected override void HandleComboBoxSelectedText(string selectedText)
        {
            RDB.Inst.User = selectedText;
        }
    }

    public class CheckBatteryChargerDisplayFullState : CheckState
    {
        /// <summary>
        /// Written on the UI thread by the left (yes) button and read by the worker in Do, hence
        /// volatile.
        /// </summary>
        volatile bool leftPressed;

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Kigyulladt a töltés végét jelző zöld LED?");
            GUI.Inst.SetButtonTexts("IGEN", "NEM");
        }

        protected override void LeftButtonListener(object sender, EventArgs e)
        {
            leftPressed = true;
        }

        protected override void Do()
        {
            while (!leftPressed) if (_worker.CancellationPending) return;
            // Reached only after the yes button; a cancellation during the wait above returns
            // before this flag and the charger voltage are recorded.
            RDB.Inst.CandidateResult.IsChargedDisplayOk = true;
            RDB.Inst.CandidateResult.ChargerVoltage = SoloSam.ReadSourceVoltage();
        }
    }

    public class CheckBatteryChargerDisplayChargingState : CheckState
    {
        volatile bool leftPressed;
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Kigyulladt a töltést jelző piros LED és elaludt a zöld?");
            GUI.Inst.SetButtonTexts("IGEN", "NEM");
        }

        protected override void LeftButtonListener(object sender, EventArgs e)
        {
            leftPressed = true;
        }

        protected override void Do()
        {
            // Drives the AD2 digital outputs with the LOAD_EN mask from PDB before waiting for the
            // operator's answer.
            AD2.Inst.SetDouts(PDB.Inst.AD2DoutPinBitfields[AD2.DOUT.LOAD_EN]);
            while (!leftPressed) if (_worker.CancellationPending) return;
            RDB.Inst.CandidateResult.IsChargingDisplayOk = true;
            RDB.Inst.CandidateResult.ChargerCurrent = SoloSam.ReadSourceCurrent(CurrentMeter.CurrentRange.A5);
            // The current is in microamps: the limit 20000 is 20 mA, and a reading of 15000 fails
            // and is reported as 15 mA after dividing by 1000.
            if (RDB.Inst.CandidateResult.ChargerCurrent < 20000) throw new Exception(string.Format("A mért {0}mA töltőáram kisebb a minimális {1}mA értéknél", RDB.Inst.CandidateResult.ChargerCurrent / 1000, 20));
        }
    }

    public class CheckConnectorState : CheckState
    {
        /// <summary>
        /// Currents here are in microamps and voltages in millivolts: 4000 is the 4 mA shown in the
        /// message, and the battery must read between 3700 and 5000 mV inclusive.
        /// </summary>
        const int MAX_INIT_CURRENT = 4000;
        const int MAX_VOLTAGE = 5000;
        const int MIN_VOLTAGE = 3700;
        protected override void Do()
        {
            // Switches to the on-board battery; the call takes the worker, and cancellation is
            // checked before each measurement.
            AD2.Inst.SwitchMainPower(AD2.MainPowerState.BATTERY_ON_BOARD, _worker);
            if (_worker.CancellationPending) return;
            // The reading is sign-inverted, but the limit check uses its absolute value, so -5000
            // and 5000 both fail against 4000.
            RDB.Inst.CandidateResult.InitCurrent = -1 * SoloSam.ReadSourceCurrent(CurrentMeter.CurrentRange.mA5);
            if (_worker.CancellationPending) return;
            if (Math.Abs(RDB.Inst.CandidateResult.InitCurrent.Value) > MAX_INIT_CURRENT) throw new Exception(string.Format("A felvett áram {0}mA abszolút értéke nagyobb, mint a biztonságos {1}mA.", RDB.Inst.CandidateResult.InitCurrent / 1000, MAX_INIT_CURRENT / 1000));
            RDB.Inst.CandidateResult.BatteryVoltage = SoloSam.ReadSourceVoltage();
            // Upper and lower bounds throw separately so the message names the crossed bound; 3650
            // mV fails only the lower one.
            if (RDB.Inst.CandidateResult.BatteryVoltage > MAX_VOLTAGE) throw new Exception(string.Format("Az elemfeszültség {0}mV nagyobb, mint a biztonságos {1}mV.", RDB.Inst.CandidateResult.BatteryVoltage, MAX_VOLTAGE));
            if (RDB.Inst.CandidateResult.BatteryVoltage < MIN_VOLTAGE) throw new Exception(string.Format("Az elemfeszültség {0}mV kisebb, mint az elvárt {1}mV.", RDB.Inst.CandidateResult.BatteryVoltage, MIN_VOLTAGE));
        }
    }

    public class ConfigUc2State : CheckState
    {
        protected override void Do()
        {
            // Energizes the electromagnet before the firmware upload, which here is called with
            // true where ConfigUcState passes false.
            AD2.Inst.SwitchElectromagnet(true);
            SoloSam.UploadFirmware(true, _worker);
            if (_worker.CancellationPending) return;
        }
    }

    public class ConfigGsmState : CheckState
    {
        protected override void Do()
        {
            // Sets up the AD2 UART for the GSM module before any GSM command is sent.
            AD2.Inst.ConfigureGsmUart();
            // Each GSM call takes the worker and is followed by a cancellation check, so a cancel
            // stops the sequence between commands without recording the later values.
            SoloSam.SetGsmAutoBauding(_worker);
            if (_worker.CancellationPending) return;
            SoloSam.SetGsmNetworkAnswerStyle(_worker);
            if (_worker.CancellationPending) return;
            SoloSam.SetGsmDnsHandling(_worker);
            if (_worker.CancellationPending) return;
            SoloSam.SetLowVoltageWarningOff(_worker);
            if (_worker.CancellationPending) return;
            RDB.Inst.CandidateResult.SerialGsm = SoloSam.ReadGsmSerial(_worker);
            if (_worker.CancellationPending) return;
            RDB.Inst.CandidateResult.IccidGsm = SoloSam.ReadGsmIccid(_worker);
            if (_worker.CancellationPending) return;
            RDB.Inst.CandidateResult.ImsiGsm = SoloSam.ReadGsmImsi(_worker);
            if (_worker.CancellationPending) return;
            RDB.Inst.CandidateResult.VoltageGsm = SoloSam.ReadGsmVoltage(_worker);
            if (_worker.CancellationPending) return;
            // Allows ±10% of the battery voltage measured in CheckConnectorState using integer
            // arithmetic: with 4000 mV the accepted range is 3600 to 4400 mV inclusive, and the
            // message shows 4000+-400mV.
            if (RDB.Inst.CandidateResult.VoltageGsm > RDB.Inst.CandidateResult.BatteryVoltage * 110 / 100 || RDB.Inst.CandidateResult.VoltageGsm < RDB.Inst.CandidateResult.BatteryVoltage * 90 / 100) throw new Exception(string.Format("A GSM chip által mért feszültég {0}mV az elvárt {1}+-{2}mV tartományon kívül van", RDB.Inst.CandidateResult.VoltageGsm, RDB.Inst.CandidateResult.BatteryVoltage, RDB.Inst.CandidateResult.BatteryVoltage * 10 / 100));
            RDB.Inst.CandidateResult.TemperatureGsm = SoloSam.ReadGsmTemperature(_worker);
            // The GSM temperature must lie within 10 to 45 °C inclusive; no cancellation check
            // follows this last read.
            if (RDB.Inst.CandidateResult.TemperatureGsm < 10) throw new Exception(string.Format("A mért hőmérséklet {0}°C kisebb a minimális {1}°C értéknél", RDB.Inst.CandidateResult.TemperatureGsm, 10));
            if (RDB.Inst.CandidateResult.TemperatureGsm > 45) throw new Exception(string.Format("A mért hőmérséklet {0}°C nagyobb a maximális {1}°C értéknél", RDB.Inst.CandidateResult.TemperatureGsm, 45));
        }
    }

    public class CheckUcDisplayState : CheckState
    {
        /// <summary>
        /// Hungarian color words spliced into the question that InstructionText builds for the
        /// current color.
        /// </summary>
        readonly Dictionary<MainUcChip.LEDColor, string> _colorTexts = new Dictionary<MainUcChip.LEDColor, string>
        { { MainUcChip.LEDColor.RED, "pirosan" }, { MainUcChip.LEDColor.GREEN, "zölden" }, { MainUcChip.LEDColor.BLUE, "kéken" } };

        /// <summary>
        /// Color being checked. Do on the worker sets it, and the button handler on the UI thread
        /// advances it; that change is how the two sides hand off.
        /// </summary>
        volatile MainUcChip.LEDColor _color;
        string InstructionText { get { return "Minden LED " + _colorTexts[_color] + " világít?"; } }

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction(InstructionText);
            GUI.Inst.SetButtonTexts("IGEN", "NEM");
        }

        protected override void LeftButtonListener(object sender, EventArgs e)
        {
            // Advances by integer cast, which requires the enum values to be numbered 0 to
            // count-1. After the last value it resets to RED, restores the default prompt and
            // blanks both buttons.
            if ((int)_color < Enum.GetValues(typeof(MainUcChip.LEDColor)).Length - 1)
            {
                _color += 1;
                GUI.Inst.ShowInstruction(InstructionText);
            }
            else
            {
                _color = MainUcChip.LEDColor.RED;
                GUI.Inst.ShowInstruction(DEFAULT_INSTRUCTION);
                GUI.Inst.SetButtonTexts("", "");
            }
        }

        protected override void Do()
        {
            // For each color, lights every LED in it and then spins until the button handler
            // changes _color, so each yes press moves Do on to the next color.
            foreach (MainUcChip.LEDColor color in Enum.GetValues(typeof(MainUcChip.LEDColor)))
            {
                _color = color;
                for (int i = 0; !_worker.CancellationPending && i < SoloSam.NUMBER_OF_LEDS; i++) SoloSam.SetLED(i, color, _worker);
                if (_worker.CancellationPending) return;
                while (_color == color && !_worker.CancellationPending) ;
            }
            // Records the display as good unless the base class's back request flag is set.
            RDB.Inst.CandidateResult.IsDisplayOk = !IsBackRequest;
            // Calls SetLED with a null color for every LED once all colors are confirmed, stopping
            // early if cancelled.
            for (int i = 0; !_worker.CancellationPending && i < SoloSam.NUMBER_OF_LEDS; i++) SoloSam.SetLED(i, null, _worker);
        }
    }

    public class InitAD2State : State
    {
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Analog Discovery indítása...");
        }
        protected override void Do()
        {
            // Keeps the version string returned by AD2 initialization in RDB.
            RDB.Inst.AD2Version = AD2.Inst.Init(_worker);
        }
    }

    public class InitDBState : State
    {
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Szoftver indítása...");
        }
        protected override void Do()
        {
            // Config and logger failures are shown in a message box because the logger is not yet
            // initialized, then rethrown so the state still fails.
            try
            {
                PDB.Inst.Init();
                Logger.Inst.Init(PDB.Inst.LogPath);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Error occured before logger was initialized: " + e.Message);
                throw;
            }
            bool isBetaPhase = false;
            // Under a debugger the git checks are skipped: the version is the literal DEBUG, beta
            // stays false, and results go to a local result.db instead of the configured path.
            RDB.Inst.GitVersion = System.Diagnostics.Debugger.IsAttached ? "DEBUG" : GitCheck(out isBetaPhase);
            RDB.Inst.IsBetaPhase = isBetaPhase;
            RDB.Inst.Init(System.Diagnostics.Debugger.IsAttached ? "result.db" : PDB.Inst.RDBPath);
        }

        protected override void UpdateUIExit()
        {
            // The GUI is initialized only after this step's work, because it takes the beta flag
            // and the version held by RDB.
            GUI.Inst.Init(RDB.Inst.IsBetaPhase, RDB.Inst.SwVersion);
            base.UpdateUIExit();
        }

        private string GitCheck(out bool isBetaPhase)
        {
            // The hash of the last HEAD reflog entry is treated as the running version; a missing
            // log file yields null and aborts startup.
            var head = ReadBranchVersion(".git/logs/HEAD");
            if (head == null)
                throw new Exception("The GIT head version is not available under .git/logs/HEAD");
            // Beta phase means HEAD equals the latest release entry. Otherwise HEAD must equal
            // master, and in both cases the working tree must be clean, or startup throws.
            isBetaPhase = head == ReadBranchVersion(".git/logs/refs/heads/release");
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                if (!IsCurrentBranchCommitted())
                    throw new Exception("Git repo has uncommitted changes");
                if (!isBetaPhase && head != ReadBranchVersion(".git/logs/refs/heads/master"))
                    throw new Exception("The current git branch version is not matching either master or release");
            }
            return head;
        }

        private string ReadBranchVersion(string path)
        {
            try
            {
                var lines = System.IO.File.ReadAllLines(path);
                // Each reflog line starts with the old 40-character hash and a space, so offset 41
                // with length 40 takes the new hash of the final entry.
                return lines[lines.Length - 1].Substring(41 /* gitversionlengt + 1 emptychar(?)*/, 40 /* gitversionlengt */);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // Only a missing file maps to null; an empty log or other IO errors propagate as
                // exceptions.
                return null;
            }
        }

        private bool IsCurrentBranchCommitted()
        {
            // Runs git status --porcelain in the current directory. Porcelain output is empty for
            // a clean tree, so an immediate end of stream means everything is committed.
            using (var p = new System.Diagnostics.Process()
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = "git",
                    Arguments = "status --porcelain",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = ""
                }
            })
            {
                p.Start();
                // EndOfStream blocks until git writes a character or closes its output, so the
                // answer is known before the process is killed.
                var committed = p.StandardOutput.EndOfStream;
                // Kill can throw if git has already exited; that is ignored.
                try { p.Kill(); } catch { }
                return committed;
            }
        }
    }

    public class ConfigUcState : CheckState
    {

        /// <summary>
        /// In microamps, which is 200 mA, matching the division by 1000 in the message.
        /// </summary>
        private const int MAX_ON_CURRENT = 200000;

        protected override void Do()
        {
            AD2.Inst.SwitchMainPower(AD2.MainPowerState.BATTERY_ON_BOARD, _worker);
            if (_worker.CancellationPending) return;

            AD2.Inst.SwitchElectromagnet(true);
            // The sign-inverted reading is checked against the upper limit only; 250000 (250 mA)
            // fails.
            RDB.Inst.CandidateResult.OnCurrent = -1 * SoloSam.ReadSourceCurrent(CurrentMeter.CurrentRange.mA500);
            if (_worker.CancellationPending) return;
            if (RDB.Inst.CandidateResult.OnCurrent > MAX_ON_CURRENT) throw new Exception(string.Format("A felvett áram {0}mA nagyobb, mint a biztonságos {1}mA.", RDB.Inst.CandidateResult.OnCurrent / 1000, MAX_ON_CURRENT / 1000));
            SoloSam.UploadFirmware(false, _worker);
            if (_worker.CancellationPending) return;
            // After the upload, cuts the electromagnet for one second and restores it, then
            // configures the UART and waits the boot-to-config time before talking to the chip.
            AD2.Inst.SwitchElectromagnet(false);
            System.Threading.Thread.Sleep(1000);
            AD2.Inst.SwitchElectromagnet(true);
            AD2.Inst.ConfigureUcUart();
            Helper.Wait(MainUcChip.BOOT_TO_CONFIG_MODE_TIME, _worker);
            if (_worker.CancellationPending) return;
            // Resets the UART exchange before the serial read that the following steps depend on.
            SoloSam.ResetUartCommWithUc(_worker);
            if (_worker.CancellationPending) return;
            RDB.Inst.CandidateResult.SerialUc = SoloSam.ReadUcSerial(_worker); // First try: It can fail if the correct SAM Solo is not connected.
            if (_worker.CancellationPending) return;
            // Maps the chip's serial to a device serial through RDB, writes it back and clears the
            // log; the serial is stored in the result only after both calls return.
            var serial = RDB.Inst.GetSerial(RDB.Inst.CandidateResult.SerialUc);
            SoloSam.SetSerial(serial, _worker);
            SoloSam.ClearLog(_worker);
            RDB.Inst.CandidateResult.Serial = serial;
        }
    }

    public class InitJobState : CheckState
    {
        protected override void Do()
        {
            // Starts a new run: records the start time and replaces CandidateResult, so no values
            // from a previous candidate carry into the checks that follow.
            RDB.Inst.StartTime = DateTime.Now;
            RDB.Inst.CandidateResult = new RDB.CandidateResultClass();
        }
    }

    public class IdentCandidateTypeState : State
    {
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            // The names are those of CandidateTypeEnum, so a single enum member skips the prompt
            // and Do parses it directly.
            if (PDB.POSSIBLE_CANDIDATE_NAMES.Length != 1)
            {
                GUI.Inst.ShowInstruction("Válaszd ki lent a tesztelendő eszközt!");
                GUI.Inst.SetComboBoxItems(PDB.POSSIBLE_CANDIDATE_NAMES);
            }
            if (PDB.POSSIBLE_CANDIDATE_NAMES.Length != 1)
            {
                // Only the right button, labelled back, is offered while choosing.
                GUI.Inst.SetButtonTexts("", "VISSZA");
            }
        }
        protected override void Do()
        {
            if (PDB.POSSIBLE_CANDIDATE_NAMES.Length == 1)
            {
                RDB.Inst.CandidateType = (RDB.CandidateTypeEnum)Enum.Parse(typeof(RDB.CandidateTypeEnum), PDB.POSSIBLE_CANDIDATE_NAMES[0]);
            }
            else
            {
                RDB.Inst.CandidateType = null;
                // Loops on Helper.Wait until cancelled; the choice itself is made in
                // HandleComboBoxSelectedText.
                while (!_worker.CancellationPending)
                    Helper.Wait(1, _worker);
            }
        }
        protected override void HandleComboBoxSelectedText(string selectedText)
        {
            // Enum.Parse throws unless the text exactly matches a member name; the combo box is
            // filled from those names.
            RDB.Inst.CandidateType = (RDB.CandidateTypeEnum)Enum.Parse(typeof(RDB.CandidateTypeEnum), selectedText);
        }
    }

    public class PrintLabelState : State
    {
        /// <summary>
        /// Set by the entry logic or by the yes button on the UI thread, and polled by Do on the
        /// worker.
        /// </summary>
        volatile bool isPrintRequest;

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            // Prints without asking when the serial exists and this is its first ever result or
            // first ever good result; otherwise the operator decides.
            if (RDB.Inst.CandidateResult.Serial != null && (RDB.Inst.IsFirstEverResult(RDB.Inst.CandidateResult.Serial.Value) || RDB.Inst.IsFirstEverGoodResult(RDB.Inst.CandidateResult.Serial.Value)))
            {
                GUI.Inst.ShowInstruction("Nyomtatás folyamatban...");
                GUI.Inst.SetButtonTexts("", "VISSZA");
                isPrintRequest = true;
            }
            else
            {
                GUI.Inst.ShowInstruction("Szeretnél címké(ke)t nyomtatni?");
                GUI.Inst.SetButtonTexts("IGEN", "NEM");
            }
        }

        protected override void LeftButtonListener(object sender, EventArgs e)
        {
            // Disabling the button keeps a second press from arriving while the label prints.
            GUI.Inst.SetLeftButtonEnabled(false);
            isPrintRequest = true;
        }

        protected override void Do()
        {
            // Polls until a print is requested, prints exactly one label and returns; with no
            // request it runs until cancelled.
            while (!_worker.CancellationPending)
            {
                if (isPrintRequest)
                {
                    int? serial = RDB.Inst.CandidateResult.Serial;
                    // A result without an error and with a serial gets an ID label; any other case
                    // gets an error label with the serial, possibly null, and the error location.
                    if (RDB.Inst.CandidateResult.Error == null && serial != null)
                    {
                        Printer.Inst.PrintIdLabel(serial.Value);
                    }
                    else
                    {
                        Printer.Inst.PrintErrorLabel(serial, RDB.Inst.CandidateResult.Error.Location);
                    }
                    return;
                }
            }
        }
    }
}
