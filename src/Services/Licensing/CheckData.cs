namespace RenviNex.Services.Licensing
{
    /// <summary>Données de vérification serveur d'une licence (endpoint <c>/check</c>).</summary>
    public sealed record CheckData(
        bool Valid,
        string? Jti,
        string? Plan,
        string? Kind,
        int Seats,
        int UsedSeats,
        int RemainingSeats,
        string? ValidUntil,
        long? ServerTime = null,
        long? SignaturesRecorded = null,
        UpdateInfo? Update = null);

    /// <summary>
    /// Bloc <c>update</c> renvoyé par <c>/check</c> (tous les champs sauf la version peuvent être null).
    /// </summary>
    public sealed record UpdateInfo(
        string? LatestVersion,
        string? DownloadUrl = null,
        string? Sha256 = null,
        long? Size = null,
        bool IsCritical = false,
        string? MinSupportedVersion = null,
        string? Changelog = null);
}
