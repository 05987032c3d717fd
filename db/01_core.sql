-- Core tables shared by every part of the console, and the Web API procedures of the PMS and agent
-- callbacks. Loaded first, into the database the connection string EpsDbConnection names.

CREATE TABLE policy (
    policyid INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    policyname VARBINARY(255) NOT NULL
);

CREATE TABLE groups (
    GroupId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    GroupName VARCHAR(255) NOT NULL,
    ParentGrpId INT NOT NULL DEFAULT 0,
    policyid INT NOT NULL DEFAULT 0
);

CREATE TABLE client_master (
    client_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    guid VARCHAR(64) NOT NULL UNIQUE,
    computer_name VARCHAR(255) NOT NULL,
    domain_name VARCHAR(255) NOT NULL DEFAULT '',
    ip_address VARCHAR(64) NOT NULL DEFAULT '',
    str_ip_address VARCHAR(64) NOT NULL DEFAULT '',
    username VARCHAR(255) NOT NULL DEFAULT '',
    client_status INT NOT NULL DEFAULT 0,
    GroupId INT NOT NULL DEFAULT 0
);

-- Operating system of each client; OsPlatform 0 = Windows, 1 = Mac, 2 = Linux.
CREATE TABLE clientos (
    guid VARCHAR(64) NOT NULL PRIMARY KEY,
    OsPlatform INT NOT NULL DEFAULT 0,
    OsID INT NOT NULL DEFAULT 0,
    OsVersion VARCHAR(255) NOT NULL DEFAULT '',
    IS_SERVER_OS INT NOT NULL DEFAULT 0
);

-- Hardware inventory of each client (the code spells it SysInfo and sysinfo).
CREATE TABLE SysInfo (
    ClientGuid VARCHAR(64) NOT NULL PRIMARY KEY,
    ComputerName VARCHAR(255) NULL,
    PlatformID INT NOT NULL DEFAULT 0,
    OSID INT NOT NULL DEFAULT 0,
    OSName VARCHAR(255) NULL,
    SystemManufacturer VARCHAR(255) NULL,
    ProcessorName VARCHAR(255) NULL,
    PhysicalRam DECIMAL(10,2) NOT NULL DEFAULT 0,
    SystemLastShutDownTime DATETIME NULL
);

-- Software installed on each client (the code spells it Installed_Programs and installed_programs).
CREATE TABLE Installed_Programs (
    ClientGuid VARCHAR(64) NOT NULL,
    Name VARCHAR(255) NOT NULL,
    Version VARCHAR(64) NOT NULL DEFAULT '',
    Publisher VARCHAR(255) NOT NULL DEFAULT ''
);

-- The policy each client reports it has applied, and that policy's status.
CREATE TABLE client_policy_status (
    client_guid VARCHAR(64) NOT NULL PRIMARY KEY,
    policy_guid VARCHAR(64) NOT NULL,
    policy_status INT NOT NULL,
    updated_on DATETIME NOT NULL
);

-- Patch management servers; status 3 = uninstalled, 4 = retired; last_sync_status 1 = running, 2 = done.
CREATE TABLE pm_server_info (
    pm_server_guid VARCHAR(64) NOT NULL PRIMARY KEY,
    pm_server VARCHAR(255) NOT NULL DEFAULT '',
    pm_server_name VARCHAR(255) NOT NULL DEFAULT '',
    port INT NOT NULL DEFAULT 0,
    ssl_enable INT NOT NULL DEFAULT 0,
    parent_server_type INT NOT NULL DEFAULT 0,
    parent_server VARCHAR(255) NOT NULL DEFAULT '',
    download_patch INT NOT NULL DEFAULT 0,
    patch_severity INT NOT NULL DEFAULT 0,
    filter_anchor VARCHAR(255) NULL,
    sync_anchor VARCHAR(255) NULL,
    last_sync_status INT NOT NULL DEFAULT 0,
    status INT NOT NULL DEFAULT 0,
    proxy_status INT NOT NULL DEFAULT 0,
    proxy_server VARCHAR(255) NOT NULL DEFAULT '',
    proxy_port INT NOT NULL DEFAULT 0,
    proxy_authentication INT NOT NULL DEFAULT 0,
    proxy_username VARCHAR(255) NOT NULL DEFAULT '',
    proxy_password VARCHAR(255) NOT NULL DEFAULT ''
);

-- Server event log; log_date is epoch seconds, log_type 1 = information, 2 = error.
CREATE TABLE event_log (
    log_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    log_date BIGINT NOT NULL,
    log_type INT NOT NULL,
    message TEXT NOT NULL
);

-- Download state of each patch on each patch management server; download_status 1 = downloaded.
CREATE TABLE pm_patch_download_status_dim (
    patch_id INT NOT NULL,
    pmserver_id VARCHAR(64) NOT NULL,
    download_status INT NOT NULL DEFAULT 0,
    error_code INT NOT NULL DEFAULT 0,
    PRIMARY KEY (patch_id, pmserver_id)
);

-- Patch categories of the patch catalogue.
CREATE TABLE pm_patch_categories_master (
    category_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    category_guid VARCHAR(64) NOT NULL UNIQUE,
    category_name VARCHAR(255) NULL
);

-- The patch catalogue, synchronised from the patch management server. severity_id 0 = Low, 1 = Moderate,
-- 2 = Important, 3 = Critical, 4 = Unspecified; restart_required 0 = no, 1 = yes, 2 = may require.
CREATE TABLE pm_patch_master (
    patch_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    patch_guid VARCHAR(64) NOT NULL,
    patch_revision INT NOT NULL,
    patch_title VARCHAR(1024) NULL,
    patch_desc TEXT NULL,
    category VARCHAR(255) NULL,
    severity_id INT NULL,
    kb_article_no VARCHAR(64) NULL,
    application_name VARCHAR(255) NULL,
    application_family VARCHAR(255) NULL,
    bulletin_id VARCHAR(64) NULL,
    vendor VARCHAR(255) NULL,
    loc_lang VARCHAR(64) NULL,
    superseded TEXT NULL,
    superseding TEXT NULL,
    ref_links TEXT NULL,
    restart_required INT NULL,
    eula_accept_required TINYINT(1) NULL,
    eula_url VARCHAR(1024) NULL,
    eula_accepted INT NULL,
    eula_agreement LONGTEXT NULL,
    eula_downloaded TINYINT(1) NOT NULL DEFAULT 0,
    max_download_size BIGINT NULL,
    vulnerabilities_targeted TEXT NULL,
    UNIQUE KEY (patch_guid, patch_revision)
);

DELIMITER //

CREATE PROCEDURE policy_update_policy_status(IN par_client_guid VARCHAR(64), IN par_policy_guid VARCHAR(64), IN par_policy_status INT)
BEGIN
    INSERT INTO client_policy_status(client_guid, policy_guid, policy_status, updated_on)
    VALUES(par_client_guid, par_policy_guid, par_policy_status, NOW())
    ON DUPLICATE KEY UPDATE policy_guid = par_policy_guid, policy_status = par_policy_status, updated_on = NOW();
END //

DELIMITER ;
