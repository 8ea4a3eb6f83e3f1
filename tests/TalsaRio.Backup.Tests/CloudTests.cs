/*
 * Exercises the two network clients against local test services. `S3CloudStorage` runs upload,
 * verify, list, download and delete against a test bucket scoped by a prefix.
 * `TelbebexServerClient` runs against an in-process `FenvoRoServer`, going from login through
 * heartbeat, log and backup upload, and test email to logout. It also checks that a revoked token
 * and bad credentials surface as `HttpRequestException` with status 401.
 */
using System.Net;
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Stubs;

namespace TalsaRio.Backup.Tests;

public class CloudTests
{
    [Fact]
    public async Task S3CloudStorage_RoundTripsAnArchiveUnderTheCustomerPrefix()
    {
        using var temp = new TempDirectory();
        // The prefix is given with leading and trailing slashes. Keys passed to the storage and
        // returned by `ListAsync` are relative to it, so the listed key is "databases/Sales/a.zip"
        // with no "customer-1" part.
        var options = await TestS3.CreateBucketAsync(prefix: "/customer-1/");
        var source = temp.Combine("a.zip");
        // "archive bytes" is written as 13 bytes, which is the size passed to `VerifyAsync` and
        // expected from `ListAsync` below.
        await File.WriteAllTextAsync(source, "archive bytes");
        var sha256 = await ArchivePackager.ComputeSha256Async(source);
        using var storage = new S3CloudStorage(options);

        await storage.UploadAsync(source, "databases/Sales/a.zip", sha256);

        // Verification accepts an upper-case hash. It returns false rather than throwing for a
        // wrong hash, a wrong size (12 instead of 13) or a key that does not exist.
        Assert.True(await storage.VerifyAsync("databases/Sales/a.zip", 13, sha256.ToUpperInvariant()));
        Assert.False(await storage.VerifyAsync("databases/Sales/a.zip", 13, new string('0', 64)));
        Assert.False(await storage.VerifyAsync("databases/Sales/a.zip", 12, sha256));
        Assert.False(await storage.VerifyAsync("databases/Sales/missing.zip", 13, sha256));
        var listed = Assert.Single(await storage.ListAsync("databases/"));
        Assert.Equal(("databases/Sales/a.zip", 13L), (listed.Key, listed.SizeBytes));

        // The "down" folder does not exist yet. The download creates it and leaves exactly one
        // file there, whose SHA-256 matches the uploaded source.
        await storage.DownloadAsync("databases/Sales/a.zip", temp.Combine("down", "a.zip"));
        Assert.Equal(sha256, await ArchivePackager.ComputeSha256Async(temp.Combine("down", "a.zip")));
        Assert.Single(Directory.GetFiles(temp.Combine("down")));

        await storage.DeleteAsync("databases/Sales/a.zip");
        // Once the only object is deleted, a listing with an empty prefix comes back empty.
        Assert.Empty(await storage.ListAsync(string.Empty));
        // The constructor itself throws `ArgumentException` for this service URL and for a prefix
        // containing "..".
        Assert.Throws<ArgumentException>(() => new S3CloudStorage(options with { ServiceUrl = "http://localhost:1" }));
        Assert.Throws<ArgumentException>(() => new S3CloudStorage(options with { Prefix = "a/../b" }));
    }

    /// <summary>
    /// Builds the activation request in the argument order email, password, agent name, device id,
    /// host name and version. Tests vary only the password and device.
    /// </summary>
    private static TelbebexActivationRequest Login(string password = "password-1", string device = "device-1") =>
        new("owner@example.com", password, "agent", device, "HOST", "1.0.0");

    [Fact]
    public async Task ServerClient_SignsInSyncsPolicySendsLogsAndBackups_ThenSignsOut()
    {
        using var temp = new TempDirectory();
        using var server = FenvoRoServer.Start();
        server.AddAccount("owner@example.com", "password-1");
        // Login uses a client without a token. Later calls use a second client built with the
        // device token that the activation returned.
        using var anonymous = new TelbebexServerClient(server.BaseUrl);

        var activation = await anonymous.LoginAsync(Login());
        Assert.True(activation.Ok && activation.Account.Status);
        Assert.Equal("owner@example.com", activation.Account.Email);

        using var device = new TelbebexServerClient(server.BaseUrl, activation.DeviceToken);
        var heartbeat = await device.GetHeartbeatAsync();
        // A freshly activated account starts at policy version 1 with zero used bytes and no
        // pending remote command.
        Assert.Equal((1, 0L), (heartbeat.Policy.Version, heartbeat.Policy.UsedBytes));
        Assert.Null(heartbeat.RemoteCommand);

        var logEvent = new TelbebexLogEventRequest(Guid.NewGuid().ToString(), "2025-03-03T10:00:00Z", "information",
            "backup", "backup_completed", "ok", "Sales", true, new Dictionary<string, string>(), "1.0.0");
        Assert.Equal(1, (await device.UploadLogsAsync(new TelbebexLogBatchRequest([logEvent]))).Accepted);
        // Sending the identical event a second time is reported as a duplicate instead of being
        // accepted again.
        Assert.Equal(1, (await device.UploadLogsAsync(new TelbebexLogBatchRequest([logEvent]))).Duplicates);

        var artifact = await ArchiveTests.CreateArchiveAsync(temp, temp.Combine("a.zip"));
        var upload = await device.UploadBackupAsync(artifact);
        Assert.Equal((artifact.ArchiveSha256, artifact.ArchiveSizeBytes), (upload.Backup.Sha256, upload.Backup.SizeBytes));
        // Re-uploading the same artifact is flagged as a duplicate. Afterwards the listing still
        // holds one backup, and used storage equals one archive's size.
        Assert.True((await device.UploadBackupAsync(artifact)).Duplicate);
        var listed = await device.ListBackupsAsync();
        Assert.Equal(artifact.ArchiveSha256, Assert.Single(listed.Backups).Sha256);
        Assert.Equal(artifact.ArchiveSizeBytes, listed.Storage.UsedBytes);

        Assert.True((await device.SendTestEmailAsync(["ops@example.com"])).Sent);

        await device.LogoutAsync();
        // After logout the same device token is refused with 401.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => device.GetHeartbeatAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task ServerClient_AWrongPasswordIs401_AndAnInactiveAccountComesBackInactive()
    {
        using var server = FenvoRoServer.Start();
        using var client = new TelbebexServerClient(server.BaseUrl);

        // An email the server does not know is refused with 401. Once the account exists but is
        // inactive, a wrong password is still 401. The right password succeeds, but the account
        // status comes back false.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.LoginAsync(Login()));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        server.AddAccount("owner@example.com", "password-1", active: false);
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await Assert.ThrowsAsync<HttpRequestException>(() => client.LoginAsync(Login("password-2")))).StatusCode);
        Assert.False((await client.LoginAsync(Login())).Account.Status);
        // A plain-HTTP base URL that is not a loopback address is rejected when the client is
        // constructed.
        Assert.Throws<ArgumentException>(() => new TelbebexServerClient("http://fenvoro.example/api/"));
    }
}
