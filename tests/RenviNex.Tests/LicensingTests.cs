/*
 * Drives LicenseService and LicenseApiClient against FakeServer, FakeClock and a fresh
 * LicenseStorage. The tests cover activation, refresh outcomes (paused, offline grace, degraded
 * clock), tamper detection on the stored file, counting of signatures reported at each check, and
 * how error responses are mapped.
 */
using System.Net;
using RenviNex.Models.Licensing;
using RenviNex.Services.Licensing;

namespace RenviNex.Tests;

public class LicensingTests
{
    /// <summary>
    /// Check replaces the SERVER and RECORDED placeholders with the server time and the recorded
    /// signature count.
    /// </summary>
    private const string CheckOk = """{"ok":true,"data":{"valid":true,"jti":"jti-1","seats":3,"used_seats":1,"remaining_seats":2,"server_time":SERVER,"signatures_recorded":RECORDED}}""";
    private const string ActivateOk = """{"ok":true,"data":{"machine_id":"m-1","jti":"jti-1","valid_until":"2030-01-01","remaining_seats":2,"idempotent":false}}""";

    private readonly FakeServer _server = new();
    private readonly FakeClock _clock = new();
    private readonly LicenseStorage _storage = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with no stored licence.
    /// </summary>
    public LicensingTests() => _storage.Clear();

    private LicenseService NewService(IJwtVerifier? verifier = null) => new(
        verifier ?? new JwtVerifier(TestTokens.PublicKeyPem), new LicenseApiClient(new HttpClient(_server)), _storage,
        new FakeHardwareId(), _clock, new NetworkProbe());

    private static HttpResponseMessage Check(long serverTime, int recorded = 0)
        => FakeServer.Json(CheckOk.Replace("SERVER", serverTime.ToString()).Replace("RECORDED", recorded.ToString()));

    private async Task<LicenseService> ActivatedAsync(string kind = "full")
    {
        var service = NewService();
        _server.Respond = _ => FakeServer.Json(ActivateOk);
        var result = await service.ActivateAsync(TestTokens.Create(kind));
        Assert.True(result.Ok);
        return service;
    }

    [Fact]
    public async Task ActivationStoresTheLicenceAndLetsTheAppStart()
    {
        var service = await ActivatedAsync();

        Assert.Equal(LicenseStatus.Activated, service.Current.Status);
        Assert.True(service.Current.CanLaunchApp);
        Assert.Equal("client@example.test", service.Current.Claims!.Subject);
        Assert.Equal("m-1", _storage.Load()!.MachineId);
        Assert.Contains("\"hardware_id_hash\":\"sha256:test-machine\"", _server.Requests[0].Body);

        // A verifier without the test's public key refuses the token as BadSignature before any
        // call is made: the server still holds only the activation request.
        var embedded = NewService(new JwtVerifier());
        var refused = await embedded.ActivateAsync(TestTokens.Create());
        Assert.Equal(LicenseErrorCode.BadSignature, refused.ErrorCode);
        Assert.Single(_server.Requests);
    }

    [Fact]
    public async Task PausedLicenceIsPausedButAPausedDemoStartsAfresh()
    {
        static HttpResponseMessage Paused(HttpRequestMessage _)
            => FakeServer.Json("""{"ok":false,"error":{"code":"paused","message":"Licence suspendue"}}""", HttpStatusCode.Forbidden);

        var full = await ActivatedAsync();
        _server.Respond = Paused;
        var state = await full.RefreshAsync();
        Assert.Equal(LicenseStatus.Paused, state.Status);
        Assert.Equal("Licence suspendue", state.FailureMessage);
        Assert.False(state.CanLaunchApp);
        // A paused full licence keeps its stored file, while a paused demo is removed and returns
        // to Fresh.
        Assert.NotNull(_storage.Load());

        var demo = await ActivatedAsync("demo");
        _server.Respond = Paused;
        Assert.Equal(LicenseStatus.Fresh, (await demo.RefreshAsync()).Status);
        Assert.Null(_storage.Load());
    }

    [Fact]
    public async Task NoAnswerGivesOfflineGraceAndAClockBeforeTheServerTimeDegrades()
    {
        var service = await ActivatedAsync();
        _server.Respond = _ => throw new HttpRequestException("no route");
        var state = await service.RefreshAsync();
        Assert.Equal(LicenseStatus.OfflineGrace, state.Status);
        Assert.True(state.CanLaunchApp);
        // The grace deadline must lie between one minute and 48 hours after the fake clock's time.
        Assert.InRange(state.OfflineDeadline!.Value, _clock.NowUtc.AddMinutes(1), _clock.NowUtc.AddHours(48));

        // The server reports a time two hours ahead of the local clock. The next offline refresh
        // therefore sees the clock behind the server and degrades instead of granting grace.
        _server.Respond = _ => Check(_clock.NowUtc.AddHours(2).ToUnixTimeSeconds());
        Assert.Equal(LicenseStatus.Activated, (await service.RefreshAsync()).Status);
        _server.Respond = _ => throw new HttpRequestException("no route");
        var degraded = await service.RefreshAsync();
        Assert.Equal(LicenseStatus.OfflineDegraded, degraded.Status);
        Assert.False(degraded.CanLaunchApp);
    }

    [Fact]
    public async Task AHandEditedLicenceIsTamperedUntilTheServerConfirmsIt()
    {
        var service = await ActivatedAsync();
        var file = Path.Combine(TestEnvironment.AppData, "RenviNex", "license.json");
        // Changing the jti in the stored JSON is enough for IsTampered to report the file.
        File.WriteAllText(file, File.ReadAllText(file).Replace("jti-1", "jti-2"));
        Assert.True(_storage.IsTampered());

        _server.Respond = _ => throw new HttpRequestException("no route");
        // Offline, the tampered licence stays Tampered. A successful server check at 684 then
        // restores Activated and clears the flag.
        Assert.Equal(LicenseStatus.Tampered, (await service.BootstrapAsync()).Status);

        _server.Respond = _ => Check(_clock.NowUtc.ToUnixTimeSeconds());
        Assert.Equal(LicenseStatus.Activated, (await service.BootstrapAsync()).Status);
        Assert.False(_storage.IsTampered());
    }

    [Fact]
    public async Task SignaturesAreCountedAndSubtractedOnceRecorded()
    {
        var service = await ActivatedAsync();
        service.IncrementSignatures();
        // One signature plus two more makes the running total 3.
        Assert.Equal(3, service.IncrementSignatures(2));

        _server.Respond = _ => Check(_clock.NowUtc.ToUnixTimeSeconds(), recorded: 2);
        await service.RefreshAsync();

        Assert.Contains("signatures_since_last_check=3", _server.Requests[^1].Request.RequestUri!.Query);
        // The 3 counted signatures are sent, the server reports 2 recorded, and 1 remains.
        Assert.Equal(1, service.SignaturesSinceLastCheck);
    }

    [Fact]
    public async Task ApiClientMapsErrorEnvelopesAndBodiesThatAreNotJson()
    {
        var client = new LicenseApiClient(new HttpClient(_server));
        _server.Respond = _ => FakeServer.Json("""{"ok":false,"error":{"code":"seats_exhausted","message":"Plus de poste"}}""", HttpStatusCode.Conflict);
        var full = await client.ActivateAsync("t", "h");
        // The error envelope maps code "seats_exhausted" to SeatsExhausted and keeps the message
        // and the 409 status.
        Assert.Equal((false, LicenseErrorCode.SeatsExhausted, "Plus de poste", 409), (full.Ok, full.ErrorCode, full.ErrorMessage, full.HttpStatus));

        _server.Respond = _ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>502</html>") };
        var broken = await client.CheckAsync("j", "h");
        // A body that is not JSON gives Unknown but keeps the HTTP status, 502.
        Assert.Equal((LicenseErrorCode.Unknown, 502), (broken.ErrorCode, broken.HttpStatus));
    }
}
