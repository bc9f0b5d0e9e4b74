/*
 * Records the JSON bodies of the node pairing and heartbeat endpoints and wraps those calls in a
 * typed client. Each client instance fixes its base URI at construction, from an explicit
 * argument, the config file or the default. All instances share one static HttpClient. Pairing
 * takes two calls: StartPairingAsync returns a pairing id and a device code, and ClaimPairingAsync
 * sends both back. HeartbeatAsync authenticates with the node token and turns the HTTP outcome
 * into a HeartbeatResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaNia.Core;

/// <summary>
/// ExpiresAt stays the raw string from the server and is not parsed here.
/// </summary>
public sealed record StartPairingResponse(
    [property: JsonPropertyName("pairingId")] string PairingId,
    [property: JsonPropertyName("deviceCode")] string DeviceCode,
    [property: JsonPropertyName("verificationUrl")] string VerificationUrl,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt,
    [property: JsonPropertyName("pollIntervalSeconds")] int PollIntervalSeconds);

/// <summary>
/// NodeId and NodeToken may be null, and ClaimPairingAsync builds one with both null for 404 and
/// 410.
/// </summary>
public sealed record ClaimPairingResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("nodeId")] string? NodeId,
    [property: JsonPropertyName("nodeToken")] string? NodeToken);

/// <summary>
/// Accounts can still deserialize as null, so NodeHeartbeat.BeatOnceAsync replaces a null list with
/// an empty one.
/// </summary>
public sealed record HeartbeatResponse(
    [property: JsonPropertyName("nodeId")] string NodeId,
    [property: JsonPropertyName("accounts")] List<HeartbeatAccount> Accounts);

public sealed record HeartbeatAccount(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>Typed client for the node endpoints of garlania.com.</summary>
public sealed class TalroroApi
{
    /// <summary>Production fallback when nothing is configured.</summary>
    public const string DefaultBaseUrl = "https://garlania.com";
    /// <summary>
    /// Sent as appVersion in both the pairing and heartbeat request bodies.
    /// </summary>
    public const string AppVersion = "0.1.0";

    // Omit null fields from request bodies.
    private static readonly JsonSerializerOptions OmitNulls = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // One client for the process lifetime. Pooled connections are
    // recycled so DNS changes are still picked up.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }) { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Uri _baseUri;

    /// <summary>
    /// An explicit baseUrl skips the config file entirely. A relative or malformed value makes new
    /// Uri throw.
    /// </summary>
    public TalroroApi(string? baseUrl = null) => _baseUri = new Uri(baseUrl ?? ResolveBaseUrl());

    private Uri Url(string path) => new(_baseUri, path);

    /// <summary>Reads `apiBaseUrl` from config.json; falls back to the production URL.</summary>
    public static string ResolveBaseUrl()
    {
        // Any failure here, such as an unreadable file, invalid JSON or a non-string apiBaseUrl
        // that makes GetString throw, falls back to the default.
        try
        {
            if (File.Exists(NodePaths.ConfigFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(NodePaths.ConfigFile));
                if (doc.RootElement.TryGetProperty("apiBaseUrl", out var el))
                {
                    var v = el.GetString();
                    if (!string.IsNullOrEmpty(v) && Uri.TryCreate(v, UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                    {
                        // Returns the configured string as written, not the parsed Uri.
                        return v;
                    }
                }
            }
        }
        catch
        {
            // fall through
        }

        return DefaultBaseUrl;
    }

    public async Task<StartPairingResponse> StartPairingAsync(string deviceName, string deviceOs, string? nodeId, string? nodeToken, CancellationToken ct)
    {
        // OmitNulls drops nodeId and nodeToken from the body when they are null.
        var response = await Http.PostAsJsonAsync(
            Url("/api/nodes/pair"),
            new { deviceName, deviceOs, appVersion = AppVersion, nodeId, nodeToken },
            OmitNulls,
            ct);
        // Any non-success status throws here, since this call has no status mapping.
        response.EnsureSuccessStatusCode();
        // A JSON body of null would still return null despite the non-nullable return type.
        return (await response.Content.ReadFromJsonAsync<StartPairingResponse>(cancellationToken: ct))!;
    }

    /// <summary>Returns a "not_found" or "expired" status for 404 and 410 responses.</summary>
    public async Task<ClaimPairingResponse?> ClaimPairingAsync(string pairingId, string deviceCode, CancellationToken ct)
    {
        var response = await Http.PostAsJsonAsync(
            Url("/api/nodes/pair/claim"),
            new { pairingId, deviceCode },
            ct);

        // 404 and 410 become a synthesized status instead of an exception. Any other failure code
        // still throws below.
        if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)
        {
            return new ClaimPairingResponse(
                // Gone means expired — distinct from NotFound.
                response.StatusCode == HttpStatusCode.Gone ? "expired" : "not_found",
                null,
                null);
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClaimPairingResponse>(cancellationToken: ct);
    }

    /// <summary>
    /// Calls the node heartbeat API.
    /// </summary>
    public async Task<(HeartbeatResult Result, HeartbeatResponse? Response)> HeartbeatAsync(string nodeToken, CancellationToken ct)
    {
        // Every failure except the caller's own cancellation ends as Unreachable, not an
        // exception.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Url("/api/nodes/heartbeat"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", nodeToken);
            request.Content = JsonContent.Create(new { appVersion = AppVersion });

            var response = await Http.SendAsync(request, ct);

            // Checked before EnsureSuccessStatusCode so that 401 is reported as Unauthorized.
            // Other errors such as 403 end as Unreachable.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (HeartbeatResult.Unauthorized, null);
            }

            response.EnsureSuccessStatusCode();

            // A JSON null body still returns Ok, but with a null model.
            var model = await response.Content.ReadFromJsonAsync<HeartbeatResponse>(cancellationToken: ct);
            return (HeartbeatResult.Ok, model);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation is not a network failure — let the caller exit promptly.
            // The client's own timeout falls through to Unreachable below.
            throw;
        }
        catch
        {
            // Also catches the client's 30-second timeout, HTTP error statuses and malformed JSON.
            return (HeartbeatResult.Unreachable, null);
        }
    }
}
