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
