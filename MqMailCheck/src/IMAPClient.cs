/*
 * Finds the UIDs of Inbox messages that a mail integration has not yet handled, over IMAP.
 * GetMessages sets up a Chilkat Imap session from the project settings, connects, logs in and
 * selects the Inbox. It then asks GetUIDToProcess where to resume: one past the stored last UID,
 * or on a first run the earliest message at or after the integration timestamp. It searches from
 * that UID onward, caps the result at the bundle size and hands the still-open session back to the
 * caller, which fetches each message through it and disconnects afterwards.
 */
using Chilkat;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;

namespace MqMailCheck
{
    class IMAPClient
    {
        /// <summary>
        /// Global settings; only BundleSize is read here, to cap how many UIDs one call returns.
        /// </summary>
        private MailIntegrationParameters _integrParams;

        /// <summary>
        /// MailboxProcessor takes the IMAP path only when an integration's port equals this value,
        /// which is why Initialize can turn SSL on for every session.
        /// </summary>
        public const int DEFAULT_PORT = 993;

        public IMAPClient(MailIntegrationParameters integrParams)
        {
            _integrParams = integrParams;
        }

        /// <summary>
        /// Returns UIDs as strings in search order, or an empty list on any failure, which is
        /// logged rather than thrown. The imap out parameter is set as soon as the object is
        /// created, so the caller gets it back even when connecting or login failed.
        /// </summary>
        public List<string> GetMessages(MqMailIntegration integration, VNProject project, MqCensusSessionCore session, out Chilkat.Imap imap)
        {
            imap = null;
            List<string> messageUIDList = new List<string>();

            try
            {
                imap = new Imap();
                // Port and timeouts must be set before Connect; Initialize logs its own errors, so
                // Connect still runs with whatever was set.
                Initialize(imap, integration, project, session);

                bool success = imap.Connect(integration.Hostname);
                if (success != true)
                {
                    MqEventLog.LogError(imap.LastErrorText);
                    return messageUIDList;
                }

                success = imap.Login(integration.Mailbox, integration.Password);
                if (success != true)
                {
                    MqEventLog.LogError(imap.LastErrorText);
                    return messageUIDList;
                }

                MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + integration.Mailbox + ", now opening Inbox.", MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                success = imap.SelectMailbox("Inbox");
                if (success != true)
                {
                    MqEventLog.LogError(imap.LastErrorText);
                    return messageUIDList;
                }

                MessageSet messageSet = null;

                int intLastProcessedEmailUID = GetUIDToProcess(integration, imap);

                // The IMAP range n:* runs from n to the highest UID in use; for example, a stored
                // last UID of 40 gives "UID 41:*".
                string strIMAPFetchUIDQuery = "UID " + intLastProcessedEmailUID + ":*";

                // Get the message UIDs from the first UID to process onwards.
                messageSet = imap.Search(strIMAPFetchUIDQuery, true);

                if (!imap.LastMethodSuccess)
                {
                    MqEventLog.LogError(imap.LastErrorText);
                    return messageUIDList;
                }

                if (messageSet != null)
                {
                    int intMessageCount = messageSet.Count;
                    MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + intMessageCount + " new emails to process for mailbox " + integration.Mailbox + " but will process a max of " + _integrParams.BundleSize, MqEventLog.EventLogLevel.INCOMING_MAIL_1);

                    // The cap is applied before the skip below, so if the skipped UID lies within
                    // the first BundleSize entries, one fewer UID is returned.
                    if (intMessageCount > _integrParams.BundleSize)
                    {
                        intMessageCount = _integrParams.BundleSize;
                    }

                    for (int i = 0; i < intMessageCount; i++)
                    {
                        // Skip the message that was processed last, the UID range may still return it.
                        if (messageSet.GetId(i) != intLastProcessedEmailUID - 1)
                        {
                            messageUIDList.Add(messageSet.GetId(i).ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return messageUIDList;
        }

        /// <summary>
        /// Timeouts are read in seconds from the project's settings; a value of zero falls back to
        /// MailboxProcessor's default of 15.
        /// </summary>
        private void Initialize(Imap imap, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            try
            {
                imap.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");   // Unlock the component (optional for the free version.
                imap.KeepSessionLog = true;
                imap.Ssl = true;

                imap.Port = integration.Port;

                int connectionTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.CEN_CONNECTION_TIMEOUT_SECONDS, project));
                if (connectionTimeout == 0) connectionTimeout = MailboxProcessor.CONNECTION_TIMEOUT_DEFAULT;
                imap.ConnectTimeout = connectionTimeout;

                int readTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.CEN_READ_TIMEOUT_SECONDS, project));
                if (readTimeout == 0) readTimeout = MailboxProcessor.READ_TIMEOUT_DEFAULT;
                imap.ReadTimeout = readTimeout;
                MqEventLog.LogInformation("IMAPClient.Initialize IMAP is using a Connect timeout of '" + connectionTimeout + "' as well as a Read timeout of '" + readTimeout + "'.", MqEventLog.EventLogLevel.INCOMING_MAIL_2);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Returns the first UID to search from, which is the stored last UID plus one. If none is
        /// stored, it is the first message at or after the integration timestamp. If no such
        /// message is found, it is the mailbox's next UID, so no message already there is taken.
        /// </summary>
        private int GetUIDToProcess(MqMailIntegration integration, Imap imap)
        {
            MessageSet messageSet = null;
            int intLastProcessedEmailUID = MqCenUtils.IfNullL(integration.LastProcessedEmailUID);
            MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, From the integration in the db, the last message UID: " + intLastProcessedEmailUID + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.INCOMING_MAIL_1);

            if (intLastProcessedEmailUID == 0)
            {
                // No emails processed thus far. Search for the emails since the date of the integration timestamp.
                MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, No email defined. Since we will start processing emails for the first time, get the message UID of this timestamp (local date): " + integration.TimeStamp.ToLocalTime() + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.INCOMING_MAIL_1);
                // IMAP SINCE matches by day only, so messages from earlier on the timestamp's day
                // can come back; the loop below compares each header's full date to find the first
                // one at or after the timestamp.
                messageSet = imap.Search(@"SINCE """ + integration.TimeStamp.ToLocalTime().ToString("dd-MMM-yyyy") + @"""", true);
                if (imap.LastMethodSuccess == true)
                {
                    if (messageSet != null && messageSet.Count > 0)
                    {
                        // Headers are fetched one at a time in search order, and the first match
                        // stops the loop, so its UID starts the range.
                        for (int i = 0; i < messageSet.Count; i++)
                        {
                            int intUID = messageSet.GetId(i);

                            // Fetch sent time with timezone
                            Chilkat.Email header = imap.FetchSingleHeader(intUID, true);
                            if (header == null)
                            {
                                continue;
                            }
                            DateTime msgDate = header.EmailDate;
                            CkDateTime imapDT = header.GetDt();
                            // EmailDate is the fallback; when GetDt succeeds, its value replaces
                            // it.
                            if (header.LastMethodSuccess)
                            {
                                msgDate = imapDT.GetAsDateTime(false);
                            }

                            if (msgDate >= integration.TimeStamp)
                            {
                                intLastProcessedEmailUID = intUID;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError(imap.LastErrorText);
                }

                // This branch also runs when the search failed or no header could be fetched. For
                // example, with UidNext 120 the range becomes 120:*, and GetMessages drops UID 119
                // if the server returns it.
                if (intLastProcessedEmailUID == 0)
                {
                    // When nothing matches, every message in the Inbox predates the integration,
                    // so the search starts after the last of them.
                    intLastProcessedEmailUID = imap.UidNext;
                }

                MqEventLog.LogInformation("IMAPClient.GetMessages, We will start processing emails for the first time, the first message UID of this timestamp is: " + intLastProcessedEmailUID + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.INCOMING_MAIL_1);
            }
            else
            {
                // Just begin working with the next available following the last seen email
                intLastProcessedEmailUID = intLastProcessedEmailUID + 1;
            }

            // The stored-UID branch adds one, while a first-run match returns the found UID
            // itself, so the minus-one skip in GetMessages never drops the matched message.
            return intLastProcessedEmailUID;
        }

    }
}
