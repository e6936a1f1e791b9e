/*
 * Runs one pass of a single mail integration. It gathers the UIDs of new messages, fetches and
 * loads each one, decides whether it is eligible, hands it to the integration's ProcessMail, and
 * records it as processed or failed. ProcessIncoming picks the protocol from the port alone:
 * IMAPClient on port 993, and otherwise MqMessageReader with a Chilkat MailMan. The Imap session
 * or MailMan it obtains is passed down through ProcessIncomingList to PrepareEmailAndProcess,
 * which fetches each message with whichever one is non-null; the Imap session is disconnected only
 * after the whole list is done.
 */
using Chilkat;
using MqCenCore;
using MqPop;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MqMailCheck
{
    class MailboxProcessor
    {
        private MqMailIntegration _mailIntegration;
        private VNProject _project;
        private MailIntegrationParameters _integrParams;

        /// <summary>
        /// Seconds; IMAPClient.Initialize uses these when the project's timeout settings read as
        /// zero.
        /// </summary>
        public const int CONNECTION_TIMEOUT_DEFAULT = 15;
        public const int READ_TIMEOUT_DEFAULT = 15;

        public MailboxProcessor(MqMailIntegration integration, VNProject project, MailIntegrationParameters integrParams)
        {
            _mailIntegration = integration;
            _project = project;
            _integrParams = integrParams;
        }

        /// <summary>
        /// Errors from any step are logged and swallowed, so one failing integration does not break
        /// IncomingMailMonitor's loop over the project's integrations.
        /// </summary>
        public void ProcessIncoming()
        {
            try
            {
                bool blnUsingIMAP = false;

                // The choice rests only on the port: 993 means IMAP, and any other value takes the
                // MailMan path.
                if(_mailIntegration.Port == IMAPClient.DEFAULT_PORT)
                {
                    blnUsingIMAP = true;
                }

                MqEventLog.LogInformation("Running E-mail Integration process for e-mail [" + _mailIntegration.EMailAddress + "], which is part of project [" + _project.Name + "]. Using IMAP:" + blnUsingIMAP.ToString(), MqEventLog.EventLogLevel.INCOMING_MAIL_2);

                //Initialize MailIntegration & Message List
                List<string> listMessageUIDs = null;
                // PrepareEmailAndProcess tells the two paths apart by whether imap is null, not by
                // blnUsingIMAP.
                Chilkat.Imap imap = null;
                Chilkat.MailMan chilkatMailManager = null;

                if (!blnUsingIMAP)
                {
                    MqMessageReader MqMsgReader = new MqMessageReader();

                    //Initialize the chilkat manager
                    chilkatMailManager = InitializeChilkatManager();

                    //Obtain a List Message UIDs to use
                    listMessageUIDs = MqMsgReader.GetMessages(chilkatMailManager, _mailIntegration, _project, _project.Session);
                }
                else
                {
                    IMAPClient imapClient = new IMAPClient(_integrParams);
                    listMessageUIDs = imapClient.GetMessages(_mailIntegration, _project, _project.Session, out imap);

                }

                // IMAPClient returns an empty list rather than null, so this check guards the
                // MqMessageReader result.
                if (listMessageUIDs != null)
                {
                    //Process List of Messages UIDs
                    ProcessIncomingList(listMessageUIDs, chilkatMailManager, imap, blnUsingIMAP);
                }

                // The session must stay open through ProcessIncomingList, because each IMAP
                // message is fetched through it.
                if (imap != null)
                {
                    imap.Disconnect();
                }

                // Clean-up & reprocess e-mails marked as unprocessed
                ArrayList listUnprocessedEmails = _mailIntegration.GetUnprocessedEmails();
                int intItem = 1;
                if (listUnprocessedEmails.Count > 0)
                {
                    MqEventLog.LogInformation("Integrating '" + listUnprocessedEmails.Count.ToString() + "' e-mail(s) that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                    foreach (string strMessageUID in listUnprocessedEmails)
                    {
                        MqEventLog.LogInformation("Processing message " + intItem.ToString() + " of " + listUnprocessedEmails.Count.ToString() + " with UID '" + strMessageUID + "'. (ProcessIntegration - Integrating e-mails marked as unprocessed)", MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                        intItem++;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Did not find any e-mails that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.EMAIL_INTEGRATION);
                }

            }
            catch (MqException ex)
            {
                MqEventLog.LogError(ex);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Handles UIDs one by one in list order. The timestamp rule is enforced only on the
        /// MailMan path (!useIMAP), and history is kept for every message.
        /// </summary>
        private void ProcessIncomingList(List<string> messageUIDList, Chilkat.MailMan chilkatMailManager, Chilkat.Imap imap, bool useIMAP)
        {
            MqEventLog.LogInformation("MailboxProcessor.ProcessIncomingList, Processing Integration: " + _mailIntegration.Name + "\nFound " + messageUIDList.Count.ToString() + " new emails to process", MqEventLog.EventLogLevel.INCOMING_MAIL_2);

            int intItem = 1;
            foreach (string strMessageUID in messageUIDList)
            {
                MqEventLog.LogInformation("MailboxProcessor.ProcessIncomingList, Processing message " + intItem.ToString() + " of " + messageUIDList.Count.ToString() + " with UID: " + strMessageUID, MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                PrepareEmailAndProcess(strMessageUID, !useIMAP, true, chilkatMailManager, imap);
                intItem++;
            }
        }


        /// <summary>
        /// The message is aborted when loading fails, when From or Recipients is empty, or, with
        /// blnEnableTimestampLogic on, when its date is earlier than the integration timestamp;
        /// with the flag off, an early date is only logged. A false result from ProcessMail also
        /// aborts. Aborted messages are marked failed and the rest are marked processed. Exceptions
        /// are logged here, so one bad message does not end the caller's loop.
        /// </summary>
        private  void PrepareEmailAndProcess(string messageUID, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, Chilkat.MailMan chilkatMailManager, Chilkat.Imap imap)
        {
            string strMsg;
            bool blnAbortProcess = false;
            
            try
            {
                Chilkat.Email email = null;

                if (imap != null)
                {
                    int messageUID_int;

                    if (int.TryParse(messageUID, out messageUID_int))
                    {
                        email = imap.FetchSingle(messageUID_int, true);

                        // A failed fetch is only logged; nothing below runs unless a non-null
                        // email came back.
                        if (!imap.LastMethodSuccess)
                        {
                            MqEventLog.LogError(imap.LastErrorText);
                        }
                    }
                }
                else
                {
                    email = chilkatMailManager.FetchEmail(messageUID);
                }



                // When no email was fetched, for example after a failed fetch or a UID that does
                // not parse as an integer, neither marking method is called and the UID is left
                // unrecorded.
                if (email != null)
                {
                    MqEMail eMail = new MqEMail();


                    // The third argument tells Load whether the message came over IMAP; UseTidyDLL
                    // is the global setting.
                    if (eMail.Load(email, _project, (imap != null), _integrParams.UseTidyDLL))
                    {
                        // Example: with a timestamp of 12:00 and a message dated 11:00 the same
                        // day, the else branch runs; the message is aborted on the MailMan path
                        // but only logged on the IMAP path.
                        if (eMail.MessageDate >= _mailIntegration.TimeStamp)
                        {
                            MqEventLog.LogInformation("Message will be processed as expected. The message date UTC '" + eMail.MessageDate.ToString("yyyy-MM-dd HH:mm:ss") + "' is newer than the integration timestamp UTC '"  + _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"), MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                        }
                        else
                        {
                            strMsg = "Message is earlier than the integration timestamp. If IMAP, this may indicate a problem.";
                            strMsg += "\nMessage Date: " + eMail.MessageDate.ToString() + "\nIntegration timestamp UTC '"  + _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + eMail.ToString();

                            if (blnEnableTimestampLogic)
                            {
                                blnAbortProcess = true;

                                MqEventLog.LogWarning(strMsg, MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                            }
                            else
                            {
                                MqEventLog.LogWarning(strMsg);
                            }

                        }

                        // This check runs even after a timestamp abort, and either failure keeps
                        // ProcessMail from being called.
                        if (string.IsNullOrEmpty(eMail.From) | string.IsNullOrEmpty(eMail.Recipients))
                        {
                            blnAbortProcess = true;

                            strMsg = "Message is NOT eligible for integration - Either the TO or the FROM is blank. (PrepareEmailAndProcess)" + Environment.NewLine;
                            strMsg += "Message Date: " + eMail.MessageDate.ToString() + Environment.NewLine;
                            strMsg += "Integration Timestamp: " + _mailIntegration.TimeStamp.ToString() + Environment.NewLine;

                            strMsg += eMail.ToString();

                            MqEventLog.LogWarning(strMsg, MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                        }

                        if (!blnAbortProcess)
                        {
                            // ProcessMail may log some failures itself; here only its false return
                            // marks the message as failed.
                            if (_mailIntegration.ProcessMail(eMail, blnEnableTimestampLogic, keepHistoryOfEachEmailProcessed) == false)
                            {
                                blnAbortProcess = true;
                            }
                        }
                        else
                        {
                            blnAbortProcess = true;
                        }

                        if (!blnAbortProcess)
                        {
                            // Only a message that passed every check and ProcessMail is recorded
                            // as processed.
                            _mailIntegration.MarkRecentlySeenEmailAsProcessed(messageUID, eMail.MessageDate, eMail.EmailUTCDate);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("MailboxProcessor.PrepareEmailAndProcess, Message is NOT eligible for integration - The MqEmail representation of the message was null. (PrepareEmailAndProcess)", MqEventLog.EventLogLevel.EXTRA);
                        blnAbortProcess = true;
                    }

                    if (blnAbortProcess && _mailIntegration != null)
                    {
                        //We need to handle the outer-process failures here. We still note, however, that the ProcessMail is inclusive - as in, some failures
                        //are logged from within, not all are caught at the function level.
                        if (eMail != null)
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID, eMail.MessageDate, eMail.EmailUTCDate);
                        }
                        else
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown before the marking steps leaves the message unmarked.
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + ex.Message, MqEventLog.EventLogLevel.INCOMING_MAIL_2);
            }
        }




        // We need to initialize a MailManager separately per this project's email integration.
        private Chilkat.MailMan InitializeChilkatManager()
        {
            Chilkat.MailMan mailManager = null;

            // If the constructor throws, null is returned; if only UnlockComponent throws, the
            // object already created is still returned. Either error is logged.
            try
            {
                mailManager = new Chilkat.MailMan();
                mailManager.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");   // Unlock the component (optional for the free version)
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine + "Additional Info: " + ex.Message);
            }

            return mailManager;
        }
    }
}
