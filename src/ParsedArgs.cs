namespace LanleNo.Cli;

/// <summary>
/// The command line split into words, flags (no value) and options (one value, written
/// "--name value" or "--name=value").
/// </summary>
public sealed class ParsedArgs
{
    private static readonly string[] Flags = ["json", "help", "version", "wait"];
    private static readonly string[] Options = ["client-id", "amount", "description", "callback-url", "access-key", "timeout"];
    private static readonly string[] Global = ["json", "help", "version"];

    private readonly Dictionary<string, string> _options = [];

    public List<string> Words { get; } = [];
    public HashSet<string> SetFlags { get; } = [];
    public bool Json => SetFlags.Contains("json");
    public bool Help => SetFlags.Contains("help");

    public string? Option(string name) => _options.GetValueOrDefault(name);

    public static ParsedArgs Parse(IReadOnlyList<string> args)
    {
        var parsed = new ParsedArgs();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i] == "-h" ? "--help" : args[i];
            if (!arg.StartsWith('-') || arg == "-")
            {
                parsed.Words.Add(arg);
                continue;
            }

            var equals = arg.IndexOf('=');
            var name = (equals > 0 ? arg[..equals] : arg).TrimStart('-');
            if (equals < 0 && arg.StartsWith("--") && Flags.Contains(name))
                parsed.SetFlags.Add(name);
            else if (arg.StartsWith("--") && Options.Contains(name))
                parsed._options[name] = equals > 0 ? arg[(equals + 1)..]
                    : i + 1 < args.Count ? args[++i]
                    : throw Usage($"--{name} needs a value.");
            else
                throw Usage($"Unknown option '{arg}'.");
        }
        return parsed;
    }

    /// <summary>
    /// Makes every flag or option other than the named ones and the global ones a usage error for
    /// the command being run.
    /// </summary>
    public void Allow(params string[] names)
    {
        var given = SetFlags.Concat(_options.Keys);
        if (given.FirstOrDefault(name => !names.Contains(name) && !Global.Contains(name)) is { } other)
            throw Usage($"--{other} does not apply to 'lanleno {string.Join(' ', Words.Take(2))}'.");
    }

    public static CliException Usage(string message) => new(2, "USAGE", message);
}
