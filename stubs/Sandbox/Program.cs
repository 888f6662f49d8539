// A stand-in for the LanleNo payment sandbox, which can't be reached from here: a small in-memory
// API with the endpoints that lanleno calls. Settings: ClientId and ClientSecret (the one pair it
// accepts), optionally WebhookUrl and WebhookAccessKey (the merchant's saved PPR webhook) and
// RetrySeconds (between webhook attempts, default 2).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

// Serves an in-memory payment API whose state lives in the tokens, references and payments
// dictionaries for the life of the process. A client first posts its credentials to /oauth/token,
// and the middleware then rejects any /api request whose Bearer token was not issued here. A
// created reference can be paid once through the sandbox payments route, which marks it paid under
// a lock on the reference and then starts DeliverAsync without awaiting it to post the webhook.
// Each delivery attempt is added to the payment's list, which the callbacks route reads under the
// same lock.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpClient();
var app = builder.Build();
var config = app.Configuration;

var luanda = TimeSpan.FromHours(1);
var entity = RandomNumberGenerator.GetInt32(10000, 100000).ToString();
var tokens = new ConcurrentDictionary<string, bool>();
var references = new ConcurrentDictionary<string, Reference>();
var payments = new ConcurrentDictionary<Guid, Payment>();

static IResult Error(int status, string code, string message) =>
    Results.Json(new { code, message }, statusCode: status);

// Reference times are Luanda time without an offset, as the sandbox gives them.
string LuandaTime(DateTimeOffset time) => time.ToOffset(luanda).ToString("yyyy-MM-ddTHH:mm:ss");

JsonObject View(Reference item) => new()
{
    ["reference"] = item.Number,
    ["entity"] = entity,
    ["referenceStatus"] = item.Status,
    ["status"] = item.PaymentStatus,
    ["amount"] = item.Amount,
    ["description"] = item.Description,
    ["createdAt"] = LuandaTime(item.CreatedAt),
    ["expiresAt"] = LuandaTime(item.ExpiresAt),
};

app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path.StartsWithSegments("/api")
        && !(header.StartsWith("Bearer ") && tokens.ContainsKey(header["Bearer ".Length..])))
    {
        await Error(401, "UNAUTHORIZED", "A valid access token is required.").ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapPost("/oauth/token", (HttpRequest request) =>
{
    var form = request.Form;
    if (form["grant_type"] != "client_credentials")
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    if (form["client_id"] != config["ClientId"] || form["client_secret"] != config["ClientSecret"] || config["ClientId"] is null)
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = true;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

app.MapGet("/api/references/ppr", (int? pageSize) =>
    Results.Json(new JsonObject
    {
        ["items"] = new JsonArray(references.Values.OrderByDescending(x => x.CreatedAt)
            .Take(pageSize ?? 20).Select(x => (JsonNode)View(x)).ToArray()),
        ["total"] = references.Count,
    }));

app.MapPost("/api/references/ppr", (JsonObject body) =>
{
    var amount = Amount(body);
    if (amount <= 0) return Error(400, "INVALID_AMOUNT", "The amount must be greater than zero.");

    var now = DateTimeOffset.UtcNow;
    Reference item;
    do item = new Reference(RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(), amount,
            body["description"]?.GetValue<string>(), now, now.AddDays(3));
    while (!references.TryAdd(item.Number, item));
    return Results.Json(View(item), statusCode: 201);
});

app.MapGet("/api/references/ppr/{number}", (string number) =>
    references.TryGetValue(number, out var item)
        ? Results.Json(View(item))
        : Error(404, "REFERENCE_NOT_FOUND", $"Reference {number} was not found."));

app.MapPost("/api/sandbox/ppr/payments", (JsonObject body, IHttpClientFactory clients) =>
{
    var number = body["reference"]?.GetValue<string>() ?? string.Empty;
    var amount = Amount(body);
    var callbackUrl = body["callbackUrl"]?.GetValue<string>();
    if (!references.TryGetValue(number, out var item))
        return Error(404, "REFERENCE_NOT_FOUND", $"Reference {number} was not found.");
    if (callbackUrl is not null && !(Uri.TryCreate(callbackUrl, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
        return Error(400, "INVALID_CALLBACK_URL", "callbackUrl must be an absolute http or https address.");

    lock (item)
    {
        if (item.PaymentStatus is not null)
            return Error(409, "REFERENCE_ALREADY_PAID", $"Reference {number} is already paid.");
        if (item.ExpiresAt < DateTimeOffset.UtcNow)
            return Error(409, "REFERENCE_EXPIRED", $"Reference {number} has expired.");
        if (amount != item.Amount)
            return Error(400, "AMOUNT_MISMATCH", $"Reference {number} must be paid with exactly {item.Amount}.");
        item.Status = "Paid";
        item.PaymentStatus = "Completed";
    }

    var (target, url, accessKey) = callbackUrl is not null
        ? ("callbackUrl", callbackUrl, body["callbackAccessKey"]?.GetValue<string>() ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)))
        : config["WebhookUrl"] is { } saved ? ("merchantWebhookConfig", saved, config["WebhookAccessKey"]) : ("none", null, null);
    var payment = new Payment(Guid.NewGuid());
    payments[payment.Id] = payment;

    var webhook = new JsonObject
    {
        ["paymentId"] = payment.Id,
        ["reference"] = number,
        ["entity"] = entity,
        ["amount"] = item.Amount,
        ["status"] = item.PaymentStatus,
        ["paidAt"] = DateTimeOffset.UtcNow,
    };
    if (url is not null) _ = Task.Run(() => DeliverAsync(clients.CreateClient(), payment, url, accessKey, webhook));

    return Results.Json(new JsonObject
    {
        ["paymentId"] = payment.Id,
        ["simulationId"] = Guid.NewGuid(),
        ["reference"] = number,
        ["entity"] = entity,
        ["amountPaid"] = item.Amount,
        ["referenceStatus"] = item.Status,
        // The URL and access key are shown only for a callbackUrl target.
        ["callback"] = new JsonObject
        {
            ["target"] = target,
            ["url"] = target == "callbackUrl" ? url : null,
            ["accessKey"] = target == "callbackUrl" ? accessKey : null,
        },
    });
});

app.MapGet("/api/sandbox/ppr/payments/{id:guid}/callbacks", (Guid id) =>
{
    if (!payments.TryGetValue(id, out var payment))
        return Error(404, "PAYMENT_NOT_FOUND", $"Payment {id} was not found.");
    lock (payment.Attempts)
        return Results.Json(new { delivered = payment.Attempts.Any(x => x.IsSuccess), attempts = payment.Attempts.ToArray() });
});

// Posts the webhook until the application accepts it (2xx with {"Success": true}), four attempts
// at the most, and records each attempt.
async Task DeliverAsync(HttpClient http, Payment payment, string url, string? accessKey, JsonObject webhook)
{
    var retry = TimeSpan.FromSeconds(config.GetValue("RetrySeconds", 2.0));
    for (var number = 1; number <= 4; number++)
    {
        if (number > 1) await Task.Delay(retry);
        int? status = null;
        string? error = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(webhook.ToJsonString(), System.Text.Encoding.UTF8, "application/json"),
            };
            if (accessKey is not null) request.Headers.Add("Access-Key", accessKey);
            using var response = await http.SendAsync(request);
            status = (int)response.StatusCode;
            var answer = await response.Content.ReadAsStringAsync();
            var accepted = response.IsSuccessStatusCode && TryParse(answer) is JsonObject reply && reply["Success"] is JsonValue success
                           && success.TryGetValue<bool>(out var flag) && flag;
            if (!accepted) error = $"The application answered HTTP {status} without {{\"Success\": true}}.";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            error = exception.Message;
        }
        lock (payment.Attempts)
            payment.Attempts.Add(new Attempt(number, DateTime.UtcNow, status, error is null, error));
        if (error is null) return;
    }
}

static decimal Amount(JsonObject body) =>
    (body["amount"] as JsonValue)?.TryGetValue<decimal>(out var value) == true ? value : 0;

static JsonNode? TryParse(string text)
{
    try
    {
        return JsonNode.Parse(text);
    }
    catch (System.Text.Json.JsonException)
    {
        return null;
    }
}

app.Run();

sealed record Reference(string Number, decimal Amount, string? Description, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt)
{
    public string Status { get; set; } = "Active";
    public string? PaymentStatus { get; set; }
}

sealed record Payment(Guid Id)
{
    public List<Attempt> Attempts { get; } = [];
}

sealed record Attempt(int AttemptNumber, DateTime CreatedAt, int? ResponseStatusCode, bool IsSuccess, string? ErrorMessage);
