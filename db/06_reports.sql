-- Shared look-ups of the report pages.

DELIMITER //

-- The groups with their parent group and policy, for the group filter of every report page.
CREATE PROCEDURE pr_get_group_list()
BEGIN
    SELECT GroupId, ParentGrpId, policyid AS policy_id, GroupName AS group_name
    FROM groups
    ORDER BY GroupName;
END //

DELIMITER ;
