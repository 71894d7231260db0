/*
 * Keeps the station's run metadata and the current candidate's measurements in a singleton and
 * writes them to a SQLite table through SqlKata. Init must run first to create the query factory
 * that every database method uses. GetSerial either reuses the serial already stored for a uc
 * serial or allocates one above the highest stored; LogResult later inserts a row with that serial
 * and the collected values, and the IsFirstEver checks count those rows.
 */
using System;
using System.Linq;
using System.Reflection;
using SqlKata;
using SqlKata.Compilers;
using SqlKata.Execution;
using System.Data;
using System.Data.SQLite;

namespace EOLTester
{
    public sealed class RDB : IDisposable
    {
        private static RDB singletonObj;

        private QueryFactory _db;
        public string AD2Version { get; set; }
        public bool IsBetaPhase { get; internal set; }
        public string User { get; set; }
        /// <summary>
        /// Taken from the executing assembly's version when the singleton is first created.
        /// </summary>
        public string SwVersion { get; private set; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public string GitVersion { get; internal set; }
        public bool? IsConfigRequested { get; internal set; }
        /// <summary>
        /// Unix milliseconds at construction, i.e. first access to Inst, logged with every result
        /// as sw_start_time.
        /// </summary>
        public long SwStartTime { get; private set; } = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        public string PcName { get; private set; } = Environment.MachineName;
        public CandidateTypeEnum? CandidateType { get; set; }

        public bool IsCandidateProduct()
        {
            // A null CandidateType compares unequal, so the result is false.
            return CandidateType == CandidateTypeEnum.SOLO_SAM;
        }

        public DateTime StartTime { get; set; }

        /// <summary>
        /// Collects one candidate's values; LogResult reads them as they stand at the time of the
        /// call.
        /// </summary>
        public CandidateResultClass CandidateResult { get; set; } = new CandidateResultClass();

        private RDB() { }

        public void Init(string path)
        {
            // SqlKata's QueryTimeout is in seconds. Every query method dereferences _db, so Init
            // must come first.
            _db = new QueryFactory(new SQLiteConnection($"DataSource={path}"), new SqliteCompiler())
            {
                QueryTimeout = 30
            };
        }

        public enum CandidateTypeEnum
        {
            SOLO_SAM
        }

        private int GetNextSerial()
        {
            // Highest stored serial, or null when the table is empty.
            int? serial = _db.Query("eol_tester_solo_sam_serial").Select("serial").OrderByDesc("serial").FirstOrDefault<int?>();
            // An empty table yields 8388707 + 1 = 8388708; a maximum of 8388710 yields 8388711.
            // Nothing is written here, so the number is only used up once a row carrying it is
            // logged.
            return (serial ?? 8388707) + 1;
        }

        internal bool IsFirstEverResult(int serial)
        {
            // Requires exactly one row, so it is true after the first LogResult for this serial
            // and false before any or once a second row exists.
            return _db.Query("eol_tester_solo_sam_serial").Where("serial", serial).Get().Count() == 1;
        }

        internal bool IsFirstEverGoodResult(int serial)
        {
            // Good means the in-memory Error is null and exactly one stored row for the serial has
            // an empty error, which is how LogResult stores a null Error.
            return CandidateResult.Error == null && _db.Query("eol_tester_solo_sam_serial").Where("serial", serial).Where("error", "").Get().Count() == 1;
        }

        public void LogResult()
        {
            // Truncated to whole seconds: a start of 10:00:00 and a current time of 10:01:30.9
            // give 90.
            int resultTimeInSec = (int)(DateTime.Now - StartTime).TotalSeconds;
            // Property names become column names; a null CandidateType becomes an empty string
            // since Nullable ToString returns "" when there is no value.
            Query q = new Query("eol_tester_solo_sam_serial").AsInsert(
                new
                {
                    //Logged to RDB
                    timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    pc_name = PcName,
                    ad2_version = AD2Version,
                    sw_version = SwVersion,
                    git_version = GitVersion,
                    sw_start_time = SwStartTime,
                    user_rfid = User,
                    candidate_type = CandidateType.ToString(),

                    serial = CandidateResult.Serial,
                    serial_uc = CandidateResult.SerialUc,
                    i_init = CandidateResult.InitCurrent,
                    i_on = CandidateResult.OnCurrent,
                    i_charger = CandidateResult.ChargerCurrent,
                    u_bat = CandidateResult.BatteryVoltage,
                    u_charger = CandidateResult.ChargerVoltage,
                    charging_display_ok = CandidateResult.IsChargingDisplayOk,
                    charged_display_ok = CandidateResult.IsChargedDisplayOk,
                    display_ok = CandidateResult.IsDisplayOk,
                    serial_gsm = CandidateResult.SerialGsm,
                    imsi_gsm = CandidateResult.ImsiGsm,
                    iccid_gsm = CandidateResult.IccidGsm,
                    u_gsm = CandidateResult.VoltageGsm,
                    t_gsm = CandidateResult.TemperatureGsm,

                    error = CandidateResult.Error?.Message ?? "",
                    result_time_in_sec = resultTimeInSec
                });
            // Adds one row per call; repeated tests of the same serial add more rows, which the
            // IsFirstEver checks count.
            _db.Execute(q);
        }

        public class CandidateResultClass
        {
            public int? Serial { get; set; }
            public string SerialUc { get; set; }
            public int? InitCurrent { get; internal set; }
            public int? OnCurrent { get; internal set; }
            public int? ChargerCurrent { get; internal set; }
            public int? BatteryVoltage { get; internal set; }
            public int? ChargerVoltage { get; internal set; }

            public bool? IsChargingDisplayOk { get; set; }
            public bool? IsChargedDisplayOk { get; set; }

            public bool? IsDisplayOk { get; set; }

            public string SerialGsm { get; set; }
            public string ImsiGsm { get; set; }
            public string IccidGsm { get; set; }
            public int? VoltageGsm { get; set; }
            public int? TemperatureGsm { get; set; }
            public double? Longitude { get; set; }
            public double? Latitude { get; set; }
            public int? ActivationSignalStrengthGsm { get; set; }
            public int? TriggerSignalStrengthGsm { get; set; }
            /// <summary>
            /// Null means the run passed; only its Message is stored.
            /// </summary>
            public MeasurementException Error { get; set; }
        }

        public void Dispose()
        {
            // The guard lets Dispose run before Init; disposal errors are swallowed.
            if (_db != null)
            {
                try
                {
                    _db.Dispose();
                }
                catch { }
            }
        }

        internal int GetSerial(string ucSerial)
        {
            // Example: a uc serial already logged with serial 8388710 returns 8388710; an unknown
            // one returns the next value from GetNextSerial.
            int? serial = GetSerialForUcSerial(ucSerial);
            if (serial == null)
            {
                serial = GetNextSerial();
            }
            return (int)serial;
        }

        private int? GetSerialForUcSerial(string ucSerial)
        {
            // First matching row's serial, or null when the uc serial has no row.
            return _db.Query("eol_tester_solo_sam_serial").Select("serial").Where("serial_uc", ucSerial).FirstOrDefault<int?>();
        }

        private static readonly object singletonLockObj = new object();
        /// <summary>
        /// The lock ensures a single instance even on concurrent first access, so SwStartTime and
        /// PcName are fixed once per process.
        /// </summary>
        public static RDB Inst
        {
            get
            {
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                    {
                        singletonObj = new RDB();
                    }
                    return singletonObj;
                }
            }
        }
    }
}
