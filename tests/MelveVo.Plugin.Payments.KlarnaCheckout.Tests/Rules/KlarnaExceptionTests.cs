/*
 * Checks how KlarnaException is built from an HTTP response: which body fields, reason phrase or
 * status it falls back on, and how its message is formatted. It also checks how the status and
 * error code decide the transient and unauthorized flags.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

public class KlarnaExceptionTests
{
    [Fact]
    public void FromResponse_reads_Klarnas_error_body_and_ignores_success()
    {
        // The code and messages are padded with spaces, and one message is blank. This shows that
        // values are trimmed and blank messages are dropped.
        const string body = "{\"error_code\":\" CAPTURE_NOT_ALLOWED \",\"error_messages\":[\"Over the limit \",\" \",\"Try less\"],\"correlation_id\":\"body-id\"}";

        var exception = KlarnaException.FromResponse(403, "Forbidden", body, "header-id");

        // A status below 400 yields no exception at all.
        Assert.Null(KlarnaException.FromResponse(399, "OK", body, null));
        // The correlation id in the body wins over the one from the header. The raw body is kept
        // as given.
        Assert.Equal((403, "CAPTURE_NOT_ALLOWED", "body-id", body), (exception.Status, exception.ErrorCode, exception.CorrelationId, exception.RawBody));
        Assert.Equal(new[] { "Over the limit", "Try less" }, exception.Messages);
        // The message is the code, then the messages joined by a middle dot, then the correlation
        // id in brackets.
        Assert.Equal("CAPTURE_NOT_ALLOWED: Over the limit · Try less (correlation body-id)", exception.Message);
    }

    /// <summary>
    /// A single error_message is used when the list is missing. A body that is not JSON falls back
    /// to the trimmed reason phrase. An empty body with no reason falls back to the status code's
    /// enum name, here ServiceUnavailable for 503. A blank header gives no correlation id.
    /// </summary>
    [Theory]
    [InlineData(400, "{\"error_message\":\" One message \"}", "Bad Request", "header-id", "One message", "header-id")]
    [InlineData(502, "<html>gateway</html>", " Bad Gateway ", null, "Bad Gateway", null)]
    [InlineData(503, "", null, " ", "ServiceUnavailable", null)]
    public void FromResponse_falls_back_to_the_single_message_then_the_reason_then_the_status_name(
        int status, string body, string reason, string header, string message, string correlation)
    {
        var exception = KlarnaException.FromResponse(status, reason, body, header);

        Assert.Equal(new[] { message }, exception.Messages);
        Assert.Equal(correlation, exception.CorrelationId);
        Assert.Null(exception.ErrorCode);
    }

    /// <summary>
    /// Transient means a transport failure (status 0), 429 or 5xx. Unauthorized means 401, or a 403
    /// whose code is "forbidden". A 403 with any other code is neither.
    /// </summary>
    [Theory]
    [InlineData(0, null, true, false)]
    [InlineData(429, null, true, false)]
    [InlineData(500, null, true, false)]
    [InlineData(400, null, false, false)]
    [InlineData(401, null, false, true)]
    [InlineData(403, "forbidden", false, true)]
    [InlineData(403, "CAPTURE_NOT_ALLOWED", false, false)]
    public void Only_transport_failures_rate_limits_and_server_errors_are_transient_and_only_401_or_a_403_auth_code_unauthorized(
        int status, string code, bool transient, bool unauthorized)
    {
        var exception = new KlarnaException(status, code, new List<string>());

        Assert.Equal((transient, unauthorized), (exception.IsTransient, exception.IsUnauthorized));
    }
}
