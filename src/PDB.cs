/*
 * Loads the tester's configuration from the SQLite file data/product.db through a SqlKata
 * QueryFactory and exposes it through a lazily created singleton. Init must run before any
 * property is read. It fills each setting with a separate query that takes the first row of one
 * column, parses stored enum names for the serial port settings, and turns configured pin numbers
 * into single-bit masks for the AD2 outputs. The connection is static and shared by all queries,
 * and Dispose releases it.
 */
using SqlKata.Compilers;
using SqlKata.Execution;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO.Ports;
using System.Linq;

namespace EOLTester
{
    public sealed class PDB : IDisposable
    {
        #region Definitions

        public enum ProductCountries
        {
            HU,
            EN
        }

        #endregion

        /// <summary>
        /// Relative path, resolved against the process's current directory.
        /// </summary>
        const string PATH = "data/product.db";

        static readonly object singletonLockObj = new object();
        /// <summary>
        /// Static, so every query in Init and the call in Dispose use this one factory; the last
        /// argument is SqlKata's command timeout in seconds.
        /// </summary>
        static readonly SqlKata.Execution.QueryFactory _db = new SqlKata.Execution.QueryFactory(new SQLiteConnection("DataSource=" + PATH), new SqliteCompiler(), 30);
        static PDB singletonObj = null;

        public string LogPath { get; private set; }
        public string RDBPath { get; private set; }
        public string FWBasePath { get; private set; }
        public string FWMainBoardConfigVersion { get; private set; }
        public string FWSoloSamConfigVersion { get; private set; }
        public string FWSoloSamReleaseVersion { get; private set; }
        /// <summary>
        /// Names read from init_eol_tester_users; IdentUserState skips its prompt when there is
        /// exactly one.
        /// </summary>
        public string[] PossibleUsers { get; private set; }

        /// <summary>
        /// Built from the enum names so that Enum.Parse of any entry maps back to a
        /// CandidateTypeEnum value.
        /// </summary>
        internal static string[] POSSIBLE_CANDIDATE_NAMES = Enum.GetNames(typeof(RDB.CandidateTypeEnum));

        public byte UartUcRxPin { get; private set; }
        public byte UartUcTxPin { get; private set; }
        public byte UartGpsRxPin { get; private set; }
        public byte UartGpsTxPin { get; private set; }
        public byte UartGsmRxPin { get; private set; }
        public byte UartGsmTxPin { get; private set; }

        public uint UartAD2Baud { get; private set; }
        public byte UartAD2Bits { get; private set; }
        public Parity UartAD2Parity { get; private set; }
        public StopBits UartAD2StopBits { get; private set; }
        
        public string UartCurrentMeterPort { get; private set; }
        public uint UartCurrentMeterBaud { get; private set; }
        public byte UartCurrentMeterBits { get; private set; }
        public Parity UartCurrentMeterParity { get; private set; }
        public StopBits UartCurrentMeterStopBits { get; private set; }

        public string ServerAddress { get; private set; }
        public string ServerApiAddress { get; private set; }
        public double FactoryLocationLongitude { get; private set; }
        public double FactoryLocationLatitude { get; private set; }
        public string LabelTemplatePathId { get; private set; }
        public string LabelTemplatePathError { get; private set; }

        /// <summary>
        /// Sum of all output masks, which equals the combined mask when the configured pins differ;
        /// pins 0 to 3 give 1+2+4+8 = 15.
        /// </summary>
        public int AD2DoutPinBitfieldsSum { get { return AD2DoutPinBitfields.Values.Sum(); } }

        /// <summary>
        /// Filled by Init with one bit per output, keyed by AD2.DOUT.
        /// </summary>
        public Dictionary<AD2.DOUT, int> AD2DoutPinBitfields = new Dictionary<AD2.DOUT, int>();

        private PDB()
        {            
        }

        /// <summary>
        /// Not locked; the singleton lock covers creation only, and InitDBState calls this at
        /// startup before later states read the values.
        /// </summary>
        public void Init()
        {
            // Each value comes from its own query for the first row, so these tables are read as
            // single-row settings tables.
            LogPath = _db.Query("init_eol_tester").Select("log_path").First<string>();
            RDBPath = _db.Query("init_eol_tester").Select("rdb_path").First<string>();
            FWBasePath = _db.Query("init_eol_tester").Select("fws_path").First<string>();
            FWMainBoardConfigVersion = _db.Query("param_main_board").Select("config_fw_version").First<string>();
            FWSoloSamConfigVersion = _db.Query("param_solo_sam").Select("config_fw_version").First<string>();
            FWSoloSamReleaseVersion = _db.Query("param_solo_sam").Select("release_fw_version").First<string>();

            UartUcRxPin = _db.Query("init_eol_tester").Select("uart_uc_rx_pin").First<byte>();
            UartUcTxPin = _db.Query("init_eol_tester").Select("uart_uc_tx_pin").First<byte>();
            UartGsmRxPin = _db.Query("init_eol_tester").Select("uart_gsm_rx_pin").First<byte>();
            UartGsmTxPin = _db.Query("init_eol_tester").Select("uart_gsm_tx_pin").First<byte>();
            UartGpsRxPin = _db.Query("init_eol_tester").Select("uart_gps_rx_pin").First<byte>();
            UartGpsTxPin = _db.Query("init_eol_tester").Select("uart_gps_tx_pin").First<byte>();

            UartAD2Baud = _db.Query("init_eol_tester").Select("uart_ad2_baud").First<uint>();
            UartAD2Bits = _db.Query("init_eol_tester").Select("uart_ad2_bits").First<byte>();
            // Enum.Parse needs a stored member name of Parity or StopBits, such as None or One;
            // any other text throws and aborts Init.
            UartAD2Parity = (Parity)Enum.Parse(typeof(Parity), _db.Query("init_eol_tester").Select("uart_ad2_parity").First<string>());
            UartAD2StopBits = (StopBits)Enum.Parse(typeof(StopBits), _db.Query("init_eol_tester").Select("uart_ad2_stopbits").First<string>());
            
            UartCurrentMeterPort = _db.Query("init_eol_tester").Select("uart_current_ranger_port").First<string>();
            UartCurrentMeterBaud = _db.Query("init_eol_tester").Select("uart_current_ranger_baud").First<uint>();
            UartCurrentMeterBits = _db.Query("init_eol_tester").Select("uart_current_ranger_bits").First<byte>();
            UartCurrentMeterParity = (Parity)Enum.Parse(typeof(Parity), _db.Query("init_eol_tester").Select("uart_current_ranger_parity").First<string>());
            UartCurrentMeterStopBits = (StopBits)Enum.Parse(typeof(StopBits), _db.Query("init_eol_tester").Select("uart_current_ranger_stopbits").First<string>());

            ServerAddress = _db.Query("init_eol_tester").Select("server_address").First<string>();
            ServerApiAddress = _db.Query("init_eol_tester").Select("server_api_address").First<string>();
            FactoryLocationLongitude = _db.Query("init_eol_tester").Select("factory_location_longitude").First<double>();
            FactoryLocationLatitude = _db.Query("init_eol_tester").Select("factory_location_latitude").First<double>();
            LabelTemplatePathId = _db.Query("init_eol_tester").Select("label_template_path_id").First<string>();
            LabelTemplatePathError = _db.Query("init_eol_tester").Select("label_template_path_error").First<string>();

            // Get returns every row, so each name in the table becomes a choice.
            PossibleUsers = _db.Query("init_eol_tester_users").Select("name").Get<string>().ToArray();

            // Stored pin numbers become bit masks: pin 3 gives 1 << 3 = 8.
            AD2DoutPinBitfields[AD2.DOUT.ELECTROMAGNET] = 1 << _db.Query("init_eol_tester").Select("magnet_figure_electromagnet_pin").First<int>();
            AD2DoutPinBitfields[AD2.DOUT.BAT_EN] = 1 << _db.Query("init_eol_tester").Select("battery_pin").First<int>();
            AD2DoutPinBitfields[AD2.DOUT.QI_EN] = 1 << _db.Query("init_eol_tester").Select("qi_charger_pin").First<int>();
            AD2DoutPinBitfields[AD2.DOUT.LOAD_EN] = 1 << _db.Query("init_eol_tester").Select("load_pin").First<int>();
        }

        public static PDB Inst
        {
            get
            {
                // The lock makes creation happen only once, even when Inst is first read from
                // several threads.
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                    {
                        singletonObj = new PDB();
                    }
                    return singletonObj;
                }
            }
        }

        public void Dispose()
        {
            // Any exception thrown while disposing the shared factory is ignored.
            try { _db.Dispose(); } catch { }
        }
    }
}
