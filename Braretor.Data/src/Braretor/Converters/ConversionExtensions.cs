/*
 * Converts decimals, timestamps, dates and GUIDs to and from invariant-culture text, so stored
 * strings read the same on any machine locale. Each Format method has a Parse partner that reads
 * its output back. It also wraps SQLite command creation so repositories can chain parameters onto
 * a command.
 */
using Microsoft.Data.Sqlite;

namespace Braretor.Converters;

internal static class ConversionExtensions
{
    public static string FormatDecimal(this decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static decimal ParseDecimal(this string text) => decimal.Parse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Local or Unspecified values are shifted to UTC first. The round-trip "O" format then writes
    /// a trailing Z, so ParseDateTime with RoundtripKind gives back a value of kind Utc.
    /// </summary>
    public static string FormatDateTimeUtc(this DateTime value) => value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    public static DateTime ParseDateTime(this string text) => DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

    public static string FormatDateOnly(this DateOnly value) => value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    public static DateOnly ParseDateOnly(this string text) => DateOnly.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

    public static string FormatGuid(this Guid value) => value.ToString("D");
    public static Guid ParseGuid(this string text) => Guid.Parse(text);

    public static SqliteCommand CreateTextCommand(this SqliteConnection connection, string sql) { SqliteCommand command = connection.CreateCommand(); command.CommandText = sql; return command; }
    /// <summary>
    /// Null is replaced by DBNull.Value so the column is written as SQL NULL. The same command is
    /// returned so calls can be chained.
    /// </summary>
    public static SqliteCommand WithParameter(this SqliteCommand command, string name, object? value) { command.Parameters.AddWithValue(name, value ?? DBNull.Value); return command; }

    /// <summary>
    /// IsDBNull is checked first because GetString on a NULL column throws.
    /// </summary>
    public static string? GetNullableString(this SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
