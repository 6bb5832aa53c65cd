using System.Collections.Generic;

namespace RenviNex.Services.News;

/// <summary>One news publication. Camel-cased JSON keys: id, title,
/// publishedAt, html, seen.</summary>
public sealed record NewsPublication(
    string Id,
    string Title,
    string PublishedAt,
    string Html,
    bool Seen);

/// <summary>The news feed: the unseen-badge state plus the list of
/// publications. The camel-cased JSON keys are serverTime, hasUnseen,
/// firstUnseenId, publications.</summary>
public sealed record NewsFeedData(
    string ServerTime,
    bool HasUnseen,
    string? FirstUnseenId,
    IReadOnlyList<NewsPublication> Publications);

/// <summary>Seen-mark response: {"seen":true}.</summary>
public sealed record NewsSeenData(bool Seen);
