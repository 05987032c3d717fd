-- Firewall, Wi-Fi and tune-up reports: the events the clients send, and the procedures of the three
-- report pages. Group 0 and computer/user '' mean all; start = end = 1970-01-01 (the export check) means all dates.

-- Firewall events (blocked or allowed connections) of each client.
CREATE TABLE firewall_rpt (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    username VARCHAR(255) NOT NULL DEFAULT '',
    local_ip VARCHAR(64) NOT NULL DEFAULT '',
    remote_ip VARCHAR(64) NOT NULL DEFAULT '',
    local_port INT NOT NULL DEFAULT 0,
    remote_port INT NOT NULL DEFAULT 0,
    protocol VARCHAR(32) NOT NULL DEFAULT '',
    protocol_type VARCHAR(32) NOT NULL DEFAULT '',
    direction VARCHAR(32) NOT NULL DEFAULT '',
    firewall_level VARCHAR(64) NOT NULL DEFAULT '',
    exception_name VARCHAR(255) NOT NULL DEFAULT '',
    KEY (client_id, incident_date)
);

-- Wi-Fi connection events of each client; event 1 and any other value are the two event texts.
CREATE TABLE wifi_rpt (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    username VARCHAR(255) NOT NULL DEFAULT '',
    wifi_name VARCHAR(255) NOT NULL DEFAULT '',
    physical_address VARCHAR(64) NOT NULL DEFAULT '',
    event INT NOT NULL DEFAULT 0,
    KEY (client_id, incident_date)
);

-- Tune-up state of each client: when it last reported, and when it was last tuned up (NULL = never).
CREATE TABLE tuneup_rpt (
    client_id INT NOT NULL PRIMARY KEY,
    incident_date DATETIME NOT NULL,
    last_tuneup DATETIME NULL
);

DELIMITER //

CREATE PROCEDURE firewall_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM firewall_rpt f JOIN client_master cm ON cm.client_id = f.client_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
           OR (f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY))
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name = par_client_name)
      AND (par_username = '' OR f.username = par_username);
END //

CREATE PROCEDURE firewall_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT f.incident_date, f.local_ip, f.remote_ip, f.protocol, f.direction, f.firewall_level, f.protocol_type,
           f.local_port, f.remote_port, f.exception_name, f.client_id, cm.computer_name, cm.domain_name, f.username
    FROM firewall_rpt f JOIN client_master cm ON cm.client_id = f.client_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
           OR (f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY))
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name = par_client_name)
      AND (par_username = '' OR f.username = par_username)
    ORDER BY f.incident_date DESC, f.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE wifi_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM wifi_rpt w JOIN client_master cm ON cm.client_id = w.client_id
    WHERE w.incident_date >= par_start_date AND w.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name = par_client_name)
      AND (par_username = '' OR w.username = par_username);
END //

CREATE PROCEDURE wifi_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT w.incident_date, w.wifi_name, w.physical_address, w.event, w.username, w.client_id,
           cm.computer_name, cm.domain_name
    FROM wifi_rpt w JOIN client_master cm ON cm.client_id = w.client_id
    WHERE w.incident_date >= par_start_date AND w.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name = par_client_name)
      AND (par_username = '' OR w.username = par_username)
    ORDER BY w.incident_date DESC, w.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- Tuned in the last 7 days, in the 8 to 15 days before, and not tuned (never, or longer ago).
CREATE PROCEDURE tuneup_rpt_get_chart_pr(IN par_group_id INT)
BEGIN
    SELECT COALESCE(SUM(DATEDIFF(CURDATE(), t.last_tuneup) <= 7), 0) AS tuned_in_7,
           COALESCE(SUM(DATEDIFF(CURDATE(), t.last_tuneup) BETWEEN 8 AND 15), 0) AS tuned_in_15,
           COALESCE(SUM(t.last_tuneup IS NULL OR DATEDIFF(CURDATE(), t.last_tuneup) > 15), 0) AS not_tuned
    FROM tuneup_rpt t JOIN client_master cm ON cm.client_id = t.client_id
    WHERE par_group_id = 0 OR cm.GroupId = par_group_id;
END //

CREATE PROCEDURE tuneup_rpt_get_count_pr(IN par_group_id INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM tuneup_rpt t JOIN client_master cm ON cm.client_id = t.client_id
    WHERE par_group_id = 0 OR cm.GroupId = par_group_id;
END //

-- Codes of Enums.TuneUpInfoType: -1 today, -2 yesterday, -3 never / not tuned, -4 tuned; else a day count.
-- The status is tuned when the last tune-up is at most 15 days old, as in the chart.
CREATE PROCEDURE tuneup_rpt_get_table_pr(IN par_group_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT t.incident_date,
           IF(DATEDIFF(CURDATE(), t.last_tuneup) <= 15, -4, -3) AS tuneup_status,
           CASE WHEN t.last_tuneup IS NULL THEN -3
                WHEN DATEDIFF(CURDATE(), t.last_tuneup) = 0 THEN -1
                WHEN DATEDIFF(CURDATE(), t.last_tuneup) = 1 THEN -2
                ELSE DATEDIFF(CURDATE(), t.last_tuneup) END AS last_performed,
           cm.computer_name, cm.domain_name
    FROM tuneup_rpt t JOIN client_master cm ON cm.client_id = t.client_id
    WHERE par_group_id = 0 OR cm.GroupId = par_group_id
    ORDER BY t.incident_date DESC, t.client_id
    LIMIT par_start_index, par_max_records;
END //

DELIMITER ;
