using System.Threading;
using System.Threading.Tasks;
using RenviNex.Services.Licensing;

namespace RenviNex.Services.News;

/// <summary>
/// Logique métier News : récupère le flux avec le JWT licence courant (jamais embarqué),
/// indique si la popup doit s'ouvrir, et marque une publication lue.
/// Aucun secret dans le binaire : le JWT vient du store de licence.
/// </summary>
public sealed class NewsService
{
    private readonly INewsApiClient _api;
    private readonly ILicenseService _license;

    public NewsService(INewsApiClient api, ILicenseService license)
    {
        _api = api;
        _license = license;
    }

    /// <summary>Récupère le flux. Null si pas de licence valide OU erreur réseau.</summary>
    public async System.Threading.Tasks.Task<NewsFeedData?> FetchFeedAsync(CancellationToken ct = default)
    {
        var jwt = CurrentJwt();
        // A missing or blank token skips the network call entirely, so an unlicensed user never
        // hits the API.
        if (string.IsNullOrWhiteSpace(jwt)) return null;

        var result = await _api.GetFeedAsync(jwt, ct).ConfigureAwait(false);
        // Failures collapse to null; the reason and status are dropped here.
        if (!result.Ok || result.Data is null) return null;
        return result.Data;
    }

    /// <summary>La popup doit s'ouvrir seule ssi le flux a une publication non lue.</summary>
    public static bool ShouldAutoOpen(NewsFeedData? feed)
        => feed is not null && feed.HasUnseen && feed.Publications.Count > 0;

    public async System.Threading.Tasks.Task MarkSeenAsync(string publicationId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(publicationId)) return;
        var jwt = CurrentJwt();
        if (string.IsNullOrWhiteSpace(jwt)) return;
        try
        {
            // The API result is ignored; only thrown exceptions are caught, and the client already
            // maps network errors to Failure.
            await _api.MarkSeenAsync(jwt, publicationId, ct).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort : un échec de marquage ne doit pas bloquer la popup.
        }
    }

    /// <summary>
    /// Read on every call, so a renewed licence is used without rebuilding the service.
    /// </summary>
    private string? CurrentJwt() => _license.Current.Claims?.RawToken;
}
