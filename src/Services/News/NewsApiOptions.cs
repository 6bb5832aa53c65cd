/*
 * Fixed endpoint, timeout, response size cap and user agent used by the default news HttpClient.
 */
namespace RenviNex.Services.News;

internal static class NewsApiOptions
{
    public const string BaseUrl = "https://app.example/api/news";
    public const int HttpTimeoutSeconds = 10;
    public const long MaxResponseBytes = 4194304L;
    public static readonly string UserAgent = AppConstants.UserAgent;
}
