using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.ServiceProcess;
using System.Timers;

namespace MqMailCheck
{
    /// <summary>
    /// Summary description for MqMailCheck.
    /// </summary>
    public class MqMailCheck : ServiceBase, IMqServiceControl
    {
        public static readonly string MqMailCheckServiceName = "MqMailCheck";
        public static readonly string MqMailCheckDisplayName = "Galvovan Mail Integration Agent";
        public static readonly string MqMailCheckHelpText = "HelpDesk Mail Integration Service";

        /// <summary>
        /// This field is static so the static Elapsed handler can stop and restart the same timer.
        /// </summary>
        private static Timer _timer = new Timer();
        private static RunningState _runningState = new RunningState();

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;

        /// <summary>
        /// Default constructor
        /// </summary>
        public MqMailCheck()
        {
            InitializeComponent();

            ServiceName = MqMailCheckServiceName;
            MqEventLog.Source = MqMailCheckServiceName;
        }

        // The main entry point for the process
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new MqMailCheck() };
            ServiceBase.Run(ServicesToRun);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Overridden OnStart method. Starts the reoccurring timer for email processing threads.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logon.User, logon.CenSessionFile, "CENSUS_INTEGRITY_KEY_PLACEHOLDER"))
                {
                    int  interval = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MAIL_CHECK_SERVICE_INTERVAL_MINUTES));
                    // With a missing or zero interval no timer is started, so the service runs but
                    // never checks mail.
                    if (interval > 0)
                    {
                        _runningState.Running = true;
                        //Check for new email interval, converted from minutes to milliseconds
                        _timer = new Timer(interval * 60 * 1000);
                        _timer.Elapsed += new ElapsedEventHandler(ExecuteTimer);
                        _timer.Start();
                    }
                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Stopping the timer first keeps runs from overlapping when one run takes longer than the
        /// interval. The timer restarts only after the run has finished, and only while the
        /// service has not been stopped.
        /// </summary>
        private static void ExecuteTimer(object source, ElapsedEventArgs e)
        {
            _timer.Stop();
            IncomingMailMonitor InMonitor = new IncomingMailMonitor();
            InMonitor.ParentThread = _runningState;
            InMonitor.Start();
            System.GC.Collect();
            if (_runningState.Running)
            {
                _timer.Start();
            }
        }


        /// <summary>
        /// Overridden method of OnStop() to stop all the child threads from running.
        /// </summary>
        protected override void OnStop()
        {
            _timer.Stop();
            // Clearing Running makes the monitor loops exit at their next project or integration
            // check.
            _runningState.Running = false;
        }

        void IMqServiceControl.StopService()
        {
            MqEventLog.LogError("Stopping " + ServiceName + " service because an exception occured.");

            ServiceController myServiceController = new ServiceController(ServiceName);
            myServiceController.Stop();
        }
    }

    /// <summary>
    /// A shared flag that tells the monitor whether it should keep going.
    /// </summary>
    class RunningState : IMqServiceThread
    {
        public bool Running { get; set; }
    }

}
