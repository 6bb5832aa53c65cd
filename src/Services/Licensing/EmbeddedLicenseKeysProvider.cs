namespace RenviNex.Services.Licensing;

/// <summary>
/// Pinned public key for verifying license tokens. The PEM is embedded at compile time;
/// production builds don't need an external key file.
/// </summary>
internal static class EmbeddedLicenseKeysProvider
{
    /// <summary>Public key, PEM-armoured with the usual SPKI header.</summary>
    public const string ProductPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1Me/FR+jovl64bK1LN5Z\nCyFqOoYFN0WgeOwzvEYJHyboyIzem8tasDuY/uImwWFyYsnuAcL8MP6rI511ShAv\n0e4EnEZktWtWPn2LMJ9vsbryNx5g9mrWS+SlieIoNxrQYafE83E5TYGiMYUx5hlv\nz1+Tb1wlB9zSk4mlO3BldgU2NUhEprPPOs9JRjvN2ytNVJgPQUCq8sR8jYmmxS2a\nlwDEUUQYOMWZDCu73HiscTkbGO5JhvxrPBf7NWFCHLabyK+ZVw7z3U1PglMa3Zg5\nwtA8EYSGAeRe1XhxNH0pXJfCybYQ3VAXbRYrAeOxjN0CSTEuIIggfTTqfmLqcP/7\n1wIDAQAB\n-----END PUBLIC KEY-----";
}
