namespace LanleNo.Cli;

/// Source says where the pair came from, for example "environment variables" or "saved login".
public sealed record SandboxCredentials(string ClientId, string ClientSecret, string Source);
