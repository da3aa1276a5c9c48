/*
 * Checks how the API client retries. Each test scripts the sequence of answers a handler gives,
 * then counts how many requests reached it. The counts show when a failure is retried and when it
 * is not.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

public class KlarnaApiClientRetryTests
{
    private static readonly KlarnaCredentials Credentials = new("merchant", "secret", true, KlarnaRegion.Europe);

    private static (KlarnaApiClient Client, FakeKlarnaHttp Http) Client(string answers)
    {
        // "503 200" queues a 503 for the first request and a 200 for the second. Dequeue throws if
        // the client sends more requests than answers were scripted.
        var queue = new Queue<int>(answers.Split(' ').Select(int.Parse));
        var http = new FakeKlarnaHttp(_ => queue.Dequeue() switch
        {
            0 => throw new HttpRequestException("connection refused"),
            200 => FakeKlarnaHttp.Answer(200, "{\"order_id\":\"k-1\",\"status\":\"AUTHORIZED\"}"),
            var status => FakeKlarnaHttp.Answer(status, "{\"error_code\":\"ERR\",\"error_messages\":[\"refused\"]}")
        });
        // The settings are defaults and the third constructor argument is null.
        return (new KlarnaApiClient(http, new KlarnaCheckoutSettings(), null), http);
    }

    /// <summary>
    /// A 503 followed by a 200 succeeds after two calls. A transport failure (0) is retried in the
    /// same way. Two 503s fail with status 503 after two calls. A 400 fails at once, after one
    /// call.
    /// </summary>
    [Theory]
    [InlineData("503 200", 2, 0)]
    [InlineData("0 200", 2, 0)]
    [InlineData("503 503", 2, 503)]
    [InlineData("400", 1, 400)]
    public async Task A_transient_failure_is_retried_once_and_a_4xx_is_not(string answers, int calls, int failure)
    {
        var (client, http) = Client(answers);

        // failure 0 means success is expected and the order is returned. Otherwise the thrown
        // KlarnaException must carry that status.
        if (failure == 0)
            Assert.Equal("k-1", (await client.GetOrderAsync(Credentials, "k-1", 5)).OrderId);
        else
            Assert.Equal(failure, (await Assert.ThrowsAsync<KlarnaException>(() => client.GetOrderAsync(Credentials, "k-1", 5))).Status);
        Assert.Equal(calls, http.Requests.Count);
    }

    [Fact]
    public async Task A_call_made_without_retry_fails_on_the_first_transient_error()
    {
        var (client, http) = Client("503 200");

        // DisableHppSessionAsync makes one attempt only. The scripted 200 is never reached, and
        // the 503 surfaces as the error.
        await Assert.ThrowsAsync<KlarnaException>(() => client.DisableHppSessionAsync(Credentials, "hpp-1"));
        Assert.Single(http.Requests);
    }
}
