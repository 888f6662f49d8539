using System.Text;

namespace LanleNo.Cli;

public interface IPrompt
{
    string? ReadLine(string prompt);

    string? ReadSecret(string prompt);
}

/// Prompts go to standard error, so that --json output on standard output stays one document.
public sealed class ConsolePrompt : IPrompt
{
    public string? ReadLine(string prompt)
    {
        Console.Error.Write(prompt);
        return Console.ReadLine();
    }

    /// Doesn't echo at a terminal. Piped input is read as a plain line.
    public string? ReadSecret(string prompt)
    {
        if (Console.IsInputRedirected) return ReadLine(prompt);

        Console.Error.Write(prompt);
        var secret = new StringBuilder();
        for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
        {
            if (key.Key == ConsoleKey.Backspace) secret.Length = Math.Max(0, secret.Length - 1);
            else if (!char.IsControl(key.KeyChar)) secret.Append(key.KeyChar);
        }
        Console.Error.WriteLine();
        return secret.ToString();
    }
}
