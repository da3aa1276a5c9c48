using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// A Klarna API failure, carrying the HTTP status and the structured error body Klarna returns.
///
/// Transient failures (timeout, connection failure, 429, 5xx) can be told apart from
/// business rejections (4xx) through the properties below.
/// </summary>
public class KlarnaException : Exception
{
    public KlarnaException(
        int status,
        string errorCode,
        IList<string> messages,
        string correlationId = null,
        string rawBody = null)
        : base(FormatMessage(status, errorCode, messages, correlationId))
    {
        Status = status;
        ErrorCode = errorCode;
        Messages = messages ?? new List<string>();
        CorrelationId = correlationId;
        RawBody = rawBody;
    }

    /// <summary>A transport-level failure (timeout, connection failure), not an HTTP response.</summary>
    public KlarnaException(string message, Exception inner, bool timeout = false) : base(message, inner)
    {
        Status = 0;
        Messages = new List<string> { message };
        IsTimeout = timeout;
    }

    /// <summary>The HTTP status Klarna returned; 0 for a transport failure that never got a response.</summary>
    public int Status { get; }

    /// <summary>Klarna's own error code, if present.</summary>
    public string ErrorCode { get; }

    public IList<string> Messages { get; }

    /// <summary>Klarna's correlation id.</summary>
    public string CorrelationId { get; }

    /// <summary>The raw response body.</summary>
    public string RawBody { get; }

    public bool IsTimeout { get; }

    /// <summary>No HTTP response at all (DNS failure, refused connection, proxy, TLS). Transient.</summary>
    public bool IsTransport => Status == 0;

    public bool IsUnauthorized => Status == 401 || (Status == 403 && IsCode("UNAUTHORIZED", "FORBIDDEN", "USER_NOT_VALID"));

    /// <summary>404 – the resource was not found.</summary>
    public bool IsNotFound => Status == 404;

    /// <summary>409 – conflict.</summary>
    public bool IsConflict => Status == 409;

    /// <summary>429 – rate limited.</summary>
    public bool IsRateLimited => Status == 429;

    /// <summary>
    /// A failure that a later attempt could resolve - a transport failure, a rate limit (429) or
    /// a 5xx. Other rejections (4xx) are deterministic: retrying them only re-fails.
    /// </summary>
    public bool IsTransient => IsTransport || Status == 429 || Status >= 500;

    /// <summary>Klarna's messages joined into one line, for storage and display.</summary>
    public string MessageText => string.Join(" · ", Messages.Where(m => !string.IsNullOrWhiteSpace(m)));

    public bool IsCode(params string[] codes)
        => !string.IsNullOrWhiteSpace(ErrorCode) && (codes ?? Array.Empty<string>()).Any(
            c => string.Equals(c, ErrorCode.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the error code or any of Klarna's messages mention <paramref name="word"/> (case-insensitive).</summary>
    public bool Mentions(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return false;
        return (ErrorCode ?? "").Contains(word, StringComparison.OrdinalIgnoreCase)
            || Messages.Any(m => (m ?? "").Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "code: message1 · message2 (correlation abc...)".
    /// </summary>
    private static string FormatMessage(int status, string errorCode, IList<string> messages, string correlationId)
    {
        var code = string.IsNullOrWhiteSpace(errorCode) ? $"HTTP {status}" : errorCode.Trim();
        var text = string.Join(" · ", (messages ?? new List<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()));
        var message = text.Length > 0 ? $"{code}: {text}" : code;
        if (!string.IsNullOrWhiteSpace(correlationId))
            message += $" (correlation {correlationId.Trim()})";
        return message;
    }

    /// <summary>
    /// Reads a Klarna response into an exception, or null for a status below 400. The error body
    /// may carry a list of error messages or a single error message; both shapes are accepted.
    /// </summary>
    public static KlarnaException FromResponse(int status, string reasonPhrase, string body, string correlationHeader)
    {
        if (status < 400)
            return null;

        KlarnaError error = null;
        var raw = (body ?? "").Trim();
        if (raw.StartsWith("{", StringComparison.Ordinal))
            error = KlarnaJson.TryDeserialize<KlarnaError>(raw);

        var messages = (error?.ErrorMessages ?? new List<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).ToList();
        if (!messages.Any())
        {
            // Fall back to the single error message; the error code is kept separate.
            if (!string.IsNullOrWhiteSpace(error?.ErrorMessage))
                messages.Add(error.ErrorMessage.Trim());
        }
        if (!messages.Any())
            messages.Add(string.IsNullOrWhiteSpace(reasonPhrase) ? ((System.Net.HttpStatusCode)status).ToString() : reasonPhrase.Trim());

        var correlation = string.IsNullOrWhiteSpace(error?.CorrelationId) ? correlationHeader?.Trim() : error.CorrelationId.Trim();
        return new KlarnaException(status, error?.ErrorCode?.Trim(), messages, string.IsNullOrWhiteSpace(correlation) ? null : correlation, body);
    }
}
