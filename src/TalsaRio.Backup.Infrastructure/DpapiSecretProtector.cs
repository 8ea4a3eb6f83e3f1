/*
 * Encrypts and decrypts short strings with Windows DPAPI scoped to the current user, returning
 * ciphertext as Base64 text. Both directions pass the same fixed entropy bytes, so unprotecting
 * needs that entropy and the same Windows user account.
 */
using System.Text;
using System.Security.Cryptography;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Infrastructure;

/// <summary>
/// Protects small local agent secrets with Windows DPAPI for the current interactive user.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// These bytes are passed to both Protect and Unprotect, and changing them makes every value
    /// stored earlier fail to unprotect.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("TalsaRio.Backup.Agent.v1");

    public string Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // Runs before any DPAPI call, so other platforms get PlatformNotSupportedException instead
        // of failing inside ProtectedData.
        EnsureWindows();

        byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext);
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(plainBytes, OptionalEntropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }
        finally
        {
            // Wipes the UTF-8 copy of the secret whether or not encryption succeeded.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    public string Unprotect(string protectedValue)
    {
        ArgumentNullException.ThrowIfNull(protectedValue);
        EnsureWindows();

        // Malformed Base64 throws FormatException here, and a value written under another user or
        // other entropy throws CryptographicException on the next line.
        byte[] protectedBytes = Convert.FromBase64String(protectedValue);
        byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, OptionalEntropy, DataProtectionScope.CurrentUser);
        try
        {
            return Encoding.UTF8.GetString(plainBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI защитата на TalsaRio Backup работи само на Windows.");
        }
    }
}
