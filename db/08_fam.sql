-- File activity monitoring (FAM): the file events the endpoints report, and the procedures of the FAM report.
-- Filters: dates (whole days), group, computer name and user name ('' = all), event and location (0 = all).

-- The users the endpoints report file activity for.
CREATE TABLE fam_user_master (
    user_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    username VARCHAR(255) NOT NULL UNIQUE
);

-- One file event; event_id 1 = copy, 2 = delete, 3 = rename; location_id 1 = local, 2 = removable,
-- 3 = network drive.
CREATE TABLE fam_incident (
    incident_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    client_id INT NOT NULL,
    user_id INT NOT NULL,
    incident_date DATETIME NOT NULL,
    event_id INT NOT NULL,
    location_id INT NOT NULL,
    file_name VARCHAR(1024) NOT NULL,
    file_extension VARCHAR(64) NOT NULL DEFAULT '',
    event_details VARCHAR(1024) NOT NULL DEFAULT '',
    KEY (incident_date)
);

DELIMITER //

CREATE PROCEDURE fam_rpt_get_table_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_event_id INT, IN par_location_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT f.incident_date, f.location_id, f.event_id, f.event_details, f.file_name, u.username,
        c.client_id, c.computer_name, c.domain_name
    FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
    WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
        AND (par_group_id = 0 OR c.GroupId = par_group_id)
        AND (par_client_name = '' OR c.computer_name = par_client_name)
        AND (par_username = '' OR u.username = par_username)
        AND (par_event_id = 0 OR f.event_id = par_event_id)
        AND (par_location_id = 0 OR f.location_id = par_location_id)
    ORDER BY f.incident_date DESC, f.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

-- Start and end date both 1970-01-01 (the check before exporting all reports) set no date limit.
CREATE PROCEDURE fam_rpt_get_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_event_id INT, IN par_location_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
    WHERE ((par_start_date = '1970-01-01' AND par_end_date = '1970-01-01')
            OR (f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY))
        AND (par_group_id = 0 OR c.GroupId = par_group_id)
        AND (par_client_name = '' OR c.computer_name = par_client_name)
        AND (par_username = '' OR u.username = par_username)
        AND (par_event_id = 0 OR f.event_id = par_event_id)
        AND (par_location_id = 0 OR f.location_id = par_location_id);
END //

-- The chart: per event id, the count of that event on local, removable and network drives (the four integer columns
-- Util.CustomJSon.getFamChartJSon reads).
CREATE PROCEDURE fam_rpt_get_chart_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_event_id INT, IN par_location_id INT)
BEGIN
    SELECT f.event_id, SUM(f.location_id = 1) AS files_count1, SUM(f.location_id = 2) AS files_count2,
        SUM(f.location_id = 3) AS files_count3
    FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
    WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
        AND (par_group_id = 0 OR c.GroupId = par_group_id)
        AND (par_client_name = '' OR c.computer_name = par_client_name)
        AND (par_username = '' OR u.username = par_username)
        AND (par_event_id = 0 OR f.event_id = par_event_id)
        AND (par_location_id = 0 OR f.location_id = par_location_id)
    GROUP BY f.event_id
    ORDER BY f.event_id;
END //

-- One row per user and endpoint active in the period. With a given event and location: username, computer name,
-- user id, client id and that count; with event 0: the counts of copy, delete and rename (in the given location,
-- or all); else with location 0: the counts in local, removable and network drives of the given event.
CREATE PROCEDURE fam_rpt_get_chart_summ_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_event_id INT, IN par_location_id INT)
BEGIN
    IF par_event_id <> 0 AND par_location_id <> 0 THEN
        SELECT u.username, c.computer_name, u.user_id, c.client_id,
            SUM(f.event_id = par_event_id AND f.location_id = par_location_id) AS files_count
        FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
        WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
            AND (par_group_id = 0 OR c.GroupId = par_group_id)
            AND (par_client_name = '' OR c.computer_name = par_client_name)
            AND (par_username = '' OR u.username = par_username)
        GROUP BY u.user_id, c.client_id
        ORDER BY files_count DESC, u.username, c.computer_name;
    ELSE
        SELECT u.username, c.computer_name, u.user_id, c.client_id,
            SUM(IF(par_event_id = 0, f.event_id = 1 AND par_location_id IN (0, f.location_id), f.event_id = par_event_id AND f.location_id = 1)) AS files_count1,
            SUM(IF(par_event_id = 0, f.event_id = 2 AND par_location_id IN (0, f.location_id), f.event_id = par_event_id AND f.location_id = 2)) AS files_count2,
            SUM(IF(par_event_id = 0, f.event_id = 3 AND par_location_id IN (0, f.location_id), f.event_id = par_event_id AND f.location_id = 3)) AS files_count3
        FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
        WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
            AND (par_group_id = 0 OR c.GroupId = par_group_id)
            AND (par_client_name = '' OR c.computer_name = par_client_name)
            AND (par_username = '' OR u.username = par_username)
        GROUP BY u.user_id, c.client_id
        ORDER BY u.username, c.computer_name;
    END IF;
END //

-- Per file extension: the events in local, removable and network drives.
CREATE PROCEDURE fam_rpt_get_chart_details_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_event_id INT, IN par_location_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT f.file_extension, SUM(f.location_id = 1) AS files_count1, SUM(f.location_id = 2) AS files_count2,
        SUM(f.location_id = 3) AS files_count3
    FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
    WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
        AND (par_group_id = 0 OR c.GroupId = par_group_id)
        AND (par_client_name = '' OR c.computer_name = par_client_name)
        AND (par_username = '' OR u.username = par_username)
        AND (par_event_id = 0 OR f.event_id = par_event_id)
        AND (par_location_id = 0 OR f.location_id = par_location_id)
    GROUP BY f.file_extension
    ORDER BY COUNT(*) DESC, f.file_extension
    LIMIT par_start_index, par_max_records;
END //

-- The number of file extensions that fam_rpt_get_chart_details_pr lists, over the same filter.
CREATE PROCEDURE fam_rpt_get_chart_details_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_name VARCHAR(255), IN par_username VARCHAR(255), IN par_event_id INT, IN par_location_id INT)
BEGIN
    SELECT COUNT(DISTINCT f.file_extension) AS total_records
    FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
    WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
        AND (par_group_id = 0 OR c.GroupId = par_group_id)
        AND (par_client_name = '' OR c.computer_name = par_client_name)
        AND (par_username = '' OR u.username = par_username)
        AND (par_event_id = 0 OR f.event_id = par_event_id)
        AND (par_location_id = 0 OR f.location_id = par_location_id);
END //

-- The events of one user on one endpoint.
CREATE PROCEDURE fam_rpt_get_summ_details_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_id INT, IN par_event_id INT, IN par_location_id INT, IN par_user_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT f.incident_date, f.location_id, f.event_id, f.event_details, f.file_name, u.username,
        c.client_id, c.computer_name, c.domain_name
    FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id JOIN fam_user_master u ON u.user_id = f.user_id
    WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
        AND (par_group_id = 0 OR c.GroupId = par_group_id)
        AND f.client_id = par_client_id AND f.user_id = par_user_id
        AND (par_event_id = 0 OR f.event_id = par_event_id)
        AND (par_location_id = 0 OR f.location_id = par_location_id)
    ORDER BY f.incident_date DESC, f.incident_id DESC
    LIMIT par_start_index, par_max_records;
END //

CREATE PROCEDURE fam_rpt_get_summ_details_count_pr(IN par_start_date DATE, IN par_end_date DATE, IN par_group_id INT,
    IN par_client_id INT, IN par_event_id INT, IN par_location_id INT, IN par_user_id INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT COUNT(*) AS record_count
    FROM fam_incident f JOIN client_master c ON c.client_id = f.client_id
    WHERE f.incident_date >= par_start_date AND f.incident_date < par_end_date + INTERVAL 1 DAY
        AND (par_group_id = 0 OR c.GroupId = par_group_id)
        AND f.client_id = par_client_id AND f.user_id = par_user_id
        AND (par_event_id = 0 OR f.event_id = par_event_id)
        AND (par_location_id = 0 OR f.location_id = par_location_id);
END //

DELIMITER ;
