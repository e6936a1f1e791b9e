/*
 * Builds per-test state: a fresh database file in its own temp folder, with its path written to
 * the service logon info file so the code under test opens the same file, plus helpers that empty
 * and fill the IMAP inbox and build test messages. Create an instance before calling
 * AddIntegration or Scalar, since the constructor loads the schema. The inbox helpers are static
 * and each opens its own connection. Parallel test runs are off for the assembly, because the
 * logon info file and the inbox are shared state.
 */
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MqCenCore;
using System;
using System.IO;
using VNDBUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MqTests
{
    /// <summary>
    /// A new database from schema.sql in a folder of its own, named in the logon info file beside
    /// the test assembly as the service reads it; and the dovecot mailbox that scripts/start-dovecot.sh serves.
    /// </summary>
    public class TestDatabase
    {
        public const string Mailbox = "helpdesk";
        public const string Password = "helpdesk-secret";

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets a folder of its
        /// own.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mqtests", Guid.NewGuid().ToString("N"));
        public readonly VNDataStore Store;

        public TestDatabase()
        {
            Directory.CreateDirectory(Folder);
            string strFile = Path.Combine(Folder, "mq.db");
            // Overwrites the logon info file, so the last instance created decides which database
            // file the service opens.
            File.WriteAllText(VNLogonInfoFile.GetServiceLogonInfoFile(), "User=tests\nCenSessionFile=" + strFile + "\n");
            Store = new VNDataStore(strFile);
            // The whole schema script runs in one call, from the copy of schema.sql in the test
            // output folder.
            Store.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
        }

        public object Scalar(string sql, params object[] values)
        {
            return Store.ExecuteScalar(sql, values);
        }

        /// <summary>
        /// Adds a mail integration of project 1 whose TimeStamp is a minute ago.
        /// </summary>
        public void AddIntegration(int port, string password = Password, string host = "127.0.0.1")
        {
            // Parameters @p0 to @p4 bind in order to the values below. For example, a run at
            // 12:00:30 UTC stores "2024-…" style text for 11:59:30.
            Store.ExecuteNonQuery("INSERT INTO tblMailIntegration (nProjectID, tName, tEMailAddress, tHostname, nPort, tMailbox, tPassword, tTimeStamp) VALUES (1, 'Support', 'helpdesk@localhost', @p0, @p1, @p2, @p3, @p4)",
                host, port, Mailbox, password, DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Empties the INBOX, then appends the messages.
        /// </summary>
        public static void ResetInbox(params MimeMessage[] messages)
        {
            using (ImapClient client = Connect())
            {
                client.Inbox.Open(FolderAccess.ReadWrite);
                // Deleted messages are flagged and expunged only when the search finds any.
                var uids = client.Inbox.Search(MailKit.Search.SearchQuery.All);
                if (uids.Count > 0)
                {
                    client.Inbox.AddFlags(uids, MessageFlags.Deleted, true);
                    client.Inbox.Expunge();
                }
                client.Disconnect(true);
            }
            Append(messages);
        }

        public static void Append(params MimeMessage[] messages)
        {
            using (ImapClient client = Connect())
            {
                foreach (MimeMessage message in messages)
                {
                    client.Inbox.Append(message);
                }
                client.Disconnect(true);
            }
        }

        public static MimeMessage Message(string subject, string to = "helpdesk@localhost", DateTime? date = null, string html = null, string attachment = null)
        {
            // The plain text body is set only when no HTML is given, so an HTML message has no
            // text part.
            BodyBuilder body = new BodyBuilder { TextBody = html == null ? "Body of " + subject : null, HtmlBody = html };
            if (attachment != null)
            {
                body.Attachments.Add(attachment, System.Text.Encoding.UTF8.GetBytes("content of " + attachment));
            }
            MimeMessage message = new MimeMessage { Subject = subject, Body = body.ToMessageBody(), Date = date ?? DateTimeOffset.Now };
            message.From.Add(new MailboxAddress("Alice", "alice@example.com"));
            // An empty string leaves To empty, which builds a message with no recipient.
            if (to != "")
            {
                message.To.Add(MailboxAddress.Parse(to));
            }
            return message;
        }

        private static ImapClient Connect()
        {
            ImapClient client = new ImapClient { ServerCertificateValidationCallback = (s, c, h, e) => true };
            // Port 993 with SslOnConnect starts TLS before any IMAP traffic. The login uses the
            // same constants that AddIntegration stores by default.
            client.Connect("127.0.0.1", 993, MailKit.Security.SecureSocketOptions.SslOnConnect);
            client.Authenticate(Mailbox, Password);
            return client;
        }
    }
}
