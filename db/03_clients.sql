-- The patch install module (ClientsController): which patches the scans found missing on which
-- endpoint, the install settings, and the procedures of the patch install grid and its endpoint list.

-- Policy synchronisation state of each group, shown in the group tree of the patch install page.
ALTER TABLE groups ADD sync_status INT NOT NULL DEFAULT 0;

CREATE TABLE pm_application_master (
    application_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    application_name VARCHAR(255) NOT NULL
);

-- One row per patch a scan found missing on an endpoint. installation_status 0 = none, 1 = notification
-- sending, 2 = download notification sent, 3 = download failed, 4 = downloaded, 5 = install notification sent,
-- 6 = queued, 7 = install failed, 8 = installed; scan_type 1 = on demand, 2 = scheduled.
CREATE TABLE pm_patch_scan_fact (
    client_id INT NOT NULL,
    patch_id INT NOT NULL,
    application_id INT NULL,
    kb_article_no VARCHAR(64) NULL,
    bulletin_id VARCHAR(64) NULL,
    pmserver_id VARCHAR(64) NULL,
    scan_type INT NULL,
    installation_status INT NULL DEFAULT 0,
    status_error_code INT NULL,
    is_patch_selected4installation TINYINT(1) NOT NULL DEFAULT 0,
    is_client_selected4installation TINYINT(1) NOT NULL DEFAULT 1,
    PRIMARY KEY (client_id, patch_id)
);

-- Single-row settings tables, written with column-less INSERT ... VALUE(...).
CREATE TABLE pm_exclusion_settings (
    exclude_below_endpoints TINYINT(1) NULL,
    exclude_endpoints_server_os TINYINT(1) NULL
);

CREATE TABLE pm_patch_od_install_settings (
    auto_restart INT NULL
);

DELIMITER //

CREATE PROCEDURE pr_get_group_list_byparentid(IN par_parent_group_id INT)
BEGIN
    SELECT g.GroupId AS group_id, g.GroupName AS group_name,
           (SELECT COUNT(*) FROM groups AS s WHERE s.ParentGrpId = g.GroupId) AS sub_groups,
           g.ParentGrpId AS parent_group_id, g.policyid AS policy_id, CAST(p.policyname AS CHAR) AS policy_Name, g.sync_status
    FROM groups AS g
    LEFT JOIN policy AS p ON p.policyid = g.policyid
    WHERE g.ParentGrpId = par_parent_group_id
    ORDER BY g.GroupName;
END //

-- Fills tmp_install_rows with the (patch, endpoint) pairs of the patch install grid: patches not
-- installed on live endpoints, filtered as the grid asks (-1 = any severity, restart or EULA status,
-- 0 = any category or group, '' = any endpoint, application or KB/bulletin id). A patch that needs no
-- licence acceptance counts as accepted.
CREATE PROCEDURE pm_fill_install_rows(IN par_severity_id INT, IN par_restart_required INT, IN par_category_id INT,
    IN par_eula_accepted INT, IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_application_name VARCHAR(255),
    IN par_search_str VARCHAR(255), IN par_show_subgroup_patches TINYINT)
BEGIN
    DROP TEMPORARY TABLE IF EXISTS tmp_install_rows;
    CREATE TEMPORARY TABLE tmp_install_rows AS
    WITH RECURSIVE sel_groups AS (
        SELECT par_group_id AS GroupId
        UNION SELECT g.GroupId FROM groups AS g JOIN sel_groups AS s ON g.ParentGrpId = s.GroupId WHERE par_show_subgroup_patches = 1
    )
    SELECT f.patch_id, f.client_id, f.pmserver_id
    FROM pm_patch_scan_fact AS f
    JOIN client_master AS c ON c.client_id = f.client_id
    JOIN pm_patch_master AS p ON p.patch_id = f.patch_id
    WHERE (c.client_status & 8) <> 8
    AND IFNULL(f.installation_status, 0) <> 8
    AND (par_severity_id = -1 OR p.severity_id = par_severity_id)
    AND (par_restart_required = -1 OR p.restart_required = par_restart_required)
    AND (par_category_id = 0 OR p.category = (SELECT category_name FROM pm_patch_categories_master WHERE category_id = par_category_id))
    AND (par_eula_accepted = -1 OR IF(IFNULL(p.eula_accept_required, 0) = 1, IFNULL(p.eula_accepted, 0), 1) = par_eula_accepted)
    AND (par_group_id = 0 OR c.GroupId IN (SELECT GroupId FROM sel_groups))
    AND (par_client_name = '' OR c.computer_name = par_client_name)
    AND (par_application_name = '' OR p.application_name = par_application_name)
    AND (par_search_str = '' OR p.kb_article_no LIKE CONCAT('%', par_search_str, '%') OR p.bulletin_id LIKE CONCAT('%', par_search_str, '%'));
END //

CREATE PROCEDURE pm_get_patchlist_count_for_install_pr(IN par_severity_id INT, IN par_restart_required INT, IN par_category_id INT,
    IN par_eula_accepted INT, IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_application_name VARCHAR(255),
    IN par_search_str VARCHAR(255), IN par_show_subgroup_patches TINYINT)
BEGIN
    CALL pm_fill_install_rows(par_severity_id, par_restart_required, par_category_id, par_eula_accepted, par_group_id,
        par_client_name, par_application_name, par_search_str, par_show_subgroup_patches);
    SELECT COUNT(DISTINCT patch_id) AS record_count FROM tmp_install_rows;
END //

-- The number of live endpoints missing a patch of the filter: -1 = any severity, restart or licence acceptance
-- requirement, 0 = any group, '' = any endpoint.
CREATE PROCEDURE pm_get_clients_count_for_install_pr(IN par_severity_id INT, IN par_restart_required INT,
    IN par_lic_accept_required INT, IN par_group_id INT, IN par_client_name VARCHAR(255))
BEGIN
    SELECT COUNT(DISTINCT f.client_id) AS record_count
    FROM pm_patch_scan_fact AS f
    JOIN client_master AS c ON c.client_id = f.client_id
    JOIN pm_patch_master AS p ON p.patch_id = f.patch_id
    WHERE (c.client_status & 8) <> 8
    AND IFNULL(f.installation_status, 0) <> 8
    AND (par_severity_id = -1 OR p.severity_id = par_severity_id)
    AND (par_restart_required = -1 OR p.restart_required = par_restart_required)
    AND (par_lic_accept_required = -1 OR IFNULL(p.eula_accept_required, 0) = par_lic_accept_required)
    AND (par_group_id = 0 OR c.GroupId = par_group_id)
    AND (par_client_name = '' OR c.computer_name = par_client_name);
END //

-- One page of the grid: each patch with the number of its endpoints and whether it is downloaded on
-- every patch management server of those endpoints. par_order_by names a result column, par_order is
-- ASC or DESC.
CREATE PROCEDURE pm_get_patchlist_for_install_pr(IN par_severity_id INT, IN par_restart_required INT, IN par_category_id INT,
    IN par_eula_accepted INT, IN par_group_id INT, IN par_client_name VARCHAR(255), IN par_application_name VARCHAR(255),
    IN par_search_str VARCHAR(255), IN par_order_by VARCHAR(64), IN par_order VARCHAR(4), IN par_show_subgroup_patches TINYINT,
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    CALL pm_fill_install_rows(par_severity_id, par_restart_required, par_category_id, par_eula_accepted, par_group_id,
        par_client_name, par_application_name, par_search_str, par_show_subgroup_patches);
    SELECT * FROM (
        SELECT p.patch_id, p.patch_title, p.category, p.severity_id, p.application_name, p.eula_accept_required, p.eula_accepted,
               p.restart_required, p.max_download_size, COUNT(DISTINCT t.client_id) AS client_count,
               MIN(IFNULL(d.download_status, 0) = 1) AS download_status
        FROM tmp_install_rows AS t
        JOIN pm_patch_master AS p ON p.patch_id = t.patch_id
        LEFT JOIN pm_patch_download_status_dim AS d ON d.patch_id = t.patch_id AND d.pmserver_id = t.pmserver_id
        GROUP BY p.patch_id
    ) AS r
    ORDER BY
        IF(par_order = 'DESC', NULL, CASE par_order_by WHEN 'patch_title' THEN patch_title WHEN 'category' THEN category WHEN 'application_name' THEN application_name END) ASC,
        IF(par_order = 'DESC', CASE par_order_by WHEN 'patch_title' THEN patch_title WHEN 'category' THEN category WHEN 'application_name' THEN application_name END, NULL) DESC,
        IF(par_order = 'DESC', NULL, CASE par_order_by WHEN 'severity_id' THEN severity_id WHEN 'max_download_size' THEN max_download_size WHEN 'client_count' THEN client_count END) ASC,
        IF(par_order = 'DESC', CASE par_order_by WHEN 'severity_id' THEN severity_id WHEN 'max_download_size' THEN max_download_size WHEN 'client_count' THEN client_count END, NULL) DESC,
        patch_id
    LIMIT par_start_index, par_max_records;
END //

-- The live endpoints a patch is missing on, in the group (and sub-groups) of the grid. par_client_name
-- and par_search_str come LIKE-escaped: the first names one endpoint, the second is part of a name or
-- an IP address.
CREATE PROCEDURE pm_get_clients_for_patch_install_pr(IN par_patch_id INT, IN par_group_id INT, IN par_search_str VARCHAR(255),
    IN par_restart_required INT, IN par_show_subgroup_patches TINYINT, IN par_client_name VARCHAR(255),
    IN par_start_index INT, IN par_max_records INT)
BEGIN
    WITH RECURSIVE sel_groups AS (
        SELECT par_group_id AS GroupId
        UNION SELECT g.GroupId FROM groups AS g JOIN sel_groups AS s ON g.ParentGrpId = s.GroupId WHERE par_show_subgroup_patches = 1
    )
    SELECT g.GroupName AS group_name, c.client_id, c.computer_name, c.str_ip_address, c.domain_name, s.pm_server_name,
           IFNULL(d.download_status, 0) = 1 AS download_status, f.installation_status,
           (c.client_status & 1024) = 1024 AS exclude_from_patch_install, f.is_client_selected4installation,
           p.restart_required, f.status_error_code
    FROM pm_patch_scan_fact AS f
    JOIN client_master AS c ON c.client_id = f.client_id
    JOIN pm_patch_master AS p ON p.patch_id = f.patch_id
    LEFT JOIN groups AS g ON g.GroupId = c.GroupId
    LEFT JOIN pm_server_info AS s ON s.pm_server_guid = f.pmserver_id
    LEFT JOIN pm_patch_download_status_dim AS d ON d.patch_id = f.patch_id AND d.pmserver_id = f.pmserver_id
    WHERE f.patch_id = par_patch_id
    AND (c.client_status & 8) <> 8
    AND IFNULL(f.installation_status, 0) <> 8
    AND (par_restart_required = -1 OR p.restart_required = par_restart_required)
    AND (par_group_id = 0 OR c.GroupId IN (SELECT GroupId FROM sel_groups))
    AND (par_client_name = '' OR c.computer_name LIKE par_client_name)
    AND (par_search_str = '' OR c.computer_name LIKE CONCAT('%', par_search_str, '%') OR c.str_ip_address LIKE CONCAT('%', par_search_str, '%'))
    ORDER BY c.computer_name
    LIMIT par_start_index, par_max_records;
END //

DELIMITER ;
