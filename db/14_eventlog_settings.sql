-- Server event log report (event_log of 01_core.sql) and the deleting of stored reports. event_log.log_date is
-- epoch seconds, read and compared in UTC whatever the session's time zone. Category 1 = information,
-- 2 = error, any other value = all; start = end = 1970-01-01 in the count means no date limit (the export check).

DELIMITER //

CREATE PROCEDURE eventlogs_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_category_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT TIMESTAMP '1970-01-01 00:00:00' + INTERVAL e.log_date SECOND AS log_date, e.log_type, e.message
    FROM event_log e
    WHERE e.log_date >= TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date)
        AND e.log_date < TIMESTAMPDIFF(SECOND, '1970-01-01', par_end_date + INTERVAL 1 DAY)
        AND (par_category_id NOT IN (1, 2) OR e.log_type = par_category_id)
    ORDER BY e.log_date DESC, e.log_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE eventlogs_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_category INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM event_log e
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
            OR (e.log_date >= TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date)
                AND e.log_date < TIMESTAMPDIFF(SECOND, '1970-01-01', par_end_date + INTERVAL 1 DAY)))
        AND (par_category NOT IN (1, 2) OR e.log_type = par_category);
END //

CREATE PROCEDURE delete_server_event_log_rpt_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_category INT)
BEGIN
    DELETE FROM event_log
    WHERE log_date >= TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date)
        AND log_date < TIMESTAMPDIFF(SECOND, '1970-01-01', par_end_date + INTERVAL 1 DAY)
        AND (par_category NOT IN (1, 2) OR log_type = par_category);
END //

-- Deletes the reports dated before par_before. Report type 0 = server and client reports, 1 = client reports
-- only (the incidents and scans of every report family), 2 = server reports only (the event log). Lookup and
-- catalogue tables (users, vulnerabilities, vendors) stay, and so do the patch scan records, which the patch
-- install module works on.
CREATE PROCEDURE delete_rpt_before_pr(IN par_before DATETIME, IN par_report_type INT)
BEGIN
    IF par_report_type <> 1 THEN
        DELETE FROM event_log WHERE log_date < TIMESTAMPDIFF(SECOND, '1970-01-01', par_before);
    END IF;
    IF par_report_type <> 2 THEN
        DELETE FROM virus_incidents WHERE incident_date < par_before;
        DELETE FROM web_security_incidents WHERE incident_date < par_before;
        DELETE FROM antimalware_incidents WHERE incident_date < par_before;
        DELETE FROM fam_incident WHERE incident_date < par_before;
        DELETE FROM device_incident WHERE incident_date < par_before;
        DELETE FROM ips_incident WHERE incident_date < par_before;
        DELETE FROM portscan_incident WHERE incident_date < par_before;
        DELETE FROM ddos_incident WHERE incident_date < par_before;
        DELETE FROM firewall_rpt WHERE incident_date < par_before;
        DELETE FROM wifi_rpt WHERE incident_date < par_before;
        DELETE FROM tuneup_rpt WHERE incident_date < par_before;
        DELETE FROM assets_rpt WHERE incident_date < par_before;
        DELETE FROM appcon_oa_rpt WHERE incident_date < par_before;
        DELETE FROM appcon_od_applications_rpt
        WHERE scan_info_id IN (SELECT scan_info_id FROM appcon_od_rpt WHERE incident_date < par_before);
        DELETE FROM appcon_od_rpt WHERE incident_date < par_before;
        DELETE FROM vuln_incident WHERE incident_date < par_before;
        DELETE FROM dlp_oa_incident WHERE incident_date < par_before;
        DELETE FROM dlp_od_incident
        WHERE scan_info_id IN (SELECT scan_info_id FROM dlp_od_scan WHERE scan_start_date < par_before);
        DELETE FROM dlp_od_scan WHERE scan_start_date < par_before;
    END IF;
END //

CREATE PROCEDURE delete_all_rpt_pr(IN par_report_type INT)
BEGIN
    CALL delete_rpt_before_pr('9999-12-31 23:59:59', par_report_type);
END //

-- Reports older than the days back: dated before the start of that day.
CREATE PROCEDURE delete_rpt_by_days_pr(IN par_X_days_back INT, IN par_report_type INT)
BEGIN
    CALL delete_rpt_before_pr(CURDATE() - INTERVAL par_X_days_back DAY, par_report_type);
END //

DELIMITER ;
