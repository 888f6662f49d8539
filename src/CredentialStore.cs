/*
 * Keeps the one client ID and secret pair that login saves and check loads in the operating
 * system's own store, always under the single Service name. ForCurrentPlatform picks the store by
 * operating system. Windows calls the credential manager wrapper directly. macOS and Linux share
 * CommandLineCredentialStore, which starts security or secret-tool as a child process and keeps
 * the pair as one JSON string. Any other system gets a store whose every operation throws.
 * UnavailableReason lets a caller learn before Save, Load or Delete whether they can work; on the
 * command-line store, reading it runs one lookup as a probe and caches the answer.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Meziantou.Framework.Win32;

namespace LanleNo.Cli;

/// Where `lanleno login` keeps the sandbox credentials: the operating system's own store.
public interface ICredentialStore
{
    /// The pair is kept as one item under this service name.
    internal const string Service = "lanleno-sandbox";

    string Name { get; }

    /// Null where the store can be used, else why not.
    string? UnavailableReason { get; }

    void Save(SandboxCredentials credentials);

    /// The saved pair with Source "saved login", or null.
    SandboxCredentials? Load();

    /// True when something was removed.
    bool Delete();

    /// <summary>
    /// Windows is tested with the same version that the SupportedOSPlatform attribute on
    /// WindowsCredentialStore names, so the platform analyzer accepts the construction. Every other
    /// system falls through to UnavailableCredentialStore, whose reason names
    /// Environment.OSVersion.Platform.
    /// </summary>
    static ICredentialStore ForCurrentPlatform() =>
        OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600) ? new WindowsCredentialStore()
        : OperatingSystem.IsMacOS() ? new CommandLineCredentialStore(keychain: true)
        : OperatingSystem.IsLinux() ? new CommandLineCredentialStore(keychain: false)
        : new UnavailableCredentialStore($"there is no supported credential store on {Environment.OSVersion.Platform}");
}

[SupportedOSPlatform("windows5.1.2600")]
internal sealed class WindowsCredentialStore : ICredentialStore
{
    public string Name => "Windows Credential Manager";
    public string? UnavailableReason => null;

    /// <summary>
    /// The client ID goes in the user name and the secret in the password. LocalMachine persistence
    /// keeps the item for this user across logon sessions on this computer. Writing again to the
    /// same target replaces the item.
    /// </summary>
    public void Save(SandboxCredentials credentials) =>
        CredentialManager.WriteCredential(ICredentialStore.Service, credentials.ClientId, credentials.ClientSecret, CredentialPersistence.LocalMachine);

    /// <summary>
    /// A missing user name or password becomes an empty string rather than null, so a found item
    /// always yields a complete pair.
    /// </summary>
    public SandboxCredentials? Load() =>
        CredentialManager.ReadCredential(ICredentialStore.Service) is { } saved
            ? new SandboxCredentials(saved.UserName ?? string.Empty, saved.Password ?? string.Empty, "saved login")
            : null;

    public bool Delete()
    {
        // The delete runs only after a read has found the item, so a missing item returns false
        // without reaching DeleteCredential.
        if (CredentialManager.ReadCredential(ICredentialStore.Service) is null) return false;
        CredentialManager.DeleteCredential(ICredentialStore.Service);
        return true;
    }
}

/// <summary>
/// The macOS keychain through /usr/bin/security, or the Linux Secret Service through secret-tool.
/// The pair is kept as one JSON secret.
/// </summary>
internal sealed class CommandLineCredentialStore : ICredentialStore
{
    /// <summary>
    /// True selects /usr/bin/security and its keychain arguments, false selects secret-tool; every
    /// command built below branches on this flag.
    /// </summary>
    private readonly bool _keychain;
    /// <summary>
    /// Filled by Probe on the first read of UnavailableReason and reused afterwards, so the probe
    /// lookup runs at most once per store instance.
    /// </summary>
    private readonly Lazy<string?> _unavailable;

    public CommandLineCredentialStore(bool keychain)
    {
        _keychain = keychain;
        _unavailable = new(Probe);
    }

    public string Name => _keychain ? "macOS keychain" : "Secret Service keyring";
    public string? UnavailableReason => _unavailable.Value;

    public void Save(SandboxCredentials credentials)
    {
        // The pair becomes one string such as {"clientId":"a","clientSecret":"b"}, which Load
        // parses back with the same two keys.
        var secret = new JsonObject { ["clientId"] = credentials.ClientId, ["clientSecret"] = credentials.ClientSecret }.ToJsonString();
        // The keychain takes the secret as the -w argument, and -U updates an item that already
        // exists. secret-tool store reads the secret from standard input, so the secret is passed
        // as Run's input instead. Expect throws on any exit that is neither success nor the tool's
        // not-found answer.
        Expect(_keychain
            ? Run(null, "add-generic-password", "-U", "-a", "lanleno", "-s", ICredentialStore.Service, "-w", secret)
            : Run(secret, "store", "--label=lanleno sandbox login", "service", ICredentialStore.Service));
    }

    public SandboxCredentials? Load()
    {
        // The tool prints the saved JSON on standard output, and its trailing newline is only
        // whitespace to JsonNode.Parse. A not-found answer gives null; any other failure throws.
        var (found, output) = Expect(Lookup());
        if (!found) return null;
        var saved = JsonNode.Parse(output);
        return new SandboxCredentials(Json.Text(saved, "clientId") ?? string.Empty, Json.Text(saved, "clientSecret") ?? string.Empty, "saved login");
    }

    /// <summary>
    /// Found is true only on exit 0, so deleting an item that is not there returns false through
    /// the not-found answer instead of throwing.
    /// </summary>
    public bool Delete() =>
        Expect(_keychain ? Run(null, "delete-generic-password", "-s", ICredentialStore.Service) : Run(null, "clear", "service", ICredentialStore.Service)).Found;

    /// A lookup that the store answers, found or not, shows that the store can be used.
    private string? Probe()
    {
        try
        {
            var (exitCode, _, error) = Lookup();
            // Exit 0 (an item exists) and the not-found answer both prove the store responded, so
            // both count as usable. Any other exit becomes the reason, with the tool's trimmed
            // error text.
            return exitCode == 0 || IsNotFound(exitCode, error) ? null : $"the {Name} did not answer ({error.Trim()})";
        }
        catch (Win32Exception)
        {
            // Process.Start reports a program it cannot start as Win32Exception, and this message
            // treats that as the tool being absent.
            return _keychain ? "/usr/bin/security was not found" : "secret-tool is not installed (Debian package libsecret-tools)";
        }
    }

    /// <summary>
    /// On success both tools print only the secret on standard output: security because of -w, and
    /// secret-tool by default.
    /// </summary>
    private (int ExitCode, string Output, string Error) Lookup() =>
        _keychain ? Run(null, "find-generic-password", "-s", ICredentialStore.Service, "-w") : Run(null, "lookup", "service", ICredentialStore.Service);

    /// The tools' answer for "no such item": security exits 44; secret-tool exits 1 and says nothing.
    private bool IsNotFound(int exitCode, string error) => _keychain ? exitCode == 44 : exitCode == 1 && error.Length == 0;

    /// <summary>
    /// Turns a tool result into found or not found, or throws. For example, security exiting 44
    /// gives (false, ""), while any other non-zero exit throws InvalidOperationException carrying
    /// the trimmed error text.
    /// </summary>
    private (bool Found, string Output) Expect((int ExitCode, string Output, string Error) result)
    {
        if (result.ExitCode == 0) return (true, result.Output);
        if (IsNotFound(result.ExitCode, result.Error)) return (false, string.Empty);
        throw new InvalidOperationException(result.Error.Trim());
    }

    private (int ExitCode, string Output, string Error) Run(string? input, params string[] args)
    {
        // /usr/bin/security is started by full path, while secret-tool is looked up on PATH.
        var start = new ProcessStartInfo(_keychain ? "/usr/bin/security" : "secret-tool")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument separately, so a secret containing spaces or quotes
        // reaches the tool unchanged, with no shell quoting.
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = Process.Start(start)!;
        // Writing a null input writes nothing. Closing standard input at once gives the tool
        // end-of-file, which secret-tool store needs before it stops reading the secret.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Standard output drains asynchronously while standard error is read synchronously, so a
        // full pipe cannot stall the child while the other pipe is being read.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // WaitForExit without a timeout also waits for the redirected streams to end, so
        // output.Result is complete and ExitCode is available here.
        return (process.ExitCode, output.Result, error);
    }
}

/// <summary>
/// Every operation throws InvalidOperationException with the same reason that UnavailableReason
/// reports.
/// </summary>
internal sealed class UnavailableCredentialStore(string reason) : ICredentialStore
{
    public string Name => "credential store";
    public string? UnavailableReason => reason;
    public void Save(SandboxCredentials credentials) => throw new InvalidOperationException(reason);
    public SandboxCredentials? Load() => throw new InvalidOperationException(reason);
    public bool Delete() => throw new InvalidOperationException(reason);
}
