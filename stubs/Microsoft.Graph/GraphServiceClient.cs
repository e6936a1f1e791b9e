// Stand-in for the Microsoft Graph client library: the served versions can't restore here or have
// another API. It makes the real HTTP calls; its base URL is the environment variable
// MQ_GRAPH_BASE_URL, Graph's public one when that is unset.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// Adds the credentials to each request.
    /// </summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>
    /// Sends the requests.
    /// </summary>
    public interface IHttpProvider
    {
        /// <summary>
        /// The library's IHttpProvider also has a serializer, a timeout and SendAsync overloads
        /// with a completion option and a cancellation token. This stub asks for only this one
        /// method.
        /// </summary>
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    /// <summary>
    /// The Graph service; without an HTTP provider it sends through an HttpClient of its own.
    /// </summary>
    public class GraphServiceClient
    {
        private static readonly HttpClient _httpClient = new HttpClient();
        private IAuthenticationProvider _authenticationProvider;
        private IHttpProvider _httpProvider;

        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider)
        {
            _authenticationProvider = authenticationProvider;
            _httpProvider = httpProvider;
            BaseUrl = (Environment.GetEnvironmentVariable("MQ_GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');
        }

        public string BaseUrl { get; private set; }

        public GraphServiceGroupsCollectionRequestBuilder Groups
        {
            get { return new GraphServiceGroupsCollectionRequestBuilder(this, BaseUrl + "/groups"); }
        }

        internal async Task<JObject> GetAsync(string url)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            await _authenticationProvider.AuthenticateRequestAsync(request);
            HttpResponseMessage response = await (_httpProvider != null ? _httpProvider.SendAsync(request) : _httpClient.SendAsync(request));
            string strBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // A failed status throws HttpRequestException with the code, URL and body. The
                // library throws ServiceException instead.
                throw new HttpRequestException((int)response.StatusCode + " " + url + ": " + strBody);
            }
            return JObject.Parse(strBody);
        }
    }

    public class DirectoryObject
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        /// <summary>
        /// The object's other properties.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class Group : DirectoryObject
    {
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A resource of the service, by its URL.
    /// </summary>
    public abstract class RequestBuilder
    {
        protected GraphServiceClient Client;
        protected string Url;

        protected RequestBuilder(GraphServiceClient client, string url)
        {
            Client = client;
            Url = url;
        }
    }

    public class GraphServiceGroupsCollectionRequestBuilder : RequestBuilder
    {
        public GraphServiceGroupsCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public GroupRequestBuilder this[string id]
        {
            get { return new GroupRequestBuilder(Client, Url + "/" + Uri.EscapeDataString(id)); }
        }

        public GraphServiceGroupsCollectionRequest Request()
        {
            return new GraphServiceGroupsCollectionRequest(Client, Url);
        }
    }

    public class GroupRequestBuilder : RequestBuilder
    {
        public GroupRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public GroupMembersCollectionWithReferencesRequestBuilder Members
        {
            get { return new GroupMembersCollectionWithReferencesRequestBuilder(Client, Url + "/members"); }
        }
    }

    public class GroupMembersCollectionWithReferencesRequestBuilder : RequestBuilder
    {
        public GroupMembersCollectionWithReferencesRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public GroupMembersCollectionWithReferencesRequest Request()
        {
            return new GroupMembersCollectionWithReferencesRequest(Client, Url);
        }
    }

    /// <summary>
    /// A GET of a collection, with its query options.
    /// </summary>
    public abstract class CollectionRequest : RequestBuilder
    {
        protected CollectionRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        protected void AddQueryOption(string name, string value)
        {
            Url += (Url.Contains("?") ? "&" : "?") + name + "=" + Uri.EscapeDataString(value);
        }
    }

    public class GraphServiceGroupsCollectionRequest : CollectionRequest
    {
        public GraphServiceGroupsCollectionRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public GraphServiceGroupsCollectionRequest Filter(string value)
        {
            AddQueryOption("$filter", value);
            return this;
        }

        /// <summary>
        /// Only the first page of groups is returned, because this page type has no
        /// NextPageRequest, unlike the library's groups page.
        /// </summary>
        public async Task<IGraphServiceGroupsCollectionPage> GetAsync()
        {
            JObject page = await Client.GetAsync(Url);
            GraphServiceGroupsCollectionPage groups = new GraphServiceGroupsCollectionPage();
            groups.AddRange(page["value"].ToObject<List<Group>>());
            return groups;
        }
    }

    public class GroupMembersCollectionWithReferencesRequest : CollectionRequest
    {
        public GroupMembersCollectionWithReferencesRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public GroupMembersCollectionWithReferencesRequest Select(string value)
        {
            AddQueryOption("$select", value);
            return this;
        }

        /// <summary>
        /// One page of members; the page's NextPageRequest follows its @odata.nextLink.
        /// </summary>
        public async Task<IGroupMembersCollectionWithReferencesPage> GetAsync()
        {
            JObject page = await Client.GetAsync(Url);
            GroupMembersCollectionWithReferencesPage members = new GroupMembersCollectionWithReferencesPage();
            // Every member becomes a plain DirectoryObject with its other fields in
            // AdditionalData. The library picks the derived type, such as User, from @odata.type.
            members.AddRange(page["value"].ToObject<List<DirectoryObject>>());
            string strNextLink = (string)page["@odata.nextLink"];
            if (strNextLink != null)
            {
                members.NextPageRequest = new GroupMembersCollectionWithReferencesRequest(Client, strNextLink);
            }
            return members;
        }
    }

    public interface IGraphServiceGroupsCollectionPage : IList<Group>
    {
    }

    public interface IGroupMembersCollectionWithReferencesPage : IList<DirectoryObject>
    {
        GroupMembersCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class GraphServiceGroupsCollectionPage : List<Group>, IGraphServiceGroupsCollectionPage
    {
    }

    public class GroupMembersCollectionWithReferencesPage : List<DirectoryObject>, IGroupMembersCollectionWithReferencesPage
    {
        public GroupMembersCollectionWithReferencesRequest NextPageRequest { get; set; }
    }
}
