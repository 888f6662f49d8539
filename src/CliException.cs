using System.Text.Json.Nodes;

namespace LanleNo.Cli;

/// <summary>
/// A failure that ends the invocation. Code is the stable name printed under --json; Details are
/// extra keys for the JSON envelope.
/// </summary>
public sealed class CliException(int exitCode, string code, string message, JsonObject? details = null)
    : Exception(message)
{
    public int ExitCode { get; } = exitCode;
    public string Code { get; } = code;
    public JsonObject? Details { get; } = details;
}
