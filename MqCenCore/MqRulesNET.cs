/*
 * Reads a project's mail integrations and records what happens to each message in their mailboxes.
 * The manager queries the integrations of one project and keys them by ID in a sorted collection.
 * Each integration carries its mailbox settings and writes to the session's database. ProcessMail
 * inserts a record and its attachments from a loaded MqEMail. The Mark methods store a status for
 * each message UID, and IsNoted and GetUnprocessedEmails read those statuses back. The stored
 * statuses are what keep MqMessageReader from listing a message again.
 */
using MqCenCore;
using MqPop;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MqRulesNET
{
    /// <summary>
    /// A mailbox whose messages are integrated into a project.
    /// </summary>
    public interface IMqMailIntegration
    {
        int Port { get; }
    }

    /// <summary>
    /// Reads the mail integrations of one project.
    /// </summary>
    public class MqMailIntegrationManager
    {
        private MqCensusSessionCore _session;
        private VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        public MqMailIntegrationCollection GetMailIntegrations()
        {
            MqMailIntegrationCollection integrations = new MqMailIntegrationCollection();
            // Integrations are read in ID order, and each shares the manager's session and
            // project.
            foreach (DataRow row in _session.DataStore.ExecuteTable("SELECT * FROM tblMailIntegration WHERE nProjectID = @p0 ORDER BY nID", _project.ID).Rows)
            {
                MqMailIntegration integration = new MqMailIntegration(_session, _project, row);
                // Add throws when the ID is already present, so a repeated nID stops the whole
                // read.
                integrations.Items.Add(integration.ID, integration);
            }
            return integrations;
        }
    }

    /// <summary>
    /// A project's mail integrations by ID.
    /// </summary>
    public class MqMailIntegrationCollection
    {
        internal SortedDictionary<int, MqMailIntegration> Items = new SortedDictionary<int, MqMailIntegration>();

        public Array Keys
        {
            // Copies the keys into a new array, which is in ascending ID order and does not change
            // when Items changes later.
            get { return Items.Keys.ToArray(); }
        }

        public IMqMailIntegration GetItem(int id)
        {
            // An ID that is not in the collection makes the indexer throw KeyNotFoundException.
            return Items[id];
        }
    }

    /// <summary>
    /// One mailbox of a project, with the messages noted for it.
    /// </summary>
    public class MqMailIntegration : IMqMailIntegration
    {
        /// <summary>
        /// Codes stored in the nStatus column of tblMailMessage.
        /// </summary>
        private const int STATUS_UNPROCESSED = 0;
        private const int STATUS_PROCESSED = 1;
        private const int STATUS_FAILED = 2;

        private MqCensusSessionCore _session;
        private VNProject _project;

        public MqMailIntegration(MqCensusSessionCore session, VNProject project, DataRow row)
        {
            _session = session;
            _project = project;
            ID = Convert.ToInt32(row["nID"]);
            Name = MqCenUtils.IfNull(row["tName"]);
            EMailAddress = MqCenUtils.IfNull(row["tEMailAddress"]);
            Hostname = MqCenUtils.IfNull(row["tHostname"]);
            Port = MqCenUtils.IfNullL(row["nPort"]);
            Mailbox = MqCenUtils.IfNull(row["tMailbox"]);
            Password = MqCenUtils.IfNull(row["tPassword"]);
            Enabled = MqCenUtils.IfNullL(row["bEnabled"]) == 1;
            // Text without an offset is read as UTC and the result is kept in UTC. A null column
            // becomes an empty string, which Parse rejects with a FormatException.
            TimeStamp = DateTime.Parse(MqCenUtils.IfNull(row["tTimeStamp"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            LastProcessedEmailUID = MqCenUtils.IfNull(row["tLastProcessedEmailUID"]);
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string EMailAddress { get; private set; }
        public string Hostname { get; private set; }
        public int Port { get; private set; }
        public string Mailbox { get; private set; }
        public string Password { get; private set; }
        public bool Enabled { get; private set; }

        /// <summary>
        /// Messages sent before this time (UTC) are not integrated.
        /// </summary>
        public DateTime TimeStamp { get; private set; }
        public string LastProcessedEmailUID { get; private set; }

        /// <summary>
        /// Creates a record in the project from the message, with the attachments that were saved
        /// in the project's temporary folder.
        /// </summary>
        public bool ProcessMail(MqEMail email, bool enableTimestampLogic, bool keepHistory)
        {
            try
            {
                // The insert and SELECT last_insert_rowid() run as one scalar call, so recordID is
                // the new record's row ID, which links the attachments to it.
                object recordID = _session.DataStore.ExecuteScalar("INSERT INTO tblRecord (nProjectID, nMailIntegrationID, tSubject, tBody, tFrom, tTo, tMessageDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6); SELECT last_insert_rowid();",
                    _project.ID, ID, email.Subject, email.Body, email.From, email.Recipients, email.MessageDate.ToString("yyyy-MM-dd HH:mm:ss"));
                foreach (string strFile in email.Attachments)
                {
                    // Each attachment file is read whole into the row; the stored name drops the
                    // temporary folder path.
                    _session.DataStore.ExecuteNonQuery("INSERT INTO tblAttachment (nRecordID, tFileName, bData) VALUES (@p0, @p1, @p2)", recordID, Path.GetFileName(strFile), File.ReadAllBytes(strFile));
                }
                MqEventLog.LogInformation("MqMailIntegration.ProcessMail, created record " + recordID + " from " + email.ToString(), MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and give false; a record inserted before the failure stays
                // in the table.
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public void MarkRecentlySeenEmailAsProcessed(string messageUID, DateTime messageDate, DateTime utcDate)
        {
            MarkRecentlySeenEmail(messageUID, STATUS_PROCESSED, messageDate, utcDate);
        }

        /// <summary>
        /// Omitted dates are stored as null.
        /// </summary>
        public void MarkRecentlySeenEmailAsFailed(string messageUID, DateTime? messageDate = null, DateTime? utcDate = null)
        {
            MarkRecentlySeenEmail(messageUID, STATUS_FAILED, messageDate, utcDate);
        }

        /// <summary>
        /// Notes the message's status; a numeric UID above the last processed one moves it on.
        /// </summary>
        private void MarkRecentlySeenEmail(string messageUID, int status, DateTime? messageDate, DateTime? utcDate)
        {
            try
            {
                // INSERT OR REPLACE lets a later status for a message replace any row it conflicts
                // with on the table's unique keys.
                _session.DataStore.ExecuteNonQuery("INSERT OR REPLACE INTO tblMailMessage (nMailIntegrationID, tUID, nStatus, tMessageDate, tUTCDate) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    ID, messageUID, status, messageDate?.ToString("yyyy-MM-dd HH:mm:ss"), utcDate?.ToString("yyyy-MM-dd HH:mm:ss"));
                int intUID;
                // Only numeric UIDs move the marker, and only upward: with "120" stored, UID "121"
                // replaces it and "119" does not. An empty or non-numeric stored value reads as 0.
                if (int.TryParse(messageUID, out intUID) && intUID > MqCenUtils.IfNullL(LastProcessedEmailUID))
                {
                    // The value in memory is updated along with the row, so later calls on this
                    // object compare against it.
                    LastProcessedEmailUID = messageUID;
                    _session.DataStore.ExecuteNonQuery("UPDATE tblMailIntegration SET tLastProcessedEmailUID = @p0 WHERE nID = @p1", messageUID, ID);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers cannot tell a failed write from a successful
                // one.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The UIDs of the messages noted as unprocessed.
        /// </summary>
        public ArrayList GetUnprocessedEmails()
        {
            DataTable table = _session.DataStore.ExecuteTable("SELECT tUID FROM tblMailMessage WHERE nMailIntegrationID = @p0 AND nStatus = @p1", ID, STATUS_UNPROCESSED);
            // Null UIDs come back as empty strings.
            return new ArrayList(table.Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNull(r["tUID"])).ToList());
        }

        /// <summary>
        /// Whether a status was noted for the message.
        /// </summary>
        public bool IsNoted(string messageUID)
        {
            // Any stored status counts, whatever its code.
            return MqCenUtils.IfNullL(_session.DataStore.ExecuteScalar("SELECT COUNT(*) FROM tblMailMessage WHERE nMailIntegrationID = @p0 AND tUID = @p1", ID, messageUID)) > 0;
        }
    }
}
