/*
 * Sends authenticated requests to the news API and turns each handled outcome into a NewsApiResult
 * instead of throwing. GetFeedAsync and MarkSeenAsync each build a request that carries the
 * caller's bearer token and send it through the same HttpClient. They pass the response to
 * ParseAsync, which reads the { ok, data } or { ok, error } envelope. Transport failures and
 * timeouts become failures with status 0.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenviNex.Services.News;

/// <summary>
/// Client HTTP vers l'API RenviNex /api/news. Le JWT licence est fourni par appel,
/// pour qu'une mise à jour de la licence soit vue au prochain appel sans recréer
/// le client (jamais de JWT embarqué dans le binaire).
/// </summary>
public sealed class NewsApiClient : INewsApiClient, IDisposable
{
    /// <summary>
    /// Snake-case naming applies to members without an explicit JsonPropertyName, and null values
    /// are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;
    /// <summary>
    /// True only when this instance created the client, so Dispose leaves an injected HttpClient
    /// open for its owner.
    /// </summary>
    private readonly bool _ownsClient;

    public NewsApiClient() : this(CreateDefault(), ownsClient: true) { }

    public NewsApiClient(HttpClient http, bool ownsClient = false)
    {
        _http = http;
        _ownsClient = ownsClient;
    }

    private static HttpClient CreateDefault()
    {
        // With redirects disabled, a 3xx answer reaches ParseAsync as it is and is reported
        // through its body and status.
        var handler = new HttpClientHandler
        {
            CheckCertificateRevocationList = true,
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = false
        };
        // A timeout surfaces as TaskCanceledException and an oversized body as
        // HttpRequestException, and the callers map both to status 0.
        var c = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(NewsApiOptions.HttpTimeoutSeconds),
            MaxResponseContentBufferSize = NewsApiOptions.MaxResponseBytes
        };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(NewsApiOptions.UserAgent);
        c.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return c;
    }

    public async Task<NewsApiResult<NewsFeedData>> GetFeedAsync(string licenseJwt, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, NewsApiOptions.BaseUrl + "/feed");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseJwt);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return await ParseAsync<NewsFeedData>(resp, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only these two exception types are mapped. Status 0 marks that no HTTP response was
            // obtained, and any other exception reaches the caller.
            return NewsApiResult<NewsFeedData>.Failure(ex.Message, 0);
        }
    }

    public async Task<NewsApiResult<NewsSeenData>> MarkSeenAsync(string licenseJwt, string publicationId, CancellationToken ct = default)
    {
        try
        {
            // The anonymous member is already snake_case, so the body is {"publication_id": id},
            // and JsonOpts omits it when the id is null.
            using var req = new HttpRequestMessage(HttpMethod.Post, NewsApiOptions.BaseUrl + "/seen")
            {
                Content = JsonContent.Create(new { publication_id = publicationId }, options: JsonOpts)
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseJwt);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return await ParseAsync<NewsSeenData>(resp, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return NewsApiResult<NewsSeenData>.Failure(ex.Message, 0);
        }
    }

    private static async Task<NewsApiResult<T>> ParseAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        // The status code is not checked first, so a 4xx or 5xx whose body holds an error message
        // yields that message with its status.
        var status = (int)resp.StatusCode;
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Success needs ok to be true and a data member. For example, {"ok":true,"data":null}
            // deserializes to null and becomes the empty-response failure.
            if (root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean()
                && root.TryGetProperty("data", out var dataEl))
            {
                var data = dataEl.Deserialize<T>(JsonOpts);
                if (data is null)
                    return NewsApiResult<T>.Failure("Réponse vide.", status);
                return NewsApiResult<T>.Success(data, status);
            }

            if (root.TryGetProperty("error", out var errEl))
            {
                string? msg = errEl.TryGetProperty("message", out var m) ? m.GetString() : null;
                return NewsApiResult<T>.Failure(msg, status);
            }

            return NewsApiResult<T>.Failure($"Réponse inattendue ({status}).", status);
        }
        catch (System.Text.Json.JsonException jex)
        {
            // An empty or non-JSON body, such as an HTML error page, ends up here with its status.
            return NewsApiResult<T>.Failure($"JSON invalide ({status}) : {jex.Message}", status);
        }
    }

    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}
