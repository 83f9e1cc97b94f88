/*
 * Downloads a JSON array of server entries from the URL given at construction and deserializes it
 * into ServerInfo objects, reusing one HttpClient per instance.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PelnoTia.models;
using System.Text.Json;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace PelnoTia.services
{
    public class ServerApiService
    {
        private readonly string _url;
        private readonly HttpClient _client = new HttpClient();

        public ServerApiService(string url)
        {
            _url = url;
        }

        public async Task<List<ServerInfo>> GetServersAsync()
        {
            string json = await _client.GetStringAsync(_url);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Key matching ignores case, and a literal JSON null yields null rather than an empty
            // list.
            return JsonSerializer.Deserialize<List<ServerInfo>>(json, options);
        }

    }
}
