using System.Globalization;
using Microsoft.Data.Sqlite;

namespace PellaFen.Infrastructure.Persistence;

/// <summary>
/// Value conversions shared by the repositories. Dates are written as fixed-width UTC text
/// (yyyy-MM-ddTHH:mm:ss.fffffffZ) so they sort and compare as text; reads also accept the other
/// ISO forms the migrations write, and ids in either hyphenated or plain hex form.
/// </summary>
internal static class SqliteValue
{
    private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    public static string Guid(Guid value) => value.ToString("D");

    public static object NullableGuid(Guid? value) => value is null ? DBNull.Value : Guid(value.Value);

    public static string DateTime(DateTimeOffset value) =>
        value.UtcDateTime.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static object NullableDateTime(DateTimeOffset? value) => value is null ? DBNull.Value : DateTime(value.Value);

    public static object NullableString(string? value) => value is null ? DBNull.Value : value;

    public static Guid ReadGuid(SqliteDataReader reader, int ordinal) => System.Guid.Parse(reader.GetString(ordinal));

    public static Guid? ReadNullableGuid(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ReadGuid(reader, ordinal);

    public static DateTimeOffset ReadDateTime(SqliteDataReader reader, int ordinal) =>
        DateTimeOffset.Parse(
            reader.GetString(ordinal),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    public static DateTimeOffset? ReadNullableDateTime(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ReadDateTime(reader, ordinal);

    public static string? ReadNullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// True when path is root itself or lies under it (root plus the directory separator), compared
    /// without case as Windows compares paths.
    /// </summary>
    public static bool IsSameOrUnder(string path, string root) =>
        string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
