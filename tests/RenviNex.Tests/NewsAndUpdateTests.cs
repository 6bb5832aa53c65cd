/*
 * Tests for the news feed and for update offers, run against a FakeServer whose Respond delegate
 * is swapped per scenario and whose Requests list records each request with its body. LicenceAsync
 * builds a LicenseService over that same server, can activate it with a canned answer, and then
 * empties Requests so each test sees only its own traffic. The news tests check that the licence's
 * raw token is sent as a bearer token, and that no request leaves without a licence. The update
 * test drives licence refreshes and counts UpdateAvailable events, and the last test checks which
 * download addresses ResolveDownloadUrl keeps.
 */
using RenviNex.Services;
using RenviNex.Services.Licensing;
using RenviNex.Services.News;
using RenviNex.Services.Update;
using RenviNex.ViewModels.Update;

namespace RenviNex.Tests;

public class NewsAndUpdateTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own fake server and
    /// request log.
    /// </summary>
    private readonly FakeServer _server = new();

    private async Task<LicenseService> LicenceAsync(bool activated)
    {
        // Wipes any stored licence first, so a non-activated service does not start from a licence
        // saved earlier.
        new LicenseStorage().Clear();
        var service = new LicenseService(new JwtVerifier(TestTokens.PublicKeyPem), new LicenseApiClient(new HttpClient(_server)),
            new LicenseStorage(), new FakeHardwareId(), new FakeClock(), new NetworkProbe());
        if (activated)
        {
            // Respond is read when a request arrives, so the canned activation answer must be set
            // before ActivateAsync runs.
            _server.Respond = _ => FakeServer.Json("""{"ok":true,"data":{"machine_id":"m","jti":"jti-1","valid_until":"2030-01-01","remaining_seats":1,"idempotent":false}}""");
            await service.ActivateAsync(TestTokens.Create());
        }
        // Emptying the log makes Requests[0] the first request of the test rather than the
        // activation call.
        _server.Requests.Clear();
        return service;
    }

    [Fact]
    public async Task FeedIsReadWithTheLicenceTokenAndSeenIsPosted()
    {
        var licence = await LicenceAsync(activated: true);
        var news = new NewsService(new NewsApiClient(new HttpClient(_server)), licence);
        // GET requests get the feed; any other request, here the POST to /seen, gets the
        // acknowledgment.
        _server.Respond = r => r.Method == HttpMethod.Get
            ? FakeServer.Json("""
                {"ok":true,"data":{"has_unseen":true,"first_unseen_id":"p2","server_time":"2026-12-01T10:00:00Z","publications":[
                  {"id":"p1","title":"Ancienne","published_at":"2026-11-01T10:00:00Z","html":"<p>a</p>","seen":true},
                  {"id":"p2","title":"Nouvelle","published_at":"2026-12-01T10:00:00Z","html":"<p>b</p>","seen":false}]}}
                """)
            : FakeServer.Json("""{"ok":true,"data":{"seen_publication_id":"p2","unchanged":false}}""");

        var feed = await news.FetchFeedAsync();

        // The answer has has_unseen true and first_unseen_id "p2", so the feed is expected to open
        // on its own.
        Assert.True(NewsService.ShouldAutoOpen(feed));
        Assert.Equal("p2", feed!.FirstUnseenId);
        // Publications keep the order of the JSON array.
        Assert.Equal(["Ancienne", "Nouvelle"], feed.Publications.Select(p => p.Title));
        // PublishedAt stays the exact server string and is not reformatted as a date.
        Assert.Equal("2026-12-01T10:00:00Z", feed.Publications[1].PublishedAt);
        var token = licence.Current.Claims!.RawToken;
        Assert.Equal(("Bearer", token), (_server.Requests[0].Request.Headers.Authorization!.Scheme, _server.Requests[0].Request.Headers.Authorization!.Parameter));

        await news.MarkSeenAsync("p2");
        // Each log entry is a (request, body) pair; index 1 is the POST that follows the feed GET
        // at index 0.
        var (seen, body) = _server.Requests[1];
        Assert.Equal(HttpMethod.Post, seen.Method);
        Assert.EndsWith("/seen", seen.RequestUri!.AbsolutePath);
        // The body must match exactly, down to the snake_case key.
        Assert.Equal("""{"publication_id":"p2"}""", body);
        Assert.Equal(token, seen.Headers.Authorization!.Parameter);
    }

    [Fact]
    public async Task WithoutLicenceNoNewsRequestIsSent()
    {
        // A licence that was never activated: both calls must return without contacting the
        // server.
        var news = new NewsService(new NewsApiClient(new HttpClient(_server)), await LicenceAsync(activated: false));
        Assert.Null(await news.FetchFeedAsync());
        await news.MarkSeenAsync("p1");
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task UpdateIsOfferedOnceASessionUnlessDismissedOrRecentlyDeferred()
    {
        // The settings persist between tests, so earlier dismissals and deferrals are cleared and
        // saved before the scenario starts.
        var settings = new SettingsService();
        var s = settings.Current;
        s.DismissedUpdateVersions.Clear();
        s.LastDeferredUpdateVersion = null;
        settings.Save(s);
        var licence = await LicenceAsync(activated: true);
        string newer = "9.0.0";

        // Builds a fresh UpdateService, which acts as one session, records every offered version,
        // and optionally runs `before` on it. It then refreshes the licence once per version, each
        // time with a server answer naming that version as latest. The blocking wait keeps the
        // refreshes in order.
        List<string?> Offered(Action<UpdateService>? before = null, params string[] versions)
        {
            var offers = new List<string?>();
            var updates = new UpdateService(licence, settings);
            updates.UpdateAvailable += (_, info) => offers.Add(info.LatestVersion);
            before?.Invoke(updates);
            foreach (var v in versions)
            {
                _server.Respond = _ => FakeServer.Json("{\"ok\":true,\"data\":{\"valid\":true,\"seats\":1,\"used_seats\":1,\"remaining_seats\":0,\"update\":{\"latest_version\":\"" + v + "\"}}}");
                licence.RefreshAsync().GetAwaiter().GetResult();
            }
            return offers;
        }

        // "1.0.0" and the running version are not newer, so nothing is offered.
        Assert.Empty(Offered(null, "1.0.0", AppConstants.Version));
        // Only the first newer version in a session is offered: the repeat of 9.0.0 and the later
        // 9.1.0 raise no event.
        Assert.Equal([newer], Offered(null, newer, newer, "9.1.0"));
        // A version deferred in this session is not offered.
        Assert.Empty(Offered(u => u.DeferVersion(newer), newer));
        // A deferral covers only its own version, so 9.2.0 is still offered.
        Assert.Equal(["9.2.0"], Offered(null, "9.2.0"));
        // Moving the deferral time 25 hours back makes it no longer recent, so 9.0.0 is offered
        // again.
        s.LastDeferredUpdateAt = DateTime.UtcNow.AddHours(-25);
        Assert.Equal([newer], Offered(null, newer));
        // Dismissal holds no matter how much time has passed.
        Assert.Empty(Offered(u => u.DismissVersion(newer), newer));
    }

    [Fact]
    public void DownloadAddressStaysOnTheProgramsOwnHost()
    {
        // Only https addresses on this exact host are kept; every other input gets this fallback.
        const string fallback = "https://vendor.example/telecharger";
        Assert.Equal("https://vendor.example/setup/RenviNex-9.0.0.exe", UpdateViewModel.ResolveDownloadUrl("https://vendor.example/setup/RenviNex-9.0.0.exe"));
        Assert.Equal(fallback, UpdateViewModel.ResolveDownloadUrl("http://vendor.example/setup.exe"));
        // The host only starts with the vendor name, so it does not match.
        Assert.Equal(fallback, UpdateViewModel.ResolveDownloadUrl("https://vendor.example.evil.test/setup.exe"));
        // Everything before "@" is user info, so the real host is evil.test.
        Assert.Equal(fallback, UpdateViewModel.ResolveDownloadUrl("https://vendor.example@evil.test/setup.exe"));
        Assert.Equal(fallback, UpdateViewModel.ResolveDownloadUrl(null));
    }
}
