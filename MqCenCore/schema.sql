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
