using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LanleNo.Cli;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace LanleNo.Cli.Tests;

/// The stand-in sandbox of stubs/Sandbox, hosted in the test.
public sealed class StandIn : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ClientId", "test-client").UseSetting("ClientSecret", "test-secret").UseSetting("RetrySeconds", "0.2");

    /// <summary>
    /// Runs lanleno with the parts CreateDefault joins, but with captured output, the given
    /// environment and prompt, the hosted sandbox and short waits.
    /// </summary>
    public async Task<(int Exit, string Out, string Err)> RunAsync(
        Dictionary<string, string?>? environment, IPrompt? prompt, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var app = new CliApp(output, error, prompt ?? new ConsolePrompt(), ICredentialStore.ForCurrentPlatform(),
            name => environment?.GetValueOrDefault(name),
            credentials => new SandboxClient(new Uri("http://localhost/"), Server.CreateHandler(), credentials),
            (_, ct) => Task.Delay(500, ct));
        return (await app.RunAsync(args), output.ToString(), error.ToString());
    }

    public static readonly Dictionary<string, string?> Environment = new()
    {
        ["LANLENO_CLIENT_ID"] = "test-client",
        ["LANLENO_CLIENT_SECRET"] = "test-secret",
    };

    /// Runs with the credentials in the environment and reads the one JSON document printed.
    public async Task<(int Exit, JsonNode Json)> JsonAsync(params string[] args)
    {
        var (exit, output, _) = await RunAsync(Environment, null, ["--json", .. args]);
        return (exit, JsonNode.Parse(output)!);
    }
}

/// The merchant's application: answers every webhook with the given status and {"Success": true}.
public sealed class MerchantApp : IDisposable
{
    private readonly HttpListener _listener = new();

    public MerchantApp(int status)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/hook/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                AccessKeys.Add(context.Request.Headers["Access-Key"]);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync("""{"Success": true}"""u8.ToArray());
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    public System.Collections.Concurrent.ConcurrentBag<string?> AccessKeys { get; } = [];

    public void Dispose() => _listener.Close();
}

/// Answers the prompts in order.
public sealed class ScriptedPrompt(params string[] answers) : IPrompt
{
    private readonly Queue<string> _answers = new(answers);
    public int Asked { get; private set; }

    public string? ReadLine(string prompt) => Next();
    public string? ReadSecret(string prompt) => Next();

    private string? Next()
    {
        Asked++;
        return _answers.TryDequeue(out var answer) ? answer : null;
    }
}
