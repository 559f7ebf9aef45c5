/*
 * Lists the subscriptions of the account behind the token, then searches groups, services and
 * users for the given text, and asks for a members report on the first group found.
 */
using APIServiceClient.WebAPI;
using System;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Headers;
using MongoDB.Bson;

// Usage: dotnet run --project example -- <server url> <token> <search text>
var (url, token, search) = (args[0], args[1], args[2]);

var client = new MiviNixRestClient(token);
client.SetBaseURL(url);
foreach (var subscription in client.GetResponseAsType<TKSubscriptions>("v2/subscriptions").subscriptions)
{
    Console.WriteLine($"subscription {subscription.id}: {subscription.level} {subscription.startTime:d} - {subscription.endTime:d}");
}

// SearchService takes its own HttpClient, so the bearer header is set here by hand. BaseAddress
// only has to be set before the first request, which HttpClient requires.
var httpClient = new HttpClient();
httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
var searchService = new SearchService(httpClient);
httpClient.BaseAddress = new Uri(url);

var groups = await searchService.GetGroupsBySearchCriteria(search);
foreach (var group in groups.Results) Console.WriteLine($"group {group.Id}: {group.Data.Name}");
foreach (var service in (await searchService.GetServicesBySearchCriteria(search)).Results) Console.WriteLine($"service {service.Id}: {service.Data.Name}");
foreach (var user in (await searchService.GetUsersBySearchCriteria(search)).Results) Console.WriteLine($"user {user.Id}: {user.Data.FirstName} {user.Data.LastName}");

if (groups.Results.Length > 0)
{
    var report = client.GetReportURL("group", ObjectId.Parse(groups.Results[0].Id), "members", new Hashtable { ["year"] = 2026 });
    // GetReportURL reports a failure through Error rather than throwing, so either the message or
    // the link is printed.
    Console.WriteLine(report.Error ?? $"report: {report.DownloadURL}");
}
