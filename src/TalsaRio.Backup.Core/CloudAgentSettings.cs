/*
 * Holds the endpoint, region, bucket, prefix and protected keys for a cloud storage agent, with a
 * check that rejects unusable values.
 */
using System;
using System.IO;

namespace TalsaRio.Backup.Core;

public sealed record CloudAgentSettings
{
    public required string ServiceUrl { get; init; }
    public required string Region { get; init; }
    public required string BucketName { get; init; }
    public required string Prefix { get; init; }

    public required string ProtectedAccessKey { get; init; }
    public required string ProtectedSecretKey { get; init; }

    public void Validate()
    {
        // Throws InvalidDataException unless ServiceUrl is an absolute https URI and region,
        // bucket and both keys are non-blank, so an http URL is rejected.
        if (!Uri.TryCreate(ServiceUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(Region) || string.IsNullOrWhiteSpace(BucketName) ||
            string.IsNullOrWhiteSpace(ProtectedAccessKey) || string.IsNullOrWhiteSpace(ProtectedSecretKey))
        {
            throw new InvalidDataException("Невалидни cloud settings.");
        }
    }
}
