using System.Net.Mail;

namespace TalsaRio.Backup.Core;

/// <summary>Represents the persisted agent configuration without plaintext secrets.</summary>
public sealed record AgentSettings
{
    /// <summary>Gets the settings format version.</summary>
    public int FormatVersion { get; init; } = 10;

    /// <summary>Gets the SQL Server connection settings.</summary>
    public required SqlAgentSettings Sql { get; init; }

    /// <summary>Gets the optional direct cloud endpoint settings.</summary>
    public CloudAgentSettings? Cloud { get; init; }

    /// <summary>Gets the optional FenvoRo-managed cloud connection.</summary>
    public RemoteAgentSettings? Remote { get; init; }

    /// <summary>Gets the optional local administrator credential protected by this agent installation.</summary>
    public LocalAdministratorSettings? LocalAdministrator { get; init; }

    /// <summary>Gets the non-secret backup policy.</summary>
    public required BackupPolicySettings Backup { get; init; }

    /// <summary>Validates values whose validity is independent of local protection.</summary>
    public void Validate()
    {
        // Files from format 1 through the current default of 10 are accepted. A version above 10
        // is rejected rather than read with fields it may not define.
        if (FormatVersion is < 1 or > 10)
        {
            throw new InvalidDataException($"Неподдържан agent settings format `{FormatVersion}`.");
        }

        // SQL settings are checked first, so a SQL error is reported even when every protection
        // section is missing.
        Sql.Validate();
        // At least one of the remote account, the direct cloud endpoint or the local administrator
        // credential must be present. Any combination of them is accepted.
        if (Remote is null && Cloud is null && LocalAdministrator is null)
        {
            throw new InvalidDataException("Липсва FenvoRo акаунт, legacy cloud конфигурация или локална администраторска защита.");
        }

        // Each optional section is validated only when present, so a missing section never throws
        // here.
        Remote?.Validate();
        LocalAdministrator?.Validate();
        Cloud?.Validate();
        Backup.Validate();
    }
}

/// <summary>Represents FenvoRo.com MSP remote management state.</summary>
public sealed record RemoteAgentSettings
{
    /// <summary>Gets the validated FenvoRo server URL.</summary>
    public required string ServerBaseUrl { get; init; }

    /// <summary>Gets the FenvoRo account identifier.</summary>
    public required string AccountId { get; init; }

    /// <summary>Gets the FenvoRo account e-mail address.</summary>
    public required string AccountEmail { get; init; }

    /// <summary>Gets the FenvoRo device identifier.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Gets the DPAPI-protected device-scoped bearer token.</summary>
    public required string ProtectedDeviceToken { get; init; }

    /// <summary>
    /// Gets the DPAPI-protected FenvoRo account password used only for a policy-created
    /// managed SQL cloud account. The password is never disclosed by the FenvoRo server.
    /// </summary>
    public string? ProtectedAccountPassword { get; init; }

    /// <summary>Gets the latest applied non-secret policy version.</summary>
    public int PolicyVersion { get; init; }

    /// <summary>Gets a value indicating whether the server authorises protection and backup.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>Gets the cloud storage usage last reported by the server.</summary>
    public long CloudStorageUsedBytes { get; init; }

    /// <summary>Gets the last successful policy synchronisation timestamp.</summary>
    public DateTimeOffset LastPolicySyncUtc { get; init; }

    /// <summary>Gets the offline grace deadline returned by the last successful heartbeat.</summary>
    public DateTimeOffset HeartbeatValidUntilUtc { get; init; }

    /// <summary>Validates the remote connection state.</summary>
    public void Validate()
    {
        // HTTPS is required unless the host is loopback, so a plain-HTTP local server still
        // validates. A null account password is allowed, but a present one must not be blank.
        if (!Uri.TryCreate(ServerBaseUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) ||
            string.IsNullOrWhiteSpace(AccountId) ||
            !MailAddress.TryCreate(AccountEmail, out _) ||
            string.IsNullOrWhiteSpace(DeviceId) ||
            string.IsNullOrWhiteSpace(ProtectedDeviceToken) ||
            CloudStorageUsedBytes < 0 ||
            (ProtectedAccountPassword is not null && string.IsNullOrWhiteSpace(ProtectedAccountPassword)))
        {
            throw new InvalidDataException("Невалидна FenvoRo конфигурация.");
        }
    }
}

/// <summary>Represents a Windows Administrator authentication challenge for agent commands.</summary>
public sealed record LocalAdministratorSettings
{
    /// <summary>Gets the Base64-encoded salt.</summary>
    public required string Salt { get; init; }

    /// <summary>Gets the Base64-encoded PBKDF2 SHA-256 verifier.</summary>
    public required string PasswordHash { get; init; }

    /// <summary>Gets the number of PBKDF2 iterations.</summary>
    public int Iterations { get; init; } = 210_000;

    /// <summary>Validates the stored local administrator credential.</summary>
    public void Validate()
    {
        // Decoding into a 64-byte buffer fails for any value longer than 64 bytes, so the salt
        // must decode to 16–64 bytes and the verifier to 32–64 bytes. Invalid Base64 is rejected
        // the same way. The iteration count must lie between 100,000 and 1,000,000, which includes
        // the 210,000 default.
        if (Iterations is < 100_000 or > 1_000_000 ||
            !Convert.TryFromBase64String(Salt, new byte[64], out var saltBytes) ||
            saltBytes < 16 ||
            !Convert.TryFromBase64String(PasswordHash, new byte[64], out var hashBytes) ||
            hashBytes < 32)
        {
            throw new InvalidDataException("Невалидна локална администраторска парола.");
        }
    }
}

/// <summary>Represents SQL Server connection settings for the agent.</summary>
public sealed record SqlAgentSettings
{
    /// <summary>Gets the SQL Server instance.</summary>
    public required string Server { get; init; }

    /// <summary>
    /// Gets the automated minimum-privilege provisioning revision. Revision 2 adds CREATE ANY DATABASE and is reapplied
    /// transactionally; revision 3 adds BULK
    /// ADMINISTER so FenvoRo can restore on a separate target server without host administrator rights.
    /// </summary>
    public int ProvisioningVersion { get; init; }

    /// <summary>Gets the SQL Server authentication mode.</summary>
    public SqlAuthenticationMode AuthenticationMode { get; init; } = SqlAuthenticationMode.Windows;

    /// <summary>Gets the SQL login when SQL authentication is selected.</summary>
    public string? UserName { get; init; }

    /// <summary>Gets the DPAPI-protected password when SQL authentication is selected.</summary>
    public string? ProtectedPassword { get; init; }

    /// <summary>Gets a value indicating whether TLS is requested for SQL connections.</summary>
    public bool Encrypt { get; init; } = true;

    /// <summary>Gets a value indicating whether the SQL server certificate is trusted implicitly.</summary>
    public bool TrustServerCertificate { get; init; } = true;

    /// <summary>Validates settings whose validity does not require protecting secrets.</summary>
    public void Validate()
    {
        // Zero is the unset default; values above 3 are rejected because no later provisioning
        // revision is defined.
        if (ProvisioningVersion is < 0 or > 3)
        {
            throw new InvalidDataException("Невалидна версия на автоматичната SQL конфигурация.");
        }

        if (string.IsNullOrWhiteSpace(Server))
        {
            throw new InvalidDataException("Липсва SQL Server в agent settings.");
        }

        // Only SQL password mode needs a login and a protected password. Windows mode accepts both
        // as null or blank.
        if (AuthenticationMode == SqlAuthenticationMode.SqlPassword &&
            (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(ProtectedPassword)))
        {
            throw new InvalidDataException("SQL Authentication изисква username и DPAPI-protected password.");
        }
    }

    /// <summary>Loads these settings with a locally available secret protector.</summary>
    public SqlConnectionOptions CreateConnection(ISecretProtector protector) => new(
        Server,
        AuthenticationMode,
        UserName,
        ProtectedPassword is null ? null : protector.Unprotect(ProtectedPassword),
        Encrypt,
        TrustServerCertificate,
        15);
}
