/*
 * Implements the Graph library's request-signing hook for one app registration. The constructor
 * only stores the four settings; the first AuthenticateRequestAsync call performs the OAuth 2.0
 * client-credentials exchange against the sign-in service. The returned token is kept in a field,
 * and every later request made through the same provider reuses it without another round trip.
 */
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace RecordImporter.Models
{
    /// <summary>
    /// Signs Graph requests with a client-credentials token from the rule's sign-in service and tenant.
    /// </summary>
    public class AzureAuthenticationProvider : IAuthenticationProvider
    {
        private string _clientId;
        private string _secret;
        private string _serviceUrl;
        private string _tenantId;
        private string _accessToken;

        public AzureAuthenticationProvider(string clientId, string secret, string serviceUrl, string tenantId)
        {
            _clientId = clientId;
            _secret = secret;
            _serviceUrl = serviceUrl;
            _tenantId = tenantId;
        }

        /// <summary>
        /// Gets the token on the first request and sends it as a Bearer header on each.
        /// </summary>
        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            if (_accessToken == null)
            {
                using (HttpClient client = new HttpClient())
                {
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "client_id", _clientId },
                        { "client_secret", _secret },
                        { "scope", "https://graph.microsoft.com/.default" },
                        { "grant_type", "client_credentials" }
                    });
                    // The service URL loses its trailing slashes before the tenant is appended.
                    // For example, a service URL ending in "/" and tenant abc give a path ending
                    // in /abc/oauth2/v2.0/token, with a single slash before the tenant.
                    HttpResponseMessage response = await client.PostAsync(_serviceUrl.TrimEnd('/') + "/" + _tenantId + "/oauth2/v2.0/token", content);
                    // A refused request throws here, before _accessToken is set, so the next
                    // request tries the exchange again.
                    response.EnsureSuccessStatusCode();
                    _accessToken = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
                }
            }
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }
    }
}
