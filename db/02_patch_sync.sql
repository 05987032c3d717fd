-- The patch-catalogue sync (NotifyPatchSyncApi): the product and language filters of the patch
-- management server, and the procedure that stores a patch's metadata in pm_patch_master.

CREATE TABLE pm_products (
    product_guid VARCHAR(64) NOT NULL PRIMARY KEY,
    product_name VARCHAR(255) NULL,
    parent_guid VARCHAR(64) NULL,
    product_type VARCHAR(64) NULL
);

CREATE TABLE pm_languages (
    language_id VARCHAR(64) NOT NULL PRIMARY KEY,
    language VARCHAR(255) NULL
);

DELIMITER //

-- Inserts the patch, or updates it when the patch guid and revision are already stored.
CREATE PROCEDURE pr_insert_patch_metadata_clnt(IN par_patch_guid VARCHAR(64), IN par_patch_revision INT,
    IN par_patch_title VARCHAR(1024), IN par_patch_desc TEXT, IN par_category VARCHAR(255), IN par_severity_id INT,
    IN par_kb_article_no VARCHAR(64), IN par_application VARCHAR(255), IN par_application_family VARCHAR(255),
    IN par_bulletin_id VARCHAR(64), IN par_vendor VARCHAR(255), IN par_superseded TEXT, IN par_superseding TEXT,
    IN par_ref_links TEXT, IN par_eula_accept_required BIT, IN par_eula_url VARCHAR(1024),
    IN par_max_download_size BIGINT, IN par_vulnerabilities_targeted TEXT)
BEGIN
    INSERT INTO pm_patch_master(patch_guid, patch_revision, patch_title, patch_desc, category, severity_id,
        kb_article_no, application_name, application_family, bulletin_id, vendor, superseded, superseding,
        ref_links, eula_accept_required, eula_url, max_download_size, vulnerabilities_targeted)
    VALUES(par_patch_guid, par_patch_revision, par_patch_title, par_patch_desc, par_category, par_severity_id,
        par_kb_article_no, par_application, par_application_family, par_bulletin_id, par_vendor, par_superseded,
        par_superseding, par_ref_links, par_eula_accept_required, par_eula_url, par_max_download_size,
        par_vulnerabilities_targeted)
    ON DUPLICATE KEY UPDATE patch_title = par_patch_title, patch_desc = par_patch_desc, category = par_category,
        severity_id = par_severity_id, kb_article_no = par_kb_article_no, application_name = par_application,
        application_family = par_application_family, bulletin_id = par_bulletin_id, vendor = par_vendor,
        superseded = par_superseded, superseding = par_superseding, ref_links = par_ref_links,
        eula_accept_required = par_eula_accept_required, eula_url = par_eula_url,
        max_download_size = par_max_download_size, vulnerabilities_targeted = par_vulnerabilities_targeted;
END //

DELIMITER ;
