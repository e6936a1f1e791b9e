// Stand-in for the Microsoft Graph groups and group members endpoints, which can't be had here:
// v1.0/groups with $filter=displayName eq '...', and v1.0/groups/{id}/members with $select and
// @odata.nextLink paging ("page_size" members a page), from the data file's "azure" object.
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace StandInServer
{
    public class GraphApi
    {
        private JObject _data;
        private AzureSignIn _signIn;

        public GraphApi(JObject data, AzureSignIn signIn)
        {
            _data = data;
            _signIn = signIn;
        }

        public Reply Handle(HttpListenerRequest request, string[] path)
        {
            if (path.Length < 2 || path[0] != "v1.0" || path[1] != "groups")
            {
                return null;
            }
            if (!Program.HasBearer(request, _signIn.Tokens))
            {
                return new Reply(401, new JObject { ["error"] = new JObject { ["code"] = "InvalidAuthenticationToken" } });
            }
            if (path.Length == 2)
            {
                string strFilter = request.QueryString["$filter"];
                Match match = Regex.Match(strFilter ?? "", "^displayName eq '((?:[^']|'')*)'$");
                if (strFilter != null && !match.Success)
                {
                    return new Reply(400, new JObject { ["error"] = new JObject { ["code"] = "BadRequest" } });
                }
                return new Reply(200, new JObject
                {
                    ["value"] = new JArray(_data["groups"].Cast<JObject>()
                        .Where(g => strFilter == null || (string)g["displayName"] == match.Groups[1].Value.Replace("''", "'"))
                        .Select(g => new JObject(g.Properties().Where(p => p.Name != "members"))))
                });
            }
            JToken group = _data["groups"].FirstOrDefault(g => (string)g["id"] == path[2]);
            if (group == null || path.Length != 4 || path[3] != "members")
            {
                return new Reply(404, new JObject { ["error"] = new JObject { ["code"] = "Request_ResourceNotFound" } });
            }
            string strSelect = request.QueryString["$select"];
            // Here $skiptoken is a decimal offset read with int.Parse, so a non-numeric token
            // gives the host's 500 reply. Microsoft Graph treats $skiptoken as an opaque value.
            int intSkip = int.Parse(request.QueryString["$skiptoken"] ?? "0");
            // The page size comes only from the data file. A $top option, which Microsoft Graph
            // honours, is ignored here.
            int intPageSize = (int?)_data["page_size"] ?? 100;
            JObject page = new JObject
            {
                ["value"] = new JArray(group["members"].Skip(intSkip).Take(intPageSize).Cast<JObject>().Select(m => strSelect == null ? m
                    : new JObject(m.Properties().Where(p => p.Name == "@odata.type" || strSelect.Split(',').Contains(p.Name)))))
            };
            if (intSkip + intPageSize < group["members"].Count())
            {
                page["@odata.nextLink"] = request.Url.GetLeftPart(UriPartial.Path) + "?" + (strSelect == null ? "" : "$select=" + Uri.EscapeDataString(strSelect) + "&") + "$skiptoken=" + (intSkip + intPageSize);
            }
            return new Reply(200, page);
        }
    }
}
