/*
 * Pins down the rules the operations rest on, using FakeServer and, for network failures, a real
 * HttpClient aimed at a local port. The tests cover how an error reply becomes a status and an
 * ErrorMessage while the raw body is kept. They cover how success bodies are read by the requested
 * type, and how JSON and network failures land in the result or are thrown when ThrowExceptions is
 * set. They also check how request URLs combine with the base address.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Pelremex.Shared.Repository.Tests;

/// <summary>
/// The rules the jobs rest on: error replies, success bodies, network failures and URLs.
/// </summary>
public class RepositoryRuleTests
{
    /// <summary>
    /// Rows: ProblemDetails detail wins; a non-string detail falls back to title; validation errors
    /// are joined by newlines in order; a JSON string loses its quotes; plain text is kept; HTML or
    /// an empty body gives the status code and reason; a 2500-character body is cut to 2000 plus an
    /// ellipsis.
    /// </summary>
    public static TheoryData<HttpStatusCode, string, string, string> ErrorReplies => new()
    {
        { HttpStatusCode.NotFound, "application/problem+json", """{"title":"Not Found","detail":"No existe"}""", "No existe" },
        { HttpStatusCode.Conflict, "application/problem+json", """{"title":"Conflicto","detail":5}""", "Conflicto" },
        { HttpStatusCode.BadRequest, "application/problem+json", """{"title":"Inválido","errors":{"name":["Obligatorio","Corto"],"age":["Negativa"]}}""", "Obligatorio\nCorto\nNegativa" },
        { HttpStatusCode.BadRequest, "application/json", "\"Mensaje citado\"", "Mensaje citado" },
        { HttpStatusCode.InternalServerError, "text/plain", "gateway_error", "gateway_error" },
        { HttpStatusCode.NotFound, "text/html", "<html><body>No</body></html>", "404 Not Found" },
        { HttpStatusCode.NotFound, "text/plain", "", "404 Not Found" },
        { HttpStatusCode.BadGateway, "text/plain", new string('x', 2500), new string('x', 2000) + "…" }
    };

    [Theory]
    [MemberData(nameof(ErrorReplies))]
    public async Task ErrorReply_KeepsStatusAndBody_AndReadsMessage(HttpStatusCode status, string mediaType, string body, string expected)
    {
        var result = await FakeServer.Replying(body, mediaType, status).Repository().Get<Group>("api/x");

        Assert.True(result.Error);
        Assert.False(result.IsNetworkError);
        Assert.Equal(status, result.StatusCode);
        Assert.Equal(expected, result.ErrorMessage);
        // Whatever message was chosen, GetBody returns the raw reply body.
        Assert.Equal(body, await result.GetBody());
        Assert.Null(result.Response);
    }

    [Fact]
    public async Task SuccessBody_IsReadByType()
    {
        // A 204 with a non-JSON body and an empty 200 are both successes with a null Response.
        var noContent = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent("no es JSON") });
        var empty = FakeServer.Replying("");
        foreach (var bodiless in new[] { await noContent.Repository().Get<Group>("api/x"), await empty.Repository().Get<Group>("api/x") })
        {
            Assert.True(bodiless.IsSuccess);
            Assert.Null(bodiless.Response);
        }

        var text = FakeServer.Replying("abc", "text/plain").Repository();
        // string and byte[] take the body raw, not as JSON, so "abc" comes back unchanged.
        Assert.Equal("abc", (await text.Get<string>("api/x")).Response);
        Assert.Equal("abc"u8.ToArray(), (await text.Get<byte[]>("api/x")).Response);

        // "siete" cannot bind to the int id, so the JsonException is stored in the result unless
        // ThrowExceptions is set.
        var misfit = FakeServer.Replying("""{"id":"siete"}""");
        var result = await misfit.Repository().Get<Group>("api/x");
        Assert.True(result.Error);
        Assert.IsType<JsonException>(result.Exception, exactMatch: false);
        Assert.Equal(result.Exception!.Message, result.ErrorMessage);
        await Assert.ThrowsAnyAsync<JsonException>(() => misfit.Repository(options => options.ThrowExceptions = true).Get<Group>("api/x"));
    }

    [Fact]
    public async Task ClosedPort_GivesSynthetic503_OrThrowsWhenAsked()
    {
        // Port 0 asks the system for a free port; stopping the listener leaves nothing listening
        // there, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var result = await FakeServer.Resolve(new HttpClient(), services => services.AddPelremexRepository(baseUrl)).Get<Group>("api/x");

        Assert.True(result.Error);
        Assert.True(result.IsNetworkError);
        // A network error has no real status, so StatusCode is null while HttpResponseMessage
        // carries a made-up 503.
        Assert.Null(result.StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, result.HttpResponseMessage.StatusCode);
        var exception = Assert.IsType<HttpRequestException>(result.Exception);
        Assert.Equal(exception.Message, result.ErrorMessage);
        Assert.Equal(exception.Message, await result.GetBody());

        var throwing = FakeServer.Resolve(new HttpClient(), services => services.AddPelremexRepository(baseUrl, options => options.ThrowExceptions = true));
        await Assert.ThrowsAsync<HttpRequestException>(() => throwing.Get<Group>("api/x"));
    }

    [Fact]
    public async Task SilentServer_ClientTimeoutGives408_CallerCancellationThrows()
    {
        // The listener stays started but never answers, so the request waits until something gives
        // up.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

        // The client's own 300 ms timeout becomes a TimeoutException and a 408 in the result.
        var timedOut = await FakeServer.Resolve(
                new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) },
                services => services.AddPelremexRepository(baseUrl))
            .Get<Group>("api/x");

        Assert.True(timedOut.IsNetworkError);
        Assert.IsType<TimeoutException>(timedOut.Exception);
        Assert.Equal(HttpStatusCode.RequestTimeout, timedOut.HttpResponseMessage.StatusCode);

        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var repository = FakeServer.Resolve(new HttpClient(), services => services.AddPelremexRepository(baseUrl));
        // Cancellation by the caller's token is not turned into a result; it is thrown.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => repository.Get<Group>("api/x", cancellationToken: cancellation.Token));
    }

    [Theory]
    [InlineData("api/x", "http://host/base/api/x")]
    [InlineData("/api/x", "http://host/base/api/x")]
    [InlineData("https://other/y?z=1", "https://other/y?z=1")]
    [InlineData("api/x", "http://host/base/api/x", "http://host/base")]
    public async Task Url_ResolvesUnderBasePath_OrStaysAbsolute(string url, string expected, string baseUrl = FakeServer.BaseUrl)
    {
        var server = FakeServer.Replying("1");

        await server.Repository(services => services.AddPelremexRepository(baseUrl)).Get<int>(url);

        Assert.Equal(expected, server.Request!.RequestUri!.ToString());
    }

    [Theory]
    [InlineData("ftp://host/file")]
    [InlineData(" ")]
    public async Task Url_NonHttpOrBlank_Throws(string url)
    {
        // A non-HTTP request URL and a blank one are rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => FakeServer.Replying("1").Repository().Get<int>(url));
    }
}
