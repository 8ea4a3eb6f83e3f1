/*
 * Creates and checks a local administrator password with PBKDF2-SHA256 and a random 32-byte salt.
 * Create returns the Base64 salt, the Base64 hash and the iteration count in
 * LocalAdministratorSettings. Verify derives the hash again from those stored values and compares
 * the two in constant time.
 */
using System.Security.Cryptography;

namespace TalsaRio.Backup.Core;

public static class LocalAdministratorPassword
{
public static LocalAdministratorSettings Create(string password)
{
ValidatePassword(password);

var salt = RandomNumberGenerator.GetBytes(32);
var hash = Rfc2898DeriveBytes.Pbkdf2(
password,
salt,
210000,
HashAlgorithmName.SHA256,
32);

return new LocalAdministratorSettings
{
Salt = Convert.ToBase64String(salt),
PasswordHash = Convert.ToBase64String(hash),
Iterations = 210000
};
}

public static bool Verify(
string password,
LocalAdministratorSettings settings)
{
ArgumentNullException.ThrowIfNull(settings);
settings.Validate();

var salt = Convert.FromBase64String(settings.Salt);
var expected = Convert.FromBase64String(settings.PasswordHash);

// Uses the stored iteration count and hash length, so settings created with different parameters
// still verify.
var actual = Rfc2898DeriveBytes.Pbkdf2(
password,
salt,
settings.Iterations,
HashAlgorithmName.SHA256,
expected.Length);

// The comparison time does not depend on where the bytes first differ.
return CryptographicOperations.FixedTimeEquals(actual, expected);
}

public static void ValidatePassword(string password)
{
// Whitespace-only input is rejected along with lengths outside 8–200 characters.
if (string.IsNullOrWhiteSpace(password) ||
password.Length is < 8 or > 200)
{
throw new ArgumentException(
"Администраторската парола трябва да бъде между 8 и 200 знака.",
nameof(password));
}
}
}
