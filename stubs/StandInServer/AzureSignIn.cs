// Stand-in for the Azure sign-in token endpoint, which can't be had here: POST {tenant}/oauth2/v2.0/token
// with the client credentials of the data file's "azure" object gives a Bearer token for the Graph stand-in.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;

namespace StandInServer
{
    public class AzureSignIn
    {
        private JObject _data;

        public AzureSignIn(JObject data)
        {
            _data = data;
        }

        /// <summary>
        /// The tokens it issued.
        /// </summary>
        public HashSet<string> Tokens { get; } = new HashSet<string>();

        public Reply Handle(HttpListenerRequest request, string[] path)
        {
            if (path.Length != 4 || path[1] != "oauth2" || path[3] != "token" || request.HttpMethod != "POST")
            {
                return null;
            }
            Dictionary<string, string> form = Program.ReadForm(request);
            string strValue;
            if (path[0] != (string)_data["tenant"])
            {
                return new Reply(400, new JObject { ["error"] = "invalid_tenant" });
            }
            if (!form.TryGetValue("client_id", out strValue) || strValue != (string)_data["client_id"]
                || !form.TryGetValue("client_secret", out strValue) || strValue != (string)_data["client_secret"]
                || !form.TryGetValue("grant_type", out strValue) || strValue != "client_credentials")
            {
                return new Reply(401, new JObject { ["error"] = "invalid_client" });
            }
            string strToken = Guid.NewGuid().ToString("N");
            Tokens.Add(strToken);
            return new Reply(200, new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["access_token"] = strToken });
        }
    }
}
