// Stand-in for the PowerSchool web API and its OAuth token endpoint, which can't be had here: the
// district, its schools, their staff and students from the data file's "powerschool" object, with
// page/pagesize paging and q=field==value filters; Basic client credentials give a Bearer token.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace StandInServer
{
    public class PowerSchoolApi
    {
        private JObject _data;
        private HashSet<string> _tokens = new HashSet<string>();

        public PowerSchoolApi(JObject data)
        {
            _data = data;
        }

        public Reply Handle(HttpListenerRequest request, string[] path)
        {
            string strPath = string.Join("/", path);
            if (strPath == "oauth/access_token" && request.HttpMethod == "POST")
            {
                string strCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(_data["client_id"] + ":" + _data["client_secret"]));
                if (request.Headers["Authorization"] != "Basic " + strCredentials || Program.ReadForm(request).FirstOrDefault(p => p.Key == "grant_type").Value != "client_credentials")
                {
                    return new Reply(401, new JObject { ["error"] = "invalid_client" });
                }
                string strToken = Guid.NewGuid().ToString("N");
                _tokens.Add(strToken);
                return new Reply(200, new JObject { ["access_token"] = strToken, ["token_type"] = "Bearer", ["expires_in"] = "3600" });
            }
            if (path[0] != "ws")
            {
                return null;
            }
            if (!Program.HasBearer(request, _tokens))
            {
                return new Reply(401, new JObject { ["error"] = "invalid_token" });
            }
            if (strPath == "ws/v1/district")
            {
                return new Reply(200, new JObject { ["district"] = _data["district"] });
            }
            IEnumerable<JObject> schools = _data["schools"].Cast<JObject>();
            if (strPath == "ws/v1/district/school")
            {
                return Page(request, "schools", "school", schools.Select(s => new JObject(s.Properties().Where(p => p.Name != "staff" && p.Name != "students"))));
            }
            Match match = Regex.Match(strPath, "^ws/v1/school/([^/]+)/(staff|student)$");
            JObject school = schools.FirstOrDefault(s => (string)s["id"] == match.Groups[1].Value);
            if (match.Success && match.Groups[2].Value == "staff" && match.Groups[1].Value == "0")
            {
                return Page(request, "staffs", "staff", Filter(_data["district_staff"], request.QueryString["q"]));
            }
            if (school == null)
            {
                return new Reply(404, new JObject { ["message"] = "Not Found" });
            }
            if (match.Groups[2].Value == "staff")
            {
                return Page(request, "staffs", "staff", Filter(school["staff"], request.QueryString["q"]));
            }
            return Page(request, "students", "student", Filter(school["students"], request.QueryString["q"]));
        }

        /// <summary>
        /// The items whose field holds the value, for a query such as school_enrollment.enroll_status==A.
        /// </summary>
        private static IEnumerable<JToken> Filter(JToken items, string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return items;
            }
            string[] condition = query.Split(new[] { "==" }, StringSplitOptions.None);
            // Only a single field==value condition, compared as plain text, is supported.
            // PowerSchool's q parameter also takes operators such as =gt= and conditions joined by
            // semicolons, which in this stub just fail to match.
            return items.Where(i => (string)i.SelectToken(condition[0]) == condition[1]);
        }

        /// <summary>
        /// One page of the items, as {"students":{"student":[...]}}; past the last page the list is left out.
        /// </summary>
        private static Reply Page(HttpListenerRequest request, string container, string list, IEnumerable<JToken> items)
        {
            int intPage = int.Parse(request.QueryString["page"] ?? "1");
            int intPageSize = int.Parse(request.QueryString["pagesize"] ?? "100");
            List<JToken> page = items.Skip((intPage - 1) * intPageSize).Take(intPageSize).ToList();
            JObject inner = new JObject();
            if (page.Count > 0)
            {
                inner[list] = new JArray(page);
            }
            return new Reply(200, new JObject { [container] = inner });
        }
    }
}
