/*
 * Declares an asynchronous HTTP-style client contract. Each operation takes a URL, an optional
 * language string and a cancellation token, and returns an HttpResponseWrapper typed by the
 * expected response. The overloads pair typed forms with untyped ones whose wrapper carries
 * object. Further overloads send browser files or caller-built content.
 */
using Microsoft.AspNetCore.Components.Forms;

namespace Pelremex.Shared.Repository;

public interface IRepository
{
    Task<HttpResponseWrapper<object>> Delete(string url, string? language = null, CancellationToken cancellationToken = default);
    Task<HttpResponseWrapper<T>> Delete<T>(string url, string? language = null, CancellationToken cancellationToken = default);
    Task<HttpResponseWrapper<T>> Get<T>(string url, string? language = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Overloads with one type parameter send data of type T but declare no response type, so their
    /// wrapper is typed as object.
    /// </summary>
    Task<HttpResponseWrapper<object>> Post<T>(string url, T data, string? language = null, CancellationToken cancellationToken = default);
    Task<HttpResponseWrapper<TResponse>> Post<T, TResponse>(string url, T data, string? language = null, CancellationToken cancellationToken = default);
    Task<HttpResponseWrapper<object>> Put<T>(string url, T data, string? language = null, CancellationToken cancellationToken = default);
    Task<HttpResponseWrapper<TResponse>> Put<T, TResponse>(string url, T data, string? language = null, CancellationToken cancellationToken = default);
    Task<HttpResponseWrapper<object>> Patch<T>(string url, T data, string? language = null, CancellationToken cancellationToken = default);
    Task<HttpResponseWrapper<TResponse>> Patch<T, TResponse>(string url, T data, string? language = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes browser files under the form field named by fieldName, which defaults to files, plus
    /// optional named string fields.
    /// </summary>
    Task<HttpResponseWrapper<TResponse>> Post<TResponse>(
        string url,
        List<IBrowserFile> files,
        string? language = null,
        CancellationToken cancellationToken = default,
        string fieldName = "files",
        IDictionary<string, string?>? fields = null);

    Task<HttpResponseWrapper<TResponse>> Put<TResponse>(
        string url,
        List<IBrowserFile> files,
        string? language = null,
        CancellationToken cancellationToken = default,
        string fieldName = "files",
        IDictionary<string, string?>? fields = null);

    /// <summary>
    /// Lets callers pick any HttpMethod and pass their own HttpContent, which may be null.
    /// </summary>
    Task<HttpResponseWrapper<TResponse>> Send<TResponse>(
        HttpMethod method,
        string url,
        HttpContent? content = null,
        string? language = null,
        CancellationToken cancellationToken = default);
}
