/*
 * Fetches messages from a project's mailbox and turns each one into the values a record is made
 * from. MqMessageReader logs in over POP3 with the integration's host, port and credentials, and
 * returns the UIDLs for which the integration has noted no status. The caller then fetches each
 * message and loads it into an MqEMail, which copies the sender, recipients, subject, date and
 * body. It also saves the attachments into a new folder under the project's temporary location.
 * HTML bodies can be passed through HTML Tidy, which is called directly through P/Invoke.
 */
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MqPop
{
    /// <summary>
    /// Lists the messages of a POP3 mailbox that are still to be integrated.
    /// </summary>
    public class MqMessageReader
    {
        /// <summary>
        /// Logs in over POP3 and returns the UIDLs not yet noted for the integration.
        /// </summary>
        public List<string> GetMessages(Chilkat.MailMan mailMan, MqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            List<string> listMessageUIDs = new List<string>();
            try
            {
                mailMan.MailHost = integration.Hostname;
                mailMan.MailPort = integration.Port;
                mailMan.PopUsername = integration.Mailbox;
                mailMan.PopPassword = integration.Password;
                // SSL is turned on whatever port the integration names.
                mailMan.PopSsl = true;

                // A null array is how this call reports failure, so the reason is taken from
                // LastErrorText and an empty list is returned.
                string[] uidls = mailMan.GetUidls();
                if (uidls == null)
                {
                    MqEventLog.LogError(mailMan.LastErrorText);
                    return listMessageUIDs;
                }
                // IsNoted counts any stored status, so messages marked failed are filtered out as
                // well as processed ones; each UIDL costs one query.
                listMessageUIDs.AddRange(uidls.Where(u => !integration.IsNoted(u)));
                MqEventLog.LogInformation("MqMessageReader.GetMessages, found " + listMessageUIDs.Count + " new of " + uidls.Length + " messages in mailbox " + integration.Mailbox + " of project " + project.Name, MqEventLog.EventLogLevel.INCOMING_MAIL_1);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; the caller gets the list as it stands at the
                // failure.
                MqEventLog.LogError(ex);
            }
            return listMessageUIDs;
        }
    }

    /// <summary>
    /// One incoming message as the project integrates it.
    /// </summary>
    public class MqEMail
    {
        public string From { get; private set; } = "";
        public string Recipients { get; private set; } = "";
        public string Subject { get; private set; } = "";
        public string Body { get; private set; } = "";
        public DateTime MessageDate { get; private set; }
        public DateTime EmailUTCDate { get; private set; }

        /// <summary>
        /// Paths of the attachments saved in the project's temporary folder.
        /// </summary>
        public List<string> Attachments { get; private set; } = new List<string>();

        /// <summary>
        /// Reads the message and saves its attachments into the project's temporary folder. With
        /// useTidy an HTML body goes through HTML Tidy.
        /// </summary>
        public bool Load(Chilkat.Email email, VNProject project, bool isImap, bool useTidy)
        {
            try
            {
                From = email.From;
                // Joins every To address with "; ", giving an empty string for a message that has
                // no To addresses.
                Recipients = string.Join("; ", Enumerable.Range(0, email.NumTo).Select(i => email.GetToAddr(i)));
                Subject = email.Subject;
                MessageDate = email.EmailDate;
                EmailUTCDate = email.EmailDate;
                // When a message has both bodies, the HTML body is used instead of the plain text
                // one.
                if (email.HasHtmlBody())
                {
                    Body = useTidy ? Tidy(email.GetHtmlBody()) : email.GetHtmlBody();
                }
                else
                {
                    Body = email.GetPlainTextBody();
                }

                if (email.NumAttachments > 0)
                {
                    // A new GUID-named folder for each message keeps attachments with the same
                    // file name from different messages apart.
                    string strDir = Path.Combine(project.DataFilesTempLocation, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(strDir);
                    email.SaveAllAttachments(strDir);
                    // Each listed path joins that folder with the attachment's reported file name.
                    for (int i = 0; i < email.NumAttachments; i++)
                    {
                        Attachments.Add(Path.Combine(strDir, email.GetAttachmentFilename(i)));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false; fields and attachment paths set
                // before it stay set.
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public override string ToString()
        {
            // Starts with a line break so that the summary lands on its own lines when appended to
            // a log message, as ProcessMail does.
            return Environment.NewLine + "From: " + From + Environment.NewLine + "To: " + Recipients + Environment.NewLine + "Subject: " + Subject + Environment.NewLine + "Date UTC: " + EmailUTCDate.ToString("yyyy-MM-dd HH:mm:ss");
        }

        [DllImport("libtidy.so.5deb1")]
        private static extern IntPtr tidyCreate();

        [DllImport("libtidy.so.5deb1")]
        private static extern int tidySetCharEncoding(IntPtr doc, string encoding);

        [DllImport("libtidy.so.5deb1")]
        private static extern int tidyParseString(IntPtr doc, byte[] content);

        [DllImport("libtidy.so.5deb1")]
        private static extern int tidyCleanAndRepair(IntPtr doc);

        [DllImport("libtidy.so.5deb1")]
        private static extern int tidySaveString(IntPtr doc, byte[] buffer, ref uint length);

        [DllImport("libtidy.so.5deb1")]
        private static extern void tidyRelease(IntPtr doc);

        /// <summary>
        /// Cleans an HTML body with HTML Tidy.
        /// </summary>
        private static string Tidy(string html)
        {
            IntPtr doc = tidyCreate();
            try
            {
                tidySetCharEncoding(doc, "utf8");
                // The text is passed as UTF-8 bytes with a trailing zero byte because the native
                // call reads a zero-terminated string.
                tidyParseString(doc, Encoding.UTF8.GetBytes(html + "\0"));
                tidyCleanAndRepair(doc);
                uint length = 0;
                // A first call with no buffer only reports the needed size in length; the buffer
                // is then allocated at that size and filled by the second call.
                tidySaveString(doc, null, ref length);
                byte[] buffer = new byte[length];
                tidySaveString(doc, buffer, ref length);
                // After the second call, length holds the byte count written, so only those bytes
                // are decoded.
                return Encoding.UTF8.GetString(buffer, 0, (int)length);
            }
            finally
            {
                // The native document is released in finally, so an exception in any step does not
                // leave it allocated.
                tidyRelease(doc);
            }
        }
    }
}
