using MqCenCore;
using MqUtilsNET;
using RecordImporter;

namespace RecordImporterExample
{
    /// <summary>
    /// Runs the due user import rules once: PowerSchool, then Office 365. The database is the one
    /// that MqLogonInfo.txt beside the executable names, as for the mail service.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            MqEventLog.Source = "RecordImporterExample";
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (session.OpenTrustedSession(logon.User, logon.CenSessionFile, "CENSUS_INTEGRITY_KEY_PLACEHOLDER"))
            {
                new PowerSchoolConnector().ImportUsers(session);
                new MSGraphImporter().GetUsers(session);
            }
            session.CloseSession();
        }
    }
}
