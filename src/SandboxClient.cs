/*
 * Wraps HTTP calls to the sandbox. ApiResponse carries any status with its JSON body, and
 * SandboxClient adds a bearer token and turns transport failures into CliException with exit code
 * 3 or 4. Each GetAsync or PostAsync goes through AuthorizedAsync, which first ensures a token by
 * posting the client credentials to oauth/token, then sends through SendAsync, which reads the
 * body as JSON when it can. Non-success statuses come back as ApiResponse for the caller to judge;
 * only EnsureNoServerError turns 5xx into an exception.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanleNo.Cli;

/// One sandbox answer, whatever its HTTP status. Body is null when the answer carries no JSON.
public sealed class ApiResponse(int status, JsonNode? body)
{
    public int Status { get; } = status;
    public JsonNode? Body { get; } = body;
    /// <summary>
    /// Any 2xx status counts, so 201 from a create call is a success too.
    /// </summary>
    public bool IsSuccess => Status is >= 200 and < 300;
    /// <summary>
    /// The error code and message are read from the body's code and message properties whatever the
    /// status, so a success body that happens to contain them also yields values.
    /// </summary>
    public string? ErrorCode => Json.Text(Body, "code");
    public string? ErrorMessage => Json.Text(Body, "message");
}

/// <summary>
/// Talks to the sandbox API with a token from OAuth 2 client credentials, fetched once and kept
/// for the client's life.
/// </summary>
public sealed class SandboxClient(Uri baseAddress, HttpMessageHandler handler, SandboxCredentials credentials) : IDisposable
{
    /// <summary>
    /// The single-argument HttpClient constructor takes ownership of the handler, so disposing this
    /// client also disposes the handler passed in.
    /// </summary>
    private readonly HttpClient _http = new(handler) { BaseAddress = baseAddress };
    /// <summary>
    /// Null until the first sign-in succeeds; once set, later calls skip the token request.
    /// </summary>
    private string? _token;

    public static HttpMessageHandler CreateDefaultHandler() => new SocketsHttpHandler();

    public async Task EnsureTokenAsync(CancellationToken ct)
    {
        if (_token is not null) return;

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = credentials.ClientId,
            ["client_secret"] = credentials.ClientSecret,
        });
        // changesState is false for the token request, so a timeout here is reported as
        // SANDBOX_UNREACHABLE (exit 3), never as OUTCOME_UNKNOWN.
        var response = await SendAsync(new HttpRequestMessage(HttpMethod.Post, "oauth/token") { Content = form }, false, ct);
        // An OAuth 2 token endpoint answers a rejected client with 400 or 401. Both become exit 3
        // with a message naming where the pair came from, such as "saved login".
        if (response.Status is 400 or 401)
            throw new CliException(3, "INVALID_CREDENTIALS",
                $"The sandbox refused the Client ID and Client Secret from the {credentials.Source}. Check them, or run 'lanleno login' again.");
        // Any status below 500 other than 400 and 401 goes on to the token check, so a 403 without
        // access_token ends as SANDBOX_ERROR below.
        EnsureNoServerError(response, "signing in");
        _token = Json.Text(response.Body, "access_token")
                 ?? throw new CliException(3, "SANDBOX_ERROR", $"The sandbox answered HTTP {response.Status} without an access token.");
    }

    public Task<ApiResponse> GetAsync(string path, CancellationToken ct) =>
        AuthorizedAsync(new HttpRequestMessage(HttpMethod.Get, path), ct);

    public Task<ApiResponse> PostAsync(string path, JsonObject body, CancellationToken ct) =>
        AuthorizedAsync(new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"),
        }, ct);

    /// <summary>
    /// Public so callers can apply the same 5xx rule to answers from GetAsync and PostAsync; the
    /// status also travels as httpStatus in a JSON object passed to the exception.
    /// </summary>
    public static void EnsureNoServerError(ApiResponse response, string action)
    {
        if (response.Status >= 500)
            throw new CliException(3, "SANDBOX_ERROR",
                $"The sandbox had a problem {action} (HTTP {response.Status}). Try again in a moment.",
                new JsonObject { ["httpStatus"] = response.Status });
    }

    private async Task<ApiResponse> AuthorizedAsync(HttpRequestMessage request, CancellationToken ct)
    {
        await EnsureTokenAsync(ct);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // Every authorized POST counts as changing state, so a lost answer to it becomes exit 4; a
        // failed GET is always exit 3.
        return await SendAsync(request, request.Method == HttpMethod.Post, ct);
    }

    /// <summary>
    /// A request that never reached the sandbox is SANDBOX_UNREACHABLE. One that may have been
    /// carried out without an answer (a POST that ran out of time or lost its connection) is
    /// OUTCOME_UNKNOWN.
    /// </summary>
    private async Task<ApiResponse> SendAsync(HttpRequestMessage request, bool changesState, CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(request, ct);
            // Body text that is empty or not JSON leaves Body null instead of failing, so an HTML
            // page sent with status 502 still yields an ApiResponse.
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonNode? body = null;
            try
            {
                if (text.Length > 0) body = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
            }
            return new ApiResponse((int)response.StatusCode, body);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The filter lets a cancellation the caller asked for propagate unchanged, so a
            // TaskCanceledException caught here is the client's own timeout. Only connection,
            // name-resolution and TLS errors prove the request never left. For a POST, every other
            // failure, a timeout included, is OUTCOME_UNKNOWN (exit 4).
            var neverSent = error is HttpRequestException
            {
                HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError,
            };
            if (changesState && !neverSent)
                throw new CliException(4, "OUTCOME_UNKNOWN", "The sandbox did not answer, so it is not known whether this went through.");
            throw new CliException(3, "SANDBOX_UNREACHABLE", $"Could not reach the sandbox at {_http.BaseAddress}: {error.Message}");
        }
    }

    public void Dispose() => _http.Dispose();
}
