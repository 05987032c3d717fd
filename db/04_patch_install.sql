-- Installing patches (ClientsController.StartDownload, NotifyPatchDownloadApiController): which patches the
-- patch management servers still have to download, and the download state they report.

DELIMITER //

-- The patches marked for an on-demand install (installation_status 1) on live endpoints that are not
-- downloaded yet on the endpoint's patch management server, with that server's host and status.
CREATE PROCEDURE pm_get_not_downloaded_patches_ondemand_pr()
BEGIN
    SELECT DISTINCT f.pmserver_id, s.pm_server, s.status AS pms_status, p.patch_guid, p.patch_revision
    FROM pm_patch_scan_fact AS f
    JOIN client_master AS c ON c.client_id = f.client_id
    JOIN pm_patch_master AS p ON p.patch_id = f.patch_id
    JOIN pm_server_info AS s ON s.pm_server_guid = f.pmserver_id
    LEFT JOIN pm_patch_download_status_dim AS d ON d.patch_id = f.patch_id AND d.pmserver_id = f.pmserver_id
    WHERE f.scan_type = 1
    AND f.installation_status = 1
    AND f.is_patch_selected4installation = TRUE
    AND f.is_client_selected4installation = TRUE
    AND (c.client_status & 1024) <> 1024
    AND (c.client_status & 8) <> 8
    AND IFNULL(d.download_status, 0) <> 1
    ORDER BY f.pmserver_id, p.patch_id;
END //

-- Records the download state of a patch on a server. par_download_status uses the installation_status
-- codes: 0 request refused, 2 download requested, 3 download failed (par_error_code says why), 4 downloaded.
-- pm_patch_download_status_dim keeps 1 for downloaded and 0 otherwise; the endpoints waiting on the patch
-- from that server (selected, not further than 3) move to status 2, 3 or 4.
CREATE PROCEDURE pm_update_patch_download_status_pr(IN par_pmserver_id VARCHAR(64), IN par_patch_guid VARCHAR(64),
    IN par_patch_revision INT, IN par_download_status INT, IN par_error_code INT)
BEGIN
    INSERT INTO pm_patch_download_status_dim(patch_id, pmserver_id, download_status, error_code)
    SELECT patch_id, par_pmserver_id, par_download_status = 4, par_error_code
    FROM pm_patch_master WHERE patch_guid = par_patch_guid AND patch_revision = par_patch_revision
    ON DUPLICATE KEY UPDATE download_status = VALUES(download_status), error_code = VALUES(error_code);

    UPDATE pm_patch_scan_fact AS f
    JOIN pm_patch_master AS p ON p.patch_id = f.patch_id
    SET f.installation_status = par_download_status, f.status_error_code = NULLIF(par_error_code, 0)
    WHERE p.patch_guid = par_patch_guid AND p.patch_revision = par_patch_revision
    AND f.pmserver_id = par_pmserver_id
    AND par_download_status <> 0
    AND f.is_patch_selected4installation = TRUE
    AND f.is_client_selected4installation = TRUE
    AND IFNULL(f.installation_status, 0) IN (0, 1, 2, 3);
END //

DELIMITER ;
