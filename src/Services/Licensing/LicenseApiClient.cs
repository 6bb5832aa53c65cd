/*
 * Wraps the licensing backend's HTTP endpoints. Each public endpoint method builds a query path or
 * an anonymous JSON body and hands it to PostAsync or GetAsync. These send it through one
 * HttpClient and pass the response to ParseAsync, which turns the backend's {ok, data, error}
 * envelope into a LicenseApiResult. HttpRequestException and TaskCanceledException become Network
 * failures with status 0, so callers get a result object instead of those exceptions. The client
 * is either built by CreateDefault or injected, and it is disposed here only when this instance
 * owns it.
 */
namespace RenviNex.Services.Licensing;

using System.Net.Http.Json;
using RenviNex.Models.Licensing;

// =====================================================================
// PURPOSE: Typed HTTP client for the OPDS licencing backend, with
//          uniform timeout (10 s) and a hard 1 MB response cap.
//
// USAGE    :
//   var api = new LicenseApiClient();
//   var boot = await api.DemoBootstrapAsync(hwidHash);
//   if (boot.Ok) { var token = boot.Data!.Token; }
//
// NOTE     :
//   Backend root pinned to https://licensing.example/api/license —
//   no env override at runtime.
// =====================================================================

using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Client HTTP typé pour l'API OPDS (<c>api/license/*</c>).
/// Stratégie : un seul <see cref="HttpClient"/> réutilisé (HttpClientHandler),
/// timeout unifié <see cref="LicenseApiOptions"/>, lecture bornée.
/// </summary>
public sealed class LicenseApiClient : ILicenseApiClient, IDisposable {
    /// <summary>
    /// Used both for request bodies and for parsing responses. Names map to lower snake case (a
    /// HardwareIdHash property reads hardware_id_hash), reads ignore case, and null properties are
    /// left out of request bodies, so a null hostname in ActivateAsync is not sent at all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    /// <summary>
    /// True for the parameterless constructor. An injected client stays the caller's unless they
    /// pass true, and Dispose checks this flag before releasing it.
    /// </summary>
    private readonly bool _ownsClient;

#pragma warning disable IDE0290
    public LicenseApiClient() : this(CreateDefault(), ownsClient: true) { }
#pragma warning restore IDE0290

    public LicenseApiClient(HttpClient http, bool ownsClient = false) {
        _http = http;
        _ownsClient = ownsClient;
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx response is parsed by ParseAsync like any other
    /// response. A response larger than MaxResponseBytes makes the buffered read throw
    /// HttpRequestException, which the helpers report as a Network failure.
    /// </summary>
    private static HttpClient CreateDefault() {
        // HttpClientHandler pour forcer la vérification de révocation
        // du certificat serveur.
        HttpClientHandler handler = new() {
            CheckCertificateRevocationList = true,
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = false,
        };
        HttpClient http = new(handler) {
            Timeout = TimeSpan.FromSeconds(LicenseApiOptions.HttpTimeoutSeconds),
            MaxResponseContentBufferSize = LicenseApiOptions.MaxResponseBytes,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(LicenseApiOptions.UserAgent);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    // ----- Endpoints --------------------------------------------------

    public Task<LicenseApiResult<DemoBootstrapData>> DemoBootstrapAsync(string hwidHash, CancellationToken ct = default)
        => PostAsync<DemoBootstrapData>("/demo-bootstrap", new { hardware_id_hash = hwidHash }, ct);

    /// <summary>Active la licence. <c>hostname</c> = nom réseau de la machine.</summary>
    public Task<LicenseApiResult<ActivateData>> ActivateAsync(string token, string hwidHash,
        CancellationToken ct = default)
        => PostAsync<ActivateData>(
            "/activate",
            new { token, hardware_id_hash = hwidHash, hostname = MachineHostname.Current },
            ct);

    /// <summary>Vérifie la validité ; inclut le nombre de signatures depuis le dernier contrôle.</summary>
    public Task<LicenseApiResult<CheckData>> CheckAsync(string jti, string hwidHash,
        int signaturesSinceLastCheck = 0, CancellationToken ct = default) {
        // Both values are escaped because they go into the query string.
        // signatures_since_last_check is added only when positive: 0 sends nothing, while 3 adds
        // &signatures_since_last_check=3. The hostname is added only when it is known.
        string path = $"/check?jti={Uri.EscapeDataString(jti)}&hardware_id_hash={Uri.EscapeDataString(hwidHash)}";
        if(signaturesSinceLastCheck > 0)
            path += $"&signatures_since_last_check={signaturesSinceLastCheck}";
        string? hostname = MachineHostname.Current;
        if(hostname is not null)
            path += $"&hostname={Uri.EscapeDataString(hostname)}";
        return GetAsync<CheckData>(path, ct);
    }

    /// <summary>
    /// Promotion démo → pleine licence.
    /// </summary>
    public Task<LicenseApiResult<ClaimData>> ClaimAsync(
        string token, string email, string password, CancellationToken ct = default)
        => PostAsync<ClaimData>(
            "/claim",
            new { token, email, password },
            ct);

    /// <summary>
    /// Libère un slot machine.
    /// </summary>
    public Task<LicenseApiResult<RevokeData>> RevokeMachineAsync(
        string token, string machineIdToRevoke, CancellationToken ct = default)
        => PostAsync<RevokeData>(
            "/revoke-machine",
            new { token, machine_id_to_revoke = machineIdToRevoke },
            ct);

    // ----- Helpers ---------------------------------------------------

    private async Task<LicenseApiResult<T>> PostAsync<T>(string path, object body, CancellationToken ct) {
        try {
            using HttpRequestMessage req = new(HttpMethod.Post, LicenseApiOptions.BaseUrl + path);
            // The anonymous body is serialized with JsonOpts, and the using on the request also
            // disposes this content.
            req.Content = JsonContent.Create(body, options: JsonOpts);
            using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return await ParseAsync<T>(resp, ct).ConfigureAwait(false);
        }
        catch(HttpRequestException ex) {
            // Status 0 marks that no HTTP response was received, which keeps these results apart
            // from backend-reported failures.
            return LicenseApiResult<T>.Failure(LicenseErrorCode.Network, ex.Message, 0);
        }
        catch(TaskCanceledException ex) {
            // A timeout from HttpClient.Timeout surfaces as TaskCanceledException, so it is
            // reported the same way as a network failure rather than rethrown.
            return LicenseApiResult<T>.Failure(LicenseErrorCode.Network, ex.Message, 0);
        }
    }

    /// <summary>
    /// Uses the same error mapping as PostAsync, for requests whose parameters travel in the query
    /// string.
    /// </summary>
    private async Task<LicenseApiResult<T>> GetAsync<T>(string path, CancellationToken ct) {
        try {
            using HttpResponseMessage resp = await _http.GetAsync(LicenseApiOptions.BaseUrl + path, ct).ConfigureAwait(false);
            return await ParseAsync<T>(resp, ct).ConfigureAwait(false);
        }
        catch(HttpRequestException ex) {
            return LicenseApiResult<T>.Failure(LicenseErrorCode.Network, ex.Message, 0);
        }
        catch(TaskCanceledException ex) {
            return LicenseApiResult<T>.Failure(LicenseErrorCode.Network, ex.Message, 0);
        }
    }

    /// <summary>
    /// Parse l'enveloppe backend {ok, data?, error?}.
    /// </summary>
    private static async Task<LicenseApiResult<T>> ParseAsync<T>(HttpResponseMessage resp, CancellationToken ct) {
        // The HTTP status is only carried into the result. Success is decided by the envelope's ok
        // flag, not by the status code.
        int status = (int)resp.StatusCode;
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            // Success needs ok to be true and a data member to be present. If ok is true but data
            // is missing, parsing falls through to the error check and then to the
            // unexpected-response failure.
            if(root.TryGetProperty("ok", out JsonElement okEl) && okEl.GetBoolean()
                && root.TryGetProperty("data", out JsonElement dataEl)) {
                // A data value of JSON null deserializes to null and is reported as an empty
                // response.
                T? data = JsonSerializer.Deserialize<T>(dataEl, JsonOpts);
                return data is null
                    ? LicenseApiResult<T>.Failure(LicenseErrorCode.Unknown, "Réponse vide.", status)
                    : LicenseApiResult<T>.Success(data, status);
            }
            if(root.TryGetProperty("error", out JsonElement errEl)) {
                string? code = errEl.TryGetProperty("code", out JsonElement c) ? c.GetString() : null;
                string? msg = errEl.TryGetProperty("message", out JsonElement m) ? m.GetString() : null;
                // The backend's code string is translated by LicenseErrorCodeMapper, and its
                // message, which may be null, is passed through unchanged.
                return LicenseApiResult<T>.Failure(LicenseErrorCodeMapper.FromString(code), msg, status);
            }
            return LicenseApiResult<T>.Failure(LicenseErrorCode.Unknown, $"Réponse inattendue ({status}).", status);
        }
        catch(JsonException ex) {
            // An empty or non-JSON body, such as an HTML error page, lands here. The status is
            // kept both in the message and in the result.
            return LicenseApiResult<T>.Failure(LicenseErrorCode.Unknown, $"JSON invalide ({status}) : {ex.Message}", status);
        }
    }

    /// <summary>
    /// Releases the HttpClient only when this instance owns it, so an injected client stays usable
    /// by its owner.
    /// </summary>
    public void Dispose() {
        if(_ownsClient) _http.Dispose();
    }
}
