/*
 * Calls the remote server's JSON API over one HttpClient per instance, with routes resolved
 * against a base URL that always ends in a slash. Typed calls go through PostAsync or a GET
 * followed by ReadAsync, and both end in ReadAsync: a non-success status throws, otherwise the
 * body is read as JSON. The backup upload sends the archive file and its manifest fields as a
 * multipart form. Dispose releases the HttpClient, so an instance is meant for one short sequence
 * of calls.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Cloud;

/// <summary>
/// Client of the FenvoRo server API. Routes are relative to the server base URL; the device token,
/// when given, is sent as a bearer token. A non-success status throws HttpRequestException carrying
/// that status, so callers can tell a refused sign-in (401) from a network failure.
/// </summary>
public sealed class TelbebexServerClient : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading
    /// responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;

    public TelbebexServerClient(string serverBaseUrl, string? deviceToken = null)
    {
        // Only absolute URLs are accepted: https always, and plain http only when the host is
        // loopback.
        if (!Uri.TryCreate(serverBaseUrl, UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttps && !(baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback)))
        {
            throw new ArgumentException("FenvoRo сървърът трябва да е HTTPS URL.", nameof(serverBaseUrl));
        }

        // The trailing slash keeps relative routes appended to the base path; without it, a base
        // ending in a path segment would have that segment replaced by the route. The 30-minute
        // timeout applies to every request, uploads included.
        httpClient = new HttpClient
        {
            BaseAddress = new Uri(serverBaseUrl.EndsWith('/') ? serverBaseUrl : serverBaseUrl + "/"),
            Timeout = TimeSpan.FromMinutes(30)
        };
        // With a null or blank token no Authorization header is sent.
        if (!string.IsNullOrWhiteSpace(deviceToken))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        }
    }

    public Task<TelbebexActivationResponse> LoginAsync(TelbebexActivationRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<TelbebexActivationResponse>("login", JsonContent.Create(request, options: JsonOptions), cancellationToken);

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Logout posts no body and only checks the status; the response body is not read.
        using var response = await httpClient.PostAsync("logout", null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<TelbebexPolicyResponse> GetHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync("heartbeat", cancellationToken);
        return await ReadAsync<TelbebexPolicyResponse>(response, cancellationToken);
    }

    public Task<TelbebexTestEmailResponse> SendTestEmailAsync(IReadOnlyList<string> recipients, CancellationToken cancellationToken = default) =>
        PostAsync<TelbebexTestEmailResponse>("test-email", JsonContent.Create(new { recipients }, options: JsonOptions), cancellationToken);

    public Task<TelbebexLogUploadResponse> UploadLogsAsync(TelbebexLogBatchRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<TelbebexLogUploadResponse>("logs", JsonContent.Create(request, options: JsonOptions), cancellationToken);

    /// <summary>
    /// Sends the ZIP with the manifest's identifying fields; the server answers with the SHA-256 it
    /// computed from what it received.
    /// </summary>
    public async Task<TelbebexUploadResponse> UploadBackupAsync(BackupArtifact artifact, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // The archive stream stays open until the post completes and is disposed when the method
        // returns.
        await using var archive = File.OpenRead(artifact.ArchiveFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(archive);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        content.Add(file, "file", Path.GetFileName(artifact.ArchiveFilePath));
        content.Add(new StringContent(artifact.DatabaseName), "database_name");
        content.Add(new StringContent(artifact.ArchiveSha256), "sha256");
        // The start time is sent as an ISO 8601 round-trip UTC string, independent of the
        // machine's culture.
        content.Add(
            new StringContent(artifact.Manifest.BackupStartedUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)),
            "backup_started_at");
        // Missing manifest names are sent as empty strings, so every form field is always present.
        content.Add(new StringContent(artifact.Manifest.ProductName ?? string.Empty), "product_name");
        content.Add(new StringContent(artifact.Manifest.CompanyName ?? string.Empty), "company_name");
        content.Add(new StringContent(artifact.Manifest.DatabaseDisplayName ?? string.Empty), "database_display_name");
        return await PostAsync<TelbebexUploadResponse>("backups", content, cancellationToken);
    }

    public async Task<TelbebexBackupsResponse> ListBackupsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync("backups", cancellationToken);
        return await ReadAsync<TelbebexBackupsResponse>(response, cancellationToken);
    }

    public Task<TelbebexRemoteResetResponse> ConfirmRemoteResetAsync(string commandId, CancellationToken cancellationToken = default) =>
        PostAsync<TelbebexRemoteResetResponse>(
            "remote-reset",
            JsonContent.Create(new Dictionary<string, string> { ["command_id"] = commandId }, options: JsonOptions),
            cancellationToken);

    public void Dispose() => httpClient.Dispose();

    private async Task<T> PostAsync<T>(string route, HttpContent content, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsync(route, content, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A non-success status throws HttpRequestException carrying the status code, before the
        // body is read.
        response.EnsureSuccessStatusCode();
        // A body that deserialises to null, such as the JSON literal null, becomes an
        // InvalidDataException.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("FenvoRo сървърът върна празен отговор.");
    }
}
