-- The dashboard (HomeDbHelper): its summary tables, the network health drill-down procedures and
-- GetCurrentDate(). Every incident_date here is epoch seconds (UTC); m_id is client_master.guid.

-- Network health chart: one row per day and chart type; machcnt = machines hit that day.
CREATE TABLE dash_summary (
    incident_date BIGINT NOT NULL,
    sod BIGINT NULL,
    name VARCHAR(255) NOT NULL,
    namecnt INT NULL,
    machcnt INT NOT NULL,
    charttype INT NOT NULL,
    orgtype INT NOT NULL
);

-- Top attacks of each chart type; lastxdays 1 = 1 day, 2 = 7 days, 3 = 15 days, 4 = 30 days.
CREATE TABLE dash_top_attacks (
    name VARCHAR(255) NOT NULL,
    machcnt INT NOT NULL,
    charttype INT NOT NULL,
    orgtype INT NOT NULL,
    lastxdays INT NOT NULL
);

-- The incidents behind the network health chart, one row per incident on a client.
CREATE TABLE dash_incidents (
    incident_date BIGINT NOT NULL,
    m_id VARCHAR(64) NOT NULL,
    charttype INT NOT NULL,
    attack_name VARCHAR(255) NOT NULL,
    attack_type INT NOT NULL DEFAULT 0,
    infected_file VARCHAR(1024) NOT NULL DEFAULT '',
    module VARCHAR(255) NOT NULL DEFAULT '',
    action_taken VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE web_security_optm (
    incident_date BIGINT NOT NULL,
    blocked_url VARCHAR(1024) NOT NULL,
    category VARCHAR(255) NOT NULL,
    category_id INT NOT NULL,
    count INT NOT NULL
);

-- content_type_id 1 = files copied, 2 = confidential data, 3 = user-defined dictionary.
CREATE TABLE dlp_optm_chart (
    incident_date BIGINT NOT NULL,
    content_type_id INT NOT NULL,
    count INT NOT NULL
);

CREATE TABLE dlp_optm_summary (
    incident_date BIGINT NOT NULL,
    user VARCHAR(255) NOT NULL,
    m_id VARCHAR(64) NOT NULL,
    count INT NOT NULL
);

-- severity 3 = high, 2 = medium, 1 = low.
CREATE TABLE vulnscan_optm_summary (
    incident_date BIGINT NOT NULL,
    m_id VARCHAR(64) NOT NULL,
    cve_id VARCHAR(64) NOT NULL,
    severity INT NOT NULL,
    count INT NOT NULL
);

CREATE TABLE devctrl_optm_chart (
    incident_date BIGINT NOT NULL,
    device_type INT NOT NULL,
    count INT NOT NULL
);

CREATE TABLE devctrl_optm_summary (
    incident_date BIGINT NOT NULL,
    user VARCHAR(255) NOT NULL,
    m_id VARCHAR(64) NOT NULL,
    count INT NOT NULL
);

-- application_category is UTF-8 text kept as bytes (the code reads it as byte[]).
CREATE TABLE appctrl_optm_chart (
    incident_date BIGINT NOT NULL,
    application_category VARBINARY(255) NOT NULL,
    app_category_id INT NOT NULL,
    count INT NOT NULL
);

CREATE TABLE appctrl_optm_summary (
    incident_date BIGINT NOT NULL,
    user_name VARCHAR(255) NOT NULL,
    m_id VARCHAR(64) NOT NULL,
    count INT NOT NULL
);

DELIMITER //

-- Today, in the session's time zone (the dashboard sets it to UTC first).
CREATE FUNCTION GetCurrentDate() RETURNS DATE NOT DETERMINISTIC
BEGIN
    RETURN CURDATE();
END //

-- The procedures work in UTC whatever the session's time zone: epoch seconds from 1970-01-01.

-- Incidents of one chart type on the day par_start_date.
CREATE PROCEDURE dash_network_health_get_chart_detail_count_pr(IN par_start_date DATE, IN par_netchart_chart_type INT)
BEGIN
    SELECT COUNT(*) AS total_count
    FROM dash_incidents AS d, client_master AS c
    WHERE d.m_id = c.guid AND d.charttype = par_netchart_chart_type
    AND d.incident_date >= TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date)
    AND d.incident_date < TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date + INTERVAL 1 DAY);
END //

CREATE PROCEDURE dash_network_health_get_chart_detail_table_pr(IN par_start_date DATE, IN par_netchart_chart_type INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT TIMESTAMP '1970-01-01 00:00:00' + INTERVAL d.incident_date SECOND AS incident_date, d.infected_file, d.module, d.attack_name,
        d.action_taken, d.attack_type, c.computer_name
    FROM dash_incidents AS d, client_master AS c
    WHERE d.m_id = c.guid AND d.charttype = par_netchart_chart_type
    AND d.incident_date >= TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date)
    AND d.incident_date < TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date + INTERVAL 1 DAY)
    ORDER BY d.incident_date DESC
    LIMIT par_start_index, par_max_records;
END //

-- Incidents of one chart type from the day par_start_date on.
CREATE PROCEDURE dash_network_health_get_summary_detail_count_pr(IN par_start_date DATE, IN par_netchart_chart_type INT)
BEGIN
    SELECT COUNT(*) AS total_count
    FROM dash_incidents AS d, client_master AS c
    WHERE d.m_id = c.guid AND d.charttype = par_netchart_chart_type
    AND d.incident_date >= TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date);
END //

CREATE PROCEDURE dash_network_health_get_summary_detail_table_pr(IN par_start_date DATE, IN par_netchart_chart_type INT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    SELECT TIMESTAMP '1970-01-01 00:00:00' + INTERVAL d.incident_date SECOND AS incident_date, d.infected_file, d.attack_name, d.action_taken,
        d.charttype, d.module, c.computer_name, c.domain_name
    FROM dash_incidents AS d, client_master AS c
    WHERE d.m_id = c.guid AND d.charttype = par_netchart_chart_type
    AND d.incident_date >= TIMESTAMPDIFF(SECOND, '1970-01-01', par_start_date)
    ORDER BY d.incident_date DESC
    LIMIT par_start_index, par_max_records;
END //

DELIMITER ;
