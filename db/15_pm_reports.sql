-- Patch-management reports (ReportsController.PatchMgmt and its popups): the patch records of
-- pm_patch_scan_fact listed one by one, summed per endpoint and per patch. Group 0, endpoint name ''
-- and severity -1 mean all; a patch without a severity counts as 4 (unspecified).

-- When the endpoint reported the record: the scan that found the patch missing, or the install result.
-- The reports' date range filters by it.
ALTER TABLE pm_patch_scan_fact ADD incident_date DATETIME NULL;

DELIMITER //

-- Whether a record with installation status par_status has the report's patch status: -1 any,
-- 0 missing (not installed), 1 installed (8), 2 downloaded and waiting to install (4-6), 3 install failed (7).
CREATE FUNCTION pm_rpt_has_status(par_status INT, par_patch_status INT) RETURNS BOOLEAN DETERMINISTIC
RETURN CASE par_patch_status WHEN -1 THEN TRUE WHEN 0 THEN par_status <> 8 WHEN 1 THEN par_status = 8
    WHEN 2 THEN par_status IN (4, 5, 6) WHEN 3 THEN par_status = 7 ELSE FALSE END //

-- Fills tmp_pm_rpt_rows with the records of the report filter, with what the reports show of them.
CREATE PROCEDURE pm_rpt_fill_rows(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_severity_id INT)
BEGIN
    DROP TEMPORARY TABLE IF EXISTS tmp_pm_rpt_rows;
    CREATE TEMPORARY TABLE tmp_pm_rpt_rows AS
    SELECT f.client_id, f.patch_id, IFNULL(f.installation_status, 0) AS status, f.incident_date,
           IFNULL(f.scan_type, 0) AS scan_type, IFNULL(f.status_error_code, 0) AS status_error_code,
           c.computer_name, c.domain_name, c.str_ip_address, IFNULL(g.GroupName, '') AS group_name,
           IFNULL(p.patch_title, '') AS patch_title, IFNULL(p.severity_id, 4) AS severity_id,
           IFNULL(p.application_name, '') AS application_name, IFNULL(p.category, '') AS category, p.vulnerabilities_targeted
    FROM pm_patch_scan_fact AS f
    JOIN client_master AS c ON c.client_id = f.client_id
    JOIN pm_patch_master AS p ON p.patch_id = f.patch_id
    LEFT JOIN groups AS g ON g.GroupId = c.GroupId
    WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
    AND (par_group_id = 0 OR c.GroupId = par_group_id)
    AND (par_client_name = '' OR c.computer_name = par_client_name)
    AND (par_severity_id = -1 OR IFNULL(p.severity_id, 4) = par_severity_id);
END //

CREATE PROCEDURE pm_rpt_get_allrecords_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_severity_id INT, IN par_patch_status INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, par_client_name, par_severity_id);
    SELECT incident_date, status = 8 AS is_installed, computer_name, domain_name, scan_type AS scan_type_id, patch_id,
           patch_title, severity_id, application_name, category, vulnerabilities_targeted
    FROM tmp_pm_rpt_rows
    WHERE pm_rpt_has_status(status, par_patch_status)
    ORDER BY incident_date DESC, client_id, patch_id
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE pm_rpt_get_allrecords_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_severity_id INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, par_client_name, par_severity_id);
    SELECT IFNULL(SUM(pm_rpt_has_status(status, 0)), 0) AS missing_count, IFNULL(SUM(pm_rpt_has_status(status, 1)), 0) AS install_count
    FROM tmp_pm_rpt_rows;
END //

CREATE PROCEDURE pm_rpt_get_clientwise_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_severity_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, par_client_name, par_severity_id);
    SELECT client_id, computer_name, domain_name, SUM(pm_rpt_has_status(status, 0)) AS missing_count_sum,
           SUM(pm_rpt_has_status(status, 1)) AS install_count_sum, SUM(pm_rpt_has_status(status, 2)) AS downloaded_patch_count,
           SUM(pm_rpt_has_status(status, 3)) AS install_failed_count
    FROM tmp_pm_rpt_rows
    GROUP BY client_id
    ORDER BY computer_name, client_id
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE pm_rpt_get_clientwise_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_severity_id INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, par_client_name, par_severity_id);
    SELECT COUNT(DISTINCT client_id) AS record_count FROM tmp_pm_rpt_rows;
END //

CREATE PROCEDURE pm_rpt_get_patchwise_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_severity_id INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, par_client_name, par_severity_id);
    SELECT patch_id, patch_title, severity_id, vulnerabilities_targeted, SUM(pm_rpt_has_status(status, 0)) AS missing_count_sum,
           SUM(pm_rpt_has_status(status, 1)) AS install_count_sum
    FROM tmp_pm_rpt_rows
    GROUP BY patch_id
    ORDER BY patch_title, patch_id
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE pm_rpt_get_patchwise_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_severity_id INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, par_client_name, par_severity_id);
    SELECT COUNT(DISTINCT patch_id) AS record_count FROM tmp_pm_rpt_rows;
END //

-- The patches of one endpoint with the given patch status.
CREATE PROCEDURE pm_rpt_get_patchlist_popup_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_id INT, IN par_severity_id INT, IN par_patch_status INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, '', par_severity_id);
    SELECT patch_id, patch_title, severity_id, application_name, category, incident_date, scan_type, status_error_code
    FROM tmp_pm_rpt_rows
    WHERE client_id = par_client_id AND pm_rpt_has_status(status, par_patch_status)
    ORDER BY incident_date DESC, patch_id
    LIMIT par_start_index, par_max_records;
END //

-- The endpoints of one patch with the given patch status.
CREATE PROCEDURE pm_rpt_get_clientlist_popup_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_patch_id INT, IN par_patch_status INT, IN par_start_index INT, IN par_max_records INT)
BEGIN
    CALL pm_rpt_fill_rows(par_start_date, par_end_date, par_group_id, par_client_name, -1);
    SELECT client_id, computer_name, domain_name, str_ip_address, group_name, incident_date, scan_type
    FROM tmp_pm_rpt_rows
    WHERE patch_id = par_patch_id AND pm_rpt_has_status(status, par_patch_status)
    ORDER BY computer_name, client_id
    LIMIT par_start_index, par_max_records;
END //

DELIMITER ;
