using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanleNo.Cli;

/// Reading the sandbox's JSON, and showing its times in Luanda time (UTC+01:00, no daylight saving).
public static class Json
{
    private static readonly TimeSpan Luanda = TimeSpan.FromHours(1);

    /// Indented, and without escaping the characters that a terminal shows as they are, such as '.
    public static JsonSerializerOptions Indented { get; } =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// A string or number value as text; null for anything else or a missing key.
    public static string? Text(JsonNode? node, string key) =>
        (node as JsonObject)?[key] is JsonValue value
            ? value.GetValueKind() switch
            {
                JsonValueKind.String => value.GetValue<string>(),
                JsonValueKind.Number => value.ToJsonString(),
                _ => null,
            }
            : null;

    public static bool Bool(JsonNode? node, string key) =>
        (node as JsonObject)?[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// A time without an offset is taken as Luanda time already.
    public static string Time(string? value) => Show(value, Luanda);

    /// A time without an offset is taken as UTC.
    public static string UtcToLuanda(string? value) => Show(value, TimeSpan.Zero);

    /// ISO 8601 in UTC, ending in Z. A time without an offset is taken as UTC.
    public static string? AsUtc(string? value) =>
        Parse(value, TimeSpan.Zero)?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) ?? value;

    private static string Show(string? value, TimeSpan assumedOffset) =>
        Parse(value, assumedOffset)?.ToOffset(Luanda).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? value ?? "-";

    private static DateTimeOffset? Parse(string? value, TimeSpan assumedOffset)
    {
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time))
            return null;
        return time.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(time, assumedOffset) : new DateTimeOffset(time.ToUniversalTime());
    }
}
