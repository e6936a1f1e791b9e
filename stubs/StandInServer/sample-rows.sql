-- Sample rows for the user import, to go with sample-data.json served on http://127.0.0.1:8085/:
-- the users project, a PowerSchool rule and an Office 365 rule with their mapped fields (field IDs:
-- 1 Name, 2 First_Name, 3 Last_Name, 4 Email, 5 ExternalID, 6 Category, 7 Location, 8 Homeroom_Teacher),
-- and the Office 365 group mapped to internal group 1.
INSERT INTO tblProject (nID, tName, bUsers) VALUES (2, 'Users', 1);
INSERT INTO tblImportRule (nID, nEntityType, nSourceType, tServiceURL, tClientID, tSecretKey, nIntervalInMinutes)
    VALUES (1, 1, 1, 'http://127.0.0.1:8085/', 'ps-client', 'ps-secret', 60);
INSERT INTO tblImportRuleField VALUES (1, 1, 'local_id'), (1, 2, 'name.first_name'), (1, 3, 'name.last_name'),
    (1, 4, 'emails.work_email'), (1, 5, 'id'), (1, 6, 'school_affiliations.school_affiliation.type'),
    (1, 7, 'schedule_setup.home_room'), (1, 8, 'schedule_setup.home_room_teacher');
INSERT INTO tblImportRule (nID, nEntityType, nSourceType, tServiceURL, tClientID, tSecretKey, tTenantID, nIntervalInMinutes)
    VALUES (2, 1, 2, 'http://127.0.0.1:8085/', 'o365-client', 'o365-secret', 'contoso-tenant', 60);
INSERT INTO tblImportRuleField VALUES (2, 1, 'userPrincipalName'), (2, 2, 'givenName'), (2, 3, 'surname'), (2, 4, 'mail'),
    (2, 5, 'id'), (2, 7, 'officeLocation');
INSERT INTO tblImportRuleDefault VALUES (2, 6, '2');
INSERT INTO tblGroup (nID, tName) VALUES (1, 'Office 365 teachers');
INSERT INTO tblImportRuleGroup VALUES (2, 'Lincoln Teachers', 1);
