/*
 * Runs the command-line tool's sandbox commands end to end through the shared StandIn fixture,
 * checking exit codes and either the text output or the parsed JSON. Each test issues its commands
 * in order, and later calls rely on state left by earlier ones, such as a reference that is
 * created, then paid, then read back. The webhook tests start a MerchantApp that answers with a
 * fixed HTTP status and records the access keys it receives, and its Url is passed as the
 * callback.
 */
using System.Text.Json.Nodes;

namespace LanleNo.Cli.Tests;

/// The jobs that talk to the sandbox, run against the stand-in with the real SandboxClient.
public class SandboxTests(StandIn sandbox) : IClassFixture<StandIn>
{
    /// <summary>
    /// Reads error.code from a failed command's JSON. If the error object is absent, the indexing
    /// throws, so the test fails rather than comparing against null.
    /// </summary>
    private static string Code(JsonNode json) => json["error"]!["code"]!.GetValue<string>();

    /// <summary>
    /// Every reference gets the same description, which the get test later expects to read back.
    /// The exit code is asserted before the reference string is returned.
    /// </summary>
    private async Task<string> CreateAsync(string amount)
    {
        var (exit, json) = await sandbox.JsonAsync("ppr", "create", "--amount", amount, "--description", "Order 17");
        Assert.Equal(0, exit);
        return json["reference"]!.GetValue<string>();
    }

    [Fact]
    public async Task Check_uses_both_environment_variables_and_refuses_half_of_them_or_a_wrong_secret()
    {
        var (exit, output, _) = await sandbox.RunAsync(StandIn.Environment, null, "check");
        Assert.Equal(0, exit);
        Assert.Contains("Client ID: test-client (from environment variables)", output);

        (exit, output, _) = await sandbox.RunAsync(new() { ["LANLENO_CLIENT_ID"] = "test-client" }, null, "--json", "check");
        // Setting only the client ID must give exit code 3 with INCOMPLETE_ENVIRONMENT.
        Assert.Equal((3, "INCOMPLETE_ENVIRONMENT"), (exit, Code(JsonNode.Parse(output)!)));

        // Copies the full environment and overrides only the secret, so this failure can come only
        // from the wrong secret.
        var wrong = new Dictionary<string, string?>(StandIn.Environment) { ["LANLENO_CLIENT_SECRET"] = "wrong" };
        (exit, output, _) = await sandbox.RunAsync(wrong, null, "--json", "check");
        Assert.Equal((3, "INVALID_CREDENTIALS"), (exit, Code(JsonNode.Parse(output)!)));
    }

    [Fact]
    public async Task A_created_reference_reads_back_and_is_paid_once_with_its_exact_amount()
    {
        var reference = await CreateAsync("1500");
        var (exit, output, _) = await sandbox.RunAsync(StandIn.Environment, null, "ppr", "get", reference);
        Assert.Equal(0, exit);
        Assert.Contains("Status      Active", output);
        Assert.Contains("Amount      1,500.00 Kz", output);
        Assert.Contains("Description Order 17", output);

        // An amount one cent short of 1500 must be refused with exit 1, so the payment has to
        // match the amount exactly.
        var (failed, json) = await sandbox.JsonAsync("ppr", "pay", reference, "--amount", "1499.99");
        Assert.Equal((1, "AMOUNT_MISMATCH"), (failed, Code(json)));

        (exit, output, _) = await sandbox.RunAsync(StandIn.Environment, null, "ppr", "pay", reference, "--amount", "1500");
        Assert.Equal(0, exit);
        // No callback URL was given, so no webhook is reported and the delivery hint is not
        // printed.
        Assert.Contains("Webhook     not sent", output);
        Assert.DoesNotContain("Check delivery", output);

        (exit, json) = await sandbox.JsonAsync("ppr", "get", reference);
        Assert.Equal(("Paid", "Completed"), (json["referenceStatus"]!.GetValue<string>(), json["paymentStatus"]!.GetValue<string>()));

        (failed, json) = await sandbox.JsonAsync("ppr", "pay", reference, "--amount", "1500");
        // A second payment of the right amount is refused, and the error still carries the
        // reference.
        Assert.Equal((1, "REFERENCE_ALREADY_PAID", reference), (failed, Code(json), json["reference"]!.GetValue<string>()));

        (failed, json) = await sandbox.JsonAsync("ppr", "get", "000 000 000");
        Assert.Equal((1, "REFERENCE_NOT_FOUND"), (failed, Code(json)));
    }

    [Fact]
    public async Task A_payment_with_a_callback_url_delivers_the_webhook_with_its_access_key()
    {
        using var app = new MerchantApp(200);
        var reference = await CreateAsync("1500");
        var (exit, paid) = await sandbox.JsonAsync("ppr", "pay", reference, "--amount", "1500", "--callback-url", app.Url, "--access-key", "key-17");
        Assert.Equal(0, exit);
        Assert.Equal(("callbackUrl", "key-17"), (paid["webhook"]!["target"]!.GetValue<string>(), paid["webhook"]!["accessKey"]!.GetValue<string>()));

        var paymentId = paid["paymentId"]!.GetValue<string>();
        // The --wait flag with a 10-second timeout is expected to return only after the merchant
        // app's response is recorded, so the next assertions see a finished attempt.
        var (_, output, _) = await sandbox.RunAsync(StandIn.Environment, null, "webhooks", "status", paymentId, "--wait", "--timeout", "10");
        Assert.Contains("HTTP 200  accepted", output);
        Assert.Contains("Webhook accepted by your application.", output);
        // Every request the app received carried the key given with --access-key.
        Assert.Equal(["key-17"], app.AccessKeys.Distinct());

        var (_, status) = await sandbox.JsonAsync("webhooks", "status", paymentId);
        Assert.True(status["delivered"]!.GetValue<bool>());
        // Attempt timestamps end in Z, so they are written as UTC.
        Assert.EndsWith("Z", status["attempts"]![0]!["at"]!.GetValue<string>());

        // A fresh GUID gives a payment id that cannot exist.
        var (missing, json) = await sandbox.JsonAsync("webhooks", "status", Guid.NewGuid().ToString());
        Assert.Equal((1, "PAYMENT_NOT_FOUND"), (missing, Code(json)));
    }

    [Fact]
    public async Task Ppr_test_passes_when_the_application_accepts_the_webhook()
    {
        using var app = new MerchantApp(200);
        var (exit, output, _) = await sandbox.RunAsync(StandIn.Environment, null, "ppr", "test", "--amount", "250", "--callback-url", app.Url);
        Assert.Equal(0, exit);
        Assert.Contains("PASS:", output);
    }

    [Fact]
    public async Task Ppr_test_fails_at_the_webhook_step_when_it_is_rejected_or_there_is_none()
    {
        using var app = new MerchantApp(500);
        // The app answers 500, so the outcome is fail at the webhook step, and the first attempt
        // records that status.
        var (exit, json) = await sandbox.JsonAsync("ppr", "test", "--amount", "250", "--callback-url", app.Url, "--timeout", "5");
        Assert.Equal((1, "fail", "webhook"), (exit, json["outcome"]!.GetValue<string>(), json["step"]!.GetValue<string>()));
        Assert.Equal(500, json["attempts"]![0]!["httpStatus"]!.GetValue<int>());

        (exit, json) = await sandbox.JsonAsync("ppr", "test", "--amount", "250");
        Assert.Equal((1, "NO_WEBHOOK", "webhook"), (exit, Code(json), json["step"]!.GetValue<string>()));
        Assert.NotNull(json["paymentId"]);
    }
}
