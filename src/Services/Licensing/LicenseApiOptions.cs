namespace RenviNex.Services.Licensing;

// =====================================================================
// PURPOSE: Centralized configuration for LicenceCore client
// =====================================================================

/// <summary>
/// Configuration centralisée de LicenceCore côté client.
/// </summary>
internal static class LicenseApiOptions {
    /// <summary>URL de base des endpoints publics OPDS.</summary>
    public const string BaseUrl = "https://licensing.example/api/license";

    /// <summary>Émetteur attendu dans le claim <c>iss</c> du JWT RS256.</summary>
    public const string Issuer = "licensing.example";

    /// <summary>Timeout HTTP unifié (CDC §4.1).</summary>
    public const int HttpTimeoutSeconds = 10;

    /// <summary>Tolérance horloge entre client et serveur (CDC §3.6).</summary>
    public const int ClockSkewSeconds = 60;

    /// <summary>Période offline maximale autorisée après dernière vérification (CDC §4.2).</summary>
    public const int OfflineGraceMinutes = 2880;

    /// <summary>Intervalle défaut entre checks consécutifs.</summary>
    public const int CheckIntervalHours = 1;

    /// <summary>Cap mémoire (1 Mo) sur toute réponse HTTP licence (CDC §4.1).</summary>
    public const long MaxResponseBytes = 1024 * 1024;

    /// <summary>
    /// User-Agent envoyé au backend. Délègue à <c>AppConstants.UserAgent</c>
    /// pour rester la seule source de vérité.
    /// </summary>
    public static readonly string UserAgent = AppConstants.UserAgent;
}
