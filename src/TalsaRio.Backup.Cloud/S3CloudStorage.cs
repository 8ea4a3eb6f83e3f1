/*
 * Stores archives in an S3-compatible bucket through one AmazonS3Client that the instance builds
 * from the options and releases in Dispose. Each operation passes its key through FullKey, so
 * callers work with keys relative to the customer prefix, and ListAsync strips that prefix off
 * again. UploadAsync stores the lowercase SHA-256 as object metadata, and VerifyAsync reads it
 * back with the size from a metadata request, so a check downloads nothing.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Cloud;

/// <summary>
/// Archive storage in an S3-compatible bucket. Every key lives under the customer prefix, and the
/// archive's SHA-256 travels with the object as metadata so that a later check needs no download.
/// </summary>
public sealed class S3CloudStorage : ICloudStorage, IDisposable
{
    /// <summary>
    /// The key that UploadAsync writes and VerifyAsync reads, so the two must stay the same.
    /// </summary>
    private const string Sha256MetadataKey = "x-amz-meta-sha256";
    private readonly S3CloudStorageOptions options;
    private readonly string customerPrefix;
    private readonly AmazonS3Client client;

    public S3CloudStorage(S3CloudStorageOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        this.options = options;
        // Backslashes become slashes and outer slashes are trimmed, so "\acme\db\" becomes
        // "acme/db". An empty prefix leaves keys at the bucket root.
        customerPrefix = options.Prefix.Replace('\\', '/').Trim('/');
        // ForcePathStyle puts the bucket name in the URL path rather than in the host name.
        client = new AmazonS3Client(
            new BasicAWSCredentials(options.AccessKey, options.SecretKey),
            new AmazonS3Config
            {
                ServiceURL = options.ServiceUrl,
                AuthenticationRegion = options.Region,
                ForcePathStyle = true
            });
    }

    public async Task UploadAsync(string localPath, string objectKey, string sha256, CancellationToken cancellationToken = default)
    {
        var request = new PutObjectRequest
        {
            BucketName = options.BucketName,
            Key = FullKey(objectKey),
            FilePath = localPath,
            ContentType = "application/zip"
        };
        // The hash is stored in lowercase, and VerifyAsync compares it case-insensitively anyway.
        request.Metadata.Add(Sha256MetadataKey, sha256.ToLowerInvariant());
        await client.PutObjectAsync(request, cancellationToken);
    }

    /// <summary>
    /// The object is written to a ".partial" file first, so the destination only ever holds a
    /// complete download.
    /// </summary>
    public async Task DownloadAsync(string objectKey, string destinationPath, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var partialPath = fullPath + ".partial";
        try
        {
            using var response = await client.GetObjectAsync(options.BucketName, FullKey(objectKey), cancellationToken);
            await response.WriteResponseStreamToFileAsync(partialPath, false, cancellationToken);
            // The partial file is moved only after the whole body is written, and overwrite
            // replaces an older file at the destination.
            File.Move(partialPath, fullPath, overwrite: true);
        }
        finally
        {
            // This removes a half-written partial file after a failure or cancellation. After a
            // successful move the file no longer exists, so nothing is deleted.
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
    }

    /// <summary>
    /// Keys come back relative to the customer prefix; the SHA-256 is not part of a listing.
    /// </summary>
    public async Task<IReadOnlyList<CloudObjectInfo>> ListAsync(string prefix, CancellationToken cancellationToken = default)
    {
        var objects = new List<CloudObjectInfo>();
        var request = new ListObjectsV2Request { BucketName = options.BucketName, Prefix = FullKey(prefix) };
        ListObjectsV2Response response;
        do
        {
            response = await client.ListObjectsV2Async(request, cancellationToken);
            foreach (var item in response.S3Objects ?? [])
            {
                objects.Add(new CloudObjectInfo(
                    customerPrefix.Length == 0 ? item.Key : item.Key[(customerPrefix.Length + 1)..],
                    item.Size ?? 0,
                    new DateTimeOffset((item.LastModified ?? DateTime.UnixEpoch).ToUniversalTime()),
                    null));
            }

            // Each response's token feeds the next request until IsTruncated is no longer true; a
            // null value also ends the loop.
            request.ContinuationToken = response.NextContinuationToken;
        }
        while (response.IsTruncated == true);

        return objects;
    }

    public async Task DeleteAsync(string objectKey, CancellationToken cancellationToken = default)
    {
        await client.DeleteObjectAsync(options.BucketName, FullKey(objectKey), cancellationToken);
    }

    /// <summary>
    /// False, not an exception, when the object is missing or its size or SHA-256 differ.
    /// </summary>
    public async Task<bool> VerifyAsync(string objectKey, long expectedSize, string expectedSha256, CancellationToken cancellationToken = default)
    {
        try
        {
            var metadata = await client.GetObjectMetadataAsync(options.BucketName, FullKey(objectKey), cancellationToken);
            return metadata.ContentLength == expectedSize
                && string.Equals(metadata.Metadata[Sha256MetadataKey], expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public void Dispose() => client.Dispose();

    private string FullKey(string key)
    {
        // With the prefix "acme", the key "\db\a.zip" becomes "acme/db/a.zip".
        var relative = key.Replace('\\', '/').TrimStart('/');
        return customerPrefix.Length == 0 ? relative : customerPrefix + "/" + relative;
    }
}
