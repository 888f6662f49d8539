/*
 * Turns one command line into calls against the payment sandbox, and prints the result either as
 * human-readable lines or, with --json, as one JSON envelope. RunAsync parses the arguments, and
 * DispatchAsync sends the command words to one handler per command. The handlers share
 * CreateReferenceAsync, PayAsync and WaitForWebhookAsync, each working through a SandboxClient
 * built from the credentials ResolveCredentials finds in environment variables or the credential
 * store. Expected failures travel as a CliException carrying an exit code, an error code and JSON
 * details, and ReportError turns that into stderr text or a JSON error envelope. The _json flag is
 * set at the start of each run and decides which output style Line, Emit and ReportError write.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace LanleNo.Cli;

/// The robot-facing contract is everything this prints with --json. Keep it deterministic.
public sealed class CliApp
{
    /// The product of the two steps every reference has in common: the new reference, then how it came to be Paid.
    private sealed record CreatedReference(string Reference, string Entity, string? Status, string? ExpiresAt);

    /// <summary>
    /// Output of PayAsync. Entity and PaymentId fall back to "-" when the response lacks them.
    /// WebhookTarget falls back to "none", and the output code treats "none" as "no webhook
    /// queued". Amount is the sandbox's amountPaid, or the requested amount when that field is
    /// missing.
    /// </summary>
    private sealed record PaidReference(
        string Reference,
        string Entity,
        decimal Amount,
        string? ReferenceStatus,
        string PaymentId,
        string? SimulationId,
        string WebhookTarget,
        string? WebhookUrl,
        string? AccessKey);

    /// <summary>
    /// One webhook delivery attempt as read from the sandbox. Number is the sandbox's
    /// attemptNumber, or the 1-based position in the list when that is missing. HttpStatus is null
    /// when the attempt recorded no response status code.
    /// </summary>
    private sealed record Attempt(int Number, string? At, int? HttpStatus, bool Accepted, string? Error);

    /// <summary>
    /// Delivered is true when the sandbox reports delivery or when any attempt was accepted.
    /// Attempts is empty when the sandbox listed none.
    /// </summary>
    private sealed record WebhookStatus(bool Delivered, IReadOnlyList<Attempt> Attempts);

    /// <summary>
    /// Uses the informational version with any "+" build suffix cut off, so "1.2.0+abc123" becomes
    /// "1.2.0". It is "0.0.0" when the assembly has no such attribute.
    /// </summary>
    public static string Version { get; } =
        typeof(CliApp).Assembly.GetCustomAttributes(false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// Gap between webhook checks in WaitForWebhookAsync. It also sets how many checks fit into a
    /// timeout.
    /// </summary>
    public TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(3);

    private readonly TextWriter _out;
    private readonly TextWriter _err;
    private readonly IPrompt _prompt;
    private readonly ICredentialStore _store;
    /// <summary>
    /// Environment lookup, client factory and delay are all injected. ResolveCredentials,
    /// CreateDefault's client and WaitForWebhookAsync go only through these and never reach the
    /// process environment, network or clock directly.
    /// </summary>
    private readonly Func<string, string?> _getEnvironment;
    private readonly Func<SandboxCredentials, SandboxClient> _createClient;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Read by Line, Emit and ReportError. Each RunAsync call rewrites it, so it only describes the
    /// current invocation.
    /// </summary>
    private bool _json;

    public CliApp(
        TextWriter output,
        TextWriter error,
        IPrompt prompt,
        ICredentialStore store,
        Func<string, string?> getEnvironment,
        Func<SandboxCredentials, SandboxClient> createClient,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        _out = output;
        _err = error;
        _prompt = prompt;
        _store = store;
        _getEnvironment = getEnvironment;
        _createClient = createClient;
        _delay = delay;
    }

    /// <summary>
    /// The sandbox base address can be replaced through the LANLENO_SANDBOX_URL environment
    /// variable. The variable is read each time a client is created.
    /// </summary>
    public static CliApp CreateDefault() => new(
        Console.Out,
        Console.Error,
        new ConsolePrompt(),
        ICredentialStore.ForCurrentPlatform(),
        Environment.GetEnvironmentVariable,
        credentials => new SandboxClient(new Uri(Environment.GetEnvironmentVariable("LANLENO_SANDBOX_URL") ?? "https://pay-sandbox.payments.example"), SandboxClient.CreateDefaultHandler(), credentials),
        Task.Delay);

    /// Runs one invocation and returns its exit code: 0 success, 1 operation failed, 2 wrong usage, 3 sandbox/setup problem.
    public async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        // Set from the raw arguments before parsing. If ParsedArgs.Parse throws, ReportError still
        // answers in JSON whenever --json appeared anywhere on the line.
        _json = args.Contains("--json");
        try
        {
            var parsed = ParsedArgs.Parse(args);
            // After a successful parse, the parser's own reading of the flag replaces the raw
            // guess.
            _json = parsed.Json;
            return await DispatchAsync(parsed, cancellationToken);
        }
        catch (CliException error)
        {
            // Only CliException is turned into an exit code here. Any other exception leaves
            // RunAsync to the caller.
            return ReportError(error);
        }
    }

    private async Task<int> DispatchAsync(ParsedArgs args, CancellationToken ct)
    {
        var words = args.Words;

        // Version wins over help. "lanleno --help --version" prints the version.
        if (args.SetFlags.Contains("version") || words is ["version"])
        {
            if (_json) return Emit(new JsonObject { ["version"] = Version }, 0);
            _out.WriteLine(Version);
            return 0;
        }
        // Help is always plain text on stdout, even with --json.
        if (words.Count == 0 || args.Help || words[0] == "help")
        {
            // "lanleno help ppr create" and "lanleno ppr create --help" both give Help.For the
            // topic ["ppr", "create"].
            var topic = words.Count > 0 && words[0] == "help" ? words.Skip(1).ToList() : words;
            _out.WriteLine(Help.For(topic));
            return 0;
        }

        switch (words[0])
        {
            case "login": return await LoginAsync(args, ct);
            case "check": return await CheckAsync(args, ct);
            case "logout": return Logout(args);
            case "ppr":
                // "ppr" on its own names no action. The sub-command in words[1] picks the handler.
                if (words.Count < 2)
                    throw ParsedArgs.Usage("Missing the ppr command: create, get, pay or test. Run 'lanleno ppr --help'.");
                return words[1] switch
                {
                    "create" => await PprCreateAsync(args, ct),
                    "get" => await PprGetAsync(args, ct),
                    "pay" => await PprPayAsync(args, ct),
                    "test" => await PprTestAsync(args, ct),
                    _ => throw ParsedArgs.Usage($"Unknown ppr command '{words[1]}'. Use create, get, pay or test."),
                };
            case "webhooks":
                // "status" is the only webhooks action. Anything else, including no action, is a
                // usage error.
                if (words.Count >= 2 && words[1] == "status")
                    return await WebhooksStatusAsync(args, ct);
                throw ParsedArgs.Usage("Use: lanleno webhooks status <paymentId> [--wait]");
            default:
                throw ParsedArgs.Usage($"Unknown command '{words[0]}'. Run 'lanleno --help' to see the commands.");
        }
    }

    private async Task<int> LoginAsync(ParsedArgs args, CancellationToken ct)
    {
        args.Allow("client-id");
        ExpectWords(args, 1, "lanleno login");

        // Checked before any prompt, so the user is not asked for a secret that could not be
        // stored anyway.
        if (_store.UnavailableReason is { } unavailable)
            throw new CliException(3, "NO_CREDENTIAL_STORE",
                $"Can't save credentials on this machine: {unavailable}. " +
                "Set the LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET environment variables instead.");

        // A --client-id option skips the first prompt. The secret is always read through
        // ReadSecret and never from the command line.
        var clientId = args.Option("client-id") ?? _prompt.ReadLine("Sandbox Client ID: ");
        if (string.IsNullOrWhiteSpace(clientId))
            throw ParsedArgs.Usage("No Client ID was entered.");
        var clientSecret = _prompt.ReadSecret("Sandbox Client Secret: ");
        if (string.IsNullOrWhiteSpace(clientSecret))
            throw ParsedArgs.Usage("No Client Secret was entered.");

        // Both values are trimmed here. Checking first and trimming second means a value of only
        // spaces has already been rejected as empty.
        var credentials = new SandboxCredentials(clientId.Trim(), clientSecret.Trim(), "saved login");

        // Ask the sandbox before saving: a mistyped secret is caught here rather than breaking every later command.
        using (var client = _createClient(credentials))
            await client.EnsureTokenAsync(ct);

        // Runs only after EnsureTokenAsync returned, so stored credentials have been accepted by
        // the sandbox at least once.
        try
        {
            _store.Save(credentials);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new CliException(3, "STORE_FAILED",
                $"Your credentials are valid but could not be saved: {error.Message} " +
                "You can set LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET instead.");
        }

        Line($"Sandbox credentials verified and saved in the {_store.Name}.");
        // Environment credentials take priority in ResolveCredentials. After a successful login
        // this note tells the user the new login will not be used while those variables are set.
        if (EnvironmentCredentialsSet())
            Line("Note: LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET are set in this shell and take priority over the saved login.");
        Line("Next: lanleno check");

        return Emit(new JsonObject
        {
            ["clientId"] = credentials.ClientId,
            ["savedIn"] = _store.Name,
        }, 0);
    }

    private async Task<int> CheckAsync(ParsedArgs args, CancellationToken ct)
    {
        args.Allow();
        ExpectWords(args, 1, "lanleno check");
        var credentials = ResolveCredentials();

        using var client = _createClient(credentials);
        // The cheapest authenticated read, and one that exercises the scope the PPR commands need.
        var response = await client.GetAsync("api/references/ppr?pageSize=1", ct);
        ThrowIfFailed(response, "checking PPR access");

        Line("Sandbox credentials accepted. PPR access confirmed.");
        Line($"Client ID: {credentials.ClientId} (from {credentials.Source})");

        return Emit(new JsonObject
        {
            ["clientId"] = credentials.ClientId,
            ["credentialSource"] = credentials.Source,
            ["pprAccess"] = true,
        }, 0);
    }

    private int Logout(ParsedArgs args)
    {
        args.Allow();
        ExpectWords(args, 1, "lanleno logout");

        var removed = false;
        // When the store cannot be used there is nothing to delete. removed stays false and logout
        // still succeeds with exit 0.
        if (_store.UnavailableReason is null)
        {
            try
            {
                // Delete's result decides the message: true means saved credentials existed and
                // were removed.
                removed = _store.Delete();
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                throw new CliException(3, "STORE_FAILED", $"Could not remove the saved credentials: {error.Message}");
            }
        }

        Line(removed ? "Signed out. The saved sandbox credentials were removed." : "Signed out. There were no saved credentials to remove.");
        if (EnvironmentCredentialsSet())
            Line("Note: LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET are still set in this shell. Unset them to stop using them.");

        return Emit(new JsonObject { ["removed"] = removed }, 0);
    }

    private async Task<int> PprCreateAsync(ParsedArgs args, CancellationToken ct)
    {
        args.Allow("amount", "description");
        ExpectWords(args, 2, "lanleno ppr create --amount <kz>");
        // Parsed before any client is built, so a bad amount fails as a usage error without any
        // network call.
        var amount = Amounts.Parse(args.Option("amount"));

        using var client = _createClient(ResolveCredentials());
        var reference = await CreateReferenceAsync(client, amount, args.Option("description"), ct);

        Line("Reference created in the sandbox.");
        Line($"  Entity      {reference.Entity}");
        Line($"  Reference   {reference.Reference}");
        Line($"  Amount      {Amounts.Format(amount)}");
        Line($"  Expires     {Json.Time(reference.ExpiresAt)} (Luanda time)");
        // Invariant culture keeps "." as the decimal separator, so the suggested command for
        // 1500.5 reads "--amount 1500.5" whatever the machine's locale is.
        Line($"Next: lanleno ppr pay {reference.Reference} --amount {amount.ToString(CultureInfo.InvariantCulture)}");

        return Emit(new JsonObject
        {
            ["entity"] = reference.Entity,
            ["reference"] = reference.Reference,
            ["amount"] = amount,
            ["referenceStatus"] = reference.Status,
            ["expiresAt"] = reference.ExpiresAt,
        }, 0);
    }

    private async Task<int> PprGetAsync(ParsedArgs args, CancellationToken ct)
    {
        args.Allow();
        ExpectWords(args, 3, "lanleno ppr get <reference>");
        // Validated before any request, so a malformed reference never reaches the sandbox URL
        // path.
        var reference = References.Validate(args.Words[2]);

        using var client = _createClient(ResolveCredentials());
        var response = await client.GetAsync("api/references/ppr/" + reference, ct);
        // The reference is attached to the error details so --json failures still name what was
        // asked for.
        ThrowIfFailed(response, "reading the reference", Details(("reference", reference)));

        var body = response.Body;
        // referenceStatus is the reference's own state. status is the payment's state, and it is
        // printed only when the sandbox returned one.
        var status = Json.Text(body, "referenceStatus");
        var paymentStatus = Json.Text(body, "status");

        // Falls back to the reference the user typed when the body has no reference field.
        Line($"  Reference   {Json.Text(body, "reference") ?? reference}");
        Line($"  Entity      {Json.Text(body, "entity")}");
        Line($"  Status      {status}" + (paymentStatus is null ? string.Empty : $"   (payment: {paymentStatus})"));
        Line($"  Amount      {Amounts.Format(body?["amount"])}");
        Line($"  Expires     {Json.Time(Json.Text(body, "expiresAt"))} (Luanda time)");
        Line($"  Created     {Json.Time(Json.Text(body, "createdAt"))} (Luanda time)");
        if (Json.Text(body, "description") is { Length: > 0 } text)
            Line($"  Description {text}");

        return Emit(new JsonObject
        {
            ["reference"] = Json.Text(body, "reference") ?? reference,
            ["entity"] = Json.Text(body, "entity"),
            ["referenceStatus"] = status,
            ["paymentStatus"] = paymentStatus,
            ["amount"] = body?["amount"]?.DeepClone(),
            ["expiresAt"] = Json.Text(body, "expiresAt"),
            ["createdAt"] = Json.Text(body, "createdAt"),
            ["description"] = Json.Text(body, "description"),
        }, 0);
    }

    private async Task<int> PprPayAsync(ParsedArgs args, CancellationToken ct)
    {
        args.Allow("amount", "callback-url", "access-key");
        ExpectWords(args, 3, "lanleno ppr pay <reference> --amount <kz>");
        var reference = References.Validate(args.Words[2]);
        var amount = Amounts.Parse(args.Option("amount"));
        // Callback options are checked before any request, so an invalid URL or key never creates
        // a payment.
        var callback = ReadCallbackOptions(args);

        using var client = _createClient(ResolveCredentials());
        Line("Simulating a customer payment in the sandbox (no real money moves)...");
        var paid = await PayAsync(client, reference, amount, callback.Url, callback.AccessKey, ct);

        Line($"Paid. Reference {paid.Reference} (entity {paid.Entity}), {Amounts.Format(paid.Amount)}.");
        Line($"  Payment ID  {paid.PaymentId}");
        WriteWebhookLines(paid);
        // The delivery hint is printed only when a webhook was actually queued.
        if (paid.WebhookTarget != "none")
            Line($"Check delivery: lanleno webhooks status {paid.PaymentId} --wait");

        return Emit(PaymentJson(paid), 0);
    }

    private async Task<int> PprTestAsync(ParsedArgs args, CancellationToken ct)
    {
        // ppr test runs create, pay and webhook wait in one go and reports pass or fail. It
        // accepts every option that pay and the webhook wait take, except --description.
        args.Allow("amount", "callback-url", "access-key", "timeout");
        ExpectWords(args, 2, "lanleno ppr test --amount <kz>");
        var amount = Amounts.Parse(args.Option("amount"));
        var callback = ReadCallbackOptions(args);
        var timeout = ReadTimeout(args);

        // step, reference, entity and paymentId are kept outside the try. The catch block can then
        // report how far the run got and which identifiers already exist.
        var step = "create";
        string? reference = null, entity = null, paymentId = null;

        try
        {
            using var client = _createClient(ResolveCredentials());

            // The fixed description marks references made by this command.
            var created = await CreateReferenceAsync(client, amount, "lanleno ppr test", ct);
            reference = created.Reference;
            entity = created.Entity;
            Line($"1/3  Created reference {reference} (entity {entity}), {Amounts.Format(amount)}.");

            step = "pay";
            var paid = await PayAsync(client, reference, amount, callback.Url, callback.AccessKey, ct);
            paymentId = paid.PaymentId;
            Line($"2/3  Simulated the payment. Payment ID {paymentId}");
            WriteWebhookLines(paid);

            // From here on a failure is reported as step "webhook", including the NO_WEBHOOK error
            // just below.
            step = "webhook";
            if (paid.WebhookTarget == "none")
                throw new CliException(1, "NO_WEBHOOK",
                    "There is no webhook to check: give --callback-url, or ask LanleNo support to set a saved PPR webhook for your sandbox merchant.");

            Line($"3/3  Waiting up to {timeout} seconds for your application to accept the webhook...");
            // Always waits. With the default 60 seconds this is 21 checks, 3 seconds apart.
            var status = await WaitForWebhookAsync(client, paymentId, wait: true, timeout, ct);

            WriteAttempts(status);
            var json = new JsonObject
            {
                ["outcome"] = status.Delivered ? "pass" : "fail",
                ["step"] = status.Delivered ? "done" : "webhook",
                ["reference"] = reference,
                ["entity"] = entity,
                ["paymentId"] = paymentId,
                ["webhook"] = WebhookJson(paid),
                ["attempts"] = AttemptsJson(status),
            };

            if (status.Delivered)
            {
                Line("PASS: new reference created, payment simulated, webhook accepted.");
                json["message"] = "Webhook accepted.";
                return Emit(json, 0);
            }

            // Two failure cases: no attempt at all means nothing reached the sandbox's sender yet,
            // and attempts that were not accepted mean the application answered wrongly.
            var reason = status.Attempts.Count == 0
                ? $"No webhook attempt within {timeout} seconds."
                : $"The webhook was not accepted within {timeout} seconds. Your application must answer HTTP 2xx with JSON {{\"Success\": true}}.";
            Line($"FAIL at step 'webhook': {reason}");
            json["message"] = reason;
            // Exit 1 with the full JSON, so a failed test still lists the attempts that were made.
            return Emit(json, 1);
        }
        catch (CliException error)
        {
            // The context collected so far comes first. Keys from the original error's details are
            // copied only where this object has no value, so a reference set here is not
            // overwritten.
            var details = new JsonObject
            {
                ["outcome"] = "fail",
                ["step"] = step,
                ["reference"] = reference,
                ["entity"] = entity,
                ["paymentId"] = paymentId,
            };
            if (error.Details is not null)
                foreach (var (key, value) in error.Details)
                    if (details[key] is null) details[key] = value?.DeepClone();

            // In human mode this line comes before ReportError's "Error:" line on stderr. In JSON
            // mode the step is carried in the details instead.
            if (!_json) _err.WriteLine($"FAIL at step '{step}'.");
            // Rethrown with the same exit code and error code, so ReportError produces the final
            // output.
            throw new CliException(error.ExitCode, error.Code, error.Message, details);
        }
    }

    private async Task<int> WebhooksStatusAsync(ParsedArgs args, CancellationToken ct)
    {
        args.Allow("wait", "timeout");
        ExpectWords(args, 3, "lanleno webhooks status <paymentId>");

        // Parsing as a Guid rejects anything that is not a payment ID before the sandbox is
        // called. The normalised ToString form is then used in the request path.
        if (!Guid.TryParse(args.Words[2], out var paymentIdGuid))
            throw ParsedArgs.Usage($"'{args.Words[2]}' is not a payment ID. It looks like 6dc767fe-2b89-4c02-890b-3c337cf0973a.");

        var wait = args.SetFlags.Contains("wait");
        // --timeout without --wait is refused rather than silently ignored.
        if (!wait && args.Option("timeout") is not null)
            throw ParsedArgs.Usage("--timeout only applies together with --wait.");
        var timeout = ReadTimeout(args);
        var paymentId = paymentIdGuid.ToString();

        using var client = _createClient(ResolveCredentials());
        if (wait) Line($"Waiting up to {timeout} seconds for your application to accept the webhook...");
        var status = await WaitForWebhookAsync(client, paymentId, wait, timeout, ct);

        Line($"Payment {paymentId}");
        WriteAttempts(status);
        // Four messages: delivered; attempted but not accepted; no attempt after waiting; no
        // attempt on a single check.
        var summary = status.Delivered
            ? "Webhook accepted by your application."
            : status.Attempts.Count > 0
                ? "Not accepted yet. Your application must answer HTTP 2xx with JSON {\"Success\": true}. The sandbox retries failed attempts for about 2 hours."
                : wait
                    ? $"No webhook attempt within {timeout} seconds. If the payment said the webhook was not sent, there is nothing to deliver."
                    : "No webhook attempt yet. Attempts usually start within a few seconds; add --wait to keep checking.";
        Line(summary);

        return Emit(new JsonObject
        {
            ["paymentId"] = paymentId,
            ["delivered"] = status.Delivered,
            ["message"] = summary,
            ["attempts"] = AttemptsJson(status),
        }, status.Delivered ? 0 : 1);
    }

    // MARK: - Steps shared by the commands above

    private static async Task<CreatedReference> CreateReferenceAsync(
        SandboxClient client, decimal amount, string? description, CancellationToken ct)
    {
        // Sent as a Dynamic reference with the exact amount. PayAsync must later send that same
        // amount, or ThrowIfFailed reports AMOUNT_MISMATCH.
        var body = new JsonObject { ["referenceType"] = "Dynamic", ["amount"] = amount };
        if (!string.IsNullOrWhiteSpace(description)) body["description"] = description;

        var response = await client.PostAsync("api/references/ppr", body, ct);
        ThrowIfFailed(response, "creating the reference");

        var reference = Json.Text(response.Body, "reference");
        // A success without a reference number exits with code 4. The reference may still exist,
        // so the message points to ppr get instead of a retry.
        if (string.IsNullOrEmpty(reference))
            throw new CliException(4, "UNEXPECTED_RESPONSE",
                $"The sandbox answered HTTP {response.Status} without a reference number. Check with 'lanleno ppr get' before trying again.");

        return new CreatedReference(
            reference,
            Json.Text(response.Body, "entity") ?? "-",
            Json.Text(response.Body, "referenceStatus"),
            Json.Text(response.Body, "expiresAt"));
    }

    private static async Task<PaidReference> PayAsync(
        SandboxClient client, string reference, decimal amount, string? callbackUrl, string? accessKey, CancellationToken ct)
    {
        var body = new JsonObject { ["reference"] = reference, ["amount"] = amount };
        // Callback fields are added only when given. Without them the sandbox decides the webhook
        // target, which PaidReference.WebhookTarget then reports.
        if (callbackUrl is not null) body["callbackUrl"] = callbackUrl;
        if (accessKey is not null) body["callbackAccessKey"] = accessKey;

        ApiResponse response;
        try
        {
            response = await client.PostAsync("api/sandbox/ppr/payments", body, ct);
        }
        catch (CliException error) when (error.Code == "OUTCOME_UNKNOWN")
        {
            throw new CliException(error.ExitCode, error.Code,
                $"{error.Message} Run 'lanleno ppr get {reference}' to see whether reference {reference} is now Paid.",
                Details(("reference", reference)));
        }

        // A 404 without a body is treated as the simulator endpoint itself being absent. A 404
        // with an error body, such as REFERENCE_NOT_FOUND, goes on to ThrowIfFailed.
        if (response.Status == (int)HttpStatusCode.NotFound && response.Body is null)
            throw new CliException(1, "SIMULATOR_UNAVAILABLE",
                "The sandbox payment simulator is not available right now. Contact LanleNo support.",
                Details(("reference", reference)));

        ThrowIfFailed(response, "simulating the payment", Details(("reference", reference)));

        var payment = response.Body;
        var callback = payment?["callback"];
        // amountPaid is used only if it reads as a decimal. Otherwise the requested amount is
        // reported.
        var paid = (payment?["amountPaid"] as JsonValue)?.TryGetValue<decimal>(out var value) == true ? value : amount;

        return new PaidReference(
            Json.Text(payment, "reference") ?? reference,
            Json.Text(payment, "entity") ?? "-",
            paid,
            Json.Text(payment, "referenceStatus"),
            Json.Text(payment, "paymentId") ?? "-",
            Json.Text(payment, "simulationId"),
            Json.Text(callback, "target") ?? "none",
            Json.Text(callback, "url"),
            Json.Text(callback, "accessKey"));
    }

    private async Task<WebhookStatus> WaitForWebhookAsync(
        SandboxClient client, string paymentId, bool wait, int timeoutSeconds, CancellationToken ct)
    {
        // With wait, there is one immediate check plus one per poll interval in the timeout. For
        // example, 10 seconds at 3-second intervals gives ceil(3.33)=4, plus 1, so 5 checks.
        // Without wait there is exactly 1 check.
        var checks = wait ? Math.Max(1, (int)Math.Ceiling(timeoutSeconds / PollInterval.TotalSeconds) + 1) : 1;
        var status = new WebhookStatus(false, []);

        for (var i = 0; i < checks; i++)
        {
            // There is no delay before the first check. The token passed to _delay lets
            // cancellation end the wait early.
            if (i > 0) await _delay(PollInterval, ct);

            var response = await client.GetAsync("api/sandbox/ppr/payments/" + paymentId + "/callbacks", ct);
            // A bodiless 404 means the lookup endpoint is unavailable, the same rule PayAsync uses
            // for the simulator.
            if (response.Status == (int)HttpStatusCode.NotFound && response.Body is null)
                throw new CliException(1, "SIMULATOR_UNAVAILABLE",
                    "The sandbox webhook lookup is not available right now. Contact LanleNo support.");

            ThrowIfFailed(response, "reading the webhook attempts", Details(("paymentId", paymentId)));

            // The list is rebuilt on every check. The returned status shows only the last answer,
            // not an accumulation.
            var attempts = new List<Attempt>();
            if (response.Body?["attempts"] is JsonArray list)
                foreach (var item in list)
                    attempts.Add(new Attempt(
                        (item?["attemptNumber"] as JsonValue)?.TryGetValue<int>(out var number) == true ? number : attempts.Count + 1,
                        Json.Text(item, "createdAt"),
                        (item?["responseStatusCode"] as JsonValue)?.TryGetValue<int>(out var http) == true ? http : null,
                        Json.Bool(item, "isSuccess"),
                        Json.Text(item, "errorMessage")));

            // Polling stops at the first delivered answer. Otherwise the status from the final
            // check is returned undelivered.
            status = new WebhookStatus(Json.Bool(response.Body, "delivered") || attempts.Any(x => x.Accepted), attempts);
            if (status.Delivered) break;
        }

        return status;
    }

    private SandboxCredentials ResolveCredentials()
    {
        // Whitespace-only environment values count as unset.
        var clientId = _getEnvironment("LANLENO_CLIENT_ID");
        var clientSecret = _getEnvironment("LANLENO_CLIENT_SECRET");
        var hasId = !string.IsNullOrWhiteSpace(clientId);
        var hasSecret = !string.IsNullOrWhiteSpace(clientSecret);

        // A complete environment pair always wins over the saved login, and the store is not even
        // read then.
        if (hasId && hasSecret)
            return new SandboxCredentials(clientId!.Trim(), clientSecret!.Trim(), "environment variables");

        // Exactly one variable set is an error rather than a silent fallback to the store, which
        // would mix credential sources.
        if (hasId != hasSecret)
        {
            var missing = hasId ? "LANLENO_CLIENT_SECRET" : "LANLENO_CLIENT_ID";
            throw new CliException(3, "INCOMPLETE_ENVIRONMENT",
                $"{missing} is not set. Set both LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET, or neither to use your saved login.");
        }

        if (_store.UnavailableReason is null)
        {
            SandboxCredentials? saved;
            try
            {
                // Load returning null means no login was saved. The code then falls through to
                // NOT_LOGGED_IN.
                saved = _store.Load();
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                throw new CliException(3, "STORE_FAILED", $"Could not read the saved credentials: {error.Message}");
            }
            if (saved is not null) return saved;
        }

        throw new CliException(3, "NOT_LOGGED_IN",
            "No sandbox credentials found. Run 'lanleno login', or set LANLENO_CLIENT_ID and LANLENO_CLIENT_SECRET.");
    }

    /// <summary>
    /// True when either variable is set. LoginAsync and Logout use this to warn, even about a
    /// half-set pair.
    /// </summary>
    private bool EnvironmentCredentialsSet() =>
        !string.IsNullOrWhiteSpace(_getEnvironment("LANLENO_CLIENT_ID"))
        || !string.IsNullOrWhiteSpace(_getEnvironment("LANLENO_CLIENT_SECRET"));

    // MARK: - The callback options shared by `pay` and `test`, and what they print

    private static (string? Url, string? AccessKey) ReadCallbackOptions(ParsedArgs args)
    {
        // Both values are trimmed, so "  " for --access-key becomes empty and is rejected below.
        var url = args.Option("callback-url")?.Trim();
        var accessKey = args.Option("access-key")?.Trim();

        if (accessKey is not null && url is null)
            throw ParsedArgs.Usage("--access-key only applies together with --callback-url.");
        if (accessKey is { Length: 0 })
            throw ParsedArgs.Usage("--access-key is empty. Leave it out to have one generated.");
        if (accessKey is { Length: > 200 })
            throw ParsedArgs.Usage("--access-key can be at most 200 characters.");

        if (url is not null && !(Uri.TryCreate(url, UriKind.Absolute, out var uri)
                                 && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)))
            throw ParsedArgs.Usage("--callback-url must be a full public address, for example https://your-app.example.com/webhooks/lanleno.");

        return (url, accessKey);
    }

    private static int ReadTimeout(ParsedArgs args)
    {
        var raw = args.Option("timeout");
        // 60 seconds when --timeout is absent. Given values must be whole seconds from 5 to 600
        // inclusive.
        if (raw is null) return 60;
        if (!int.TryParse(raw, out var seconds) || seconds < 5 || seconds > 600)
            throw ParsedArgs.Usage("--timeout must be a number of seconds between 5 and 600.");
        return seconds;
    }

    private static void ExpectWords(ParsedArgs args, int count, string usage)
    {
        // count includes the command words. For "ppr get <reference>" it is 3, so "ppr get A B"
        // reports 'B' as unexpected.
        if (args.Words.Count < count)
            throw ParsedArgs.Usage($"Missing a value. Use: {usage}");
        if (args.Words.Count > count)
            throw ParsedArgs.Usage($"Unexpected '{args.Words[count]}'. Use: {usage}");
    }

    /// <summary>
    /// Builds the details object that ThrowIfFailed and the error paths attach to a CliException.
    /// </summary>
    private static JsonObject Details(params (string Key, string Value)[] values)
    {
        var node = new JsonObject();
        foreach (var (key, value) in values) node[key] = value;
        return node;
    }

    // MARK: - Sandbox failures become one clear line, the exit code, and --json details

    private static void ThrowIfFailed(ApiResponse response, string action, JsonObject? details = null)
    {
        // Runs before the success check, so server-side errors are handled by SandboxClient's own
        // rule first.
        SandboxClient.EnsureNoServerError(response, action);
        if (response.IsSuccess) return;

        // Known sandbox codes map to an exit code and message: 2 for input the user can fix, 3 for
        // account or access setup, 1 for refused operations. Unknown codes fall back on the HTTP
        // status, where 403 means 3 and everything else means 1.
        var (exitCode, message) = response.ErrorCode switch
        {
            "PPR_ENTITY_ID_REQUIRED" => (3,
                "Your credentials work, but this Client App is not enabled for payment references (PPR). Contact LanleNo support."),
            "MERCHANT_TOKEN_REQUIRED" => (3,
                "These credentials are not linked to a merchant. Contact LanleNo support."),
            "REFERENCE_NOT_FOUND" => (1,
                "Reference not found for your merchant. Check the number, or create one with 'lanleno ppr create'."),
            "PAYMENT_NOT_FOUND" => (1,
                "Payment not found for your merchant. Use the payment ID shown by 'lanleno ppr pay'."),
            "AMOUNT_MISMATCH" => (1,
                "The amount does not match the reference. A MULTICAIXA reference can only be paid with the exact amount it was created with."),
            "REFERENCE_EXPIRED" => (1, "The reference has expired, so it can no longer be paid."),
            "REFERENCE_ALREADY_PAID" => (1, "This reference was already paid. A single-use reference can only be paid once."),
            "REFERENCE_CANCELLED" => (1, "The reference was cancelled, so it can no longer be paid."),
            "INVALID_CALLBACK_URL" => (2,
                "The --callback-url was not accepted. It must be a public internet address (private and local network addresses are blocked)."),
            "INVALID_CALLBACK_ACCESS_KEY" => (2, "The --access-key was not accepted."),
            "INVALID_AMOUNT" => (2, "The amount was not accepted."),
            "PAYMENT_REJECTED" => (1, "The sandbox rejected the payment."),
            _ => response.Status switch
            {
                403 => (3, "Access denied. Your Client App may not have access to this. Contact LanleNo support."),
                _ => (1, $"The sandbox refused {action} (HTTP {response.Status})."),
            },
        };

        // A caller's details object, or a new one, gets the raw HTTP status and sandbox code and
        // message. ReportError moves these three keys under "error".
        details ??= [];
        details["httpStatus"] = response.Status;
        if (response.ErrorCode is not null) details["sandboxCode"] = response.ErrorCode;
        if (response.ErrorMessage is not null) details["sandboxMessage"] = response.ErrorMessage;

        // Without a sandbox code the error code is built from the status, for example "HTTP_409".
        throw new CliException(exitCode, response.ErrorCode ?? $"HTTP_{response.Status}", message, details);
    }

    // MARK: - Output

    private void WriteWebhookLines(PaidReference paid)
    {
        // The three targets PayAsync can produce: an explicit callback URL, a saved merchant
        // webhook, or "none".
        switch (paid.WebhookTarget)
        {
            case "callbackUrl":
                Line($"  Webhook     queued for {paid.WebhookUrl}");
                Line($"  Access-Key  {paid.AccessKey}   (sent in the Access-Key header)");
                break;
            case "merchantWebhookConfig":
                Line("  Webhook     queued for your saved PPR webhook");
                break;
            default:
                Line("  Webhook     not sent: no --callback-url was given and your sandbox merchant has no saved PPR webhook.");
                break;
        }
    }

    private void WriteAttempts(WebhookStatus status)
    {
        if (status.Attempts.Count == 0)
        {
            Line("  No webhook attempt yet.");
            return;
        }

        foreach (var attempt in status.Attempts)
        {
            // A null status is shown as "no answer". A rejected attempt without an error message
            // reads "rejected: not accepted".
            var http = attempt.HttpStatus is { } code ? $"HTTP {code}" : "no answer";
            var outcome = attempt.Accepted ? "accepted" : "rejected: " + (attempt.Error ?? "not accepted");
            Line($"  Attempt {attempt.Number}  {Json.UtcToLuanda(attempt.At)} (Luanda time)  {http}  {outcome}");
        }
    }

    private static JsonObject PaymentJson(PaidReference paid) => new()
    {
        ["reference"] = paid.Reference,
        ["entity"] = paid.Entity,
        ["amountPaid"] = paid.Amount,
        ["referenceStatus"] = paid.ReferenceStatus,
        ["paymentId"] = paid.PaymentId,
        ["simulationId"] = paid.SimulationId,
        ["webhook"] = WebhookJson(paid),
    };

    /// <summary>
    /// queued follows the same rule as the human output: any target other than "none".
    /// </summary>
    private static JsonObject WebhookJson(PaidReference paid) => new()
    {
        ["target"] = paid.WebhookTarget,
        ["url"] = paid.WebhookUrl,
        ["accessKey"] = paid.AccessKey,
        ["queued"] = paid.WebhookTarget != "none",
    };

    private static JsonArray AttemptsJson(WebhookStatus status)
    {
        var list = new JsonArray();
        foreach (var attempt in status.Attempts)
            list.Add(new JsonObject
            {
                ["attempt"] = attempt.Number,
                ["at"] = Json.AsUtc(attempt.At),
                ["httpStatus"] = attempt.HttpStatus,
                ["accepted"] = attempt.Accepted,
                ["error"] = attempt.Error,
            });
        return list;
    }

    private void Line(string text)
    {
        // In JSON mode human lines are dropped, so stdout carries only the single envelope written
        // by Emit or ReportError.
        if (!_json) _out.WriteLine(text);
    }

    private int Emit(JsonObject result, int exitCode)
    {
        // The envelope starts with "ok", true only for exit code 0, followed by the command's own
        // keys. Each value is cloned because the nodes still belong to result.
        if (_json)
        {
            var envelope = new JsonObject { ["ok"] = exitCode == 0 };
            foreach (var (key, value) in result) envelope[key] = value?.DeepClone();
            _out.WriteLine(envelope.ToJsonString(Json.Indented));
        }
        // In human mode nothing is printed here. The caller's Line calls were the output, and only
        // the exit code is returned.
        return exitCode;
    }

    private int ReportError(CliException ex)
    {
        if (_json)
        {
            // Context details such as step or reference go at the top level. The three sandbox
            // keys are left out here and nested under "error" below.
            var envelope = new JsonObject { ["ok"] = false };
            if (ex.Details is not null)
                foreach (var (key, value) in ex.Details)
                    if (key is not ("httpStatus" or "sandboxCode" or "sandboxMessage"))
                        envelope[key] = value?.DeepClone();

            var error = new JsonObject { ["code"] = ex.Code, ["message"] = ex.Message };
            if (ex.Details is not null)
                foreach (var key in new[] { "httpStatus", "sandboxCode", "sandboxMessage" })
                    if (ex.Details[key] is { } value) error[key] = value.DeepClone();
            envelope["error"] = error;

            // JSON errors go to stdout like successes, so a --json caller reads one envelope from
            // one stream.
            _out.WriteLine(envelope.ToJsonString(Json.Indented));
            return ex.ExitCode;
        }

        _err.WriteLine("Error: " + ex.Message);
        // The sandbox's own answer is printed only when it sent a message. The code shows "-" when
        // it sent none.
        if (ex.Details?["sandboxMessage"] is { } sandboxMessage)
            _err.WriteLine($"  Sandbox answer (HTTP {ex.Details["httpStatus"]}): {ex.Details["sandboxCode"] ?? "-"}, \"{sandboxMessage}\"");
        // Exit code 2 marks usage errors, the only ones that get the help hint.
        if (ex.ExitCode == 2)
            _err.WriteLine("Run 'lanleno --help', or add --help to a command, to see how to use it.");

        return ex.ExitCode;
    }
}
