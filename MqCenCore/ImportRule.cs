using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A field of the source system that fills a field of the record.
    /// </summary>
    public class MappedField
    {
        public int FieldID { get; set; }
        public string ExternalFieldName { get; set; }
    }

    /// <summary>
    /// The value a field gets when the source gives none.
    /// </summary>
    public class DefaultValueField
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// A rule that imports records from a source system on an interval, with its mapped fields,
    /// default values and the totals of its last run.
    /// </summary>
    public class ImportRule
    {
        public enum ImportEntityType
        {
            User = 1
        }

        public enum SourceSystemType
        {
            PowerSchool = 1,
            MicrosoftOffice365 = 2
        }

        private const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
        private MqCensusSessionCore _session;

        public int ID { get; set; }
        public string ServiceURL { get; set; }
        public string ClientID { get; set; }
        public string SecretKey { get; set; }
        public string TenantID { get; set; }
        public int IntervalInMinutes { get; set; }
        public DateTime LastRun { get; set; }
        public int TotalProcessed { get; set; }
        public int TotalErrors { get; set; }
        public int TotalAdded { get; set; }
        public int TotalImported { get; set; }
        public int TotalSynchronized { get; set; }
        public string Log { get; set; }
        public List<MappedField> MappedFields { get; set; } = new List<MappedField>();
        public List<DefaultValueField> DefaultValues { get; set; } = new List<DefaultValueField>();

        internal void Load(MqCensusSessionCore session, DataRow row)
        {
            _session = session;
            ID = Convert.ToInt32(row["nID"]);
            ServiceURL = MqCenUtils.IfNull(row["tServiceURL"]);
            ClientID = MqCenUtils.IfNull(row["tClientID"]);
            SecretKey = MqCenUtils.IfNull(row["tSecretKey"]);
            TenantID = MqCenUtils.IfNull(row["tTenantID"]);
            IntervalInMinutes = MqCenUtils.IfNullL(row["nIntervalInMinutes"]);
            LastRun = row["tLastRun"] == DBNull.Value ? DateTime.MinValue : DateTime.ParseExact((string)row["tLastRun"], DATE_FORMAT, CultureInfo.InvariantCulture);
            Log = MqCenUtils.IfNull(row["tLog"]);
            foreach (DataRow field in session.DataStore.ExecuteTable("SELECT nFieldID, tExternalFieldName FROM tblImportRuleField WHERE nImportRuleID = @p0", ID).Rows)
            {
                MappedFields.Add(new MappedField { FieldID = Convert.ToInt32(field["nFieldID"]), ExternalFieldName = (string)field["tExternalFieldName"] });
            }
            foreach (DataRow value in session.DataStore.ExecuteTable("SELECT nFieldID, tDefaultValue FROM tblImportRuleDefault WHERE nImportRuleID = @p0", ID).Rows)
            {
                AddDefaultValue(UserAccount.DtsFields.All.First(f => f.ID == Convert.ToInt32(value["nFieldID"])), MqCenUtils.IfNull(value["tDefaultValue"]));
            }
        }

        /// <summary>
        /// Sets the field's default value for this run, in place of any it had.
        /// </summary>
        public void AddDefaultValue(DtsField field, string value)
        {
            DefaultValues.RemoveAll(d => d.FieldID == field.ID);
            DefaultValues.Add(new DefaultValueField { FieldID = field.ID, DefaultValue = value });
        }

        /// <summary>
        /// The mapped source fields, comma separated.
        /// </summary>
        public string GetExternalFieldNamesList()
        {
            return string.Join(",", MappedFields.Select(f => f.ExternalFieldName));
        }

        /// <summary>
        /// Whether the rule's interval has passed since its last run.
        /// </summary>
        public bool ShouldExecute()
        {
            return (DateTime.Now - LastRun).TotalMinutes >= IntervalInMinutes;
        }

        /// <summary>
        /// Stores now as the last run, with the run's totals and log.
        /// </summary>
        public void SetLastRunData()
        {
            LastRun = DateTime.Now;
            _session.DataStore.ExecuteNonQuery("UPDATE tblImportRule SET tLastRun = @p0, nTotalProcessed = @p1, nTotalErrors = @p2, nTotalAdded = @p3, nTotalImported = @p4, nTotalSynchronized = @p5, tLog = @p6 WHERE nID = @p7",
                LastRun.ToString(DATE_FORMAT, CultureInfo.InvariantCulture), TotalProcessed, TotalErrors, TotalAdded, TotalImported, TotalSynchronized, Log, ID);
        }
    }

    /// <summary>
    /// Reads import rules.
    /// </summary>
    public static class ImportRuleCollection
    {
        /// <summary>
        /// The rules for this kind of record from this source system.
        /// </summary>
        public static List<T> Load<T>(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceType, MqCensusSessionCore session) where T : ImportRule, new()
        {
            List<T> rules = new List<T>();
            foreach (DataRow row in session.DataStore.ExecuteTable("SELECT * FROM tblImportRule WHERE nEntityType = @p0 AND nSourceType = @p1 ORDER BY nID", (int)entityType, (int)sourceType).Rows)
            {
                T rule = new T();
                rule.Load(session, row);
                rules.Add(rule);
            }
            return rules;
        }
    }
}
