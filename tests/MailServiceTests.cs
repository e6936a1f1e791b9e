/*
 * Runs IncomingMailMonitor.Start, and once the MqMailCheck service's timer, against a dovecot
 * mailbox that TestDatabase fills through ResetInbox and Append. The tests then check what lands
 * in tblRecord, tblAttachment, tblMailMessage and tblMailIntegration. AddIntegration is given port
 * 993 for IMAP over TLS or port 995 for POP3 over TLS. Several tests call Start more than once to
 * show that a message already taken is neither repeated nor retried. Project 1 accepts incoming
 * mail and project 2 does not.
 */
using MqMailCheck;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MqTests
{
    /// <summary>
    /// The mail service's jobs, run through IncomingMailMonitor.Start against dovecot.
    /// </summary>
    public class MailServiceTests
    {
        private readonly TestDatabase _db = new TestDatabase();

        public MailServiceTests()
        {
            // Project 2 has bIncomingMail 0. The first test counts records for project 1 only.
            _db.Store.ExecuteNonQuery("INSERT INTO tblProject (nID, tName, bIncomingMail) VALUES (1, 'HelpDesk', 1), (2, 'NoMail', 0)");
        }

        private long Count(string sql, params object[] values)
        {
            return Convert.ToInt64(_db.Scalar(sql, values));
        }

        [Fact]
        public void ImapMessagesBecomeRecordsOnceEach()
        {
            // One message carries an attachment, so the test can check both the tblAttachment
            // bytes and the removal of the project's Temp folder.
            TestDatabase.ResetInbox(TestDatabase.Message("Printer broken", attachment: "log.txt"), TestDatabase.Message("No network"));
            _db.AddIntegration(993);

            new IncomingMailMonitor().Start();

            Assert.Equal(2L, Count("SELECT COUNT(*) FROM tblRecord WHERE nProjectID = 1"));
            Assert.Equal("Body of Printer broken", _db.Scalar("SELECT tBody FROM tblRecord WHERE tSubject = 'Printer broken'"));
            Assert.Contains("alice@example.com", (string)_db.Scalar("SELECT tFrom FROM tblRecord WHERE tSubject = 'No network'"));
            Assert.Equal("helpdesk@localhost", _db.Scalar("SELECT tTo FROM tblRecord WHERE tSubject = 'No network'"));
            Assert.Equal("content of log.txt", System.Text.Encoding.UTF8.GetString((byte[])_db.Scalar("SELECT bData FROM tblAttachment WHERE tFileName = 'log.txt'")));
            // Status 1 marks each message that became a record; the failure cases below expect 2.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM tblMailMessage WHERE nStatus = 1"));
            Assert.False(Directory.Exists(Path.Combine(_db.Folder, "ProjectFiles", "1", "Temp")));

            // After one new message, two more runs must add exactly one record, and the stored UID
            // must move up by exactly 1.
            TestDatabase.Append(TestDatabase.Message("Screen flickers"));
            string strLastUID = (string)_db.Scalar("SELECT tLastProcessedEmailUID FROM tblMailIntegration");
            new IncomingMailMonitor().Start();
            new IncomingMailMonitor().Start();

            Assert.Equal(3L, Count("SELECT COUNT(*) FROM tblRecord"));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM tblRecord WHERE tSubject = 'Screen flickers'"));
            Assert.Equal(int.Parse(strLastUID) + 1, int.Parse((string)_db.Scalar("SELECT tLastProcessedEmailUID FROM tblMailIntegration")));
        }

        [Fact]
        public void Pop3TakesNewMessagesAndFailsThoseBeforeTheTimeStamp()
        {
            // The "Old" message is dated three days back, before the integration's starting point.
            // It ends with status 2 while "New" gets status 1, and the second run takes neither
            // again.
            TestDatabase.ResetInbox(TestDatabase.Message("Old", date: DateTime.Now.AddDays(-3)), TestDatabase.Message("New"));
            _db.AddIntegration(995);

            new IncomingMailMonitor().Start();
            new IncomingMailMonitor().Start();

            Assert.Equal("New", _db.Scalar("SELECT group_concat(tSubject) FROM tblRecord"));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM tblMailMessage WHERE nStatus = 1"));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM tblMailMessage WHERE nStatus = 2"));
        }

        [Fact]
        public void ServiceTimerRunsTheMonitor()
        {
            TestDatabase.ResetInbox(TestDatabase.Message("From the timer"));
            _db.AddIntegration(993);
            // A one-minute interval, so the timer should fire within the 90 one-second polls
            // below.
            _db.Store.ExecuteNonQuery("INSERT INTO tblSetting VALUES ('MAIL_CHECK_SERVICE_INTERVAL_MINUTES', '1')");
            TestService service = new TestService();

            service.Begin();
            for (int i = 0; i < 90 && Count("SELECT COUNT(*) FROM tblRecord") == 0; i++)
            {
                Thread.Sleep(1000);
            }
            // The service is stopped before asserting, so the timer halts even when the poll loop
            // ran out without a record.
            service.End();

            Assert.Equal("From the timer", _db.Scalar("SELECT tSubject FROM tblRecord"));
        }

        [Fact]
        public void HtmlBodyGoesThroughTidyOnlyWhenSet()
        {
            TestDatabase.ResetInbox(TestDatabase.Message("Kept", html: "<p>Kept<b>bold"));
            _db.AddIntegration(993);
            // The first message is processed before the tidy setting exists, so its body must stay
            // as sent. Only the message appended afterwards goes through tidy.
            new IncomingMailMonitor().Start();
            TestDatabase.Append(TestDatabase.Message("Tidied", html: "<p>Tidied<b>bold"));
            _db.Store.ExecuteNonQuery("INSERT INTO tblSetting VALUES ('USE_TIDY_DLL_IN_EMAIL_INTEGRATION', '1')");
            new IncomingMailMonitor().Start();

            Assert.Equal("<p>Kept<b>bold", ((string)_db.Scalar("SELECT tBody FROM tblRecord WHERE tSubject = 'Kept'")).Trim());
            string strTidied = (string)_db.Scalar("SELECT tBody FROM tblRecord WHERE tSubject = 'Tidied'");
            Assert.Contains("<html>", strTidied);
            // Newlines are removed before matching because the tidied output can break lines
            // between tags. The closing tags show that tidy completed the unclosed <b> and <p>.
            Assert.Contains("<b>bold</b></p>", strTidied.Replace("\n", ""));
        }

        [Fact]
        public void FailingIntegrationIsLoggedAndTheNextOneRuns()
        {
            TestDatabase.ResetInbox(TestDatabase.Message("Still taken"));
            _db.AddIntegration(993, password: "wrong");
            _db.AddIntegration(993, host: "127.0.0.2");
            _db.AddIntegration(993);

            new IncomingMailMonitor().Start();

            Assert.Equal(1L, Count("SELECT COUNT(*) FROM tblRecord WHERE nMailIntegrationID = 3"));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM tblRecord"));
        }

        [Fact]
        public void FirstRunStartsAtTheTimeStampAndTakesOneBundle()
        {
            // A message 30 minutes old is before the first run's starting point, so that run makes
            // no record.
            TestDatabase.ResetInbox(TestDatabase.Message("Before", date: DateTime.Now.AddMinutes(-30)));
            _db.AddIntegration(993);
            new IncomingMailMonitor().Start();
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM tblRecord"));

            TestDatabase.Append(Enumerable.Range(1, 26).Select(i => TestDatabase.Message("After " + i)).ToArray());
            new IncomingMailMonitor().Start();

            // Of the 26 new messages, one run takes a bundle of 25, so "After 26" is left for the
            // next run and "Before" is never taken.
            Assert.Equal(25L, Count("SELECT COUNT(*) FROM tblRecord"));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM tblRecord WHERE tSubject = 'Before' OR tSubject = 'After 26'"));
        }

        [Fact]
        public void MessageWithBlankRecipientIsMarkedFailed()
        {
            TestDatabase.ResetInbox(TestDatabase.Message("Nobody", to: ""));
            _db.AddIntegration(993);

            new IncomingMailMonitor().Start();

            Assert.Equal(0L, Count("SELECT COUNT(*) FROM tblRecord"));
            // With a blank To, the message gets status 2 instead of a record.
            Assert.Equal(2L, _db.Scalar("SELECT nStatus FROM tblMailMessage"));
            // The UID column must hold a string, not NULL, even though the only message failed. A
            // DBNull result would fail IsType.
            Assert.IsType<string>(_db.Scalar("SELECT tLastProcessedEmailUID FROM tblMailIntegration"));
        }

        /// <summary>
        /// Calls the service's OnStart and OnStop as the service host does.
        /// </summary>
        private class TestService : MqMailCheck.MqMailCheck
        {
            public void Begin()
            {
                // OnStart and OnStop are protected service methods, so this subclass exposes them.
                // OnStart gets an empty argument array, as for a service started without
                // parameters.
                OnStart(new string[0]);
            }

            public void End()
            {
                OnStop();
            }
        }
    }
}
