using System.Net;

namespace Pelremex.Shared.Repository;

public class HttpResponseWrapper<T>
{
    /// <summary>
    /// Public constructor leaves ErrorMessage and Exception null; only the internal one fills them.
    /// </summary>
    public HttpResponseWrapper(T response, bool error, HttpResponseMessage httpResponseMessage)
    {
        Error = error;
        Response = response;
        HttpResponseMessage = httpResponseMessage;
    }

    internal HttpResponseWrapper(
        T response,
        bool error,
        HttpResponseMessage httpResponseMessage,
        string errorMessage,
        Exception? exception)
        : this(response, error, httpResponseMessage)
    {
        ErrorMessage = errorMessage;
        Exception = exception;
    }

    public bool Error { get; set; }

    public bool IsSuccess => !Error;

    public T? Response { get; set; }

    public HttpResponseMessage HttpResponseMessage { get; set; }

    /// <summary>
    /// Network failures return null even though the synthetic response carries 503 or 408, so
    /// callers can tell a real server status from one made up locally.
    /// </summary>
    public HttpStatusCode? StatusCode => IsNetworkError ? null : HttpResponseMessage?.StatusCode;

    /// <summary>
    /// Human readable error message. <c>null</c> on success.
    /// </summary>
    public string? ErrorMessage { get; internal set; }

    public Exception? Exception { get; internal set; }

    /// <summary>
    /// Indicates whether the call failed without reaching the server
    /// (connection refused, timeout, etc.).
    /// </summary>
    public bool IsNetworkError => Exception is HttpRequestException or TimeoutException;

    /// <summary>
    /// Reads the response body as text. Useful for endpoints that return
    /// <c>IResult</c> payloads marked as <c>matchedDataType: text/plain</c> in openapi.
    /// </summary>
    public Task<string> GetBody(CancellationToken cancellationToken = default)
    {
        // Content was buffered with ResponseContentRead, so reading it again after a typed read
        // still returns the body.
        return HttpResponseMessage.Content.ReadAsStringAsync(cancellationToken);
    }
}
