using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanleNo.Cli;

/// Amounts in kwanzas, written with '.' and at most two decimals whatever the machine's culture.
public static partial class Amounts
{
    [GeneratedRegex(@"^[0-9]+(\.[0-9]{1,2})?$")]
    private static partial Regex Pattern();

    public static decimal Parse(string? raw)
    {
        var text = raw?.Trim() ?? string.Empty;
        if (Pattern().IsMatch(text)
            && decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            && amount > 0)
            return amount;
        throw ParsedArgs.Usage("--amount must be a positive amount in kwanzas with at most two decimals, for example 1500 or 1500.50.");
    }

    public static string Format(decimal amount) => amount.ToString("#,0.00", CultureInfo.InvariantCulture) + " Kz";

    /// '-' where the node is missing or not a number.
    public static string Format(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<decimal>(out var amount) ? Format(amount) : "-";
}
