/*
 * Runs user imports from the PowerSchool school system, one import rule at a time, after getting
 * an OAuth access token for each rule from that rule's own client credentials. ImportUsers loads
 * the PowerSchool user rules, keeps the ones that are due, and blocks on GetAuthenticationToken
 * before it hands the token to PowerSchoolImporter. A rule's last run data is set only after both
 * steps finish. Errors are logged here rather than thrown, and the token method returns an empty
 * string on failure, which ImportUsers treats as a reason to skip the rule. A helper collects the
 * IDs of project records that have no related money transaction.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;
using System.Data;
using Newtonsoft.Json;
using System.Linq;


namespace RecordImporter
{
    public class PowerSchoolConnector
    {
        /// <summary>
        /// 60,000 ms times 720 minutes, so each wait allows up to 12 hours.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_PS = 60000 * (60*12);  //12 hours

        /// <summary>
        /// The property names match the JSON keys of the token response, so JsonConvert fills them
        /// without attributes. Only access_token is read.
        /// </summary>
        private class PowerSchoolOAuth
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string expires_in { get; set; }
        }

        /// <summary>
        /// GetAuthenticationToken
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
		{
			try
			{
				string strResponse = "";

				var strURL = rule.ServiceURL;
				var strClientID = rule.ClientID;
				var strClientSecret = rule.SecretKey;

				MqEventLog.LogInformation("PowerSchoolConnector.GetAuthenticationToken - strURL=" + strURL + "; strClientID=" + strClientID,
					MqEventLog.EventLogLevel.Verbose);

				// Client ID and secret joined with a colon and Base64 encoded, as HTTP Basic
				// authentication requires.
				var strClientCredentials = String.Format("{0}:{1}", strClientID, strClientSecret);
				var encodedCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(strClientCredentials));

				HttpClient httpClient = new HttpClient
				{
					BaseAddress = new Uri(strURL)
				};
				// TryAddWithoutValidation stores the header value as given and skips the typed
				// header parser.
				httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
					"Authorization",
					String.Format("Basic {0}", encodedCredentials));

				// Relative path resolved against the rule's service URL set as the base address.
				var request = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
				// This form body asks for the client credentials grant, so the token stands for
				// the client itself and not for any user.
				var body = "grant_type=client_credentials";
				request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
				HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
				// A non-success status gives the same empty string as an exception does, so
				// callers cannot tell an HTTP failure from any other failure.
				if (response.IsSuccessStatusCode)
				{
					strResponse = await response.Content.ReadAsStringAsync();

				}
				else
				{
					MqEventLog.LogError("PowerSchoolConnector.GetAuthenticationToken - the token request failed with status " + response.StatusCode);
					return "";
				}

				// A body without access_token leaves the property null, and ImportUsers' empty
				// check skips that rule as well.
				var oauthResult = JsonConvert.DeserializeObject<PowerSchoolOAuth>(strResponse);

				return oauthResult.access_token;
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
				return "";
			}
		}

		/// <summary>
		/// Being async void, callers cannot await this or observe its failures; everything is
		/// logged here instead.
		/// </summary>
		public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - Start", MqEventLog.EventLogLevel.Verbose);

                // Only user rules for the PowerSchool source come back. A null result goes to the
                // "no rules" log, while an empty list logs nothing.
                List<ImportRule> rules = ImportRuleCollection.Load<ImportRule>(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.PowerSchool, session);
                if (rules != null)
                {
                    // ShouldExecute decides per rule whether it is due, and rules that are not due
                    // are dropped before the count is logged.
                    rules = rules.Where(r => r.ShouldExecute()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rules: " + rules.Count, MqEventLog.EventLogLevel.Verbose);

                        var usersProject = session.Projects.GetUsersProject();
                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rule: " + rule.ID, MqEventLog.EventLogLevel.Verbose);
                            // The wrapper pairs the rule with the session, and the importer stores
                            // its records through it.
                            var userImportRule = new UserImportRule(session, rule);
                            var strGetAuthTokenTask = GetAuthenticationToken(rule);
                            // Blocks the thread while waiting; on a timeout, or when no token came
                            // back, the rule is skipped and its last run data is not updated.
                            if (strGetAuthTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS) && !string.IsNullOrEmpty(strGetAuthTokenTask.Result))
                            {
                                var strAuthToken = strGetAuthTokenTask.Result;
                                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers authToken received=" + (strAuthToken != null && strAuthToken != ""), MqEventLog.EventLogLevel.Verbose);
                                PowerSchoolImporter powerSchoolImporter = new PowerSchoolImporter(userImportRule, session, strAuthToken);
                                // This wait gets its own 12-hour limit, separate from the token
                                // wait, so a single rule can hold the thread for up to 24 hours.
                                if (powerSchoolImporter.Import().Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                                {
                                    MqEventLog.LogInformation("PowerSchoolConnector.GetUsers: Finished getting Users", MqEventLog.EventLogLevel.Verbose);
                                    // Last run data is recorded only after the import finishes
                                    // within the time limit.
                                    rule.SetLastRunData();
                                }
                                else
                                {
                                    MqEventLog.LogWarning("PowerSchoolConnector.GetUsers: Timeout exceeded getting Users");
                                }
                            }

                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Info);
                }
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - End", MqEventLog.EventLogLevel.Verbose);

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }

        public void SyncCharges(MqCensusSessionCore session)
        {
            try
            {
				MqEventLog.LogInformation("SyncCharges", MqEventLog.EventLogLevel.Verbose);
			}
			catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

  
        /// <summary>
        /// Returns the IDs of project records whose Related_Money_Transaction is null. On failure
        /// it returns null rather than an empty array, so callers must check for both.
        /// </summary>
        private int[] GetRecordsThatNeedCreatingTxn(MqCensusSessionCore session, VNProject project)
        {
            int[] r = null;

            try
            {
                DtsRecordCollection recs = project.Records;
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.AddCondition_IsNull("Related_Money_Transaction");

                // The condition from the builder filters the records, so only matching IDs come
                // back rather than whole records.
                r = recs.GetIDs(sql);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }


            return r;
        }
    }
}
