/*
 * Pages through the members of a Microsoft Graph group and feeds each page into the import rule.
 * It asks only for the external fields the rule maps, turns each page into a DataTable, lets
 * MSGraphDataConverter adjust the values, and then calls the rule's Import. The loop stops on an
 * empty page or when there is no next page. Any exception is logged and not rethrown.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
	class MSGraphGroupImporter
	{
		private MqCensusSessionCore _session;
		private UserImportRule _importRule;
		private GraphServiceClient _graphSvcClient;
		public MSGraphGroupImporter(UserImportRule importRule, MqCensusSessionCore session, GraphServiceClient graphSvcClient)
		{
			_session = session;
			_importRule = importRule;
			_graphSvcClient = graphSvcClient;
		}

		public async Task ImportUsers(Microsoft.Graph.Group group, RecordImporterManager recordImporterManager)
		{
			try
			{
				IGroupMembersCollectionWithReferencesPage usersPage = null;
				MqEventLog.LogInformation("MSGraphGroupImporter.ImportUsers: Getting Users from group " + group.DisplayName, MqEventLog.EventLogLevel.Verbose);
				var strFields = _importRule.ImpRuleDefinition.GetExternalFieldNamesList();
				// The Select call limits the returned member properties to the external field
				// names that the rule's definition maps.
				usersPage = await _graphSvcClient.Groups[group.Id].Members.Request().Select(strFields).GetAsync();
				while (usersPage != null)
				{
					MqEventLog.LogInformation("MSGraphGroupImporter, GetAzureUsers: there are " + usersPage.Count + " to import from group: '" +
						group.DisplayName + "'");
					if (usersPage.Count == 0)
					{
						break;
					}

					// The page count is added before conversion and import, so TotalProcessed
					// counts every member fetched, whatever Import later does with the rows.
					_importRule.ImpRuleDefinition.TotalProcessed += usersPage.Count;

					DataTableConverter dataConverter = new DataTableConverter(false);
					System.Data.DataTable datatable = dataConverter.Convert(usersPage);

					MSGraphDataConverter convert = new MSGraphDataConverter();
					convert.ConvertAll(datatable, _session, _graphSvcClient, _importRule.ImpRuleDefinition);

					_importRule.Import(datatable);

					if (usersPage.NextPageRequest != null)
					{
						MqEventLog.LogInformation("MSGraphGroupImporter. GetAzureUsers: there are more users to import from " +group.DisplayName);
						// The next page replaces the current one, and the loop repeats with it.
						usersPage = await usersPage.NextPageRequest.GetAsync();
					}
					else
					{
						break;
					}
				}
			}
			catch (Exception exc)
			{
				// An error here ends the paging, and pages already imported stay imported.
				MqEventLog.LogError(exc);
			}

		}

	}
}
