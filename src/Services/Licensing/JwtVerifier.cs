namespace RenviNex.Services.Licensing;

using Microsoft.IdentityModel.Tokens;
using RenviNex.Models.Licensing;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;

// =====================================================================
// PURPOSE: Strict RS256 verification with embedded public key,
//          issuer/algorithm/skew enforcement
//
// USAGE:
//   JwtVerifier verifier = new();
//   LicenseClaims? claims = verifier.TryVerify(token);
//
// NOTE: Public key embedded — must be updated if rotated on server.
// =====================================================================

/// <summary>
/// Vérifie un JWT RS256 émis par l'API OPDS côté client.
/// La clé publique est embarquée dans l'assembly.
/// </summary>
public sealed class JwtVerifier : IJwtVerifier {
    /// <summary>
    /// The PEM text is imported as-is by the default constructor. Tokens signed with any other key
    /// fail signature validation.
    /// </summary>
    private const string EmbeddedPublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1Me/FR+jovl64bK1LN5Z\n" +
        "CyFqOoYFN0WgeOwzvEYJHyboyIzem8tasDuY/uImwWFyYsnuAcL8MP6rI511ShAv\n" +
        "0e4EnEZktWtWPn2LMJ9vsbryNx5g9mrWS+SlieIoNxrQYafE83E5TYGiMYUx5hlv\n" +
        "z1+Tb1wlB9zSk4mlO3BldgU2NUhEprPPOs9JRjvN2ytNVJgPQUCq8sR8jYmmxS2a\n" +
        "lwDEUUQYOMWZDCu73HiscTkbGO5JhvxrPBf7NWFCHLabyK+ZVw7z3U1PglMa3Zg5\n" +
        "wtA8EYSGAeRe1XhxNH0pXJfCybYQ3VAXbRYrAeOxjN0CSTEuIIggfTTqfmLqcP/7\n" +
        "1wIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    private readonly RsaSecurityKey _key;
    /// <summary>
    /// MapInboundClaims = false keeps the claim names exactly as issued, so Extract can look up
    /// "sub" and "jti" by their raw names.
    /// </summary>
    private readonly JwtSecurityTokenHandler _handler = new() { MapInboundClaims = false };
    private readonly TimeSpan _clockSkew = TimeSpan.FromSeconds(LicenseApiOptions.ClockSkewSeconds);

    /// <summary>
    /// Parameterless construction always trusts the embedded key.
    /// </summary>
    public JwtVerifier() : this(EmbeddedPublicKey) { }

    /// <summary>Constructeur testable — permet d'injecter une clé alternative.</summary>
    public JwtVerifier(string publicKeyPem) {
        RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        _key = new RsaSecurityKey(rsa);
    }

    /// <summary>Variante null-on-failure de <see cref="Verify"/>.</summary>
    public LicenseClaims? TryVerify(string token) {
        try { return Verify(token); }
        catch(LicenseTokenException) { return null; }
    }

    /// <summary>
    /// Vérifie signature, émetteur et algorithme du JWT sans contrôle de
    /// lifetime. Permet de distinguer "jeton corrompu" (signature/structure
    /// invalide) de "licence expirée" (signature valide mais exp dépassé) ;
    /// uniquement pour libeller une erreur utilisateur (CDC §6.1).
    /// Retourne null en cas d'échec.
    /// </summary>
    public LicenseClaims? TryReadIgnoringLifetime(string token) {
        if(string.IsNullOrWhiteSpace(token)) return null;
        // These parameters match Verify's except ValidateLifetime is off and no ClockSkew is set.
        // An expired but correctly signed token still parses here, and RequireExpirationTime still
        // rejects a token with no exp.
        TokenValidationParameters parameters = new() {
            ValidateIssuer = true,
            ValidIssuer = LicenseApiOptions.Issuer,
            ValidateAudience = false,
            ValidateLifetime = false,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = _key,
            ValidAlgorithms = ["RS256"],
            RequireSignedTokens = true,
            RequireExpirationTime = true,
        };
        try {
            _ = _handler.ValidateToken(token, parameters, out SecurityToken raw);
            // Extract can throw LicenseTokenException, for example when jti is missing. The bare
            // catch turns that, like every other failure, into null.
            return Extract((JwtSecurityToken)raw, token);
        }
        catch {
            return null;
        }
    }

    /// <summary>Vérifie signature + émetteur + algo + lifetime + claims requis. Lance <see cref="LicenseTokenException"/>.</summary>
    public LicenseClaims Verify(string token) {
        if(string.IsNullOrWhiteSpace(token))
            throw new LicenseTokenException("Token vide.");

        // ValidAlgorithms restricts validation to RS256, and RequireSignedTokens rejects unsigned
        // tokens. A ClockSkew of 60 s lets a token that is up to a minute past exp still pass.
        TokenValidationParameters parameters = new() {
            ValidateIssuer = true,
            ValidIssuer = LicenseApiOptions.Issuer,
            // On n'impose pas de validation d'audience côté client.
            ValidateAudience = false,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = _key,
            ValidAlgorithms = ["RS256"],
            ClockSkew = _clockSkew,
            RequireSignedTokens = true,
            RequireExpirationTime = true,
        };

        try {
            _ = _handler.ValidateToken(token, parameters, out SecurityToken raw);
            var jwt = (JwtSecurityToken)raw;
            return Extract(jwt, token);
        }
        catch(SecurityTokenExpiredException ex) {
            throw new LicenseTokenException("Le numéro de licence a expiré.", ex);
        }
        catch(SecurityTokenInvalidSignatureException ex) {
            throw new LicenseTokenException("Signature du numéro de licence invalide.", ex);
        }
        catch(SecurityTokenException ex) {
            throw new LicenseTokenException($"Numéro de licence invalide : {ex.Message}", ex);
        }
        catch(Exception ex) {
            throw new LicenseTokenException("Numéro de licence illisible.", ex);
        }
    }

    /// <summary>Lit les claims du payload et construit un LicenseClaims.</summary>
    private static LicenseClaims Extract(JwtSecurityToken jwt, string raw) {
        string? jti = jwt.Payload.TryGetValue("jti", out object? jtiV) ? jtiV?.ToString() : null;
        if(string.IsNullOrWhiteSpace(jti))
            throw new LicenseTokenException("Claim jti manquant.");

        string email = jwt.Payload.TryGetValue("sub", out object? sub) ? (sub?.ToString() ?? "") : "";
        string plan = jwt.Payload.TryGetValue("plan", out object? plan0) ? (plan0?.ToString() ?? "") : "";
        int seats = ReadInt(jwt.Payload, "seats");
        LicenseKind kind = ReadKind(jwt.Payload);

        // Convert.ToBoolean throws on a string that is not "true" or "false". Inside Verify that
        // becomes an "illisible" token.
        bool anon = jwt.Payload.TryGetValue("anon", out object? anonV) && Convert.ToBoolean(anonV);
        string? alias = jwt.Payload.TryGetValue("hwid_alias_prefix", out object? aliasV) ? aliasV?.ToString() : null;

        // Claim org_name facultatif : null s'il est absent ou vide.
        string? licensee = null;
        if(jwt.Payload.TryGetValue("org_name", out object? licenseeV)) {
            string? raw0 = licenseeV?.ToString();
            if(!string.IsNullOrWhiteSpace(raw0)) licensee = raw0;
        }

        // A missing iat or exp maps to MinValue rather than null. Validation requires exp, so only
        // iat realistically hits this branch.
        DateTimeOffset iat = jwt.IssuedAt == default ? DateTimeOffset.MinValue : new DateTimeOffset(jwt.IssuedAt, TimeSpan.Zero);
        DateTimeOffset exp = jwt.ValidTo == default ? DateTimeOffset.MinValue : new DateTimeOffset(jwt.ValidTo, TimeSpan.Zero);

        // valid_until est un claim custom séparé : expiration logicielle hors
        // exp standard (permet de figer une date dure indépendamment du exp JWT)
        DateTimeOffset validUntil = exp;
        if(jwt.Payload.TryGetValue("valid_until", out object? vu)) {
            if(DateTimeOffset.TryParse(vu?.ToString(), out DateTimeOffset parsed))
                validUntil = parsed;
        }

        return new LicenseClaims(
            Jti: jti!,
            Subject: email,
            Plan: plan,
            Seats: seats,
            Kind: kind,
            Anonymous: anon,
            HwidAliasPrefix: alias,
            OrgName: licensee,
            IssuedAtUtc: iat,
            ExpiresAt: exp,
            ValidUntil: validUntil,
            RawToken: raw);
    }

    private static int ReadInt(JwtPayload payload, string key) {
        // An absent or null claim gives 0. A non-numeric value makes Convert.ToInt32 throw, so the
        // whole token is rejected.
        return payload.TryGetValue(key, out object? v) && v is not null ? Convert.ToInt32(v) : 0;
    }

    private static LicenseKind ReadKind(JwtPayload payload) {
        // Matching is exact and case-sensitive, so "Demo" or "FULL" map to Unknown.
        return payload.TryGetValue("kind", out object? v) ? (v?.ToString()) switch {
            "demo" => LicenseKind.Demo,
            "full" => LicenseKind.Full,
            _ => LicenseKind.Unknown,
        } : LicenseKind.Unknown;
    }
}
