using MqCenCore;
using Newtonsoft.Json.Linq;
using RecordImporter;
using System;
using System.IO;
using Xunit;

namespace MqTests
{
    /// <summary>
    /// The user imports, run as the example runs them against the stand-in server and its sample
    /// data, with the sample rows in a new database.
    /// </summary>
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// Static, so the listener starts once when the class is first used and keeps running for
        /// all tests; nothing here stops it.
        /// </summary>
        private static readonly System.Net.HttpListener _standIn = StandInServer.Program.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json"), "http://127.0.0.1:8085/");
        private readonly TestDatabase _db = new TestDatabase();
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();

        public ImportTests()
        {
            // The seed rows have to be in place before the session opens. The tests read and
            // update tblImportRule rows 1 and 2 and tblImportRuleGroup, so these rows must supply
            // them.
            _db.Store.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-rows.sql")));
            Environment.SetEnvironmentVariable("MQ_GRAPH_BASE_URL", "http://127.0.0.1:8085/v1.0");
            _session.OpenTrustedSession("tests", Path.Combine(_db.Folder, "mq.db"), "");
        }

        public void Dispose()
        {
            _session.CloseSession();
        }

        /// <summary>
        /// The column is pasted into the SQL text rather than bound, so callers can pass an
        /// expression such as "Location || ''" as well as a plain column name.
        /// </summary>
        private object Account(string column, string externalID)
        {
            return _db.Scalar("SELECT " + column + " FROM tblUserAccount WHERE ExternalID = @p0", externalID);
        }

        /// <summary>
        /// Scalar returns object, so the count is converted to long; the asserts compare it with
        /// long literals such as 7L.
        /// </summary>
        private long Count(string sql)
        {
            return Convert.ToInt64(_db.Scalar(sql));
        }

        [Fact]
        public void PowerSchoolImportAddsThenUpdatesAccounts()
        {
            new PowerSchoolConnector().ImportUsers(_session);

            // Ordering by nID checks the order in which the accounts were added, not just which
            // ones were added.
            Assert.Equal("t1,t11,t12,s101,s102,t21,s201", _db.Scalar("SELECT group_concat(ExternalID) FROM (SELECT ExternalID FROM tblUserAccount ORDER BY nID)"));
            Assert.Equal(2L, Account("Category", "t11"));
            Assert.Equal(3L, Account("Category", "t12"));
            Assert.Equal(1L, Account("Category", "s101"));
            Assert.Equal("Springfield School District", Account("Organization_Name", "s201"));
            // The student's location goes down to the grade and room levels below the school,
            // while the teacher at the next assert stops at the school itself.
            Assert.Equal(_db.Scalar("SELECT nID FROM tblLocation WHERE tFullName = 'USA\\Springfield\\Lincoln Elementary\\5\\Room 12'"), Account("Location", "s101"));
            Assert.Equal(_db.Scalar("SELECT nID FROM tblLocation WHERE tFullName = 'USA\\Springfield\\Lincoln Elementary'"), Account("Location", "t12"));
            Assert.Equal("T011", Account("Homeroom_Teacher", "s102"));
            Assert.Equal("T021", Account("Homeroom_Teacher", "s201"));
            Assert.Equal(11L, Count("SELECT COUNT(*) FROM tblLocation"));
            Assert.Equal("Springfield School District|0b6c2f0e-district-42", _db.Scalar("SELECT group_concat(tName || '|' || tExternalID) FROM tblOrganization"));
            // The seven added accounts match the seven ExternalIDs listed above.
            Assert.Equal(7L, _db.Scalar("SELECT nTotalAdded FROM tblImportRule WHERE nID = 1"));

            _db.Store.ExecuteNonQuery("DELETE FROM tblUserAccount WHERE ExternalID = 't12'");
            // The rerun comes right after the first run, and the count stays at 6, so t12 is not
            // added back until tLastRun is moved into the past below.
            new PowerSchoolConnector().ImportUsers(_session);
            Assert.Equal(6L, Count("SELECT COUNT(*) FROM tblUserAccount"));

            _db.Store.ExecuteNonQuery("UPDATE tblImportRule SET tLastRun = '2000-01-01 00:00:00'");
            new PowerSchoolConnector().ImportUsers(_session);
            Assert.Equal(7L, Count("SELECT COUNT(*) FROM tblUserAccount"));
            // The highest nID left is 7 (s201), so the re-added t12 gets 8 rather than its old 3.
            Assert.Equal(8L, Account("nID", "t12"));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM tblOrganization"));
            Assert.Equal(11L, Count("SELECT COUNT(*) FROM tblLocation"));
            // The tally gives 1 added (t12) and 6 synchronized (the accounts still present). It
            // holds only the last run, since the first run had recorded 7 added.
            Assert.Equal("1|6", _db.Scalar("SELECT nTotalAdded || '|' || nTotalSynchronized FROM tblImportRule WHERE nID = 1"));
        }

        [Fact]
        public void PowerSchoolImportTakesSchoolWithoutAddressAndStudentWithoutSchedule()
        {
            // Removing the second school's addresses and one student's schedule_setup must not
            // change which accounts are imported. The edited copy is served from its own listener
            // on port 8086.
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json")));
            ((JObject)data["powerschool"]["schools"][1]).Remove("addresses");
            ((JObject)data["powerschool"]["schools"][0]["students"][1]).Remove("schedule_setup");
            string strFile = Path.Combine(_db.Folder, "data.json");
            File.WriteAllText(strFile, data.ToString());
            StandInServer.Program.Start(strFile, "http://127.0.0.1:8086/");
            // Only the PowerSchool rule is redirected; the other tests keep using port 8086's
            // sibling on 8085.
            _db.Store.ExecuteNonQuery("UPDATE tblImportRule SET tServiceURL = 'http://127.0.0.1:8086/'");

            new PowerSchoolConnector().ImportUsers(_session);

            Assert.Equal("t1,t11,t12,s101,s102,t21,s201", _db.Scalar("SELECT group_concat(ExternalID) FROM (SELECT ExternalID FROM tblUserAccount ORDER BY nID)"));
        }

        [Fact]
        public void PowerSchoolWrongSecretAddsNothing()
        {
            _db.Store.ExecuteNonQuery("UPDATE tblImportRule SET tSecretKey = 'wrong'");

            new PowerSchoolConnector().ImportUsers(_session);

            Assert.Equal(0L, Count("SELECT COUNT(*) FROM tblUserAccount"));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM tblOrganization"));
        }
    
        [Fact]
        public void GraphImportPagesGroupMembersIntoTheInternalGroup()
        {
            // Location 40 has the same full name as the school, so u-1 is expected to link to this
            // existing row by its id.
            _db.Store.ExecuteNonQuery("INSERT INTO tblLocation (nID, tShortName, nLevel, tFullName) VALUES (40, 'Lincoln Elementary', 3, 'USA\\Springfield\\Lincoln Elementary')");

            new MSGraphImporter().GetUsers(_session);

            Assert.Equal("u-1,u-2,u-3", _db.Scalar("SELECT group_concat(ExternalID) FROM (SELECT ExternalID FROM tblUserAccount ORDER BY nID)"));
            Assert.Equal(3L, Count("SELECT COUNT(*) FROM tblGroupMember WHERE nGroupID = 1"));
            Assert.Equal("ghale@springfield.example", Account("Name", "u-2"));
            Assert.Equal(2L, Account("Category", "u-3"));
            Assert.Equal(40L, Account("Location", "u-1"));
            // Appending '' makes SQLite return text, so this passes only if u-3's Location column
            // holds the text Annex.
            Assert.Equal("Annex", Account("Location || ''", "u-3"));

            _db.Store.ExecuteNonQuery("UPDATE tblImportRule SET tLastRun = '2000-01-01 00:00:00'");
            new MSGraphImporter().GetUsers(_session);
            Assert.Equal(3L, Count("SELECT COUNT(*) FROM tblUserAccount"));
            Assert.Equal(3L, Count("SELECT COUNT(*) FROM tblGroupMember"));
            // After the rerun, the tallies show 0 added and 3 synchronized, which matches the
            // unchanged three accounts and memberships.
            Assert.Equal("0|3", _db.Scalar("SELECT nTotalAdded || '|' || nTotalSynchronized FROM tblImportRule WHERE nID = 2"));
        }

        [Fact]
        public void GraphImportFindsGroupWhoseNameHasAQuote()
        {
            _db.Store.ExecuteNonQuery("UPDATE tblImportRuleGroup SET tExternalName = 'Principal''s Office'");

            new MSGraphImporter().GetUsers(_session);

            Assert.Equal("u-9", _db.Scalar("SELECT group_concat(ExternalID) FROM tblUserAccount"));
        }

        [Theory]
        [InlineData("UPDATE tblImportRuleGroup SET tExternalName = 'Lincoln''s Teachers'")]
        [InlineData("UPDATE tblImportRule SET tSecretKey = 'wrong' WHERE nID = 2")]
        public void GraphImportOfUnknownGroupOrWithWrongCredentialsAddsNothing(string sql)
        {
            _db.Store.ExecuteNonQuery(sql);

            new MSGraphImporter().GetUsers(_session);

            Assert.Equal(0L, Count("SELECT COUNT(*) FROM tblUserAccount"));
        }
    }
}
