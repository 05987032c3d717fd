-- Data loss prevention: the on-access incidents and the data-at-rest scans with their incidents, and the report
-- procedures over them. Computer name, domain and group come from client_master. Filters: dates by day (both
-- ends included), group 0 = all, computer and user '' = all (exact names), channel, content type and application
-- 0 = all; the count procedures read start = end = 1970-01-01 as no date limit (the export check sends it).

-- On-access incidents. channel_id 1 removable devices, 2 applications, 3 network share, 4 clipboard, 5 print
-- screen, 6 printer activity (channel_type is its name as reported); content_type_id 1 files copied,
-- 2 confidential data, 3 user-defined dictionary; application_id names the application of channel 2.
CREATE TABLE dlp_oa_incident (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    user_id INT NOT NULL,
    username VARCHAR(255) NOT NULL DEFAULT '',
    incident_date DATETIME NOT NULL,
    file_path VARCHAR(1024) NOT NULL DEFAULT '',
    content_type_id INT NOT NULL DEFAULT 0,
    content_type VARCHAR(255) NOT NULL DEFAULT '',
    matched_item VARCHAR(255) NOT NULL DEFAULT '',
    channel_id INT NOT NULL,
    channel_type VARCHAR(255) NOT NULL DEFAULT '',
    channel_details VARCHAR(1024) NOT NULL DEFAULT '',
    action_taken VARCHAR(255) NOT NULL DEFAULT '',
    sender VARCHAR(255) NULL,
    receiver VARCHAR(1024) NULL,
    subject VARCHAR(1024) NULL,
    application_id INT NOT NULL DEFAULT 0,
    application_name VARCHAR(255) NOT NULL DEFAULT '',
    KEY (incident_date)
);

-- Data-at-rest scans, one row per scan of an endpoint.
CREATE TABLE dlp_od_scan (
    scan_info_id VARCHAR(64) NOT NULL PRIMARY KEY,
    client_id INT NOT NULL,
    username VARCHAR(255) NOT NULL DEFAULT '',
    scan_start_date DATETIME NOT NULL,
    scan_type VARCHAR(255) NOT NULL DEFAULT '',
    KEY (scan_start_date)
);

-- Files a scan found; content_type_id 2 confidential data (conf_data_cat its category), 3 user-defined
-- dictionary; matched_item_id identifies matched_item (never 0: the chart's list of items starts with 0).
CREATE TABLE dlp_od_incident (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    scan_info_id VARCHAR(64) NOT NULL,
    incident_date DATETIME NOT NULL,
    file_type VARCHAR(255) NOT NULL DEFAULT '',
    file_path VARCHAR(1024) NOT NULL DEFAULT '',
    content_type_id INT NOT NULL,
    content_type VARCHAR(255) NOT NULL DEFAULT '',
    conf_data_cat VARCHAR(255) NOT NULL DEFAULT '',
    matched_item_id INT NOT NULL,
    matched_item VARCHAR(255) NOT NULL DEFAULT '',
    KEY (scan_info_id),
    KEY (incident_date)
);

DELIMITER //

CREATE PROCEDURE dlp_oa_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_channel_type_id INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
           OR (i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY))
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_channel_type_id = 0 OR i.channel_id = par_channel_type_id);
END //

CREATE PROCEDURE dlp_oa_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_channel_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.file_path, i.content_type, i.matched_item, i.channel_type, i.channel_details,
           i.action_taken, i.sender, i.receiver, i.subject, i.username, c.computer_name, c.str_ip_address,
           c.domain_name
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_channel_id = 0 OR i.channel_id = par_channel_id)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- One row: the incidents of each channel.
CREATE PROCEDURE dlp_oa_rpt_get_chart_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_channel_id INT)
BEGIN
    SELECT COALESCE(SUM(i.channel_id = 1), 0) AS removable_device_count,
           COALESCE(SUM(i.channel_id = 2), 0) AS application_count,
           COALESCE(SUM(i.channel_id = 3), 0) AS network_share_count,
           COALESCE(SUM(i.channel_id = 4), 0) AS clipboard_count,
           COALESCE(SUM(i.channel_id = 5), 0) AS print_screen_count,
           COALESCE(SUM(i.channel_id = 6), 0) AS print_count
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_channel_id = 0 OR i.channel_id = par_channel_id);
END //

-- The incidents of each user on each endpoint, most first.
CREATE PROCEDURE dlp_oa_rpt_get_chart_summary_1_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_channel_id INT)
BEGIN
    SELECT i.user_id, i.username, i.client_id, c.str_ip_address, c.computer_name, COUNT(*) AS record_count
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_channel_id = 0 OR i.channel_id = par_channel_id)
    GROUP BY i.user_id, i.username, i.client_id, c.str_ip_address, c.computer_name
    ORDER BY record_count DESC, i.client_id, i.user_id;
END //

-- One row: the incidents of each content type.
CREATE PROCEDURE dlp_oa_rpt_get_chart_summary_2_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_channel_id INT)
BEGIN
    SELECT COALESCE(SUM(i.content_type_id = 1), 0) AS files_copied_count,
           COALESCE(SUM(i.content_type_id = 2), 0) AS confidential_data_count,
           COALESCE(SUM(i.content_type_id = 3), 0) AS user_define_dictionary_count
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_channel_id = 0 OR i.channel_id = par_channel_id);
END //

-- The incidents of each application (channel 2), most first.
CREATE PROCEDURE dlp_oa_rpt_get_chart_summary_3_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255))
BEGIN
    SELECT i.application_id, i.application_name, i.channel_type, COUNT(*) AS record_count
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND i.channel_id = 2
    GROUP BY i.application_id, i.application_name, i.channel_type
    ORDER BY record_count DESC, i.application_id;
END //

-- The incidents of one user on one endpoint.
CREATE PROCEDURE dlp_oa_rpt_get_chart_summary_1_details_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_user_id INT, IN par_client_id INT, IN par_channel_type_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.file_path, i.content_type, i.matched_item, i.channel_type, i.channel_details,
           i.action_taken, i.sender, i.receiver, i.subject, c.domain_name
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND i.user_id = par_user_id AND i.client_id = par_client_id
      AND (par_channel_type_id = 0 OR i.channel_id = par_channel_type_id)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE dlp_oa_rpt_get_chart_summary_2_details_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_channel_type_id INT,
    IN par_content_type_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.file_path, i.content_type, i.matched_item, i.channel_type, i.channel_details,
           i.action_taken, i.sender, i.receiver, i.subject, i.username, c.computer_name, c.str_ip_address,
           c.domain_name
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_channel_type_id = 0 OR i.channel_id = par_channel_type_id)
      AND (par_content_type_id = 0 OR i.content_type_id = par_content_type_id)
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE dlp_oa_rpt_get_chart_summary_3_details_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_channel_type_id INT,
    IN par_application_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT i.incident_date, i.file_path, i.content_type, i.matched_item, i.channel_type, i.action_taken,
           i.sender, i.receiver, i.subject, i.username, c.computer_name, c.str_ip_address, c.domain_name
    FROM dlp_oa_incident i JOIN client_master c ON c.client_id = i.client_id
    WHERE i.incident_date >= par_start_date AND i.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR i.username = par_username)
      AND (par_channel_type_id = 0 OR i.channel_id = par_channel_type_id)
      AND i.application_id = par_application_id
    ORDER BY i.incident_date DESC, i.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- The five matched items of one content type with the most incidents; the chart shows the rest as Other.
CREATE PROCEDURE dlp_od_rpt_get_chart_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_content_type_id INT)
BEGIN
    SELECT d.matched_item, COUNT(*) AS incident_count, d.matched_item_id
    FROM dlp_od_incident d JOIN dlp_od_scan s ON s.scan_info_id = d.scan_info_id
        JOIN client_master c ON c.client_id = s.client_id
    WHERE d.incident_date >= par_start_date AND d.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR s.username = par_username)
      AND d.content_type_id = par_content_type_id
    GROUP BY d.matched_item_id, d.matched_item
    ORDER BY incident_count DESC, d.matched_item_id
    LIMIT 5;
END //

-- The number of incidents of one content type (the chart's total).
CREATE PROCEDURE dlp_od_rpt_get_real_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_content_type_id INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM dlp_od_incident d JOIN dlp_od_scan s ON s.scan_info_id = d.scan_info_id
        JOIN client_master c ON c.client_id = s.client_id
    WHERE d.incident_date >= par_start_date AND d.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR s.username = par_username)
      AND d.content_type_id = par_content_type_id;
END //

-- The number of scans; a content type keeps the scans that found incidents of it.
CREATE PROCEDURE dlp_od_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_content_type_id INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM dlp_od_scan s JOIN client_master c ON c.client_id = s.client_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
           OR (s.scan_start_date >= par_start_date AND s.scan_start_date < par_end_date + INTERVAL 1 DAY))
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR s.username = par_username)
      AND (par_content_type_id = 0 OR EXISTS (SELECT 1 FROM dlp_od_incident d
           WHERE d.scan_info_id = s.scan_info_id AND d.content_type_id = par_content_type_id));
END //

CREATE PROCEDURE dlp_od_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_content_type_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT s.scan_start_date, s.scan_info_id, s.scan_type,
           (SELECT COUNT(*) FROM dlp_od_incident d
            WHERE d.scan_info_id = s.scan_info_id AND d.content_type_id = 2) AS confident_data_inc_count,
           (SELECT COUNT(*) FROM dlp_od_incident d
            WHERE d.scan_info_id = s.scan_info_id AND d.content_type_id = 3) AS data_dictionary_inc_count,
           s.username, c.computer_name, c.str_ip_address, c.domain_name
    FROM dlp_od_scan s JOIN client_master c ON c.client_id = s.client_id
    WHERE s.scan_start_date >= par_start_date AND s.scan_start_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR s.username = par_username)
      AND (par_content_type_id = 0 OR EXISTS (SELECT 1 FROM dlp_od_incident d
           WHERE d.scan_info_id = s.scan_info_id AND d.content_type_id = par_content_type_id))
    ORDER BY s.scan_start_date DESC, s.scan_info_id
    LIMIT par_start_index, par_max_records;
END //

-- The incidents of one scan.
CREATE PROCEDURE dlp_od_rpt_get_table_details_pr(IN par_content_type_id INT, IN par_scan_info_id VARCHAR(64),
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT d.incident_date, d.file_type, d.file_path, d.content_type, d.conf_data_cat, d.matched_item
    FROM dlp_od_incident d
    WHERE d.scan_info_id = par_scan_info_id
      AND (par_content_type_id = 0 OR d.content_type_id = par_content_type_id)
    ORDER BY d.incident_date DESC, d.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- The incidents of one matched item.
CREATE PROCEDURE dlp_od_rpt_get_chart_details_table_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_matched_item_id INT,
    IN par_content_type_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT d.incident_date, d.file_type, d.file_path, s.username, c.computer_name, c.str_ip_address,
           c.domain_name
    FROM dlp_od_incident d JOIN dlp_od_scan s ON s.scan_info_id = d.scan_info_id
        JOIN client_master c ON c.client_id = s.client_id
    WHERE d.incident_date >= par_start_date AND d.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR s.username = par_username)
      AND d.matched_item_id = par_matched_item_id
      AND (par_content_type_id = 0 OR d.content_type_id = par_content_type_id)
    ORDER BY d.incident_date DESC, d.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- The incidents of the chart's Other slice: matched items not in the comma list par_other_item_id.
CREATE PROCEDURE dlp_od_rpt_get_chart_details_table_for_other_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255),
    IN par_other_item_id VARCHAR(1024), IN par_content_type_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT d.incident_date, d.file_type, d.file_path, s.username, c.computer_name, c.str_ip_address,
           c.domain_name
    FROM dlp_od_incident d JOIN dlp_od_scan s ON s.scan_info_id = d.scan_info_id
        JOIN client_master c ON c.client_id = s.client_id
    WHERE d.incident_date >= par_start_date AND d.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR c.GroupId = par_group_id)
      AND (par_client_name = '' OR c.computer_name = par_client_name)
      AND (par_username = '' OR s.username = par_username)
      AND FIND_IN_SET(d.matched_item_id, par_other_item_id) = 0
      AND (par_content_type_id = 0 OR d.content_type_id = par_content_type_id)
    ORDER BY d.incident_date DESC, d.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

DELIMITER ;
