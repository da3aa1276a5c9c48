/*
 * Works as both the HTTP client factory and the single message handler of every client it makes.
 * It stores each request's method, path and body, then answers with the function given to the
 * constructor. That function may also throw, to act as a transport failure.
 */
using System.Net;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

/// <summary>An HTTP client factory whose one handler records each request and answers it with the given function.</summary>
public sealed class FakeKlarnaHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory
{
    public List<(HttpMethod Method, string Path, string Body)> Requests { get; } = new();

    /// <summary>
    /// disposeHandler is false, so disposing a client leaves this shared handler, and its request
    /// list, usable.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, false);

    /// <summary>
    /// A null json leaves the response without content.
    /// </summary>
    public static HttpResponseMessage Answer(int status, string json = null)
        => new((HttpStatusCode)status) { Content = json == null ? null : new StringContent(json) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before the request is recorded, so posted JSON can be checked
        // afterwards.
        var body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // Requests may arrive concurrently, so adds to the list are serialized.
        lock (Requests)
            Requests.Add((request.Method, request.RequestUri.AbsolutePath, body));

        return answer(request);
    }
}
