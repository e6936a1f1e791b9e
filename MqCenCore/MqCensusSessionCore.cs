/*
 * Opens a product database file and holds what a session needs from it: the data store, a settings
 * reader and the list of projects, read once when the session opens. A service reads the user and
 * the database file from the key=value logon file, then calls OpenTrustedSession. The settings
 * manager, the project collection and each project all reach the database through the store the
 * session opened, so they are only usable after a successful open and until CloseSession. Each
 * project keeps a reference back to its session, which it uses for its folder paths and its store.
 */
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A key=value file beside the executable that names the service's user and its database file.
    /// </summary>
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string path)
        {
            // Builds the dictionary from the lines that hold '=', splitting each at its first '='
            // and trimming both sides; for "User = x=y" the key is "User" and the value "x=y". A
            // key given twice makes ToDictionary throw, and a missing file makes ReadAllLines
            // throw.
            Dictionary<string, string> values = File.ReadAllLines(path)
                .Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            // An absent key leaves the property empty rather than null.
            User = values.ContainsKey("User") ? values["User"] : "";
            CenSessionFile = values.ContainsKey("CenSessionFile") ? values["CenSessionFile"] : "";
        }

        public string User { get; private set; }

        /// <summary>
        /// The database file.
        /// </summary>
        public string CenSessionFile { get; private set; }

        public static string GetServiceLogonInfoFile()
        {
            // BaseDirectory is the folder the program runs from, so the file is looked for beside
            // the executable whatever the working directory is.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MqLogonInfo.txt");
        }
    }

    /// <summary>
    /// A session on the product's database, with its settings and projects.
    /// </summary>
    public class MqCensusSessionCore
    {
        public VNDataStore DataStore { get; private set; }
        public string SessionFile { get; private set; }
        public ConfigurationItemManager Settings { get; private set; }
        public VNProjectCollection Projects { get; private set; }

        /// <summary>
        /// Opens the database file for the user. The key is taken as the caller gives it.
        /// </summary>
        public bool OpenTrustedSession(string user, string sessionFile, string key)
        {
            try
            {
                // A missing file returns false before any property is set, so the session's
                // properties stay as they were.
                if (!File.Exists(sessionFile))
                {
                    MqEventLog.LogError("MqCensusSessionCore.OpenTrustedSession, no database file '" + sessionFile + "' for user " + user);
                    return false;
                }
                // The full path is kept because each project's DataFilesTempLocation builds its
                // folder from this file's directory.
                SessionFile = Path.GetFullPath(sessionFile);
                DataStore = new VNDataStore(SessionFile);
                // The store must exist before the settings manager and the projects, which both
                // query through it.
                Settings = new ConfigurationItemManager(DataStore);
                Projects = new VNProjectCollection();
                // Projects are read only here, in ID order; OpenProject and GetUsersProject search
                // this list and do not see projects added to the table later.
                foreach (DataRow row in DataStore.ExecuteTable("SELECT nID, tName, bIncomingMail, bUsers FROM tblProject ORDER BY nID").Rows)
                {
                    Projects.Add(new VNProject(this, row));
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while opening is logged and reported as false; properties set before
                // the failure stay set.
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public VNProject OpenProject(int id)
        {
            // Returns null when no loaded project has the ID.
            return Projects.FirstOrDefault(p => p.ID == id);
        }

        public void CloseSession()
        {
            // The null check makes a second call do nothing.
            if (DataStore != null)
            {
                DataStore.Close();
                DataStore = null;
            }
        }
    }

    /// <summary>
    /// The rows of the settings table and of the per-project properties table.
    /// </summary>
    public class ConfigurationItemManager
    {
        public enum Setting
        {
            MAIL_CHECK_SERVICE_INTERVAL_MINUTES,
            USE_TIDY_DLL_IN_EMAIL_INTEGRATION
        }

        public enum Property
        {
            CEN_CONNECTION_TIMEOUT_SECONDS,
            CEN_READ_TIMEOUT_SECONDS
        }

        private VNDataStore _dataStore;

        public ConfigurationItemManager(VNDataStore dataStore)
        {
            _dataStore = dataStore;
        }

        public object GetSettingValue(Setting setting)
        {
            // The enum member's name is matched against tName, so renaming a member changes which
            // row is read; the raw tValue object is returned for the caller to convert.
            return _dataStore.ExecuteScalar("SELECT tValue FROM tblSetting WHERE tName = @p0", setting.ToString());
        }

        public object GetPropertyValue(Property property, VNProject project)
        {
            // The same lookup, but for one project, keyed by the project's ID and the property's
            // name.
            return _dataStore.ExecuteScalar("SELECT tValue FROM tblProjectProperty WHERE nProjectID = @p0 AND tName = @p1", project.ID, property.ToString());
        }
    }

    /// <summary>
    /// The projects of a session.
    /// </summary>
    public class VNProjectCollection : List<VNProject>
    {
        /// <summary>
        /// The project that holds the user accounts.
        /// </summary>
        public VNProject GetUsersProject()
        {
            // Gives the first project flagged as the users project, in ID order, or null when none
            // is flagged.
            return this.FirstOrDefault(p => p.IsUsersProject);
        }
    }

    /// <summary>
    /// One project: its records, features and folders.
    /// </summary>
    public class VNProject
    {
        public enum ProjectFeature
        {
            INCOMING_MAIL
        }

        private bool _blnIncomingMail;

        public VNProject(MqCensusSessionCore session, DataRow row)
        {
            Session = session;
            ID = Convert.ToInt32(row["nID"]);
            Name = MqCenUtils.IfNull(row["tName"]);
            // A flag counts as set only when its column reads as 1; null, non-numeric and other
            // values give false.
            _blnIncomingMail = MqCenUtils.IfNullL(row["bIncomingMail"]) == 1;
            IsUsersProject = MqCenUtils.IfNullL(row["bUsers"]) == 1;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public MqCensusSessionCore Session { get; private set; }
        public bool IsUsersProject { get; private set; }

        public bool SupportsFeature(ProjectFeature feature)
        {
            // INCOMING_MAIL is the only feature, so this returns the stored incoming-mail flag.
            return feature == ProjectFeature.INCOMING_MAIL && _blnIncomingMail;
        }

        /// <summary>
        /// The project's folder for temporary files, beside the database file.
        /// </summary>
        public string DataFilesTempLocation
        {
            // For a database file at /data/cen.db and project 3 this gives
            // /data/ProjectFiles/3/Temp; the folder is not created here.
            get { return Path.Combine(Path.GetDirectoryName(Session.SessionFile), "ProjectFiles", ID.ToString(), "Temp"); }
        }

        public VNDBUtils.DtsRecordCollection Records
        {
            // Each read builds a new collection over this project.
            get { return new VNDBUtils.DtsRecordCollection(this); }
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            // Whatever type is asked for, the session's single store is returned.
            return Session.DataStore;
        }
    }
}
