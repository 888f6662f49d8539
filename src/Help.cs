/*
 * Holds the fixed help texts the CLI prints: an overview of every command, global option,
 * environment variable and exit code, and a table of per-command texts. The table is keyed by
 * command words joined with single spaces. For looks up the longest prefix of the given words
 * first, so "ppr pay" wins over "ppr", and falls back to the overview.
 */
namespace LanleNo.Cli;

/// The help texts: the overview and one for each command.
public static class Help
{
    /// <summary>
    /// A raw string literal: the indentation of its closing delimiter is removed from every line,
    /// so the text starts at column zero. The exit codes listed here are the ones the tests check,
    /// such as 2 for wrong usage and 3 for a refused login.
    /// </summary>
    private const string Overview = """
        lanleno: try the LanleNo payment sandbox from the command line.

        Usage: lanleno <command> [options]

        Commands:
          login                  Verify sandbox API credentials and save them
          check                  Check the credentials and PPR access
          logout                 Remove the saved credentials
          ppr create             Create a MULTICAIXA payment reference
          ppr get                Show a reference
          ppr pay                Simulate a customer paying a reference
          ppr test               Create, pay and check the webhook in one go
          webhooks status        Show the webhook attempts of a payment
          version                Show the version

        Global options:
          --json                 Print one JSON document, for scripts
          --help, -h             Show help for a command, as does 'lanleno help <command>'
          --version              Show the version

        Environment:
          LANLENO_CLIENT_ID, LANLENO_CLIENT_SECRET
                                 Sandbox credentials; set both to use them instead of the saved login

        Exit codes: 0 success, 1 operation failed, 2 wrong usage, 3 sandbox or setup problem,
        4 outcome unknown (check with 'lanleno ppr get').
        """;

    /// <summary>
    /// Keys use one space between words, matching the string For builds. A two-word key such as
    /// "ppr create" sits beside the group key "ppr", which lists every ppr subcommand. The default
    /// comparer is case-sensitive, so "PPR" matches nothing and gives the overview.
    /// </summary>
    private static readonly Dictionary<string, string> Topics = new()
    {
        ["login"] = """
            Usage: lanleno login [--client-id <id>]

            Asks for the sandbox Client ID (unless --client-id is given) and Client Secret, checks
            them with the sandbox and saves them in the operating system's credential store.
            Without a store, set LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET instead.
            """,
        ["check"] = """
            Usage: lanleno check

            Checks that the credentials (LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET, else the saved
            login) are accepted and can use payment references (PPR).
            """,
        ["logout"] = """
            Usage: lanleno logout

            Removes the saved sandbox credentials. Environment variables are left as they are.
            """,
        ["ppr"] = """
            Usage: lanleno ppr <create|get|pay|test> [options]

              ppr create --amount <kz> [--description <text>]
              ppr get <reference>
              ppr pay <reference> --amount <kz> [--callback-url <url> [--access-key <key>]]
              ppr test --amount <kz> [--callback-url <url> [--access-key <key>]] [--timeout <seconds>]

            Run 'lanleno ppr <command> --help' for one command.
            """,
        ["ppr create"] = """
            Usage: lanleno ppr create --amount <kz> [--description <text>]

            Creates a MULTICAIXA payment reference in the sandbox.
              --amount <kz>          Positive, in kwanzas, at most two decimals with '.' (1500.50)
              --description <text>   Shown with the reference
            """,
        ["ppr get"] = """
            Usage: lanleno ppr get <reference>

            Shows a reference (9 digits) and, once it is paid, the payment's status.
            """,
        ["ppr pay"] = """
            Usage: lanleno ppr pay <reference> --amount <kz> [--callback-url <url> [--access-key <key>]]

            Simulates a customer paying the reference (no real money moves) and queues a webhook.
              --amount <kz>          The exact amount of the reference
              --callback-url <url>   Send the webhook here instead of your saved PPR webhook
              --access-key <key>     Sent in the Access-Key header (at most 200 characters);
                                     generated when left out
            """,
        ["ppr test"] = """
            Usage: lanleno ppr test --amount <kz> [--callback-url <url> [--access-key <key>]] [--timeout <seconds>]

            Creates a reference, pays it and waits until your application accepts the webhook
            (HTTP 2xx with JSON {"Success": true}). Prints PASS, or FAIL with the failing step.
              --timeout <seconds>    How long to wait for the webhook, 5 to 600 (default 60)
            """,
        ["webhooks status"] = """
            Usage: lanleno webhooks status <paymentId> [--wait [--timeout <seconds>]]

            Shows the webhook attempts of a payment; exit code 1 while none was accepted.
              --wait                 Keep checking until the webhook is accepted
              --timeout <seconds>    How long to wait, 5 to 600 (default 60)
            """,
    };

    /// The longest known topic that the words start with; the overview for an unknown one.
    public static string For(IReadOnlyList<string> topic)
    {
        // Tries prefixes from longest to shortest. For [ppr, pay, 123] it looks up "ppr pay 123",
        // then "ppr pay", which is found. For [ppr, frobnicate] it falls back to "ppr". An empty
        // list skips the loop entirely.
        for (var count = topic.Count; count > 0; count--)
            if (Topics.TryGetValue(string.Join(' ', topic.Take(count)), out var text))
                return text.TrimEnd();
        // TrimEnd drops any trailing whitespace, so every returned text ends on its last visible
        // character, whichever branch returns it.
        return Overview.TrimEnd();
    }
}
