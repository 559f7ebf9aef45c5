/*
 * Runs group, service and user searches over an injected HttpClient. Each method escapes the
 * search text into the q query parameter and GETs a relative v2/search path against the base
 * address set in the constructor. It then deserializes the body into the matching DTO with
 * Newtonsoft.
 */
using APIServiceClient.DTOs;
using MongoDB.Bson;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace APIServiceClient.WebAPI
{
    public interface ISearchService
    {
        Task<GroupSearchDTO> GetGroupsBySearchCriteria(string search);
        Task<ServiceSearchDTO> GetServicesBySearchCriteria(string search);
        Task<UserSearch> GetUsersBySearchCriteria(string search);
    }

    public class SearchService : ISearchService
    {
        private readonly HttpClient _httpClient;

        public SearchService(HttpClient httpClient)
        {
            _httpClient = httpClient;
            // This changes the caller's shared HttpClient, and HttpClient throws if BaseAddress is
            // set after that instance has already sent a request.
            _httpClient.BaseAddress = new Uri("https://api.portal.example");
        }

        public async Task<GroupSearchDTO> GetGroupsBySearchCriteria(string search)
        {
            // EscapeDataString throws on a null search, and an empty search sends an empty q.
            var url = $"v2/search/groups?q={Uri.EscapeDataString(search)}";
            // GetStringAsync throws HttpRequestException on a non-success status, so no DTO is
            // built from an error body.
            var content = await _httpClient.GetStringAsync(url);
            return JsonConvert.DeserializeObject<GroupSearchDTO>(content);
        }

        public async Task<ServiceSearchDTO> GetServicesBySearchCriteria(string search)
        {
            var url = $"v2/search/services?q={Uri.EscapeDataString(search)}";
            var content = await _httpClient.GetStringAsync(url);
            return JsonConvert.DeserializeObject<ServiceSearchDTO>(content);
        }

        public async Task<UserSearch> GetUsersBySearchCriteria(string search)
        {
            var url = $"v2/search/users?q={Uri.EscapeDataString(search)}";
            var content = await _httpClient.GetStringAsync(url);
            return JsonConvert.DeserializeObject<UserSearch>(content);
        }
    }

}
