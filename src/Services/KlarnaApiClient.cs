using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core.Http;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Client for the Klarna merchant-side Payments (Checkout) and HPP APIs.
/// </summary>
public class KlarnaApiClient : IKlarnaApiClient
{
    #region Fields

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly bool _showDebug;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    /// <summary>
    /// Creates a new Klarna API client.
    /// </summary>
    /// <param name="httpClientFactory">(Required) IHttpClientFactory.</param>
    /// <param name="klarnaCheckoutSettings">(Required) KlarnaCheckoutSettings.</param>
    /// <param name="zendatraLogger">(Required) ZENDATRA logger.</param>
    public KlarnaApiClient(IHttpClientFactory httpClientFactory, KlarnaCheckoutSettings klarnaCheckoutSettings, ZENDATRALogger zendatraLogger)
    {
        // Resolve services and preserve the debug switch for transport-level diagnostics.
        _httpClientFactory = httpClientFactory;
        _showDebug = klarnaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    private async Task DebugAsync(string message)
    {
        // Transport diagnostics stay gated by the plugin debug setting only.
        if (!_showDebug || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    private static void EnsureCredentials(KlarnaCredentials credentials)
    {
        // Missing store credentials are a caller error, not a Klarna API failure.
        if (credentials == null || string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrWhiteSpace(credentials.Password))
            throw new KlarnaException(401, "Klarna merchant credentials are not configured.", ["The selected store has no Klarna username or password."]);
    }

    private static string? GetHeader(HttpResponseMessage response, string name)
    {
        // Klarna headers may live on the response wrapper or the HTTP content envelope.
        if (response.Headers.TryGetValues(name, out var values))
            return values.FirstOrDefault()?.Trim();

        if (response.Content?.Headers.TryGetValues(name, out var contentValues) == true)
            return contentValues.FirstOrDefault()?.Trim();

        return null;
    }

    private static string? GetEntityIdFromLocation(string location)
    {
        // Capture/refund responses may identify the new entity only through Location.
        if (string.IsNullOrWhiteSpace(location))
            return null;

        var path = location.Split('?', 2)[0].TrimEnd('/');
        var index = path.LastIndexOf('/');

        return index < 0 || index >= path.Length - 1
            ? null
            : path[(index + 1)..];
    }

    private async Task<ApiResult> SendAsync(HttpMethod method, string url, string bodyJson, KlarnaCredentials credentials, int timeoutSeconds, string idempotencyKey)
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var request = new HttpRequestMessage(method, url);

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("User-Agent", KlarnaDefaults.UserAgent);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.Username.Trim()}:{credentials.Password.Trim()}")));

            if (!string.IsNullOrWhiteSpace(idempotencyKey))
                request.Headers.TryAddWithoutValidation(KlarnaDefaults.IdempotencyHeader, idempotencyKey);

            if (bodyJson != null)
                request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            using var response = await httpClient.SendAsync(request, cancellationTokenSource.Token);

            // Materialize a small provider-agnostic result before exposing HttpResponseMessage details.
            var result = new ApiResult
            {
                StatusCode = (int)response.StatusCode,
                ReasonPhrase = response.ReasonPhrase,
                Body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync(cancellationTokenSource.Token),
                CorrelationId = GetHeader(response, KlarnaDefaults.CorrelationHeader) ?? GetHeader(response, "x-request-id"),
                CaptureId = GetHeader(response, "Capture-Id"),
                RefundId = GetHeader(response, "Refund-Id"),
                Location = response.Headers.Location?.ToString() ?? GetHeader(response, "Location"),
                RetryAfter = response.Headers.RetryAfter?.Delta
            };

            if (result.RetryAfter == null && response.Headers.RetryAfter?.Date is DateTimeOffset retryAfterDate)
                result.RetryAfter = retryAfterDate - DateTimeOffset.UtcNow;

            return result;
        }
        catch (KlarnaException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Normalize network failures and timeouts into Klarna exceptions.
            var message = exception is OperationCanceledException
                ? $"Klarna did not respond within {timeoutSeconds} seconds."
                : $"Could not reach Klarna: {exception.Message}";

            throw new KlarnaException(message, exception, exception is OperationCanceledException);
        }
    }

    private async Task<ApiResult> SendWithRetryAsync(
        HttpMethod method,
        KlarnaCredentials credentials,
        string path,
        string bodyJson,
        int timeoutSeconds,
        string idempotencyKey,
        bool retry)
    {
        // Transient failures are retried once when retry is requested.
        EnsureCredentials(credentials);

        var url = credentials.BaseUrl + path;
        // Log only redacted request metadata; URLs and payloads may contain personal data.
        if (_showDebug)
            await DebugAsync($"Klarna request: {method} {KlarnaTextHelper.RedactUrl(url)}{(string.IsNullOrEmpty(idempotencyKey) ? string.Empty : $" {KlarnaDefaults.IdempotencyHeader}: {idempotencyKey}")}{(string.IsNullOrEmpty(bodyJson) ? string.Empty : $"{Environment.NewLine}{KlarnaTextHelper.RedactJson(bodyJson)}")}");

        for (var attempt = 1; ; attempt++)
        {
            ApiResult? result = null;
            KlarnaException? exception;

            try
            {
                result = await SendAsync(method, url, bodyJson, credentials, timeoutSeconds, idempotencyKey);
                if (_showDebug)
                    await DebugAsync($"Klarna response: {method} {KlarnaTextHelper.RedactUrl(url)} HTTP {result.StatusCode} {result.CorrelationId}{(string.IsNullOrEmpty(result.Body) ? string.Empty : $"{Environment.NewLine}{KlarnaTextHelper.RedactJson(result.Body)}")}");
                exception = KlarnaException.FromResponse(result.StatusCode, result.ReasonPhrase, result.Body, result.CorrelationId);
            }
            catch (KlarnaException apiException)
            {
                if (_showDebug)
                    await DebugAsync($"Klarna error: {method} {KlarnaTextHelper.RedactUrl(url)} {apiException.Message}");
                exception = apiException;
            }

            if (exception == null)
                return result!;

            if (!retry || attempt > 1 || !exception.IsTransient)
                throw exception;

            var delay = TimeSpan.FromMilliseconds(KlarnaDefaults.RetryDelayMs);
            if (exception.IsRateLimited)
            {
                var retryAfter = result?.RetryAfter;
                if (retryAfter != null && retryAfter > delay)
                    delay = retryAfter > TimeSpan.FromMilliseconds(KlarnaDefaults.RetryAfterMaxMs) ? TimeSpan.FromMilliseconds(KlarnaDefaults.RetryAfterMaxMs) : retryAfter.Value;
            }

            await DebugAsync($"Klarna transient error: {exception.Message}; retrying in {delay.TotalMilliseconds:N0} ms");
            await Task.Delay(delay);
        }
    }

    private static T Deserialize<T>(ApiResult result) where T : class
    {
        if (string.IsNullOrWhiteSpace(result?.Body))
            return null;

        try
        {
            return KlarnaJson.Deserialize<T>(result.Body);
        }
        catch (Exception exception)
        {
            throw new KlarnaException(result.StatusCode, "Klarna returned an invalid response.", [$"Could not deserialize the response: {exception.Message}"], result.CorrelationId, result.Body);
        }
    }

    private static string EscapeSegment(string value)
    {
        // Escape route segments; Klarna session ids may include characters unsafe in URLs.
        return Uri.EscapeDataString((value ?? string.Empty).Trim());
    }

    /// <summary>
    /// Places a resource id into an API path: in place of its {…} placeholder, else as its last segment
    /// </summary>
    public static string ResourcePath(string path, string id)
    {
        return path.Contains('{') ? Regex.Replace(path, @"\{[^}]*\}", id) : path.TrimEnd('/') + "/" + id;
    }

    private static string OrderPath(string orderId, string suffix = "")
    {
        // Keep order-management route construction in one place.
        return ResourcePath(KlarnaDefaults.OrderPath, EscapeSegment(orderId)) + suffix;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Creates a Sessions API client_token.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="request">(Required) Session request.</param>
    /// <param name="timeoutSeconds">(Required) Request timeout in seconds.</param>
    public virtual async Task<KlarnaSession> CreateSessionAsync(KlarnaCredentials credentials, KlarnaSessionRequest request, int timeoutSeconds)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Session creation is safe to retry because the caller still owns the returned token.
        var response = await SendWithRetryAsync(HttpMethod.Post, credentials, KlarnaDefaults.SessionsPath, KlarnaJson.Serialize(request), timeoutSeconds, null, retry: true);
        var session = Deserialize<KlarnaSession>(response);

        if (string.IsNullOrWhiteSpace(session?.SessionId) || string.IsNullOrWhiteSpace(session.ClientToken))
            throw new KlarnaException(response.StatusCode, "Klarna did not return a session token.", ["The response did not contain a session id or client token."], response.CorrelationId, response.Body);

        return session;
    }

    /// <summary>
    /// Updates an existing Sessions API session.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="sessionId">(Required) Session identifier.</param>
    /// <param name="request">(Required) Updated session request.</param>
    /// <param name="timeoutSeconds">(Required) Request timeout in seconds.</param>
    public virtual async Task UpdateSessionAsync(KlarnaCredentials credentials, string sessionId, KlarnaSessionRequest request, int timeoutSeconds)
    {
        ArgumentNullException.ThrowIfNull(request);

        await SendWithRetryAsync(HttpMethod.Post, credentials, ResourcePath(KlarnaDefaults.SessionPath, EscapeSegment(sessionId)), KlarnaJson.Serialize(request), timeoutSeconds, null, retry: true);
    }

    /// <summary>
    /// Creates an order from an authorization token.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="authorizationToken">(Required) Authorization token from Klarna Checkout callback or component event.</param>
    /// <param name="bodyJson">(Required) Serialized order request.</param>
    /// <param name="timeoutSeconds">(Required) Request timeout in seconds.</param>
    public virtual async Task<KlarnaOrderCreated> CreateOrderAsync(KlarnaCredentials credentials, string authorizationToken, string bodyJson, int timeoutSeconds)
    {
        if (string.IsNullOrWhiteSpace(authorizationToken))
            throw new KlarnaException(400, "A Klarna authorization token is required.", ["The ID provider did not return a Klarna authorization_token."]);

        var response = await SendWithRetryAsync(HttpMethod.Post, credentials, ResourcePath(KlarnaDefaults.CreateOrderPath, EscapeSegment(authorizationToken)), bodyJson ?? "{}", timeoutSeconds, null, retry: true);
        var order = Deserialize<KlarnaOrderCreated>(response);

        if (string.IsNullOrWhiteSpace(order?.OrderId))
            throw new KlarnaException(response.StatusCode, "Klarna did not return an order id.", ["The response did not contain an order id."], response.CorrelationId, response.Body);

        return order;
    }

    /// <summary>
    /// Cancels/releases an authorization before an order is created.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="authorizationToken">(Required) Authorization token.</param>
    public virtual async Task CancelAuthorizationAsync(KlarnaCredentials credentials, string authorizationToken)
    {
        if (string.IsNullOrWhiteSpace(authorizationToken))
            return;

        await SendWithRetryAsync(HttpMethod.Delete, credentials, ResourcePath(KlarnaDefaults.AuthorizationPath, EscapeSegment(authorizationToken)), null, KlarnaDefaults.QuickTimeoutSeconds, null, retry: false);
    }

    /// <summary>
    /// Creates a Klarna Hosted Payment Page session.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="request">(Required) HPP session request.</param>
    public virtual async Task<KlarnaHppSession> CreateHppSessionAsync(KlarnaCredentials credentials, KlarnaHppRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await SendWithRetryAsync(HttpMethod.Post, credentials, KlarnaDefaults.HppSessionsPath, KlarnaJson.Serialize(request), KlarnaDefaults.RequestTimeoutSeconds, null, retry: true);
        var session = Deserialize<KlarnaHppSession>(response);

        if (string.IsNullOrWhiteSpace(session?.SessionId) || string.IsNullOrWhiteSpace(session.RedirectUrl))
            throw new KlarnaException(response.StatusCode, "Klarna did not return an HPP session.", ["The response did not contain a session id or redirect URL."], response.CorrelationId, response.Body);

        return session;
    }

    /// <summary>
    /// Reads an HPP session status. Returns null when the session is inactive or already consumed.
    /// </summary>
    public virtual async Task<KlarnaHppSessionStatus> GetHppSessionAsync(KlarnaCredentials credentials, string sessionId, int timeoutSeconds)
    {
        try
        {
            return Deserialize<KlarnaHppSessionStatus>(await SendWithRetryAsync(HttpMethod.Get, credentials, ResourcePath(KlarnaDefaults.HppSessionPath, EscapeSegment(sessionId)), null, timeoutSeconds, null, retry: true));
        }
        catch (KlarnaException exception) when (exception.IsNotFound)
        {
            // 404 is normal once an HPP session is completed or disabled.
            return null;
        }
    }

    /// <summary>
    /// Disables an unused HPP session.
    /// </summary>
    public virtual async Task DisableHppSessionAsync(KlarnaCredentials credentials, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        await SendWithRetryAsync(HttpMethod.Delete, credentials, ResourcePath(KlarnaDefaults.HppSessionPath, EscapeSegment(sessionId)), null, KlarnaDefaults.QuickTimeoutSeconds, null, retry: false);
    }

    /// <summary>
    /// Gets order details.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="orderId">(Required) Order identifier.</param>
    /// <param name="timeoutSeconds">(Required) Request timeout in seconds.</param>
    public virtual async Task<KlarnaOrder> GetOrderAsync(KlarnaCredentials credentials, string orderId, int timeoutSeconds)
    {
        var response = await SendWithRetryAsync(HttpMethod.Get, credentials, OrderPath(orderId), null, timeoutSeconds, null, retry: true);

        return Deserialize<KlarnaOrder>(response) ?? throw new KlarnaException(response.StatusCode, "Klarna did not return order details.", ["The response did not contain order details."], response.CorrelationId, response.Body);
    }

    /// <summary>
    /// Captures the full or a partial amount.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="orderId">(Required) Order identifier.</param>
    /// <param name="request">(Required) Capture request.</param>
    /// <param name="idempotencyKey">Optional idempotency key.</param>
    /// <returns>Capture id from a response header or Location.</returns>
    public virtual async Task<string> CaptureAsync(KlarnaCredentials credentials, string orderId, KlarnaCaptureRequest request, string idempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await SendWithRetryAsync(HttpMethod.Post, credentials, OrderPath(orderId, KlarnaDefaults.CapturesSuffix), KlarnaJson.Serialize(request), KlarnaDefaults.RequestTimeoutSeconds, idempotencyKey, retry: true);

        return response.CaptureId ?? GetEntityIdFromLocation(response.Location);
    }

    /// <summary>
    /// Refunds the full or a partial amount.
    /// </summary>
    /// <param name="credentials">(Required) Merchant credentials.</param>
    /// <param name="orderId">(Required) Order identifier.</param>
    /// <param name="request">(Required) Refund request.</param>
    /// <param name="idempotencyKey">Optional idempotency key.</param>
    /// <returns>Refund id from a response header or Location.</returns>
    public virtual async Task<string> RefundAsync(KlarnaCredentials credentials, string orderId, KlarnaRefundRequest request, string idempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await SendWithRetryAsync(HttpMethod.Post, credentials, OrderPath(orderId, KlarnaDefaults.RefundsSuffix), KlarnaJson.Serialize(request), KlarnaDefaults.RequestTimeoutSeconds, idempotencyKey, retry: true);

        return response.RefundId ?? GetEntityIdFromLocation(response.Location);
    }

    /// <summary>
    /// Cancels an unfulfilled order.
    /// </summary>
    public virtual async Task CancelOrderAsync(KlarnaCredentials credentials, string orderId, string idempotencyKey)
    {
        await SendWithRetryAsync(HttpMethod.Post, credentials, OrderPath(orderId, KlarnaDefaults.CancelSuffix), null, KlarnaDefaults.RequestTimeoutSeconds, idempotencyKey, retry: true);
    }

    /// <summary>
    /// Releases the remaining non-captured authorization.
    /// </summary>
    public virtual async Task ReleaseRemainingAuthorizationAsync(KlarnaCredentials credentials, string orderId, string idempotencyKey)
    {
        await SendWithRetryAsync(HttpMethod.Post, credentials, OrderPath(orderId, KlarnaDefaults.ReleaseRemainingAuthorizationSuffix), null, KlarnaDefaults.RequestTimeoutSeconds, idempotencyKey, retry: true);
    }

    /// <summary>
    /// Updates merchant references.
    /// </summary>
    public virtual async Task UpdateMerchantReferencesAsync(KlarnaCredentials credentials, string orderId, KlarnaMerchantReferences references, string idempotencyKey, int timeoutSeconds)
    {
        ArgumentNullException.ThrowIfNull(references);
        await SendWithRetryAsync(HttpMethod.Patch, credentials, OrderPath(orderId, KlarnaDefaults.MerchantReferencesSuffix), KlarnaJson.Serialize(references), timeoutSeconds, idempotencyKey, retry: true);
    }

    /// <summary>
    /// Validates credentials and base URL without creating data.
    /// </summary>
    public virtual async Task<KlarnaTestResult> TestCredentialsAsync(KlarnaCredentials credentials)
    {
        var host = Uri.TryCreate(credentials?.BaseUrl, UriKind.Absolute, out var uri) ? uri.Host : credentials?.BaseUrl;

        try
        {
            var result = await SendWithRetryAsync(HttpMethod.Get, credentials, OrderPath(KlarnaDefaults.TestOrderId), null, KlarnaDefaults.RequestTimeoutSeconds, null, retry: false);

            return new KlarnaTestResult
            {
                Accepted = true,
                Text = $"{host}: The server responded to the request with {result.StatusCode}"
            };
        }
        catch (KlarnaException exception) when (exception.IsNotFound)
        {
            // A missing test order proves authentication reached the Klarna service.
            return new KlarnaTestResult
            {
                Accepted = true,
                Text = $"{host}: The server responded to the request with {exception.ErrorCode}".TrimEnd()
            };
        }
        catch (KlarnaException exception) when (exception.IsUnauthorized)
        {
            return new KlarnaTestResult
            {
                Rejected = true,
                Text = $"{host}: The service rejected the verification request with: {exception.Message}"
            };
        }
        catch (KlarnaException exception) when (exception.IsTransport)
        {
            return new KlarnaTestResult
            {
                Text = $"{host}: The service rejected the verification request with: {exception.Message}"
            };
        }
        catch (KlarnaException exception)
        {
            return new KlarnaTestResult
            {
                Accepted = true,
                Text = $"{host}: The service rejected the verification request with: {exception.Message}"
            };
        }
    }

    #endregion

    #region Nested classes

    private sealed class ApiResult
    {
        public int StatusCode { get; set; }

        public string? ReasonPhrase { get; set; }

        public string? Body { get; set; }

        public string? CorrelationId { get; set; }

        public string? CaptureId { get; set; }

        public string? RefundId { get; set; }

        public string? Location { get; set; }

        public TimeSpan? RetryAfter { get; set; }
    }

    #endregion
}
