/*
 * Checks commands that never reach the sandbox, and calls the parsing helpers directly. The
 * commands run through the StandIn fixture's RunAsync with null for its first two arguments, and
 * the tests compare the exit code, standard output and standard error it returns. IClassFixture
 * gives every test in the class the same StandIn instance.
 */
using System.Text.Json.Nodes;

namespace LanleNo.Cli.Tests;

/// The jobs that need no sandbox, and the rules the commands rest on.
public class CliTests(StandIn sandbox) : IClassFixture<StandIn>
{
    private Task<(int Exit, string Out, string Err)> RunAsync(params string[] args) => sandbox.RunAsync(null, null, args);

    [Fact]
    public async Task Version_is_printed_as_text_or_json()
    {
        // Both the option and the command print only the version and a newline on standard output,
        // and nothing on standard error.
        Assert.Equal((0, CliApp.Version + Environment.NewLine, ""), await RunAsync("--version"));
        Assert.Equal((0, CliApp.Version + Environment.NewLine, ""), await RunAsync("version"));
        // With --json the same command prints a JSON object carrying the version and ok set to
        // true.
        var json = JsonNode.Parse((await RunAsync("--json", "version")).Out)!;
        Assert.Equal(CliApp.Version, json["version"]!.GetValue<string>());
        Assert.True(json["ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Help_shows_the_overview_or_the_command_asked_for()
    {
        Assert.Contains("Commands:", (await RunAsync("--help")).Out);
        // Both "help ppr pay" and "ppr create --help" select the longest matching topic, not the
        // text of the ppr group.
        var (exit, output, _) = await RunAsync("help", "ppr", "pay");
        Assert.Equal(0, exit);
        Assert.StartsWith("Usage: lanleno ppr pay <reference>", output);
        Assert.StartsWith("Usage: lanleno ppr create --amount", (await RunAsync("ppr", "create", "--help")).Out);
    }

    /// <summary>
    /// Each case breaks one rule. The cases are: a group word without a subcommand, an unknown
    /// command, a bad or missing amount, an unknown option, a short reference, an extra argument, a
    /// payment ID that is not a GUID, --timeout without --wait or below 5, an option on a command
    /// that takes none, an access key without a callback URL, a non-http callback scheme and a
    /// blank access key.
    /// </summary>
    [Theory]
    [InlineData("ppr")]
    [InlineData("frobnicate")]
    [InlineData("ppr", "create", "--amount", "abc")]
    [InlineData("ppr", "create", "--amount")]
    [InlineData("ppr", "create", "--amount", "1", "--colour", "red")]
    [InlineData("ppr", "get", "12")]
    [InlineData("ppr", "get", "123456789", "extra")]
    [InlineData("webhooks", "status", "x")]
    [InlineData("webhooks", "status", "6dc767fe-2b89-4c02-890b-3c337cf0973a", "--timeout", "10")]
    [InlineData("webhooks", "status", "6dc767fe-2b89-4c02-890b-3c337cf0973a", "--wait", "--timeout", "4")]
    [InlineData("check", "--wait")]
    [InlineData("ppr", "pay", "123456789", "--amount", "1", "--access-key", "k")]
    [InlineData("ppr", "pay", "123456789", "--amount", "1", "--callback-url", "ftp://example.com/hook")]
    [InlineData("ppr", "pay", "123456789", "--amount", "1", "--callback-url", "https://example.com/hook", "--access-key", " ")]
    public async Task Wrong_usage_is_exit_2_with_the_help_hint_or_a_json_error(params string[] args)
    {
        // In plain mode standard output stays empty, and standard error gets an Error line with a
        // hint to run --help.
        var (exit, output, error) = await RunAsync(args);
        Assert.Equal(2, exit);
        Assert.Equal("", output);
        Assert.StartsWith("Error: ", error);
        Assert.Contains("Run 'lanleno --help'", error);

        (exit, output, error) = await RunAsync(["--json", .. args]);
        // With --json the error moves to standard output as one JSON object with ok false and code
        // USAGE, and standard error stays empty.
        Assert.Equal(2, exit);
        Assert.Equal("", error);
        var json = JsonNode.Parse(output)!;
        Assert.False(json["ok"]!.GetValue<bool>());
        Assert.Equal("USAGE", json["error"]!["code"]!.GetValue<string>());
    }

    [Fact]
    public void Amounts_are_positive_kwanzas_with_at_most_two_decimals()
    {
        Assert.Equal(1500m, Amounts.Parse("1500"));
        Assert.Equal(0.05m, Amounts.Parse("0.05"));
        // The rejected inputs are null, empty, zero (with or without decimals), a negative value,
        // three decimals, a comma as decimal mark, exponent notation and a value beyond decimal's
        // range. Each one throws with usage exit code 2.
        foreach (var raw in new[] { null, "", "0", "0.00", "-5", "1.234", "1,5", "1e3", "99999999999999999999999999999999" })
            Assert.Equal(2, Assert.Throws<CliException>(() => Amounts.Parse(raw)).ExitCode);
        // Format groups thousands with a comma and pads to two decimals (1500.5 gives 1,500.50). A
        // JSON string is not a number, so it shows as a dash.
        Assert.Equal("1,500.50 Kz", Amounts.Format(1500.5m));
        Assert.Equal("-", Amounts.Format(JsonValue.Create("1500")));
    }

    [Fact]
    public void References_are_nine_digits_with_spaces_allowed()
    {
        Assert.Equal("123456789", References.Validate("123 456 789"));
        foreach (var raw in new[] { "12345678", "1234567890", "12345678a" })
            Assert.Equal(2, Assert.Throws<CliException>(() => References.Validate(raw)).ExitCode);
    }

    [Fact]
    public void Options_take_their_value_after_a_space_or_an_equals_sign()
    {
        // --amount=1.50 uses the equals form. --callback-url takes the next token even when that
        // token is --json, so only the second --json sets the flag. -h sets Help.
        var args = ParsedArgs.Parse(["ppr", "pay", "--amount=1.50", "-h", "--callback-url", "--json", "--json"]);
        Assert.Equal(["ppr", "pay"], args.Words);
        Assert.Equal("1.50", args.Option("amount"));
        Assert.Equal("--json", args.Option("callback-url"));
        Assert.True(args.Help);
        Assert.True(args.Json);
    }

    [Fact]
    public void Times_are_shown_in_Luanda_time_and_given_to_scripts_in_UTC()
    {
        // Input without an offset is Luanda time and shows unchanged, while 01:08:52Z shows one
        // hour later as 02:08:52. UtcToLuanda treats offset-free input as UTC and drops the
        // fraction. AsUtc turns +01:00 back into Z. Null shows as a dash.
        Assert.Equal("2026-12-19 02:08:52", Json.Time("2026-12-19T02:08:52"));
        Assert.Equal("2026-12-19 02:08:52", Json.Time("2026-12-19T01:08:52Z"));
        Assert.Equal("2026-12-16 02:09:20", Json.UtcToLuanda("2026-12-16T01:09:20.123"));
        Assert.Equal("2026-12-16T01:09:20Z", Json.AsUtc("2026-12-16T02:09:20+01:00"));
        Assert.Equal("-", Json.Time(null));
    }
}
