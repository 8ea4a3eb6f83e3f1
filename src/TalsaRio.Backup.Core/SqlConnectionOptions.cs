/*
 * Holds the settings for reaching a SQL Server instance, and Validate checks them before use,
 * throwing on the first rule that fails.
 */
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

public sealed record SqlConnectionOptions(
    string Server,
    SqlAuthenticationMode AuthenticationMode = SqlAuthenticationMode.Windows,
    string? UserName = null,
    string? Password = null,
    bool Encrypt = true,
    bool TrustServerCertificate = true,
    int ConnectTimeoutSeconds = 15)
{
    /// <summary>
    /// Redeclaring the positional Password with JsonIgnore keeps the password out of serialized
    /// JSON, while init still takes the constructor value.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; init; } = Password;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Server))
        {
            throw new ArgumentException("Липсва име на SQL Server instance.", nameof(Server));
        }

        // A user name is required only for SQL password login.
        if (AuthenticationMode == SqlAuthenticationMode.SqlPassword && string.IsNullOrWhiteSpace(UserName))
        {
            throw new ArgumentException("Потребителското име е задължително при SQL Authentication.", nameof(UserName));
        }

        // The range is inclusive: 1 and 300 pass, while 0 or 301 throws.
        if (ConnectTimeoutSeconds is < 1 or > 300)
        {
            throw new ArgumentOutOfRangeException(nameof(ConnectTimeoutSeconds), "Connection timeout трябва да е между 1 и 300 секунди.");
        }
    }
}
