-- Asset management and application control reports: the hardware and software changes the clients
-- send, the applications they block, their application inventory scans, and the procedures of these
-- report pages. Group 0 and computer/user '' mean all; in the counts of the export check, start = end =
-- 1970-01-01 means all dates. Current assets read SysInfo (PhysicalRam in GB) and Installed_Programs.

-- Hardware and software changes of each client; category_id 2 = hardware, 1 = software.
CREATE TABLE assets_rpt (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    category_id INT NOT NULL,
    asset_name VARCHAR(255) NOT NULL DEFAULT '',
    details VARCHAR(1024) NOT NULL DEFAULT '',
    username VARCHAR(255) NOT NULL DEFAULT '',
    KEY (client_id, incident_date)
);

-- Applications blocked on access at each client.
CREATE TABLE appcon_oa_rpt (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    username VARCHAR(255) NOT NULL DEFAULT '',
    application_name VARCHAR(255) NOT NULL DEFAULT '',
    application_version VARCHAR(64) NOT NULL DEFAULT '',
    app_category_name VARCHAR(255) NOT NULL DEFAULT '',
    application_path VARCHAR(1024) NOT NULL DEFAULT '',
    KEY (client_id, incident_date)
);

-- Application inventory (on-demand) scans of each client, as the client reports them.
CREATE TABLE appcon_od_rpt (
    scan_info_id VARCHAR(64) NOT NULL PRIMARY KEY,
    client_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    scan_info_type INT NOT NULL DEFAULT 0,
    module VARCHAR(255) NOT NULL DEFAULT '',
    summary VARCHAR(1024) NOT NULL DEFAULT '',
    KEY (client_id, incident_date)
);

-- The applications installed at a scan; app_status 1 = unauthorized, 2 = authorized, 0 = neither.
CREATE TABLE appcon_od_applications_rpt (
    app_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    scan_info_id VARCHAR(64) NOT NULL,
    app_status INT NOT NULL DEFAULT 0,
    application_name VARCHAR(255) NOT NULL DEFAULT '',
    application_version VARCHAR(64) NOT NULL DEFAULT '',
    app_category VARCHAR(255) NOT NULL DEFAULT '',
    app_path VARCHAR(1024) NOT NULL DEFAULT '',
    publisher VARCHAR(255) NOT NULL DEFAULT '',
    install_date DATETIME NOT NULL,
    KEY (scan_info_id, app_status)
);

DELIMITER //

CREATE PROCEDURE assets_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_category_id INT, IN par_client_name VARCHAR(255), IN par_username VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM assets_rpt a JOIN client_master cm ON cm.client_id = a.client_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
           OR (a.incident_date >= par_start_date AND a.incident_date < par_end_date + INTERVAL 1 DAY))
      AND a.category_id = par_category_id
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'))
      AND (par_username = '' OR a.username LIKE CONCAT('%', par_username, '%'));
END //

CREATE PROCEDURE assets_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_category_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT a.incident_date, a.asset_name, a.details, a.username, a.client_id, cm.computer_name, cm.domain_name
    FROM assets_rpt a JOIN client_master cm ON cm.client_id = a.client_id
    WHERE a.incident_date >= par_start_date AND a.incident_date < par_end_date + INTERVAL 1 DAY
      AND a.category_id = par_category_id
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'))
      AND (par_username = '' OR a.username LIKE CONCAT('%', par_username, '%'))
    ORDER BY a.incident_date DESC, a.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- Changes per computer, most first.
CREATE PROCEDURE assets_rpt_get_chart_summ_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_category_id INT, IN par_username VARCHAR(255))
BEGIN
    SELECT cm.computer_name, COUNT(*) AS incident_count, a.client_id
    FROM assets_rpt a JOIN client_master cm ON cm.client_id = a.client_id
    WHERE a.incident_date >= par_start_date AND a.incident_date < par_end_date + INTERVAL 1 DAY
      AND a.category_id = par_category_id
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'))
      AND (par_username = '' OR a.username LIKE CONCAT('%', par_username, '%'))
    GROUP BY a.client_id, cm.computer_name
    ORDER BY incident_count DESC, cm.computer_name, a.client_id;
END //

-- The changes of one client.
CREATE PROCEDURE assets_rpt_get_summ_details_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_id INT, IN par_username VARCHAR(255), IN par_category_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT a.incident_date, a.asset_name, a.details, a.username
    FROM assets_rpt a JOIN client_master cm ON cm.client_id = a.client_id
    WHERE a.incident_date >= par_start_date AND a.incident_date < par_end_date + INTERVAL 1 DAY
      AND a.client_id = par_client_id
      AND a.category_id = par_category_id
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_username = '' OR a.username LIKE CONCAT('%', par_username, '%'))
    ORDER BY a.incident_date DESC, a.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- Current assets of the clients not deleted: operating system "-1,-1" = all; application, manufacturer and
-- processor '' = all, else exact; RAM -1 = all, 9 = more than 8 GB, else at most that many GB; last shut
-- down on or before the given day, or never.
CREATE PROCEDURE assets_current_assets_rpt_get_count_pr(IN par_osplatform_id INT, IN par_os_id INT,
    IN par_application_name VARCHAR(255), IN par_sys_manufacturer VARCHAR(255), IN par_ram BIGINT,
    IN par_processor VARCHAR(255), IN par_last_shutdown DATE)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM SysInfo s JOIN client_master cm ON cm.guid = s.ClientGuid
    WHERE cm.client_status & 8 <> 8
      AND (par_osplatform_id = -1 OR s.PlatformID = par_osplatform_id)
      AND (par_os_id = -1 OR s.OSID = par_os_id)
      AND (par_application_name = '' OR EXISTS (SELECT 1 FROM Installed_Programs p
                                                 WHERE p.ClientGuid = cm.guid AND p.Name = par_application_name))
      AND (par_sys_manufacturer = '' OR s.SystemManufacturer = par_sys_manufacturer)
      AND (par_ram = -1 OR (par_ram = 9 AND s.PhysicalRam > 8) OR (par_ram <> 9 AND s.PhysicalRam <= par_ram))
      AND (par_processor = '' OR s.ProcessorName = par_processor)
      AND (s.SystemLastShutDownTime IS NULL OR s.SystemLastShutDownTime < par_last_shutdown + INTERVAL 1 DAY);
END //

CREATE PROCEDURE assets_current_assets_rpt_get_table_pr(IN par_osplatform_id INT, IN par_os_id INT,
    IN par_application_name VARCHAR(255), IN par_sys_manufacturer VARCHAR(255), IN par_ram BIGINT,
    IN par_processor VARCHAR(255), IN par_last_shutdown DATE, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT cm.client_id, cm.computer_name, cm.domain_name, cm.str_ip_address, COALESCE(s.OSName, '') AS OSName,
           COALESCE(s.SystemManufacturer, '') AS SystemManufacturer, COALESCE(s.ProcessorName, '') AS ProcessorName,
           s.SystemLastShutDownTime, s.PhysicalRam
    FROM SysInfo s JOIN client_master cm ON cm.guid = s.ClientGuid
    WHERE cm.client_status & 8 <> 8
      AND (par_osplatform_id = -1 OR s.PlatformID = par_osplatform_id)
      AND (par_os_id = -1 OR s.OSID = par_os_id)
      AND (par_application_name = '' OR EXISTS (SELECT 1 FROM Installed_Programs p
                                                 WHERE p.ClientGuid = cm.guid AND p.Name = par_application_name))
      AND (par_sys_manufacturer = '' OR s.SystemManufacturer = par_sys_manufacturer)
      AND (par_ram = -1 OR (par_ram = 9 AND s.PhysicalRam > 8) OR (par_ram <> 9 AND s.PhysicalRam <= par_ram))
      AND (par_processor = '' OR s.ProcessorName = par_processor)
      AND (s.SystemLastShutDownTime IS NULL OR s.SystemLastShutDownTime < par_last_shutdown + INTERVAL 1 DAY)
    ORDER BY cm.computer_name, cm.client_id
    LIMIT par_start_index, par_max_records;
END //

-- Blocked applications per category, most first.
CREATE PROCEDURE appcon_oa_rpt_get_chart_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255))
BEGIN
    SELECT o.app_category_name, COUNT(*) AS incident_count
    FROM appcon_oa_rpt o JOIN client_master cm ON cm.client_id = o.client_id
    WHERE o.incident_date >= par_start_date AND o.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'))
      AND (par_username = '' OR o.username LIKE CONCAT('%', par_username, '%'))
    GROUP BY o.app_category_name
    ORDER BY incident_count DESC, o.app_category_name;
END //

CREATE PROCEDURE appcon_oa_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM appcon_oa_rpt o JOIN client_master cm ON cm.client_id = o.client_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
           OR (o.incident_date >= par_start_date AND o.incident_date < par_end_date + INTERVAL 1 DAY))
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'))
      AND (par_username = '' OR o.username LIKE CONCAT('%', par_username, '%'));
END //

CREATE PROCEDURE appcon_oa_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT o.incident_date, o.application_name, o.application_version, o.app_category_name, o.application_path,
           o.username, o.client_id, cm.computer_name, cm.domain_name
    FROM appcon_oa_rpt o JOIN client_master cm ON cm.client_id = o.client_id
    WHERE o.incident_date >= par_start_date AND o.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'))
      AND (par_username = '' OR o.username LIKE CONCAT('%', par_username, '%'))
    ORDER BY o.incident_date DESC, o.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE appcon_od_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255))
BEGIN
    SELECT COUNT(*) AS record_count
    FROM appcon_od_rpt d JOIN client_master cm ON cm.client_id = d.client_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
           OR (d.incident_date >= par_start_date AND d.incident_date < par_end_date + INTERVAL 1 DAY))
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'));
END //

-- One row per scan, with the number of its unauthorized, authorized and installed applications.
CREATE PROCEDURE appcon_od_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT d.incident_date, d.module, d.summary,
           (SELECT COUNT(*) FROM appcon_od_applications_rpt a
            WHERE a.scan_info_id = d.scan_info_id AND a.app_status = 1) AS unauthorized_app_cnt,
           (SELECT COUNT(*) FROM appcon_od_applications_rpt a
            WHERE a.scan_info_id = d.scan_info_id AND a.app_status = 2) AS authorized_app_cnt,
           d.scan_info_type,
           (SELECT COUNT(*) FROM appcon_od_applications_rpt a WHERE a.scan_info_id = d.scan_info_id) AS installed_app_cnt,
           d.scan_info_id, d.client_id, cm.computer_name, cm.domain_name, COALESCE(g.GroupName, '') AS group_name
    FROM appcon_od_rpt d JOIN client_master cm ON cm.client_id = d.client_id
    LEFT JOIN groups g ON g.GroupId = cm.GroupId
    WHERE d.incident_date >= par_start_date AND d.incident_date < par_end_date + INTERVAL 1 DAY
      AND (par_group_id = 0 OR cm.GroupId = par_group_id)
      AND (par_client_name = '' OR cm.computer_name LIKE CONCAT('%', par_client_name, '%'))
    ORDER BY d.incident_date DESC, d.scan_info_id
    LIMIT par_start_index, par_max_records;
END //

-- The applications of one scan: type 1 = unauthorized, 2 = authorized, 0 = all installed. The scan id
-- names the scan, so the dates (the details pages send none, which gives today) do not limit the rows.
CREATE PROCEDURE appcon_od_rpt_get_applications_installed_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_scan_info_id VARCHAR(64), IN par_scan_info_type INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT a.application_name, a.application_version, a.app_category, a.app_path, a.publisher, a.install_date
    FROM appcon_od_applications_rpt a
    WHERE a.scan_info_id = par_scan_info_id
      AND (par_scan_info_type = 0 OR a.app_status = par_scan_info_type)
    ORDER BY a.application_name, a.app_id
    LIMIT par_start_index, par_max_records;
END //

-- The number of applications of one scan that appcon_od_rpt_get_applications_installed_pr lists.
CREATE PROCEDURE appcon_ApplicationInstalled_details_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE,
    IN par_scan_info_id VARCHAR(64), IN par_scan_info_type INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM appcon_od_applications_rpt a
    WHERE a.scan_info_id = par_scan_info_id
      AND (par_scan_info_type = 0 OR a.app_status = par_scan_info_type);
END //

DELIMITER ;
