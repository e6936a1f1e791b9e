/*
 * Writes rows from an outside source into tblUserAccount under one import rule. The constructor
 * loads the rule's group mappings once; each Import call then handles every row independently. For
 * each row it merges defaults with mapped values, turns a location name into an ID, then updates
 * or inserts by ExternalID and adds group memberships. Running totals and error text accumulate on
 * the rule object across calls.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Imports rows into the users project through an import rule's mapped fields and default values.
    /// </summary>
    public class UserImportRule
    {
        private MqCensusSessionCore _session;

        public UserImportRule(MqCensusSessionCore session, ImportRule rule)
        {
            _session = session;
            ImpRuleDefinition = rule;
            UserGroups = new List<MappedUserGroup>();
            // One mapping per tblImportRuleGroup row for this rule; @p0 is bound to rule.ID.
            foreach (DataRow row in session.DataStore.ExecuteTable("SELECT tExternalName, nInternalID FROM tblImportRuleGroup WHERE nImportRuleID = @p0", rule.ID).Rows)
            {
                MappedUserGroup group = new MappedUserGroup(session.Projects.GetUsersProject())
                {
                    ExternalName = (string)row["tExternalName"],
                    InternalID = Convert.ToInt32(row["nInternalID"])
                };
                group.GetInternalName();
                UserGroups.Add(group);
            }
        }

        public ImportRule ImpRuleDefinition { get; private set; }

        /// <summary>
        /// The directory groups the rule imports; each account joins their internal groups.
        /// </summary>
        public List<MappedUserGroup> UserGroups { get; set; }

        /// <summary>
        /// Each row becomes an account: the account with the row's external ID is updated, or one is
        /// added. A location given by name is stored as the location's ID.
        /// </summary>
        public void Import(DataTable table)
        {
            // Locations are loaded once per call and shared by all rows.
            VNLocationCollection locations = new VNLocationCollection(_session, _session.Projects.GetUsersProject());
            foreach (DataRow row in table.Rows)
            {
                try
                {
                    // Defaults are the starting values. A FieldID repeated in DefaultValues makes
                    // ToDictionary throw, so every row would be counted as an error.
                    Dictionary<int, string> values = ImpRuleDefinition.DefaultValues.ToDictionary(d => d.FieldID, d => d.DefaultValue);
                    foreach (MappedField field in ImpRuleDefinition.MappedFields)
                    {
                        string strValue = VNDataRow.Get(row, field.ExternalFieldName);
                        // An empty value keeps the default, and VNDataRow.Get also returns "" for
                        // a column the table lacks. For example, a default Location and an empty
                        // cell leave the default in place.
                        if (strValue != "")
                        {
                            values[field.FieldID] = strValue;
                        }
                    }
                    string strLocation;
                    int intLocationID;
                    // Numeric text such as "12" is taken as an ID as is. Other text is looked up,
                    // and stays as text when no location matches.
                    if (values.TryGetValue(UserAccount.DtsFields.Location.ID, out strLocation) && !int.TryParse(strLocation, out intLocationID))
                    {
                        VNLocation location = locations.FirstWithAnyKey(strLocation);
                        if (location != null)
                        {
                            values[UserAccount.DtsFields.Location.ID] = location.ID.ToString();
                        }
                    }

                    // Values whose field ID matches no DtsField are dropped. The parameters are
                    // built in the same order as the fields, so field N is bound to @pN.
                    List<DtsField> fields = UserAccount.DtsFields.All.Where(f => values.ContainsKey(f.ID)).ToList();
                    object[] parameters = fields.Select(f => (object)values[f.ID]).ToArray();
                    string strExternalID;
                    values.TryGetValue(UserAccount.DtsFields.ExternalID.ID, out strExternalID);
                    // ExecuteScalar returns null when no row matches, which selects the insert
                    // path.
                    object accountID = _session.DataStore.ExecuteScalar("SELECT nID FROM tblUserAccount WHERE ExternalID = @p0", strExternalID);
                    if (accountID == null)
                    {
                        // The trailing SELECT last_insert_rowid() runs in the same command, so
                        // accountID becomes the new row's ID for the group inserts. Two fields A
                        // and B give "INSERT INTO tblUserAccount (A, B) VALUES (@p0, @p1); ...".
                        accountID = _session.DataStore.ExecuteScalar("INSERT INTO tblUserAccount (" + string.Join(", ", fields.Select(f => f.Name)) + ") VALUES ("
                            + string.Join(", ", fields.Select((f, i) => "@p" + i)) + "); SELECT last_insert_rowid();", parameters);
                        ImpRuleDefinition.TotalAdded++;
                    }
                    else
                    {
                        // The account ID is appended after the field values, so with three fields
                        // the statement ends "C = @p2 WHERE nID = @p3".
                        _session.DataStore.ExecuteNonQuery("UPDATE tblUserAccount SET " + string.Join(", ", fields.Select((f, i) => f.Name + " = @p" + i)) + " WHERE nID = @p" + fields.Count,
                            parameters.Concat(new[] { accountID }).ToArray());
                        ImpRuleDefinition.TotalSynchronized++;
                    }
                    foreach (MappedUserGroup group in UserGroups)
                    {
                        _session.DataStore.ExecuteNonQuery("INSERT OR IGNORE INTO tblGroupMember (nGroupID, nUserAccountID) VALUES (@p0, @p1)", group.InternalID, accountID);
                    }
                    // This is counted only after the group inserts succeed. A row whose membership
                    // insert throws is counted in TotalAdded or TotalSynchronized and in
                    // TotalErrors, but not here.
                    ImpRuleDefinition.TotalImported++;
                }
                catch (Exception ex)
                {
                    // A failing row is counted and its message appended to the rule's Log, and the
                    // loop continues. Writes already made for that row are not undone here.
                    ImpRuleDefinition.TotalErrors++;
                    ImpRuleDefinition.Log += ex.Message + Environment.NewLine;
                    MqEventLog.LogError(ex);
                }
            }
        }
    }

    public partial class RecordImporterManager
    {
        private VNProject _projectImportTo;
    }

    public partial class MappedUserGroup
    {
        private VNProject _projectUsers;
    }
}
