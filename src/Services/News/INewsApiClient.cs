namespace RenviNex.Services.News;

/// <summary>
/// Backend-News client contract — feed fetch + per-publication POST tracking.
/// </summary>
public interface INewsApiClient
{
    Task<NewsApiResult<NewsFeedData>> GetFeedAsync(string licenseJwt, CancellationToken ct = default);
    /// <summary>
    /// Both calls take the license JWT; seen-tracking is per publication id.
    /// </summary>
    Task<NewsApiResult<NewsSeenData>> MarkSeenAsync(string licenseJwt, string publicationId, CancellationToken ct = default);
}
