/*
 * Test doubles for the licensing code. FakeServer stands in as the HTTP handler under an
 * HttpClient and records each request with its body. FakeClock and FakeHardwareId give fixed or
 * settable values in place of the system time and the machine hash. TestTokens signs JWT licences
 * with an RSA key made in the process, so the tests can verify them with JwtVerifier over
 * PublicKeyPem.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using RenviNex.Services.Licensing;

namespace RenviNex.Tests;

/// <summary>Plays the licence or news server inside the test: answers each request with Respond.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Until a test sets Respond, every request fails as if the network were down.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = _ => throw new HttpRequestException("unreachable");
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before Respond runs, so tests can inspect it afterwards. It is stored
        // as an empty string when the request has no content.
        Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        return Respond(request);
    }
}

internal sealed class FakeClock : ISystemClock
{
    public DateTimeOffset NowUtc { get; set; } = DateTimeOffset.UtcNow;
}

internal sealed class FakeHardwareId : IHardwareIdProvider
{
    /// <summary>
    /// A fixed hash, which activation tests expect to see in the request body.
    /// </summary>
    public string Compute() => "sha256:test-machine";
}

/// <summary>Licence tokens signed with a key of the test's own.</summary>
internal static class TestTokens
{
    /// <summary>
    /// Created once per process, so every token made here verifies against the same PublicKeyPem.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    public static string PublicKeyPem { get; } = Key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Tokens are valid from five minutes before creation until 30 days after, so a check right
    /// after creation accepts them.
    /// </summary>
    public static string Create(string kind = "full", string jti = "jti-1", bool anon = false)
    {
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            issuer: "licensing.example",
            claims:
            [
                new Claim("jti", jti), new Claim("sub", "client@example.test"), new Claim("plan", "team"),
                new Claim("kind", kind), new Claim("seats", "3", ClaimValueTypes.Integer32),
                new Claim("anon", anon ? "true" : "false", ClaimValueTypes.Boolean),
            ],
            notBefore: now.AddMinutes(-5),
            expires: now.AddDays(30),
            signingCredentials: new SigningCredentials(new RsaSecurityKey(Key), SecurityAlgorithms.RsaSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
