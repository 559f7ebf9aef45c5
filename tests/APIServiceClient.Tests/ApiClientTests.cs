/*
 * Runs the PortalApi server as a child process and checks the REST client and SearchService
 * against it over real HTTP. PortalApiFixture starts the server once for the test class, and each
 * test's instance builds its own client on that address. The server keeps its documents in memory
 * for the whole class, so tests that write use ids of their own and leave the seeded data intact.
 */
using APIServiceClient.WebAPI;
using MongoDB.Bson;
using System;
using System.Collections;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace APIServiceClient.Tests
{
    /// <summary>
    /// Starts the stand-in API from stubs/PortalApi on a free port of 127.0.0.1 and stops it after.
    /// </summary>
    public sealed class PortalApiFixture : IDisposable
    {
        public const string Token = "test-token";
        private readonly Process _process;
        public string Url { get; }

        public PortalApiFixture()
        {
            var listening = new TaskCompletionSource<string>();
            // Port 0 lets the OS pick a free port. The server logs the address it bound, and the
            // handler below takes it from "http" onward.
            _process = new Process { StartInfo = new ProcessStartInfo("dotnet", $"PortalApi.dll --urls http://127.0.0.1:0 --token {Token}")
                { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true } };
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data?.Contains("Now listening on: ") == true) listening.TrySetResult(e.Data.Substring(e.Data.IndexOf("http")));
            };
            _process.Start();
            _process.BeginOutputReadLine();
            // Blocks for up to 60 seconds; if the address is never logged, reading Result throws
            // and the whole class fails.
            Url = listening.Task.WaitAsync(TimeSpan.FromSeconds(60)).Result;
        }

        public void Dispose() => _process.Kill();
    }

    public class ApiClientTests : IClassFixture<PortalApiFixture>
    {
        private const string HarbourGroupId = "65a1f0c2b4d3e8a9c7f01a01";
        private readonly PortalApiFixture _api;
        private readonly MiviNixRestClient _client;

        public ApiClientTests(PortalApiFixture api)
        {
            _api = api;
            _client = new MiviNixRestClient(PortalApiFixture.Token);
            _client.SetBaseURL(api.Url);
        }

        /// <summary>
        /// Sets the header value exactly as given, so tests can send a token with or without the
        /// scheme.
        /// </summary>
        private static HttpClient HttpClientWithAuthorization(string value)
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", value);
            return httpClient;
        }

        [Fact]
        public async Task SearchFindsGroupsServicesAndUsersByPartOfAName()
        {
            var httpClient = HttpClientWithAuthorization("Bearer " + PortalApiFixture.Token);
            var search = new SearchService(httpClient);
            httpClient.BaseAddress = new Uri(_api.Url);

            var group = Assert.Single((await search.GetGroupsBySearchCriteria("rowing")).Results);
            // Cursor is the result's position in the server's list, so the only match has "0".
            Assert.Equal((HarbourGroupId, "Harbour Rowing Club", "0"), (group.Id, group.Data.Name, group.Cursor));
            // Upper-case text still matches, because the server compares ignoring case; here it is
            // the machine name that matches.
            var service = Assert.Single((await search.GetServicesBySearchCriteria("HIRE")).Results);
            Assert.Equal(("65a1f0c2b4d3e8a9c7f01b01", "boat-hire"), (service.Id, service.Data.MachineName));
            var user = Assert.Single((await search.GetUsersBySearchCriteria("fisch")).Results);
            Assert.Equal(("65a1f0c2b4d3e8a9c7f01c02", "Tomas", "Fischer"), (user.Id, user.Data.FirstName, user.Data.LastName));
            Assert.Empty((await search.GetGroupsBySearchCriteria("no such name")).Results);

            // The whole text is searched for, "#" and all.
            Assert.Equal("C# Users Group", Assert.Single((await search.GetGroupsBySearchCriteria("C# Users")).Results).Data.Name);
            // Each search looks only at its own kind, so the same text finds nothing among
            // services and users.
            Assert.Empty((await search.GetServicesBySearchCriteria("C# Users")).Results);
            Assert.Empty((await search.GetUsersBySearchCriteria("C# Users")).Results);
        }

        [Fact]
        public async Task ReadGivesTheStoredDocumentAndThrowsForAnyOtherStatus()
        {
            Assert.Contains("\"level\":\"gold\"", _client.GetResponseAsJson("v2/subscriptions"));
            Assert.Equal("gold", _client.GetResponseAsType<TKSubscriptions>("v2/subscriptions").subscriptions[0].level);
            var subscriptions = (await _client.GetResponseAsTypeAsync<TKSubscriptions>("v2/subscriptions")).subscriptions;
            Assert.Equal((new DateTime(2026, 3, 1), null), (subscriptions[1].startTime, subscriptions[1].endTime));

            // A 404 comes back as a plain Exception whose message starts with this prefix and the
            // status name; the async form throws the same way.
            Assert.StartsWith("Web API Error : NotFound : ", Assert.Throws<Exception>(() => _client.Get("v2/groups/missing")).Message);
            Assert.Contains("NotFound", (await Assert.ThrowsAsync<Exception>(() => _client.GetAsync("v2/groups/missing"))).Message);
        }

        [Fact]
        public void PostSendsTheBodyAsItIs()
        {
            var body = "{\"name\":\"Quayside Theatre\",\"machineName\":\"quayside-theatre\"}";
            // The body is compact JSON, and the server stores it and writes it back the same way,
            // so both reads equal it exactly.
            Assert.Equal(body, _client.GetPostResponseAsJson("v2/groups/65a1f0c2b4d3e8a9c7f01a09", body));
            Assert.Equal(body, _client.GetResponseAsJson("v2/groups/65a1f0c2b4d3e8a9c7f01a09"));
        }

        [Fact]
        public void DeleteRemovesTheResource()
        {
            // Creates the service first, so the delete has something to remove, under an id no
            // other test uses.
            _client.Post("v2/services/65a1f0c2b4d3e8a9c7f01b09", "{\"name\":\"Ferry Timetable\"}");
            _client.Delete("v2/services/65a1f0c2b4d3e8a9c7f01b09");
            Assert.Contains("NotFound", Assert.Throws<Exception>(() => _client.Get("v2/services/65a1f0c2b4d3e8a9c7f01b09")).Message);
        }

        [Fact]
        public void SetBaseURLKeepsThePreviousServerForAMalformedAddress()
        {
            var client = new MiviNixRestClient(PortalApiFixture.Token);
            client.SetBaseURL(_api.Url);
            // A malformed address must leave the earlier base URL in place, as the request that
            // follows shows.
            client.SetBaseURL("not a url");
            Assert.Equal("gold", client.GetResponseAsType<TKSubscriptions>("v2/subscriptions").subscriptions[0].level);
        }

        [Fact]
        public void GetReportURLGivesTheLinkOrTheJsonAndFailuresInError()
        {
            // Type and report names are passed capitalized, and the assertion below expects them
            // lower-cased in the link.
            var link = _client.GetReportURL("Group", ObjectId.Parse(HarbourGroupId), "Members", new Hashtable { ["year"] = 2026 });
            Assert.Equal((null, false), (link.Error, link.IsJSON));
            Assert.Contains($"group/{HarbourGroupId}/members", link.DownloadURL);
            Assert.EndsWith("?year=2026", link.DownloadURL);

            // With format=json the content server answers with the report itself, which the client
            // keeps in JSON and flags with IsJSON.
            var json = _client.GetReportURL("group", ObjectId.Parse(HarbourGroupId), "members", new Hashtable { ["format"] = "json" });
            Assert.True(json.IsJSON);
            Assert.Contains("Harbour Rowing Club", json.JSON);

            // A fresh id is not in the store, so the 404 lands in Error instead of being thrown.
            var missing = _client.GetReportURL("group", ObjectId.GenerateNewId(), "members");
            Assert.Contains("NotFound", missing.Error);
        }

        [Fact]
        public void TokenGoesOutAsBearerWithOrWithoutTheSchemeInTheHttpClient()
        {
            foreach (var header in new[] { "Bearer " + PortalApiFixture.Token, PortalApiFixture.Token })
            {
                // The server accepts only "Bearer <token>", so for the bare token to pass as well,
                // the client must add the scheme when it is missing.
                var client = new MiviNixRestClient(HttpClientWithAuthorization(header));
                client.SetBaseURL(_api.Url);
                Assert.Contains("subscriptions", client.GetResponseAsJson("v2/subscriptions"));
            }
            var wrong = new MiviNixRestClient("wrong-token");
            wrong.SetBaseURL(_api.Url);
            // A wrong token gets a 401 from the server, and the thrown message names that status.
            Assert.Contains("Unauthorized", Assert.Throws<Exception>(() => wrong.Get("v2/subscriptions")).Message);
        }
    }
}
