-- The product's tables, in SQLite. Create a database with: sqlite3 mq.db < schema.sql
CREATE TABLE tblSetting (tName TEXT PRIMARY KEY, tValue TEXT);
CREATE TABLE tblProject (nID INTEGER PRIMARY KEY, tName TEXT NOT NULL, bIncomingMail INTEGER NOT NULL DEFAULT 0, bUsers INTEGER NOT NULL DEFAULT 0);
CREATE TABLE tblProjectProperty (nProjectID INTEGER NOT NULL, tName TEXT NOT NULL, tValue TEXT, PRIMARY KEY (nProjectID, tName));

-- Mail integration: the mailboxes, the messages noted for each, and the records made from them.
CREATE TABLE tblMailIntegration (nID INTEGER PRIMARY KEY, nProjectID INTEGER NOT NULL, tName TEXT, tEMailAddress TEXT,
    tHostname TEXT, nPort INTEGER, tMailbox TEXT, tPassword TEXT, bEnabled INTEGER NOT NULL DEFAULT 1,
    tTimeStamp TEXT NOT NULL, tLastProcessedEmailUID TEXT);
CREATE TABLE tblMailMessage (nMailIntegrationID INTEGER NOT NULL, tUID TEXT NOT NULL, nStatus INTEGER NOT NULL,
    tMessageDate TEXT, tUTCDate TEXT, PRIMARY KEY (nMailIntegrationID, tUID));
CREATE TABLE tblRecord (nID INTEGER PRIMARY KEY, nProjectID INTEGER NOT NULL, nMailIntegrationID INTEGER, tSubject TEXT,
    tBody TEXT, tFrom TEXT, tTo TEXT, tMessageDate TEXT);
CREATE TABLE tblAttachment (nID INTEGER PRIMARY KEY, nRecordID INTEGER NOT NULL, tFileName TEXT, bData BLOB);

-- User import: the rules, their mapped fields, default values and groups; the accounts of the users project,
-- their groups, locations and organisations.
CREATE TABLE tblImportRule (nID INTEGER PRIMARY KEY, nEntityType INTEGER NOT NULL, nSourceType INTEGER NOT NULL,
    tServiceURL TEXT, tClientID TEXT, tSecretKey TEXT, tTenantID TEXT, nIntervalInMinutes INTEGER NOT NULL DEFAULT 0,
    tLastRun TEXT, nTotalProcessed INTEGER, nTotalErrors INTEGER, nTotalAdded INTEGER, nTotalImported INTEGER,
    nTotalSynchronized INTEGER, tLog TEXT);
CREATE TABLE tblImportRuleField (nImportRuleID INTEGER NOT NULL, nFieldID INTEGER NOT NULL, tExternalFieldName TEXT NOT NULL);
CREATE TABLE tblImportRuleDefault (nImportRuleID INTEGER NOT NULL, nFieldID INTEGER NOT NULL, tDefaultValue TEXT);
CREATE TABLE tblImportRuleGroup (nImportRuleID INTEGER NOT NULL, tExternalName TEXT NOT NULL, nInternalID INTEGER NOT NULL);
CREATE TABLE tblUserAccount (nID INTEGER PRIMARY KEY, Name TEXT, First_Name TEXT, Last_Name TEXT, Email TEXT,
    ExternalID TEXT, Category INTEGER, Location INTEGER, Homeroom_Teacher TEXT, Organization_Name TEXT);
CREATE TABLE tblGroup (nID INTEGER PRIMARY KEY, tName TEXT NOT NULL);
CREATE TABLE tblGroupMember (nGroupID INTEGER NOT NULL, nUserAccountID INTEGER NOT NULL, PRIMARY KEY (nGroupID, nUserAccountID));
CREATE TABLE tblLocation (nID INTEGER PRIMARY KEY, tShortName TEXT, nLevel INTEGER NOT NULL, tFullName TEXT NOT NULL UNIQUE);
CREATE TABLE tblOrganization (nID INTEGER PRIMARY KEY, tName TEXT NOT NULL, tExternalID TEXT);
