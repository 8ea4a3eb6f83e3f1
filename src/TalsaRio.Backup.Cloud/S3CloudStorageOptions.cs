/*
 * Holds S3 connection settings and an optional key prefix; Validate throws ArgumentException on
 * the first bad value.
 */
namespace TalsaRio.Backup.Cloud;

public sealed record S3CloudStorageOptions(
    string ServiceUrl,
    string Region,
    string BucketName,
    string AccessKey,
    string SecretKey,
    string Prefix = "")
{
    /// <summary>
    /// Callers must invoke this themselves; the record constructor performs no checks.
    /// </summary>
    public void Validate()
    {
        // Relative URLs and plain http both fail.
        if (!Uri.TryCreate(ServiceUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException(
                "S3 endpoint-ът трябва да е валиден HTTPS URL.",
                nameof(ServiceUrl));

        if (string.IsNullOrWhiteSpace(Region) ||
            string.IsNullOrWhiteSpace(BucketName) ||
            string.IsNullOrWhiteSpace(AccessKey) ||
            string.IsNullOrWhiteSpace(SecretKey))
            throw new ArgumentException("Липсват задължителни S3 настройки.");

        // Backslashes count as separators, so "a\..\b" yields a ".." segment; an empty prefix
        // gives no segments and passes.
        var segments = Prefix.Replace('\\', '/')
            .Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Only exact "." or ".." segments are rejected, so a segment like "..x" still passes.
        if (segments.Any(static segment =>
            segment is "." or ".."))
        {
            throw new ArgumentException(
                "Невалиден S3 customer prefix.",
                nameof(Prefix));
        }
    }
}
