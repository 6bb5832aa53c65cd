/*
 * Data shapes read from the data member of news API responses, plus the result wrapper that
 * NewsApiClient returns for both success and failure.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenviNex.Services.News;

/// <summary>Flux complet renvoyé par GET /api/news/feed (enveloppé dans { ok, data }).</summary>
public sealed class NewsFeedData
{
    /// <summary>
    /// A response without this key keeps the empty list, so Publications.Count is 0.
    /// </summary>
    [JsonPropertyName("publications")]
    public IReadOnlyList<NewsPublication> Publications { get; set; } = [];

    [JsonPropertyName("has_unseen")]
    public bool HasUnseen { get; set; }

    [JsonPropertyName("seen_publication_id")]
    public string? SeenPublicationId { get; set; }

    [JsonPropertyName("first_unseen_id")]
    public string? FirstUnseenId { get; set; }

    [JsonPropertyName("server_time")]
    public string? ServerTime { get; set; }
}

/// <summary>Réponse de POST /api/news/seen.</summary>
public sealed class NewsSeenData
{
    [JsonPropertyName("seen_publication_id")]
    public string? SeenPublicationId { get; set; }

    [JsonPropertyName("unchanged")]
    public bool Unchanged { get; set; }
}

/// <summary>Enveloppe standard unifiée : succès { ok,data } ou erreur { ok,error }.</summary>
public sealed class NewsApiResult<T>
{
    public bool Ok { get; }
    public T? Data { get; }
    public string? ErrorMessage { get; }
    public int HttpStatus { get; }

    /// <summary>
    /// Private, so results come only from Success or Failure, which keeps Ok, Data and ErrorMessage
    /// consistent.
    /// </summary>
    private NewsApiResult(bool ok, T? data, string? message, int status)
    {
        Ok = ok;
        Data = data;
        ErrorMessage = message;
        HttpStatus = status;
    }

    public static NewsApiResult<T> Success(T data, int status) => new(true, data, null, status);
    /// <summary>
    /// Data is left at its default here. A status of 0 from NewsApiClient means no HTTP response
    /// was received.
    /// </summary>
    public static NewsApiResult<T> Failure(string? message, int status) => new(false, default, message, status);
}
