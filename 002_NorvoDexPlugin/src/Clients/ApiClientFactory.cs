/*
 * Creates Refit clients for an interface type and a base URL, and caches one client for each pair
 * so that later calls get the same instance back. Every client is built on one shared
 * HttpClientHandler that decompresses GZip and Deflate responses. Every client also uses one
 * serializer setup: web-style JSON with camel-case names, and enums written as strings.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Refit;

namespace NorvoDex.Plugin.Clients;

public class ApiClientFactory
{
    public static T GetRefitClient<T>(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL is required.", nameof(baseUrl));

        // Trimming the trailing slash lets a base ending in '/' and the same base without it share
        // one cache entry and one client.
        baseUrl = baseUrl.TrimEnd('/');

        // The key joins the interface's full type name and the trimmed base, so one interface can
        // have separate clients for different hosts.
        var cacheKey = $"{typeof(T).FullName}|{baseUrl}";

        // ConcurrentDictionary.GetOrAdd may run the factory more than once under a race, but every
        // caller gets back the single stored value.
        var client = CacheFactoryApi.GetOrAdd(cacheKey, _ => CreateRefitClientInstance<T>(baseUrl));
        return (T)client;
    }

    private static object CreateRefitClientInstance<T>(string baseUrl)
    {
        // A base that is not an absolute URI throws here, and nothing is cached for that key; each
        // client gets its own 15-second timeout.
        var httpClient = new HttpClient(Handler)
        {
            BaseAddress = new Uri(baseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(15)
        };

        return RestService.For<T>(httpClient, DefaultRefitSettings);
    }

    private static readonly RefitSettings DefaultRefitSettings = new()
    {
        ContentSerializer = new SystemTextJsonContentSerializer(new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        })
    };

    /// <summary>
    /// One handler instance is shared by every client this factory creates.
    /// </summary>
    private static readonly HttpClientHandler Handler = new()
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
    };

    /// <summary>
    /// Entries are never removed, so each client lives for the rest of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> CacheFactoryApi = new();
}
