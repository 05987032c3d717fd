-- Device control, intrusion prevention, port scan and DDoS incidents reported by the endpoints, and the report
-- procedures over them. Computer name, domain and group come from client_master. Filters: dates by day (both
-- ends included), group 0 = all, computer and user '' = all (exact names), device type and action 0 = all;
-- the count procedures read start = end = 1970-01-01 as no date limit (the export check sends it).

-- device_type_id as MyFormat.GetDeviceTypeName; action_id 1 = access denied, 2 = write access denied.
CREATE TABLE device_incident (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    user_id INT NOT NULL,
    username VARCHAR(255) NOT NULL DEFAULT '',
    incident_date DATETIME NOT NULL,
    device_name VARCHAR(255) NOT NULL DEFAULT '',
    manufacturer VARCHAR(255) NOT NULL DEFAULT '',
    device_type_id INT NOT NULL,
    serial_number VARCHAR(255) NOT NULL DEFAULT '',
    action_id INT NOT NULL,
    KEY (incident_date)
);

CREATE TABLE ips_incident (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    username VARCHAR(255) NOT NULL DEFAULT '',
    incident_date DATETIME NOT NULL,
    vulnerability VARCHAR(1024) NOT NULL DEFAULT '',
    action_taken VARCHAR(255) NOT NULL DEFAULT '',
    rule_desc VARCHAR(1024) NOT NULL DEFAULT '',
    rule_ref VARCHAR(1024) NOT NULL DEFAULT '',
    KEY (incident_date)
);

-- scanports: the scanned ports as the endpoint lists them.
CREATE TABLE portscan_incident (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    attacker_ip VARCHAR(64) NOT NULL DEFAULT '',
    attacker_mac VARCHAR(64) NOT NULL DEFAULT '',
    scanports TEXT NOT NULL,
    action_taken VARCHAR(255) NOT NULL DEFAULT '',
    KEY (incident_date)
);

CREATE TABLE ddos_incident (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    attacker_ip VARCHAR(64) NOT NULL DEFAULT '',
    attacker_mac VARCHAR(64) NOT NULL DEFAULT '',
    action_taken VARCHAR(255) NOT NULL DEFAULT '',
    KEY (incident_date)
);

DELIMITER //

CREATE PROCEDURE device_rpt_get_chart_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_device_type_id INT)
BEGIN
    SELECT COALESCE(SUM(i.action_id = 1), 0) AS access_blocked_record_count,
           COALESCE(SUM(i.action_id = 2), 0) AS write_access_blocked_record_count
    FROM device_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_device_type_id = 0 OR i.device_type_id = par_device_type_id);
END //

CREATE PROCEDURE device_rpt_get_chart_summ_1_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_device_type_id INT)
BEGIN
    SELECT i.username, c.computer_name, COUNT(*) AS incident_count, i.client_id, i.user_id
    FROM device_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_device_type_id = 0 OR i.device_type_id = par_device_type_id)
    GROUP BY i.client_id, i.user_id, i.username, c.computer_name
    ORDER BY incident_count DESC, i.client_id, i.user_id;
END //

CREATE PROCEDURE device_rpt_get_chart_summ_2_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_device_type_id INT)
BEGIN
    SELECT i.device_type_id, SUM(i.action_id = 1) AS access_blocked_record_count,
           SUM(i.action_id = 2) AS write_access_blocked_record_count
    FROM device_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_device_type_id = 0 OR i.device_type_id = par_device_type_id)
    GROUP BY i.device_type_id
    ORDER BY i.device_type_id;
END //

CREATE PROCEDURE device_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_device_type_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.device_name, i.device_type_id, i.serial_number, i.username, i.action_id,
           i.client_id, c.computer_name, c.domain_name
    FROM device_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_device_type_id = 0 OR i.device_type_id = par_device_type_id)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE device_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_device_type_id INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM device_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE (i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
           OR par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_device_type_id = 0 OR i.device_type_id = par_device_type_id);
END //

CREATE PROCEDURE device_rpt_get_chart_summ_1_details_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_user_id INT, IN par_client_id INT, IN par_device_type_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT incident_date, device_name, manufacturer, device_type_id, serial_number, action_id
    FROM device_incident
    WHERE incident_date >= par_start_date AND incident_date < par_end_date + INTERVAL 1 DAY
      AND user_id = par_user_id AND client_id = par_client_id
      AND (par_device_type_id = 0 OR device_type_id = par_device_type_id)
    ORDER BY incident_date DESC, incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE device_rpt_get_chart_summ_2_details_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_device_type_id INT,
    IN par_action_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.device_name, i.manufacturer, i.username, c.computer_name, i.serial_number, i.action_id
    FROM device_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_device_type_id = 0 OR i.device_type_id = par_device_type_id)
      AND (par_action_id = 0 OR i.action_id = par_action_id)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE ips_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.vulnerability, i.action_taken, i.rule_desc, i.rule_ref, i.client_id,
           c.computer_name, c.domain_name, i.username
    FROM ips_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE ips_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM ips_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE (i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
           OR par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username);
END //

CREATE PROCEDURE portscan_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.attacker_ip, i.action_taken, i.attacker_mac, i.scanports, i.client_id,
           c.computer_name, c.domain_name
    FROM portscan_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE portscan_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM portscan_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE (i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
           OR par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name);
END //

CREATE PROCEDURE ddos_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.attacker_ip, i.action_taken, i.attacker_mac, i.client_id, c.computer_name,
           c.domain_name
    FROM ddos_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE ddos_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM ddos_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE (i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
           OR par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name);
END //

DELIMITER ;
