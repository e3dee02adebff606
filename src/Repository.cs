/*
 * Sends HTTP requests to one server and returns every outcome as an HttpResponseWrapper, so HTTP
 * error statuses come back as data rather than exceptions. The public verb methods only choose a
 * body (JSON built from the options' type info, multipart built from browser files, or none) and
 * whether the response body is read, then all go through SendCore. SendCore builds the request
 * (absolute URI under the base, Accept-Language, optional Authorization, consumer hook), sends it,
 * and maps network failures, non-success statuses and JSON errors into wrappers unless
 * ThrowExceptions is set. Error bodies are reduced to short messages from ProblemDetails,
 * validation errors or plain text.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Components.Forms;

namespace Pelremex.Shared.Repository;

public class Repository : IRepository
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Always absolute http/https and ending in '/', as ParseBaseUri guarantees; BuildUri resolves
    /// every relative endpoint against it.
    /// </summary>
    private readonly Uri _baseUri;
    private readonly RepositoryOptions _options;
    private readonly IRepositoryTokenProvider? _tokenProvider;

    /// <summary>
    /// Messages longer than this are truncated in <see cref="HttpResponseWrapper{T}.ErrorMessage"/>.
    /// </summary>
    private const int MaxErrorMessageLength = 2000;

    /// <summary>
    /// Uses default options and no token provider, so no Authorization header is ever added.
    /// </summary>
    public Repository(HttpClient httpClient, string baseUriServer)
        : this(httpClient, baseUriServer, null, null)
    {
    }

    public Repository(
        HttpClient httpClient,
        string baseUriServer,
        RepositoryOptions? options,
        IRepositoryTokenProvider? tokenProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Freeze mutates the given instance; when the same options object is shared, as
        // AddPelremexRepository does, a second Freeze returns early because it is already
        // read-only.
        _options = options ?? new RepositoryOptions();
        _options.Freeze();
        _tokenProvider = tokenProvider;

        // Validated here so a bad base URL fails at construction rather than on the first request.
        _baseUri = ParseBaseUri(baseUriServer);
    }

    public Task<HttpResponseWrapper<T>> Get<T>(
        string url,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return Send<T>(HttpMethod.Get, url, null, language, cancellationToken);
    }

    public Task<HttpResponseWrapper<object>> Post<T>(
        string url,
        T data,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        // readBody is false, so even on success Response stays default and the body is left unread
        // for the caller via GetBody.
        return SendCore<object>(HttpMethod.Post, url, Json(data), language, false, cancellationToken);
    }

    public Task<HttpResponseWrapper<TResponse>> Post<T, TResponse>(
        string url,
        T data,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return Send<TResponse>(HttpMethod.Post, url, Json(data), language, cancellationToken);
    }

    public Task<HttpResponseWrapper<object>> Put<T>(
        string url,
        T data,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return SendCore<object>(HttpMethod.Put, url, Json(data), language, false, cancellationToken);
    }

    public Task<HttpResponseWrapper<TResponse>> Put<T, TResponse>(
        string url,
        T data,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return Send<TResponse>(HttpMethod.Put, url, Json(data), language, cancellationToken);
    }

    public Task<HttpResponseWrapper<object>> Patch<T>(
        string url,
        T data,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return SendCore<object>(HttpMethod.Patch, url, Json(data), language, false, cancellationToken);
    }

    public Task<HttpResponseWrapper<TResponse>> Patch<T, TResponse>(
        string url,
        T data,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return Send<TResponse>(HttpMethod.Patch, url, Json(data), language, cancellationToken);
    }

    public Task<HttpResponseWrapper<TResponse>> Post<TResponse>(
        string url,
        List<IBrowserFile> files,
        string? language = null,
        CancellationToken cancellationToken = default,
        string fieldName = "files",
        IDictionary<string, string?>? fields = null)
    {
        // The multipart content becomes the request's content, so its file streams are disposed
        // together with the request at the end of SendCore.
        return Send<TResponse>(HttpMethod.Post, url, BuildMultipartContent(files, fieldName, fields), language, cancellationToken);
    }

    public Task<HttpResponseWrapper<TResponse>> Put<TResponse>(
        string url,
        List<IBrowserFile> files,
        string? language = null,
        CancellationToken cancellationToken = default,
        string fieldName = "files",
        IDictionary<string, string?>? fields = null)
    {
        return Send<TResponse>(HttpMethod.Put, url, BuildMultipartContent(files, fieldName, fields), language, cancellationToken);
    }

    public Task<HttpResponseWrapper<object>> Delete(
        string url,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return SendCore<object>(HttpMethod.Delete, url, null, language, false, cancellationToken);
    }

    public Task<HttpResponseWrapper<T>> Delete<T>(
        string url,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return Send<T>(HttpMethod.Delete, url, null, language, cancellationToken);
    }

    /// <summary>
    /// Sends a request to <paramref name="url"/>, server-relative (e.g. <c>"api/groups"</c>)
    /// or absolute. When <paramref name="content"/> is specified it is written verbatim (without
    /// serializing), ideal for server endpoints typed as <c>Microsoft.AspNetCore.Http.IFormFile</c>
    /// or other pre-built <see cref="HttpContent"/> bodies.
    /// </summary>
    public Task<HttpResponseWrapper<TResponse>> Send<TResponse>(
        HttpMethod method,
        string url,
        HttpContent? content = null,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        return SendCore<TResponse>(method, url, content, language, true, cancellationToken);
    }

    private async Task<HttpResponseWrapper<T>> SendCore<T>(
        HttpMethod method,
        string url,
        HttpContent? content,
        string? language,
        bool readBody,
        CancellationToken cancellationToken)
    {
        // The request (and its content) is disposed when SendCore returns; the response is not,
        // and is handed to the wrapper for the caller.
        using var request = await BuildRequest(method, url, language, content, cancellationToken);

        HttpResponseMessage response;
        try
        {
            // ResponseContentRead buffers the whole body before returning, so ReadErrorMessage,
            // ReadContent and a later GetBody all read from memory.
            response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (HttpRequestException exception) when (!_options.ThrowExceptions)
        {
            // The original exception is kept, which makes IsNetworkError true and StatusCode null
            // even though the synthetic response carries 503.
            return NetworkError<T>(HttpStatusCode.ServiceUnavailable, exception, request);
        }
        catch (TaskCanceledException exception)
            when (!cancellationToken.IsCancellationRequested && !_options.ThrowExceptions)
        {
            // Timeout from the HttpClient itself (not a consumer-requested cancellation).
            return NetworkError<T>(
                HttpStatusCode.RequestTimeout,
                new TimeoutException(exception.Message, exception),
                request);
        }

        // Any status outside 200–299 is an error; Response is left default and the body is turned
        // into ErrorMessage.
        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadErrorMessage(response, cancellationToken);
            return new HttpResponseWrapper<T>(default, true, response, errorMessage, null);
        }

        if (!readBody)
        {
            return new HttpResponseWrapper<T>(default, false, response);
        }

        try
        {
            // A 204 or an explicit Content-Length of 0 yields default without parsing; a missing
            // length is null, not 0, so it goes on to ReadContent, which handles empty streams
            // itself.
            var payload = response.StatusCode == HttpStatusCode.NoContent ||
                          response.Content.Headers.ContentLength == 0
                ? default
                : await ReadContent<T>(response, cancellationToken);

            return new HttpResponseWrapper<T>(payload, false, response);
        }
        catch (JsonException exception) when (!_options.ThrowExceptions)
        {
            // Only malformed JSON is caught here; the response is still attached so the caller can
            // inspect the raw body.
            return new HttpResponseWrapper<T>(default, true, response, exception.Message, exception);
        }
    }

    /// <summary>
    /// Builds the <see cref="HttpRequestMessage"/>: absolute URL, Accept-Language,
    /// Authorization (when a token provider is defined) and the consumer hook.
    /// </summary>
    private async Task<HttpRequestMessage> BuildRequest(
        HttpMethod method,
        string url,
        string? language,
        HttpContent? content,
        CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, BuildUri(url));
        // ResolveLanguage never returns blank, so every request carries an Accept-Language header.
        request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(ResolveLanguage(language)));

        if (content != null)
        {
            request.Content = content;
        }

        if (_tokenProvider != null)
        {
            string? token;
            try
            {
                // The token is fetched per request, so a provider can refresh it between calls.
                token = await _tokenProvider.GetTokenAsync(cancellationToken);
            }
            catch
            {
                // The request owns the content, so this also closes multipart file streams.
                request.Dispose();
                throw;
            }

            // A blank token sends the request without Authorization instead of failing.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    _options.AuthorizationScheme, token);
            }
        }

        // Runs last, so the hook can override any header set above, including Authorization.
        _options.ConfigureRequest?.Invoke(request);

        return request;
    }

    /// <summary>
    /// Going through TypeInfo lets registered source-generated contexts serialize the body instead
    /// of reflection.
    /// </summary>
    private HttpContent Json<T>(T data) =>
        JsonContent.Create(data, TypeInfo<T>());

    /// <summary>
    /// GetTypeInfo fails for a type no resolver in the chain supports, e.g. when reflection is
    /// disabled and no context covers it.
    /// </summary>
    private JsonTypeInfo<T> TypeInfo<T>() =>
        (JsonTypeInfo<T>)_options.JsonSerializerOptions.GetTypeInfo(typeof(T));

    private async Task<T?> ReadContent<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // string and byte[] bypass JSON, so a string response is the raw text, quotes included if
        // the server sent a JSON string.
        if (typeof(T) == typeof(string))
        {
            return (T?)(object)await response.Content.ReadAsStringAsync(cancellationToken);
        }

        if (typeof(T) == typeof(byte[]))
        {
            return (T?)(object)await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // An empty body returns default instead of letting DeserializeAsync throw a JsonException
        // on empty input.
        if (stream == Stream.Null || (stream.CanSeek && stream.Length == 0))
        {
            return default;
        }

        return await JsonSerializer.DeserializeAsync(stream, TypeInfo<T>(), cancellationToken);
    }

    /// <summary>
    /// Reads the error body as a human readable message. Knows the ProblemDetails/ValidationProblem
    /// shapes and server results that return a <c>"text/plain"</c> <c>IResult</c> body, whether
    /// quoted (<c>Results.BadRequest(ex.Message)</c>) or not (<c>gateway_error</c> redirects).
    /// The <c>gateway_error</c> redirect <c>HTML</c> body is not parsed. Other bodies are
    /// returned truncated.
    /// </summary>
    private static async Task<string> ReadErrorMessage(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // For example a 404 with reason "Not Found" gives "404 Not Found"; without a reason phrase
        // it gives "404 NotFound" from the enum name.
        var fallback = string.IsNullOrWhiteSpace(response.ReasonPhrase)
            ? $"{(int)response.StatusCode} {response.StatusCode}"
            : $"{(int)response.StatusCode} {response.ReasonPhrase}";

        string body;
        try
        {
            // Trimming lets ExtractJsonMessage check the first character even when the body starts
            // with whitespace.
            body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return fallback;
        }

        // This also guards ExtractJsonMessage, which reads body[0] and needs a non-empty string.
        if (body.Length == 0 || response.Content.Headers.ContentType?.MediaType == "text/html")
        {
            return fallback;
        }

        // Bodies that are not JSON, or JSON without a recognised message, come back as raw text
        // capped by Truncate.
        return ExtractJsonMessage(body) ?? Truncate(body);
    }

    /// <summary>
    /// Extracts the message from a JSON body: the text when the server answers with JSON
    /// (<c>text/plain</c>), the ProblemDetails reason (<c>detail</c>, <c>title</c>) or the
    /// concatenation of field errors (ValidationProblem). Returns <c>null</c> when the
    /// body does not start with a quote or object and, therefore, is not JSON.
    /// </summary>
    internal static string? ExtractJsonMessage(string body)
    {
        // Arrays, numbers and plain text return null here, so the caller falls back to the
        // truncated body.
        if (body[0] is not ('"' or '{'))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            if (root.ValueKind == JsonValueKind.String)
            {
                return root.GetString();
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Keys are tried in this order and matched case-insensitively; only string values
            // count, so a numeric detail is skipped.
            var message = GetString(root, "detail")
                          ?? GetString(root, "title")
                          ?? GetString(root, "message")
                          ?? GetString(root, "error");

            // For example {"title":"Invalid","errors":{"Name":["Required","Too
            // long"],"Age":"Bad"}} yields "Required\nToo long\nBad"; non-array values use their
            // ToString.
            if (TryGetProperty(root, "errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
            {
                var joined = new StringBuilder();
                foreach (var property in errors.EnumerateObject())
                {
                    IEnumerable<string> entries = property.Value.ValueKind == JsonValueKind.Array
                        ? property.Value.EnumerateArray().Select(v => v.ToString())
                        : [property.Value.ToString()];

                    foreach (var entry in entries)
                    {
                        // The newline goes only between entries, never before the first.
                        joined.Append(joined.Length > 0 ? "\n" : string.Empty).Append(entry);
                    }
                }

                // Field errors are more useful than the generic ProblemDetails reason.
                if (joined.Length > 0)
                {
                    return joined.ToString();
                }
            }

            // Null when none of the keys hold a string, so the caller uses the truncated body.
            return message;
        }
        catch (JsonException)
        {
            // A body that starts with '{' or '"' but is not valid JSON is treated as not JSON.
            return null;
        }
    }

    private static string? GetString(JsonElement element, string name)
    {
        return TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Linear, case-insensitive scan; when names differ only by case the first one in the document
    /// wins.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static string Truncate(string text)
    {
        // For example a 2500-character body becomes its first 2000 characters plus "…", 2001 in
        // all.
        return text.Length <= MaxErrorMessageLength
            ? text
            : text[..MaxErrorMessageLength] + "…";
    }

    /// <summary>
    /// Creates a synthetic response from a connection exception, so that
    /// <see cref="HttpResponseWrapper{T}.HttpResponseMessage"/> is not <c>null</c>.
    /// </summary>
    private static HttpResponseWrapper<T> NetworkError<T>(
        HttpStatusCode status,
        Exception exception,
        HttpRequestMessage request)
    {
        // The content carries the exception message, so GetBody on a network failure returns that
        // text.
        var httpResponseMessage = new HttpResponseMessage(status)
        {
            Content = new StringContent(exception.Message),
            ReasonPhrase = exception.Message,
            RequestMessage = request
        };

        return new HttpResponseWrapper<T>(default, true, httpResponseMessage, exception.Message, exception);
    }

    private static Uri ParseBaseUri(string baseUriServer)
    {
        if (string.IsNullOrWhiteSpace(baseUriServer))
        {
            throw new ArgumentException(
                "La URL base del servidor no puede ser nula o vacía.",
                nameof(baseUriServer));
        }

        if (!Uri.TryCreate(baseUriServer, UriKind.Absolute, out var uri) || !IsHttp(uri))
        {
            throw new ArgumentException(
                $"La URL base del servidor debe ser una URL HTTP/HTTPS absoluta. Valor recibido: '{baseUriServer}'.",
                nameof(baseUriServer));
        }

        // A base path without a trailing slash gets one, so relative endpoints are appended below
        // its last segment instead of replacing it.
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri, uri.AbsolutePath + "/");
    }

    /// <summary>
    /// Server-relative URLs (<c>"api/groups"</c>, <c>"/api/groups"</c>) are resolved against the
    /// base URL: the slash is removed so the endpoint is appended below the base path
    /// (without it, <c>new Uri(base, "/api")</c> would discard the path <c>/api-test</c>).
    /// Absolute URLs are only accepted with the <c>http</c> or <c>https</c> scheme.
    /// </summary>
    private Uri BuildUri(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("La URL del endpoint no puede ser nula o vacía.", nameof(url));
        }

        var target = url.Trim();
        // Anything without "://" before its query or fragment is treated as relative, so a value
        // like "mailto:x" is resolved under the base instead of rejected, and a return link in the
        // query leaves the endpoint relative.
        if (target.StartsWith('/') || !target.Split('?', '#')[0].Contains("://", StringComparison.Ordinal))
        {
            return new Uri(_baseUri, target.TrimStart('/'));
        }

        if (!Uri.TryCreate(target, UriKind.Absolute, out var absolute) || !IsHttp(absolute))
        {
            throw new ArgumentException(
                $"La URL absoluta del endpoint debe usar HTTP/HTTPS. Valor recibido: '{target}'.",
                nameof(url));
        }

        return absolute;
    }

    private static bool IsHttp(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Order: explicit argument, then DefaultLanguage, then the current UI culture; the invariant
    /// culture has an empty name, hence "en".
    /// </summary>
    private string ResolveLanguage(string? language)
    {
        if (!string.IsNullOrWhiteSpace(language))
        {
            return language;
        }

        if (!string.IsNullOrWhiteSpace(_options.DefaultLanguage))
        {
            return _options.DefaultLanguage;
        }

        var cultureName = CultureInfo.CurrentUICulture.Name;
        return string.IsNullOrEmpty(cultureName) ? "en" : cultureName;
    }

    private static MultipartFormDataContent BuildMultipartContent(
        List<IBrowserFile> files,
        string fieldName,
        IDictionary<string, string?>? fields)
    {
        // An empty list is allowed and produces a form with only the extra fields.
        ArgumentNullException.ThrowIfNull(files);

        var form = new MultipartFormDataContent();

        if (fields != null)
        {
            foreach (var (name, value) in fields)
            {
                // Fields are added before the files; a null value is sent as an empty string
                // rather than omitted.
                form.Add(new StringContent(value ?? string.Empty), name);
            }
        }

        foreach (var file in files)
        {
            // Passing the file's own size as the limit lifts the default maximum of
            // OpenReadStream, so a large file does not throw for exceeding it.
            var streamContent = new StreamContent(file.OpenReadStream(file.Size));
            // An unparsable content type leaves the part without a Content-Type header instead of
            // failing.
            if (MediaTypeHeaderValue.TryParse(file.ContentType, out var contentType))
            {
                streamContent.Headers.ContentType = contentType;
            }

            // Every file shares one part name, falling back to "files" when fieldName is blank,
            // and keeps its own file name.
            form.Add(streamContent, string.IsNullOrWhiteSpace(fieldName) ? "files" : fieldName, file.Name);
        }

        return form;
    }
}
