-- The product database (data/product.db): the station's settings that PDB.Init reads.
CREATE TABLE init_eol_tester (
    log_path TEXT NOT NULL,
    rdb_path TEXT NOT NULL,
    fws_path TEXT NOT NULL,
    uart_uc_rx_pin INTEGER NOT NULL,
    uart_uc_tx_pin INTEGER NOT NULL,
    uart_gsm_rx_pin INTEGER NOT NULL,
    uart_gsm_tx_pin INTEGER NOT NULL,
    uart_gps_rx_pin INTEGER NOT NULL,
    uart_gps_tx_pin INTEGER NOT NULL,
    uart_ad2_baud INTEGER NOT NULL,
    uart_ad2_bits INTEGER NOT NULL,
    uart_ad2_parity TEXT NOT NULL,
    uart_ad2_stopbits TEXT NOT NULL,
    uart_current_ranger_port TEXT NOT NULL,
    uart_current_ranger_baud INTEGER NOT NULL,
    uart_current_ranger_bits INTEGER NOT NULL,
    uart_current_ranger_parity TEXT NOT NULL,
    uart_current_ranger_stopbits TEXT NOT NULL,
    server_address TEXT NOT NULL,
    server_api_address TEXT NOT NULL,
    label_template_path_id TEXT NOT NULL,
    label_template_path_error TEXT NOT NULL,
    magnet_figure_electromagnet_pin INTEGER NOT NULL,
    battery_pin INTEGER NOT NULL,
    qi_charger_pin INTEGER NOT NULL,
    load_pin INTEGER NOT NULL,
    factory_location_longitude REAL NOT NULL,
    factory_location_latitude REAL NOT NULL
);
INSERT INTO init_eol_tester VALUES (
    'data/eol_log.csv', 'data/result.db', 'C:\EOL\fws',
    0, 1, 2, 3, 4, 5,
    115200, 8, 'None', 'One',
    'COM3', 9600, 8, 'None', 'One',
    'devices.example:6655', 'https://devices.example:6655/api/',
    'C:\EOL\labels\id.lbx', 'C:\EOL\labels\error.lbx',
    8, 9, 10, 11,
    19.0402, 47.4979
);

CREATE TABLE init_eol_tester_users (name TEXT NOT NULL);
INSERT INTO init_eol_tester_users VALUES ('Kovács Anna'), ('Nagy Péter');

CREATE TABLE param_main_board (config_fw_version TEXT NOT NULL);
INSERT INTO param_main_board VALUES ('1.0.0');

CREATE TABLE param_solo_sam (config_fw_version TEXT NOT NULL, release_fw_version TEXT NOT NULL);
INSERT INTO param_solo_sam VALUES ('1.0.0', '1.2.0');
