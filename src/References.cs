using System.Text.RegularExpressions;

namespace LanleNo.Cli;

public static partial class References
{
    [GeneratedRegex("^[0-9]{9}$")]
    private static partial Regex Pattern();

    /// A MULTICAIXA reference is 9 digits. Spaces between them are allowed and dropped.
    public static string Validate(string raw)
    {
        var reference = raw.Replace(" ", string.Empty);
        if (!Pattern().IsMatch(reference))
            throw ParsedArgs.Usage($"'{raw}' is not a MULTICAIXA reference. A reference is 9 digits, for example 123 456 789.");
        return reference;
    }
}
