/*
 * Drives login, check and logout against the shared StandIn fixture, with ScriptedPrompt answering
 * login's questions, so the real platform store is written and cleared. The tests all touch the
 * same saved item, so each one ends with nothing saved: the first logs out again and the second
 * never saves.
 */
using System.Text.Json.Nodes;

namespace LanleNo.Cli.Tests;

/// Login, check and logout through the operating system's store; on Linux a real Secret Service.
public class CredentialStoreTests(StandIn sandbox) : IClassFixture<StandIn>
{
    [Fact]
    public async Task Login_saves_the_checked_pair_for_check_until_logout_removes_it()
    {
        // ScriptedPrompt answers the client ID question and then the secret question, in that
        // order.
        var (exit, output, _) = await sandbox.RunAsync(null, new ScriptedPrompt("test-client", "test-secret"), "login");
        Assert.Equal(0, exit);
        Assert.Contains("verified and saved in the", output);

        (exit, output, _) = await sandbox.RunAsync(null, null, "check");
        Assert.Equal(0, exit);
        Assert.Contains("(from saved login)", output);

        (exit, output, _) = await sandbox.RunAsync(null, null, "logout");
        Assert.Equal((0, "Signed out. The saved sandbox credentials were removed."), (exit, output.Trim()));
        (_, output, _) = await sandbox.RunAsync(null, null, "--json", "logout");
        // A second logout finds nothing, so its JSON reports removed as false, which shows that
        // the first logout really removed the item.
        Assert.False(JsonNode.Parse(output)!["removed"]!.GetValue<bool>());
    }

    [Fact]
    public async Task A_wrong_secret_or_an_empty_client_id_saves_nothing()
    {
        // With --client-id given, the secret is the only answer needed; a refused secret exits 3,
        // and a blank client ID exits 2.
        var (exit, _, _) = await sandbox.RunAsync(null, new ScriptedPrompt("wrong"), "login", "--client-id", "test-client");
        Assert.Equal(3, exit);
        (exit, _, _) = await sandbox.RunAsync(null, new ScriptedPrompt(" "), "login");
        Assert.Equal(2, exit);

        // NOT_LOGGED_IN confirms that neither failed login left an item behind.
        var (_, output, _) = await sandbox.RunAsync(null, null, "--json", "check");
        Assert.Equal("NOT_LOGGED_IN", JsonNode.Parse(output)!["error"]!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Login_without_a_secret_service_stops_before_any_prompt()
    {
        var bus = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        // A session bus address pointing at a path that does not exist makes secret-tool fail, so
        // the store reports itself unavailable. The original value is restored in finally.
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", "unix:path=/nonexistent");
        try
        {
            var prompt = new ScriptedPrompt("test-client", "test-secret");
            var (exit, output, _) = await sandbox.RunAsync(null, prompt, "--json", "login");
            // Asked being 0 shows that the store check came before any question was asked.
            Assert.Equal((3, "NO_CREDENTIAL_STORE", 0), (exit, JsonNode.Parse(output)!["error"]!["code"]!.GetValue<string>(), prompt.Asked));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus);
        }
    }
}
