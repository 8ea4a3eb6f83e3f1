// Stand-in for the FenvoRo server (account sign-in, policy, logs, managed backups), which cannot be
// had here. It is a plain HttpListener on http://127.0.0.1:<free port>/ that keeps accounts,
// devices, tokens, logs and uploaded backups in memory and computes its answers from them. It
// holds no account until its caller adds one, so a fresh stand-in refuses every sign-in.
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Stubs;

public sealed class FenvoRoServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Device> devicesByToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TelbebexRemoteCommand> pendingCommands = new(StringComparer.Ordinal);
    private readonly List<TelbebexLogEventRequest> logs = [];
    private readonly List<(string AccountId, TelbebexBackupInfo Backup)> backups = [];

    private FenvoRoServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/api/fenvoro/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public string BaseUrl { get; }

    public IReadOnlyList<TelbebexLogEventRequest> Logs
    {
        get { lock (gate) return logs.ToArray(); }
    }

    public static FenvoRoServer Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new FenvoRoServer(port);
    }

    public void AddAccount(string email, string password, bool active = true, long storageLimitBytes = 500L * 1024 * 1024)
    {
        lock (gate) accounts[email] = new Account(Guid.NewGuid().ToString("N"), email, password, active, storageLimitBytes);
    }

    /// <summary>Queues a command that the device receives with its next heartbeat.</summary>
    public string QueueRemoteCommand(string deviceId, string action)
    {
        var command = new TelbebexRemoteCommand(Guid.NewGuid().ToString("N"), action, DateTimeOffset.UtcNow.ToString("O"));
        lock (gate) pendingCommands[deviceId] = command;
        return command.Id;
    }

    public void Dispose() => listener.Close();

    private async Task ListenAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var route = context.Request.Url!.AbsolutePath[new Uri(BaseUrl).AbsolutePath.Length..];
        int status;
        object? body;
        try
        {
            if (route == "login" && context.Request.HttpMethod == "POST")
            {
                (status, body) = Login(await ReadJsonAsync<TelbebexActivationRequest>(context.Request));
            }
            else if (Authenticate(context.Request) is not { } device)
            {
                (status, body) = (401, new { ok = false, error = "unauthorized" });
            }
            else
            {
                (status, body) = (route, context.Request.HttpMethod) switch
                {
                    ("logout", "POST") => Logout(context.Request),
                    ("heartbeat", "GET") => (200, Heartbeat(device)),
                    ("test-email", "POST") => TestEmail(await ReadJsonAsync<TestEmailRequest>(context.Request)),
                    ("logs", "POST") => (200, StoreLogs(await ReadJsonAsync<TelbebexLogBatchRequest>(context.Request))),
                    ("backups", "POST") => await StoreBackupAsync(device, context.Request),
                    ("backups", "GET") => (200, ListBackups(device)),
                    ("remote-reset", "POST") => (200, ConfirmReset(device, await ReadJsonAsync<RemoteResetRequest>(context.Request))),
                    _ => (404, new { ok = false, error = "not_found" })
                };
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or IOException)
        {
            (status, body) = (400, new { ok = false, error = exception.Message });
        }

        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(context.Response.OutputStream, body, JsonOptions);
        context.Response.Close();
    }

    private (int, object) Login(TelbebexActivationRequest request)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(request.Email, out var account) || account.Password != request.Password)
            {
                return (401, new { ok = false, error = "invalid_credentials" });
            }

            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            devicesByToken[token] = new Device(account.Email, request.DeviceId);
            return (200, new TelbebexActivationResponse(true, token, Info(account), Policy(account)));
        }
    }

    private Device? Authenticate(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        lock (gate)
        {
            return header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal)
                && devicesByToken.TryGetValue(header["Bearer ".Length..], out var device)
                ? device
                : null;
        }
    }

    private (int, object) Logout(HttpListenerRequest request)
    {
        lock (gate) devicesByToken.Remove(request.Headers["Authorization"]!["Bearer ".Length..]);
        return (200, new { ok = true });
    }

    private TelbebexPolicyResponse Heartbeat(Device device)
    {
        lock (gate)
        {
            var account = accounts[device.Email];
            pendingCommands.TryGetValue(device.DeviceId, out var command);
            return new TelbebexPolicyResponse(true, Info(account), Policy(account), command);
        }
    }

    private static (int, object) TestEmail(TestEmailRequest request)
    {
        var sent = request.Recipients is { Count: > 0 } recipients && recipients.All(email => MailAddress.TryCreate(email, out _));
        return (sent ? 200 : 422, new TelbebexTestEmailResponse(sent, sent));
    }

    private TelbebexLogUploadResponse StoreLogs(TelbebexLogBatchRequest request)
    {
        lock (gate)
        {
            var accepted = 0;
            foreach (var logEvent in request.Events)
            {
                if (logs.Any(stored => stored.EventUuid == logEvent.EventUuid)) continue;
                logs.Add(logEvent);
                accepted++;
            }

            return new TelbebexLogUploadResponse(true, accepted, request.Events.Count - accepted);
        }
    }

    private async Task<(int, object)> StoreBackupAsync(Device device, HttpListenerRequest request)
    {
        var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value!;
        var reader = new MultipartReader(boundary, request.InputStream);
        var fields = new Dictionary<string, string>();
        string? fileName = null;
        string? sha256 = null;
        long size = 0;
        while (await reader.ReadNextSectionAsync() is { } section)
        {
            var disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
            var name = HeaderUtilities.RemoveQuotes(disposition.Name).Value!;
            if (disposition.FileName.HasValue)
            {
                fileName = HeaderUtilities.RemoveQuotes(disposition.FileName).Value;
                using var counter = new MemoryStream();
                await section.Body.CopyToAsync(counter);
                size = counter.Length;
                sha256 = Convert.ToHexStringLower(SHA256.HashData(counter.ToArray()));
            }
            else
            {
                fields[name] = await new StreamReader(section.Body).ReadToEndAsync();
            }
        }

        if (fileName is null || sha256 is null || !fields.TryGetValue("database_name", out var databaseName))
        {
            return (422, new { ok = false, error = "file_and_database_name_required" });
        }

        lock (gate)
        {
            var account = accounts[device.Email];
            var existing = backups.FirstOrDefault(stored => stored.AccountId == account.Id && stored.Backup.Sha256 == sha256).Backup;
            if (existing is null && UsedBytes(account) + size > account.StorageLimitBytes)
            {
                return (413, new { ok = false, error = "storage_limit_exceeded" });
            }

            var backup = existing ?? new TelbebexBackupInfo(
                Guid.NewGuid().ToString("N"), databaseName, fileName, size, sha256,
                fields.GetValueOrDefault("backup_started_at", string.Empty), DateTimeOffset.UtcNow.ToString("O"),
                NullIfEmpty(fields.GetValueOrDefault("product_name")), NullIfEmpty(fields.GetValueOrDefault("company_name")),
                NullIfEmpty(fields.GetValueOrDefault("database_display_name")));
            if (existing is null) backups.Add((account.Id, backup));
            return (200, new TelbebexUploadResponse(true, backup, Storage(account), existing is not null));
        }
    }

    private TelbebexBackupsResponse ListBackups(Device device)
    {
        lock (gate)
        {
            var account = accounts[device.Email];
            return new TelbebexBackupsResponse(
                true,
                backups.Where(stored => stored.AccountId == account.Id).Select(stored => stored.Backup).ToArray(),
                Storage(account));
        }
    }

    private TelbebexRemoteResetResponse ConfirmReset(Device device, RemoteResetRequest request)
    {
        lock (gate)
        {
            var confirmed = pendingCommands.TryGetValue(device.DeviceId, out var command)
                && command.Id == request.CommandId && command.Action == "reset";
            if (confirmed) pendingCommands.Remove(device.DeviceId);
            return new TelbebexRemoteResetResponse(true, confirmed);
        }
    }

    private static TelbebexActivationInfo Info(Account account) => new(account.Id, account.Email, account.Active);

    private TelbebexPolicy Policy(Account account) => new(
        1, 1440, 30, [], "Europe/Sofia", new TelbebexRetentionPolicy(4, 7, 4, 12),
        account.StorageLimitBytes, UsedBytes(account));

    private TelbebexStorageInfo Storage(Account account) => new(UsedBytes(account), account.StorageLimitBytes);

    private long UsedBytes(Account account) =>
        backups.Where(stored => stored.AccountId == account.Id).Sum(stored => stored.Backup.SizeBytes);

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static async Task<T> ReadJsonAsync<T>(HttpListenerRequest request) =>
        await JsonSerializer.DeserializeAsync<T>(request.InputStream, JsonOptions)
        ?? throw new InvalidDataException("empty body");

    private sealed record Account(string Id, string Email, string Password, bool Active, long StorageLimitBytes);

    private sealed record Device(string Email, string DeviceId);

    private sealed record TestEmailRequest(IReadOnlyList<string>? Recipients);

    private sealed record RemoteResetRequest([property: System.Text.Json.Serialization.JsonPropertyName("command_id")] string CommandId);
}
