using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EOLTester.Tests
{
    /// <summary>
    /// The jobs, as the operator does them on one running station, then the rules they rest on.
    /// </summary>
    [TestCaseOrderer("EOLTester.Tests.InOrder", "EOLTester.Tests")]
    public class StationTests : IClassFixture<Station>
    {
        const string OPERATOR_CHOICE = "Válaszd ki lent, hogy melyik tesztelő vagy!";
        const string START_SCREEN = "Csatlakoztasd SOLO_SAM-t a teszterhez!";
        const string PRINT_QUESTION = "Szeretnél címké(ke)t nyomtatni?";
        const string GOOD_UC = "D8A1F2E5050325334312E3120FF0C1A";
        const string OTHER_UC = "5F0C11A2B3C4D5E6F708192A3B4C5D6";
        const double FACTORY_LATITUDE = 47.4979;
        const double FACTORY_LONGITUDE = 19.0402;

        readonly Station _station;

        public StationTests(Station station)
        {
            _station = station;
        }

        #region Jobs

        /// <summary>
        /// Order 1 is the only test that starts the station. Every later test shares this one
        /// running program through the fixture, so each test relies on the screen and board
        /// settings the one before left behind.
        /// </summary>
        [Fact, Order(1)]
        public void ErrorScreen_GitCheckOutsideMasterIsShownLoggedAndRetriedWithErtem()
        {
            const string ERROR = "The current git branch version is not matching either master or release";
            // A new branch with an empty commit makes HEAD match neither master nor release, so
            // the start-up check fails.
            Station.Sh("git checkout -q -b work && " + Station.Git("commit -q --allow-empty -m work"));
            _station.Start();

            _station.WaitForInstruction("Hiba történt:" + Environment.NewLine + ERROR);
            // Polled rather than read once, because the row may be written after the error is on
            // screen.
            _station.WaitFor(() => File.ReadAllText("data/eol_log.csv").Contains(";Error;" + ERROR + ";"), "the error in the CSV log");

            // Master must be checked out before ÉRTEM is clicked, since the click reruns the check
            // and would fail again otherwise.
            Station.Sh("git checkout -q master");
            _station.Click("ÉRTEM");
            _station.WaitForInstruction(OPERATOR_CHOICE);
        }

        [Fact, Order(2)]
        public void StartUp_ReachesTheOperatorChoiceWithTheUsersOfProductDb()
        {
            _station.WaitForInstruction(OPERATOR_CHOICE);

            // Rows come back one per line, in the order the combo box is expected to list them.
            string[] users = _station.Sql("data/product.db", "SELECT name FROM init_eol_tester_users").Split('\n');
            Assert.Equal(users, _station.OnScreen(() => _station.Find<ComboBox>("comboBox").Items.Cast<string>().ToArray()));
            Assert.Equal("EOL tester " + RDB.Inst.SwVersion, _station.OnScreen(() => GUI.Inst.Text));
            string log = _station.OnScreen(() => string.Join(",", _station.Find<ListBox>("listBoxLog").Items.Cast<string>().Select(line => line.Split(' ').Last())));
            // EndsWith, because the error and retry of test 1 leave earlier entries in the log.
            // The last word of each log line is the state name.
            Assert.EndsWith("InitDBState,InitPrinterState,InitAD2State,InitCurrentMeterState,IdentUserState", log);
        }

        [Fact, Order(3)]
        public void ChooseOperator_APickShowsTheStartScreen()
        {
            _station.Pick("Nagy Péter");

            _station.WaitForInstruction(START_SCREEN);
            Assert.Equal("Nagy Péter", RDB.Inst.User);
            Assert.Equal(RDB.CandidateTypeEnum.SOLO_SAM, RDB.Inst.CandidateType);
            Assert.Equal(new[] { "KÉSZ", "VISSZA" }, _station.OnScreen(() => new[] { "buttonLeft", "buttonRight" }.Select(name => _station.Find<Button>(name).Text).ToArray()));
        }

        [Fact, Order(4)]
        public void TestBoard_AGoodBoardPassesWithEveryValueInItsRowAndGetsItsIdLabel()
        {
            int serial = TestGoodBoard();

            // Columns are joined with '|' in the SELECT order. The empty field between 31 and the
            // user is the error column, which is empty for a pass.
            Assert.Equal($"{GOOD_UC}|1500|35000|250000|4050|4050|1|1|1|861234567890123|901405100012345|89882390000012345678|4010|31||Nagy Péter",
                _station.Sql("data/result.db", "SELECT serial_uc, i_init, i_on, i_charger, u_bat, u_charger, charging_display_ok, charged_display_ok, display_ok," +
                    $" serial_gsm, imsi_gsm, iccid_gsm, u_gsm, t_gsm, error, user_rfid FROM eol_tester_solo_sam_serial WHERE serial = {serial}"));
            _station.Click("TOVÁBB");
            _station.WaitForInstruction(START_SCREEN);
            Assert.Contains($"Label printed: id.lbx id={serial}", _station.Printed.ToString());
        }

        [Fact, Order(5)]
        public void FailingBoard_AnAbortAndALowBatteryStopTheTestOnTheResultScreen()
        {
            // uc_serial is deliberately not reset to GOOD_UC at the end of this test. Test 6
            // relies on this uc having no good result yet.
            _station.SetBoard("uc_serial", OTHER_UC);
            AnswerChargerQuestions();
            _station.WaitForInstruction("Minden LED pirosan világít?");
            _station.Click("NEM");
            Assert.Equal("HIBÁS: CheckUcDisplayState: A teszt meg lett szakítva", ResultHeadline());
            int serial = RDB.Inst.CandidateResult.Serial.Value;
            _station.WaitFor(() => _station.Sql("data/result.db", $"SELECT error FROM eol_tester_solo_sam_serial WHERE serial = {serial}") == "CheckUcDisplayState: A teszt meg lett szakítva", "the row with the error");
            _station.Click("TOVÁBB");
            _station.WaitForInstruction(START_SCREEN);
            // Its first result is a failure, so the error label prints without a question.
            Assert.Contains($"Label printed: error.lbx id={serial} errorText=CheckUcDisplayState", _station.Printed.ToString());

            // 3.5 V is read as 3500 mV, below the expected 3700 mV.
            _station.SetBoard("voltage", "3.5");
            AnswerChargerQuestions();
            Assert.Equal("HIBÁS: CheckConnectorState: Az elemfeszültség 3500mV kisebb, mint az elvárt 3700mV.", ResultHeadline());
            _station.Click("TOVÁBB");
            _station.WaitForInstruction(PRINT_QUESTION);
            // This is the same uc's second result, so printing is asked for. NEM must print no
            // error label.
            _station.Click("NEM");
            _station.WaitForInstruction(START_SCREEN);
            Assert.DoesNotContain("errorText=CheckConnectorState", _station.Printed.ToString());
            // Restored so that later boards pass the battery check.
            _station.SetBoard("voltage", "4.05");
        }

        [Fact, Order(6)]
        public void PrintLabels_AFirstGoodResultPrintsAtOnceALaterOneIsAskedFor()
        {
            int serial = TestGoodBoard();
            _station.Click("TOVÁBB");
            _station.WaitForInstruction(START_SCREEN);
            Assert.Contains($"Label printed: id.lbx id={serial}", _station.Printed.ToString());

            // The same uc gets the same serial again, so this result counts as a later one.
            Assert.Equal(serial, TestGoodBoard());
            _station.Click("TOVÁBB");
            _station.WaitForInstruction(PRINT_QUESTION);
            // Counted before IGEN, so exactly one more ID label proves the reprint.
            int printed = _station.Printed.ToString().Split('\n').Count(line => line.Contains($"id.lbx id={serial}"));
            _station.Click("IGEN");
            _station.WaitForInstruction(START_SCREEN);
            Assert.Equal(printed + 1, _station.Printed.ToString().Split('\n').Count(line => line.Contains($"id.lbx id={serial}")));
        }

        [Fact, Order(7)]
        public void Back_VisszaOnTheStartScreenShowsTheOperatorChoice()
        {
            _station.Click("VISSZA");
            _station.WaitForInstruction(OPERATOR_CHOICE);
            _station.Pick("Kovács Anna");
            _station.WaitForInstruction(START_SCREEN);
        }

        [Fact, Order(100)]
        public void Exit_ClosingTheWindowEndsTheProgram()
        {
            // Close has to run on the GUI thread. Order 100 keeps this test last, because the rule
            // tests still need the open window.
            GUI.Inst.Invoke(new Action(GUI.Inst.Close));

            Assert.True(_station.Program.Join(TimeSpan.FromSeconds(30)));
            Assert.True(GUI.Inst.IsDisposed);
        }
        #endregion

        #region Rules of the check states

        [Fact, Order(8)]
        public void CheckConnector_RefusesAnUnsafeInitCurrentAndBatteryVoltage()
        {
            // The meter reads -0.005 A. Its absolute value of 5 mA is above 4 mA, so the sign must
            // not hide it.
            Assert.Equal("CheckConnectorState: A felvett áram 5mA abszolút értéke nagyobb, mint a biztonságos 4mA.", RunWithBoard(new CheckConnectorState(), "current_range_2", "-0.005", "-0.0015"));
            // 5.2 V is 5200 mV, which is above the 5000 mV limit.
            Assert.Equal("CheckConnectorState: Az elemfeszültség 5200mV nagyobb, mint a biztonságos 5000mV.", RunWithBoard(new CheckConnectorState(), "voltage", "5.2", "4.05"));
        }

        [Fact, Order(17)]
        public void CurrentMeter_ReadsTheMetersAnswerInAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal(-1500, CurrentMeter.Inst.ReadCurrent(CurrentMeter.CurrentRange.mA5));
            }
            finally
            {
                // Restored in finally, so later tests on this thread keep their culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact, Order(9)]
        public void ConfigUc_RefusesAnUnsafeOnCurrent()
        {
            // -0.25 A is 250 mA, which is above 200 mA.
            Assert.Equal("ConfigUcState: A felvett áram 250mA nagyobb, mint a biztonságos 200mA.", RunWithBoard(new ConfigUcState(), "current_range_4", "-0.25", "-0.035"));
        }

        [Fact, Order(16)]
        public void ConfigUc_FlashesAFullSizeFirmwareThatTheProgrammerReportsPageByPage()
        {
            const string FIRMWARE = "stubs/fws/solo_sam/config/1.0.0/firmware.bin";
            // 256 * 1024 = 262144 zero bytes. The finally block empties the file again, so other
            // runs flash an empty file.
            File.WriteAllBytes(FIRMWARE, new byte[256 * 1024]);
            try
            {
                Assert.Null(Run(new ConfigUcState()));
            }
            finally
            {
                File.WriteAllBytes(FIRMWARE, new byte[0]);
            }
        }

        [Fact, Order(10)]
        public void ConfigGsm_RefusesAVoltageOutsideTheWindowAndATemperatureOutsideTheRange()
        {
            // The window is centred on this battery voltage: 4050 ± 10% gives 3645–4455 mV, so
            // 3500 mV is outside it.
            RDB.Inst.CandidateResult = new RDB.CandidateResultClass { BatteryVoltage = 4050 };

            Assert.Equal("ConfigGsmState: A GSM chip által mért feszültég 3500mV az elvárt 4050+-405mV tartományon kívül van", RunWithBoard(new ConfigGsmState(), "gsm_voltage", "3500", "4010"));
            // The accepted temperature range is 10–45 °C.
            Assert.Equal("ConfigGsmState: A mért hőmérséklet 5°C kisebb a minimális 10°C értéknél", RunWithBoard(new ConfigGsmState(), "gsm_temperature", "5", "31"));
            Assert.Equal("ConfigGsmState: A mért hőmérséklet 50°C nagyobb a maximális 45°C értéknél", RunWithBoard(new ConfigGsmState(), "gsm_temperature", "50", "31"));
        }

        [Fact, Order(11)]
        public void ServerMessages_AWrongStatusAWeakSignalAndAFarLocationFailAndVisszaEndsTheWaitAtOnce()
        {
            const int DEVICE = 9100000;
            // The states wait for messages for this serial, so the Posts must use the same number.
            RDB.Inst.CandidateResult = new RDB.CandidateResultClass { Serial = DEVICE };

            Assert.Equal("CheckActivationState: Az aktiválódásról küldött üzenet állapota \"OFF\" \"ACTIVE\" helyett",
                Run(new CheckActivationState(), () => _station.Post(DEVICE, "OFF", FACTORY_LATITUDE, FACTORY_LONGITUDE, 60)));
            Assert.Equal("CheckActivationState: A mért 10%-os GSM térerő kisebb a minimális 20%-nál",
                Run(new CheckActivationState(), () => _station.Post(DEVICE, "ACTIVE", FACTORY_LATITUDE, FACTORY_LONGITUDE, 10)));
            Assert.StartsWith("CheckTriggerState: A GPS szenzor által szolgáltatott helyadatok pontatlanok.",
                Run(new CheckTriggerState(), () => _station.Post(DEVICE, "OFF", FACTORY_LATITUDE + 0.01, FACTORY_LONGITUDE, 60)));

            var sinceVissza = new Stopwatch();
            // The stopwatch starts after the click, so the bound covers only the time from VISSZA
            // to the end of the state.
            Assert.Equal("CheckTriggerState: A teszt meg lett szakítva", Run(new CheckTriggerState(), () => { _station.Click("VISSZA"); sinceVissza.Start(); }));
            Assert.InRange(sinceVissza.ElapsedMilliseconds, 0, 1000);
        }

        [Fact, Order(12)]
        public void UARTQuery_AnInvalidCommandASilentUcAndACancelledGsmReadThrow()
        {
            var worker = new BackgroundWorker();
            Assert.Throws<ArgumentException>(() => MainUcChip.UARTQuery("QQQ?", worker));

            // With no uc_serial the uc does not answer. GOOD_UC is set afterwards, which also
            // undoes the OTHER_UC left by test 5.
            _station.SetBoard("uc_serial", null);
            Assert.Throws<TimeoutException>(() => MainUcChip.UARTQuery("M?", worker));
            _station.SetBoard("uc_serial", GOOD_UC);

            var cancelled = new BackgroundWorker { WorkerSupportsCancellation = true };
            // Cancelling before the call sets CancellationPending. This needs
            // WorkerSupportsCancellation, or CancelAsync throws.
            cancelled.CancelAsync();
            Assert.Equal("A teszt meg lett szakítva", Assert.Throws<OperationCanceledException>(() => GsmChip.ReadSerial(cancelled)).Message);
        }

        [Fact, Order(13)]
        public void GetSerial_ReusesTheSerialOfAKnownUcAndGivesANewOneTheNext()
        {
            // A new uc gets the highest serial + 1. This holds only while 9000000 is the highest,
            // so test 14's 9200000 row must come after this test.
            _station.Sql("data/result.db", "INSERT INTO eol_tester_solo_sam_serial (timestamp, serial, serial_uc) VALUES (0, 9000000, 'known')");

            Assert.Equal(9000000, RDB.Inst.GetSerial("known"));
            Assert.Equal(9000001, RDB.Inst.GetSerial("new"));
        }

        [Fact, Order(14)]
        public void PrintLabel_AMissingTemplateFailsTheStep()
        {
            // An empty error makes this a good result, so the ID label is the one printed.
            _station.Sql("data/result.db", "INSERT INTO eol_tester_solo_sam_serial (timestamp, serial, serial_uc, error) VALUES (0, 9200000, 'printed', '')");
            RDB.Inst.CandidateResult = new RDB.CandidateResultClass { Serial = 9200000 };
            File.Move("stubs/labels/id.lbx", "stubs/labels/id.lbx.missing");
            try
            {
                Assert.Equal("Can't print ID label", Run(new PrintLabelState()));
            }
            finally
            {
                File.Move("stubs/labels/id.lbx.missing", "stubs/labels/id.lbx");
            }
        }

        [Fact, Order(15)]
        public void Verify_NamesTheMissingResultsUnlessAnErrorIsSet()
        {
            RDB.Inst.CandidateResult = new RDB.CandidateResultClass();
            // Every result is set to 1 except Error, which must stay null, and the two that are
            // expected to be named as missing.
            foreach (var property in typeof(RDB.CandidateResultClass).GetProperties().Where(p => p.Name != "Error" && p.Name != "ImsiGsm" && p.Name != "Latitude"))
                property.SetValue(RDB.Inst.CandidateResult, Convert.ChangeType(1, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
            // Constructing the state runs the evaluation.
            new EvalJobState();
            Assert.Equal("EvalJobState: ImsiGsm: eredmény hiányzik;Latitude: eredmény hiányzik;", RDB.Inst.CandidateResult.Error.Message);

            var error = new MeasurementException(new Exception("A teszt meg lett szakítva"), "CheckUcDisplayState");
            RDB.Inst.CandidateResult = new RDB.CandidateResultClass { Error = error };
            new EvalJobState();
            // An error already set is kept as the same instance.
            Assert.Same(error, RDB.Inst.CandidateResult.Error);
        }
        #endregion

        #region Helpers

        void AnswerChargerQuestions()
        {
            _station.Click("KÉSZ");
            _station.WaitForInstruction("Kigyulladt a töltés végét jelző zöld LED?");
            _station.Click("IGEN");
            _station.WaitForInstruction("Kigyulladt a töltést jelző piros LED és elaludt a zöld?");
            _station.Click("IGEN");
        }

        /// <summary>Tests the board of stubs/board.txt, answering IGEN, and sends its two messages from the factory.</summary>
        int TestGoodBoard()
        {
            AnswerChargerQuestions();
            foreach (string color in new[] { "pirosan", "zölden", "kéken" })
            {
                _station.WaitForInstruction($"Minden LED {color} világít?");
                Thread.Sleep(1500);
                _station.Click("IGEN");
            }
            int serial = RDB.Inst.CandidateResult.Serial.Value;
            _station.WaitForInstruction("Szedd le az eszközt -> indítsd be -> várj amíg elalszik!");
            Thread.Sleep(1000);
            _station.Post(serial, "ACTIVE", FACTORY_LATITUDE, FACTORY_LONGITUDE, 60);
            _station.WaitForInstruction("Vedd le az eszközről a mágnest!");
            Thread.Sleep(1000);
            _station.Post(serial, "OFF", FACTORY_LATITUDE + 0.0001, FACTORY_LONGITUDE - 0.0001, 55);
            Assert.Equal("MEGFELELT", ResultHeadline());
            // timestamp > 0 leaves out the rows the rule tests insert with timestamp 0.
            _station.WaitFor(() => _station.Sql("data/result.db", $"SELECT count(*) FROM eol_tester_solo_sam_serial WHERE serial = {serial} AND timestamp > 0 AND error = ''") != "0", "the row");
            return serial;
        }

        string ResultHeadline()
        {
            var result = _station.Find<Label>("labelResult");
            _station.WaitFor(() => _station.OnScreen(() => result.Visible), "the result");
            // Only the first line is compared.
            return _station.OnScreen(() => result.Text).Split('\n')[0];
        }

        string RunWithBoard(State state, string key, string value, string goodValue)
        {
            _station.SetBoard(key, value);
            try
            {
                return Run(state);
            }
            finally
            {
                // Restored even when Run throws, so later tests see the good board.
                _station.SetBoard(key, goodValue);
            }
        }

        /// <summary>Runs one state, as StateMachine enters it, while its instruction is on screen does what is given; answers its error.</summary>
        string Run(State state, Action whileRunning = null)
        {
            var finished = new ManualResetEventSlim();
            state.EventFinished += (sender, e) => finished.Set();
            // Entered on the GUI thread, as StateMachine does.
            GUI.Inst.Invoke(new Action(state.Enter));
            if (whileRunning != null)
            {
                // The pause lets the state show its instruction and start waiting before the
                // action.
                Thread.Sleep(1000);
                whileRunning();
            }
            // A bounded wait makes a hung state fail the test instead of blocking the run.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
            // This is null when the state finished without an error.
            return state.StateError?.Message;
        }
        #endregion
    }
}
