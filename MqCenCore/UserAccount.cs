using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A field of a record: its ID and the column that holds it.
    /// </summary>
    public class DtsField
    {
        public DtsField(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// An account of the users project.
    /// </summary>
    public class UserAccount
    {
        public enum CategoryEnum
        {
            Student = 1,
            Teacher = 2,
            Employee_NonInstructional = 3
        }

        /// <summary>
        /// The fields of an account.
        /// </summary>
        public static class DtsFields
        {
            public static readonly DtsField Name = new DtsField(1, "Name");
            public static readonly DtsField First_Name = new DtsField(2, "First_Name");
            public static readonly DtsField Last_Name = new DtsField(3, "Last_Name");
            public static readonly DtsField Email = new DtsField(4, "Email");
            public static readonly DtsField ExternalID = new DtsField(5, "ExternalID");
            public static readonly DtsField Category = new DtsField(6, "Category");
            public static readonly DtsField Location = new DtsField(7, "Location");
            public static readonly DtsField Homeroom_Teacher = new DtsField(8, "Homeroom_Teacher");
            public static readonly DtsField Organization_Name = new DtsField(9, "Organization_Name");

            public static readonly DtsField[] All = { Name, First_Name, Last_Name, Email, ExternalID, Category, Location, Homeroom_Teacher, Organization_Name };
        }

        public string Name { get; set; }
    }

    /// <summary>
    /// The accounts of the users project.
    /// </summary>
    public class UserAccountCollection
    {
        private MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The first account whose fields hold the values, given as field name, value, field name, value, ...
        /// </summary>
        public UserAccount FindFirst(params object[] fieldsAndValues)
        {
            string strWhere = string.Join(" AND ", Enumerable.Range(0, fieldsAndValues.Length / 2).Select(i => "[" + fieldsAndValues[2 * i] + "] = @p" + i));
            object[] values = Enumerable.Range(0, fieldsAndValues.Length / 2).Select(i => fieldsAndValues[2 * i + 1]).ToArray();
            object name = _session.DataStore.ExecuteScalar("SELECT Name FROM tblUserAccount WHERE " + strWhere + " ORDER BY nID LIMIT 1", values);
            return name == null ? null : new UserAccount { Name = MqUtilsNET.MqCenUtils.IfNull(name) };
        }
    }

    /// <summary>
    /// A place in the hierarchy country, city, building or school, floor, room.
    /// </summary>
    public class VNLocation
    {
        public enum LevelEnum
        {
            Country = 1,
            City = 2,
            BuildingSchool = 3,
            Floor = 4,
            Room = 5
        }

        private MqCensusSessionCore _session;

        public VNLocation(MqCensusSessionCore session, int id = 0)
        {
            _session = session;
            ID = id;
        }

        public int ID { get; set; }
        public string ShortName { get; set; }
        public LevelEnum Level { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string Building_School { get; set; }
        public string Floor { get; set; }

        /// <summary>
        /// The names of the location's parents above the level, then its own, joined with backslashes.
        /// </summary>
        public string GetFullName(LevelEnum level)
        {
            return string.Join("\\", new[] { Country, City, Building_School, Floor }.Take((int)level - 1).Concat(new[] { ShortName }));
        }

        /// <summary>
        /// Adds the location unless one of the same full name is there; ID is then the location's.
        /// </summary>
        public void Add()
        {
            string strFullName = GetFullName(Level);
            _session.DataStore.ExecuteNonQuery("INSERT OR IGNORE INTO tblLocation (tShortName, nLevel, tFullName) VALUES (@p0, @p1, @p2)", ShortName, (int)Level, strFullName);
            ID = System.Convert.ToInt32(_session.DataStore.ExecuteScalar("SELECT nID FROM tblLocation WHERE tFullName = @p0", strFullName));
        }
    }

    /// <summary>
    /// The locations of a project.
    /// </summary>
    public class VNLocationCollection
    {
        private MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
        }

        /// <summary>
        /// The first location whose full name, or else short name, is the text; null when none is.
        /// </summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            DataTable table = _session.DataStore.ExecuteTable("SELECT nID, tShortName, nLevel FROM tblLocation WHERE tFullName = @p0 OR tShortName = @p0 ORDER BY tFullName = @p0 DESC, nID LIMIT 1", key);
            if (table.Rows.Count == 0)
            {
                return null;
            }
            DataRow row = table.Rows[0];
            return new VNLocation(_session, System.Convert.ToInt32(row["nID"])) { ShortName = MqUtilsNET.MqCenUtils.IfNull(row["tShortName"]), Level = (VNLocation.LevelEnum)System.Convert.ToInt32(row["nLevel"]) };
        }
    }

    /// <summary>
    /// An organisation that accounts belong to.
    /// </summary>
    public class OrganizationAccount
    {
        public string ExternalID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The organisations.
    /// </summary>
    public class OrganizationCollection
    {
        private MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(string name)
        {
            return _session.DataStore.ExecuteScalar("SELECT nID FROM tblOrganization WHERE tName = @p0", name) != null;
        }

        /// <summary>
        /// Adds the organisation and returns its ID.
        /// </summary>
        public int Create(OrganizationAccount organization)
        {
            return System.Convert.ToInt32(_session.DataStore.ExecuteScalar("INSERT INTO tblOrganization (tName, tExternalID) VALUES (@p0, @p1); SELECT last_insert_rowid();", organization.Name, organization.ExternalID));
        }
    }
}
