using MqCenCore;
using MqPop;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.IO;

namespace MqMailCheck
{
    /// <summary>
    /// A utility class for automatically retrieiving and processing incoming email addressesd to projects.
    /// </summary>
    public class IncomingMailMonitor
    {
        private TimeSpan serviceFrequency;
        int intIntegritySleepCounter;
        private int _mailIntegrityInterval;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public IncomingMailMonitor()
        {
            serviceFrequency = new TimeSpan(0, 2, 0);
        }

        ~IncomingMailMonitor()
        {
        }

        /// <summary>
        /// Parent thread.
        /// </summary>
        public IMqServiceThread ParentThread { get; set; }

        /// <summary>
        /// Overridden Start method. Starts the reoccurring monitor for email processing threads.
        /// </summary>
        /// <remarks>
        /// Based on the configuration settings discovered for the parent service(s), an instance of this class can
        /// process incoming email for one or more projects sponsored by that service.
        /// </remarks>
        public void Start()
        {
            try
            {
                int i = 1;
                Process proc = Process.GetCurrentProcess();
                long mem = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory" + i + ":" + mem + "," + proc.Id);
                ProcessMailForAllProjects();
                mem = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory" + i + " after all projects :" + mem + "," + proc.Id);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Opens one trusted session for the whole run and walks every project. It stops early
        /// between projects when the parent thread is no longer running.
        /// </summary>
        private void ProcessMailForAllProjects()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ", MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logon.User, logon.CenSessionFile, "CENSUS_INTEGRITY_KEY_PLACEHOLDER"))
                {
                    // Retrieve the GUI settings to determine, GUI level settings for email integration; these settings override project level settings.
                    MailIntegrationParameters integrParams = GetGlobalMailIntegParams(session);
                    foreach (VNProject project in session.Projects)
                    {
                        if (ParentThread != null)
                        {
                            if (ParentThread.Running == false)
                            {
                                // Force to exit !
                                break;
                            }
                        }
                        session.OpenProject(project.ID);
                        if (project.SupportsFeature(VNProject.ProjectFeature.INCOMING_MAIL))
                        {
                            ProcessIntegrationsForProject(project, session, integrParams);
                            // The temporary attachment folder is removed after each project's
                            // integrations have run.
                            DeleteTempAttachDir(project);
                        }
                    }
                }

                // Initialize the email integrity checker based on the services running
                IncomingEmailIntegrityChecker integrityChecker = new IncomingEmailIntegrityChecker();
                integrityChecker.Start();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                // Lastly cleanup after ourselves.
                session.CloseSession();
                if (session is IDisposable)
                {
                    ((IDisposable)session).Dispose();
                    session = null;
                }

                // The second Collect reclaims objects whose finalizers ran during
                // WaitForPendingFinalizers.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Processes the incoming email account(s) for this project.
        /// </summary>
        private void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, MailIntegrationParameters integrParams)
        {
            try
            {
                MqMailIntegrationCollection integrations = null;
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " + project.Name, MqEventLog.EventLogLevel.INCOMING_MAIL_2);
                // Now get all email integrations for this project - should be quick, but we do it as close to the loop as possible.
                integrations = new MqMailIntegrationManager(session, project).GetMailIntegrations();

                // Iterate through all mail integration configurations
                Array KeyArray = integrations.Keys;
                MqMailIntegration integration;
                for (int i = 0; i < KeyArray.Length; i++)
                {
                    if (ParentThread != null)
                    {
                        if (ParentThread.Running == false)
                        {
                            // Force to exit !
                            break;
                        }
                    }
                    try
                    {
                        integration = (MqMailIntegration)integrations.GetItem(Convert.ToInt32(KeyArray.GetValue(i)));
                        if (integration.Enabled)
                        {
                            MailboxProcessor mailProcessor = new MailboxProcessor(integration, project, integrParams);
                            mailProcessor.ProcessIncoming();
                        }
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void DeleteTempAttachDir(VNProject project)
        {
            try
            {
                // Cleanup and delete the temporary attachment directory.
                string attachDir = project.DataFilesTempLocation;
                if (Directory.Exists(attachDir))
                {
                    Directory.Delete(attachDir, true);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        
        /// <summary>
        /// Builds the settings shared by all projects. Only UseTidyDLL comes from configuration,
        /// and only the value 1 enables it.
        /// </summary>
        private MailIntegrationParameters GetGlobalMailIntegParams(MqCensusSessionCore session)
        {
            MailIntegrationParameters integrParams = new MailIntegrationParameters();

            const int UNDEFINED = 0;
            int settingValueTidy = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.USE_TIDY_DLL_IN_EMAIL_INTEGRATION));
            
            // This always stays UNDEFINED, so BundleSize keeps its default of 25.
            int bundleSizeSetting = UNDEFINED;
            
            //Default is BundleSize = 25 
            if (bundleSizeSetting > UNDEFINED)
            {
                integrParams.BundleSize = bundleSizeSetting;
            }


            // Default is UseTidyDLL = false
            if (settingValueTidy == 1)
            {
                integrParams.UseTidyDLL = true;
            }
            else
            {
                integrParams.UseTidyDLL = false;
            }            

            return integrParams;
        }

    }
}
