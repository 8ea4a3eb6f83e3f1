/*
 * Escapes identifiers and string values so they can be embedded in T-SQL text.
 */
namespace TalsaRio.Backup.SqlServer;

public static class SqlText
{
    public static string QuoteIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
            throw new ArgumentException("SQL identifier не може да бъде празен.", nameof(identifier));
        // "a]b" becomes "[a]]b]".
        return "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    public static string QuoteLiteral(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The N prefix makes a Unicode literal, so "O'Neil" becomes N'O''Neil'.
        return "N'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
