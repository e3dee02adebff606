/*
 * An in-process back end for the tests, placed under a real HttpClient. FakeServer is the handler
 * that HttpClient sends through, so every request the repository makes arrives at SendAsync.
 * SendAsync keeps the request and its body or multipart parts so tests can assert on them, then
 * answers with the test's reply function. Resolve and the Repository overloads build a service
 * container through the library's own registration. TextFile and FixedToken supply the file and
 * token inputs the repository consumes.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Pelremex.Shared.Repository.Tests;

/// <summary>
/// Plays the back end behind the caller's HttpClient: records the request, its body or its
/// multipart parts ("name|fileName|contentType|body"), then returns the reply the test names.
/// </summary>
public sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    /// <summary>
    /// The base has a path segment and a trailing slash, so tests can check that relative URLs
    /// resolve under "base".
    /// </summary>
    public const string BaseUrl = "http://host/base/";

    public HttpRequestMessage? Request { get; private set; }

    public string? Body { get; private set; }

    public List<string> Parts { get; } = [];

    /// <summary>
    /// The delegate runs per request and builds a new response each time, so one server can answer
    /// several calls with the same body; by default the reply is 200 with JSON.
    /// </summary>
    public static FakeServer Replying(string body, string mediaType = "application/json", HttpStatusCode status = HttpStatusCode.OK) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) });

    /// <summary>
    /// Registers the HttpClient as an app does, lets the test register the rest, and resolves IRepository.
    /// </summary>
    public static IRepository Resolve(HttpClient httpClient, Action<IServiceCollection> register)
    {
        // The HttpClient is added before register runs, so the repository registration finds it in
        // the container.
        var services = new ServiceCollection().AddSingleton(httpClient);
        register(services);
        return services.BuildServiceProvider().GetRequiredService<IRepository>();
    }

    /// <summary>
    /// new HttpClient(this) sends every request through SendAsync below; one server serves all
    /// calls from that repository.
    /// </summary>
    public IRepository Repository(Action<IServiceCollection> register) => Resolve(new HttpClient(this), register);

    public IRepository Repository(Action<RepositoryOptions>? configure = null) =>
        Repository(services => services.AddPelremexRepository(BaseUrl, configure));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Request is replaced on each call and Parts keeps growing, which is why a test clears
        // Parts before its second upload.
        Request = request;
        if (request.Content is MultipartFormDataContent form)
        {
            foreach (var part in form)
            {
                // Disposition names and file names can be quoted, so the quotes are trimmed before
                // recording.
                var disposition = part.Headers.ContentDisposition;
                // A file part records as "docs|a.txt|text/plain|uno"; a text field has no file
                // name, giving "group||text/plain|7".
                Parts.Add($"{disposition?.Name?.Trim('"')}|{disposition?.FileName?.Trim('"')}|" +
                          $"{part.Headers.ContentType?.MediaType}|{await part.ReadAsStringAsync(cancellationToken)}");
            }
        }
        else if (request.Content != null)
        {
            Body = await request.Content.ReadAsStringAsync(cancellationToken);
        }

        // The reply is built only after the content has been read, so the recording is complete by
        // the time the caller gets a response.
        return reply(request);
    }
}

/// <summary>
/// Stands in for the file that Blazor's InputFile hands in.
/// </summary>
public sealed class TextFile(string name, string contentType, string text) : IBrowserFile
{
    public string Name => name;

    public DateTimeOffset LastModified => DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Size counts UTF-8 bytes rather than characters, matching the bytes that OpenReadStream
    /// returns.
    /// </summary>
    public long Size => Encoding.UTF8.GetByteCount(text);

    public string ContentType => contentType;

    public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) =>
        new MemoryStream(Encoding.UTF8.GetBytes(text));
}

public sealed class FixedToken(string? token) : IRepositoryTokenProvider
{
    /// <summary>
    /// Returns the same token on every call, including null or blank, so tests can drive the
    /// no-header case.
    /// </summary>
    public ValueTask<string?> GetTokenAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(token);
}

public record Group(int Id, string Name);
