/*
 * Wraps a REST API behind one bearer token. Get, GetAsync, Delete and Post build a request and
 * pass it to SendRequest or SendRequestAsync, which add the token as an Authorization header, send
 * it through apiClient and throw on any status other than 200. The JSON variants return the raw
 * Content, and the typed variants pass it through GetData for Newtonsoft deserialization.
 * GetReportURL makes two calls, first for a report URL and then to that URL's content host, and
 * returns failures in ReportDownload.Error. SetBaseURL can swap apiClient for one aimed at a
 * different address.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace APIServiceClient.WebAPI
{
    public interface IMiviNixRestClient
    {
        void SetBaseURL(string BaseURL);
        ReportDownload GetReportURL(string Type, ObjectId? Id, string Report, Hashtable Parameters = null, string ContentServer = null);
        string GetResponseAsJson(string Uri);
        T GetResponseAsType<T>(string Uri);
        Task<T> GetResponseAsTypeAsync<T>(string Uri);
        IRestResponse Get(string Uri);
        Task<IRestResponse> GetAsync(string Uri);
        IRestResponse Delete(string Uri);
        IRestResponse Post(string Uri, string Body);
        string GetPostResponseAsJson(string Uri, string Body);
    }

    /// <summary>
    /// Deserialized from the createUrl reply; the lowercase property name matches the JSON key
    /// "url".
    /// </summary>
    public class ReportURL
    {
        public string url { get; set; }
    }

    /// <summary>
    /// On failure only Error is set. On success IsJSON says whether the body is in JSON or whether
    /// DownloadURL holds a link.
    /// </summary>
    public class ReportDownload
    {
        public string Error;
        public bool IsJSON;
        public string DownloadURL;
        public string JSON;
    }

    /// <summary>
    /// The property names match the token response's snake_case keys, so no JsonProperty attributes
    /// are needed.
    /// </summary>
    class AccessToken
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
    }

    public class MiviNixRestClient : IMiviNixRestClient
    {

        /// <summary>
        /// Sent unchanged as "Bearer &lt;token&gt;" on every API and content request.
        /// </summary>
        private readonly string _bearerToken;
        private RestClient authClient;
        private RestClient apiClient;
        /// <summary>
        /// authAddress serves only authClient; apiAddress is the default for apiClient until
        /// SetBaseURL replaces it.
        /// </summary>
        private string authAddress = "https://myaccount.portal.example/";
        private string apiAddress = "https://api.portal.example";

        public MiviNixRestClient(string bearerToken)
        {
            // ServicePointManager is process-wide, so this sets TLS 1.2 for every connection in
            // the process, not just this client's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            authClient = new RestClient(authAddress);
            apiClient = new RestClient(apiAddress);
            _bearerToken = bearerToken;
        }

        /// <summary>
        /// Takes the first Authorization header value, without a leading "Bearer " scheme, as the
        /// token; GetValues throws if the header is absent.
        /// </summary>
        public MiviNixRestClient(HttpClient httpClient)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            authClient = new RestClient(authAddress);
            apiClient = new RestClient(apiAddress);
            _bearerToken = httpClient.DefaultRequestHeaders.GetValues("Authorization").FirstOrDefault();
            if (_bearerToken.StartsWith("Bearer ")) { _bearerToken = _bearerToken.Substring("Bearer ".Length); }
        }

        /// <summary>
        /// Posts RequestObject as JSON to "token" on the auth host. It returns access_token on a
        /// 200 reply and otherwise throws with the status and body.
        /// </summary>
        private string GetAuthToken(object RequestObject)
        {
            // Request Access Token using the request object as JSON body
            var tokenRequest = new RestRequest("token", Method.POST);
            tokenRequest.AddHeader("Accept", "application/json");
            tokenRequest.AddJsonBody(RequestObject);
            
            // Setting the authenticator on the shared authClient means it also applies to any
            // later requests made through that client.
            authClient.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator("Bearer", _bearerToken);
             
            var accessToken = authClient.ExecuteAsPost<AccessToken>(tokenRequest, "POST");

            if (accessToken.StatusCode == HttpStatusCode.OK)
            {
                return accessToken.Data.access_token;
            } else
            {
                var content = accessToken.Content;
                throw new Exception("Web API Error : " + accessToken.StatusCode.ToString() + " : " + content);
            }
        }

        public void SetBaseURL(string BaseURL) {
            apiAddress = BaseURL; 
            // apiAddress is assigned before the check, so an empty or relative value is stored but
            // the existing apiClient keeps sending to its previous address.
            if (!string.IsNullOrEmpty(apiAddress) && Uri.IsWellFormedUriString(apiAddress, UriKind.Absolute))
            {
                apiClient = new RestClient(apiAddress);
            }
        }

        /// <summary>
        /// Example: Type "PDF", an Id and Report "Summary" give
        /// "/v2/reports/createUrl/pdf/&lt;id&gt;/summary". Each null argument drops its segment.
        /// </summary>
        public ReportDownload GetReportURL(string Type, ObjectId? Id, string Report, Hashtable Parameters = null, string ContentServer = null )
        {
            var endpoint = "/v2/reports/createUrl";

            if (Type != null) { endpoint = endpoint + "/" + Type.ToLower(); } 
            if (Id != null) { endpoint = endpoint + "/" + Id.ToString(); }
            if (Report != null) { endpoint = endpoint + "/" + Report.ToLower(); }

            var request = new RestRequest(endpoint);
            
            // Each entry becomes a request parameter; with the default GET method these go into
            // the query string.
            if (Parameters != null)
            {
                var enumerator = Parameters.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    // A null key or value throws here, before the try block, so the exception
                    // reaches the caller instead of being put in Error.
                    request.AddParameter(enumerator.Key.ToString(), enumerator.Value.ToString());
                }
            }
            
            var response = new ReportDownload();
            
            try
            {
                // SendRequest already throws on any status other than 200; the catch below turns
                // that into Error text.
                IRestResponse apiResponse = SendRequest(request);
                if (apiResponse.StatusCode != HttpStatusCode.OK)
                {
                    response.Error = string.Format("Failed to get content server.  Response = {0}", apiResponse.ResponseStatus);
                    return response;
                }

                // A reply without a url gives a null reportData.url, and new Uri then throws into
                // the catch.
                var reportData = GetData<ReportURL>(apiResponse);
                
                var url = new Uri(reportData.url);
                // Split so the host can be rewritten while the path and query stay as returned.
                var authority = url.GetLeftPart(UriPartial.Authority);
                var pathAndQuery = url.PathAndQuery;
                
                // For example, a ContentServer of "content-beta" turns the "content." in the
                // authority into "content-beta.".
                if (ContentServer != null)
                {
                    // replace content with content-beta, content-gamma etc...
                    authority = authority.Replace("content.", ContentServer + ".");
                }

                var restClient = new RestClient(authority);
                var restRequest = new RestRequest(pathAndQuery);
                // The content host receives the same bearer token as the API.
                restRequest.AddParameter("Authorization", string.Format("Bearer " + _bearerToken), ParameterType.HttpHeader);
                IRestResponse contentResponse = restClient.Execute(restRequest);

                if (contentResponse.StatusCode != HttpStatusCode.OK)
                {
                    response.Error = string.Format("Failed to get content server.  Response = {0}", contentResponse.ResponseStatus);
                    return response;
                }
                
                // Any "{" counts as JSON. Otherwise the body is read as a JSON array of strings
                // and its last element becomes DownloadURL; an empty array makes Last throw into
                // the catch.
                var isJSON = contentResponse.Content.Contains("{");
                var value = isJSON ? null : JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(contentResponse.Content)?.Last();
                return new ReportDownload
                {
                    Error = null,
                    IsJSON = isJSON,
                    DownloadURL = value,
                    JSON = isJSON ? contentResponse.Content : null
                };
            } catch(Exception e)
            {
                // The full exception text, including the stack trace, goes into Error.
                response.Error = e.ToString();
                return response;
            }
        }

        public string GetResponseAsJson(string Uri)
        {
            // SendRequest throws on any status other than 200, so callers only ever see the body
            // of a 200 reply.
            return Get(Uri).Content;
        }

        public T GetResponseAsType<T>(string Uri)
        {
            return GetData<T>(Get(Uri));
        }

        public async Task<T> GetResponseAsTypeAsync<T>(string Uri)
        {
            // GetAsync throws on a failed status, so GetData runs only on a 200 body.
            return GetData<T>(await GetAsync(Uri));
        }

        public IRestResponse Get(string Uri)
        {
            RestRequest request = new RestRequest(Uri, Method.GET);
            request.AddHeader("Accept", "application/json");

            return SendRequest(request);
        }

        public async Task<IRestResponse> GetAsync(string Uri)
        {
            RestRequest request = new RestRequest(Uri, Method.GET);
            request.AddHeader("Accept", "application/json");

            return await SendRequestAsync(request);
        }

        public IRestResponse Delete(string Uri)
        {
            // No Accept header is set, unlike the GET methods.
            RestRequest request = new RestRequest(Uri, Method.DELETE);
            return SendRequest(request);
        }

        public IRestResponse Post(string Uri, string Body)
        {
            RestRequest request = new RestRequest(Uri, Method.POST);
            request.RequestFormat = DataFormat.Json;
            // Body is sent as the raw request body with content type application/json, so it must
            // already be serialized JSON.
            request.AddParameter("application/json", Body, ParameterType.RequestBody);
            return SendRequest(request);
        }

        public string GetPostResponseAsJson(string Uri, string Body)
        {
            return Post(Uri, Body).Content;
        }

        /// <summary>
        /// The header is added to the passed-in request itself, so each RestRequest should be sent
        /// through this method only once.
        /// </summary>
        private IRestResponse SendRequest(RestRequest Request)
        {
            Request.AddParameter("Authorization", string.Format("Bearer " + _bearerToken), ParameterType.HttpHeader);

            IRestResponse response = apiClient.Execute(Request);

            // Check StatusCode to determin if it was successful or an error 
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response;
            } 
            else
            {
                // Any status other than 200 throws, including other 2xx codes such as 201 or 204,
                // and so does a transport failure that leaves StatusCode at 0.
                throw new Exception("Web API Error : " + response.StatusCode.ToString() + " : " + response.Content);
            }
        }

        /// <summary>
        /// Same contract as SendRequest, but awaits ExecuteAsync instead of blocking.
        /// </summary>
        private async Task<IRestResponse> SendRequestAsync(RestRequest Request)
        {
            Request.AddParameter("Authorization", string.Format("Bearer " + _bearerToken), ParameterType.HttpHeader);
            
            IRestResponse response = await apiClient.ExecuteAsync(Request);

            // Check StatusCode to determin if it was successful or an error 
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response;
            } else
            {
                throw new Exception("Web API Error : " + response.StatusCode.ToString() + " : " + response.Content);
            }
        }

        /// <summary>
        /// Deserializes the raw response body into T with Newtonsoft's default settings.
        /// </summary>
        private T GetData<T>(IRestResponse Response)
        {
            return JsonConvert.DeserializeObject<T>(Response.Content);
        }
    }
}
