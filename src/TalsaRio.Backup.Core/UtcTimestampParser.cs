/*
 * Parses a timestamp string into a UTC DateTimeOffset, returning DateTimeOffset.MinValue for null,
 * blank or unparseable input so such values compare as earliest.
 */
namespace TalsaRio.Backup.Core;

public static class UtcTimestampParser
{
    public static DateTimeOffset ParseOrMinimum(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DateTimeOffset.MinValue;
        }

        // Parsed with invariant culture and tolerant of whitespace; a string without an offset is
        // taken as UTC, and one with an offset is converted to UTC.
        return DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowLeadingWhite
                    | System.Globalization.DateTimeStyles.AllowTrailingWhite
                    | System.Globalization.DateTimeStyles.AllowInnerWhite
                    | System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsed)
            ? parsed.ToUniversalTime()
            : DateTimeOffset.MinValue;
    }
}
