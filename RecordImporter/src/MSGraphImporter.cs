/*
 * Imports users from Azure Active Directory groups through Microsoft Graph, for each Office 365
 * user import rule whose ShouldExecute allows a run. Each group mapped on a rule is looked up by
 * display name. Each matching Graph group is then passed to MSGraphGroupImporter. A
 * RecordImporterManager resets the rule's counters before that work and records its last-run data
 * after it. Every asynchronous Graph call is waited on synchronously, with a one-hour limit per
 * wait.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using RecordImporter.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
    public class MSGraphImporter
    {
        /// <summary>
        /// Limit in milliseconds (3,600,000), applied to each wait separately, so one mapped group
        /// matching three Graph groups can block for up to four hours.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_GROUP = 60 * 60 * 1000; // One hour

        public MSGraphImporter()
        {
        }
        public void GetUsers(MqCensusSessionCore session)
        {
            // Any exception lands in the single catch below and ends the run for all remaining
            // rules and groups, not only the current one. That includes the AggregateException
            // that Wait throws when a Graph call faults.
            try
            {
                List<ImportRule> importRules = ImportRuleCollection.Load<ImportRule>(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.MicrosoftOffice365, session);
                //Load only timer configured ImportRules to get users from Azure Active Directory
                importRules = importRules.Where(r => r.ShouldExecute()).ToList();
                if (importRules.Count > 0)
                {
                    MqEventLog.LogInformation($"MSGraphImporter.GetAzureUsers. Executing # rules: {importRules.Count}", MqEventLog.EventLogLevel.Verbose);
                    session.Projects.GetUsersProject();
                    foreach (var rule in importRules)
                    {
                        UserImportRule userImportRule = new UserImportRule(session, rule);
                        // One Graph client per rule, built from that rule's client ID, secret,
                        // service URL and tenant. It is shared by that rule's group lookups and
                        // user imports.
                        GraphServiceClient graphClient = new GraphServiceClient(new AzureAuthenticationProvider(rule.ClientID, rule.SecretKey, rule.ServiceURL, rule.TenantID), null);

                        MqEventLog.LogInformation($"GraphServiceClient was created. Interval in minutes = {rule.IntervalInMinutes} Dif time = {(DateTime.Now - rule.LastRun).TotalMinutes} LastRun = {rule.LastRun}\nGroup count {userImportRule.UserGroups.Count} from Rule = {rule.ID}", MqEventLog.EventLogLevel.Verbose);
                        foreach (MappedUserGroup userGroup in userImportRule.UserGroups)
                        {
                            MqEventLog.LogInformation($"GetAzureUsers: Getting  group = {userGroup.ExternalName}", MqEventLog.EventLogLevel.Verbose);
                            // Narrows the rule to the current group before it reaches
                            // MSGraphGroupImporter. The foreach keeps enumerating the list it
                            // obtained when the loop began, not this new one.
                            userImportRule.UserGroups = new List<MappedUserGroup>();
                            userImportRule.UserGroups.Add(userGroup);

                            // The group name goes into the displayName filter between single quotes,
                            // each quote in it doubled as OData string literals require.
                            Task<IGraphServiceGroupsCollectionPage> taskGetGroup = graphClient.Groups.Request().Filter("displayName eq '" + userGroup.ExternalName.Replace("'", "''") + "'").GetAsync();
                            // If the lookup does not finish in time, this group is skipped with a
                            // warning and no finalize.
                            if (taskGetGroup.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP))
                            {
                                IGraphServiceGroupsCollectionPage groups = taskGetGroup.Result;

                                MSGraphGroupImporter msGraphGroupImporter = new MSGraphGroupImporter(userImportRule, session, graphClient);
                                // A new manager per mapped group means InitializeImport zeroes the
                                // rule's totals and log for every group. The rule's counters
                                // therefore hold only what was counted after the last
                                // InitializeImport.
                                RecordImporterManager recordImporterManager = new RecordImporterManager(session.Projects.GetUsersProject(), rule);
                                recordImporterManager.InitializeImport();
                                foreach (Group group in groups)
                                {
                                    Task taskUsers = msGraphGroupImporter.ImportUsers(group, recordImporterManager);
                                    // A timeout only logs a warning and moves on to the next Graph
                                    // group; the import task is not cancelled.
                                    if (taskUsers.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP))
                                    {
                                        MqEventLog.LogInformation($"MSGraphImporter.GetUsers: Finished getting Users from group {group.DisplayName}", MqEventLog.EventLogLevel.Verbose);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning($"MSGraphImporter.GetUsers: Timeout exceeded getting Users from group {group.DisplayName}");
                                    }
                                }
                                // Records the rule's last-run data once per mapped group, after
                                // each of its matching Graph groups finished or timed out.
                                recordImporterManager.FinalizeImport();
                            }
                            else
                            {
                                MqEventLog.LogWarning($"MSGraphImporter.GetUsers: Timeout exceeded getting group {userGroup.ExternalName}");
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("GetAzureUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Important);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"GetAzureUsers: { ex}");
            }
        }
    }
    public partial class RecordImporterManager
    {
        ImportRule _rule;

        public RecordImporterManager(VNProject projectImportTo, ImportRule rule)
        {
            _projectImportTo = projectImportTo;
            _rule = rule;
        }
        /// <summary>
        /// Call before importing. It clears the rule's processed, error, added, imported and
        /// synchronized totals and its log text, so counts from an earlier run do not carry over.
        /// </summary>
        public void InitializeImport()
        {
            _rule.TotalProcessed = 0;
            _rule.TotalErrors = 0;
            _rule.TotalAdded = 0;
            _rule.TotalImported = 0;
            _rule.TotalSynchronized = 0;
            _rule.Log = "";
        }
        /// <summary>
        /// Call after importing. It does not reset the totals, so calling it again on the same
        /// manager records the sums accumulated since InitializeImport.
        /// </summary>
        public void FinalizeImport()
        {
            _rule.SetLastRunData();
        }
    }
    public partial class MappedUserGroup
    {
        public MappedUserGroup(
            VNProject projectUsers)
        {
            _projectUsers = projectUsers;
        }

        public int InternalID { get; set; }
        public string ExternalName { get; set; }
        public string InternalName { get; set; }

        /// <summary>
        /// Reads the internal group's name from tblGroup in the users project's data store, looked
        /// up by InternalID. For ID 7 the query is SELECT [tName] FROM [tblGroup]  WHERE nID = 7.
        /// With no project, or on an error (which is logged), InternalName keeps its earlier value.
        /// </summary>
        public void GetInternalName()
        {
            try
            {
                if (_projectUsers != null)
                {
                    StringBuilder strSQLType = new StringBuilder();
                    strSQLType.Append("SELECT [tName] FROM [tblGroup] ");
                    strSQLType.Append($" WHERE nID = {InternalID}");
                    InternalName = _projectUsers.DataStore(VNDBUtils.VNDataStore.DataStoreType.Projects).ExecuteScalar(strSQLType.ToString()).IfNull();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"GetInternalName:{ ex}");
            }
        }
    }
}
