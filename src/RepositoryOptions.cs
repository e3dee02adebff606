using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Pelremex.Shared.Repository;

/// <summary>
/// Options for <see cref="IRepository"/>.
/// </summary>
public sealed class RepositoryOptions
{
    /// <summary>
    /// Message culture.
    /// When it is <c>null</c>, the current culture is used according to BCP 47: <c>"es-ES"</c>, <c>"en-US"</c>, etc.
    /// </summary>
    public string? DefaultLanguage { get; set; }

    /// <summary>
    /// JSON serialization options used to serialize the requests and deserialize the responses.
    /// By default they are <see cref="JsonSerializerDefaults.Web"/> (camelCase and case-insensitive).
    /// </summary>
    public JsonSerializerOptions JsonSerializerOptions { get; set; }
        = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// When <c>false</c> (the default), connection exceptions (<see cref="HttpRequestException"/>
    /// and connect timeouts) are intercepted: the wrapper comes back with
    /// <see cref="HttpResponseWrapper{T}.Error"/> at <c>true</c> and a synthetic
    /// <see cref="HttpResponseWrapper{T}.HttpResponseMessage"/>, instead of propagating the
    /// exception. Client timeouts configured with <c>HttpClient.Timeout</c> (and not with a
    /// cancellation token) are intercepted too. When <c>true</c>, every exception propagates.
    /// </summary>
    public bool ThrowExceptions { get; set; }

    /// <summary>
    /// Name of the authentication scheme applied to the <c>Authorization</c> header
    /// when a token provider is configured. By default <c>Bearer</c>.
    /// </summary>
    public string AuthorizationScheme { get; set; } = "Bearer";

    /// <summary>
    /// Callback invoked over each <see cref="HttpRequestMessage"/> right before being
    /// sent: ideal for injecting headers (e.g. <c>Tenant</c>) without creating a custom
    /// <see cref="HttpClient"/>.
    /// </summary>
    public Action<HttpRequestMessage>? ConfigureRequest { get; set; }

    /// <summary>
    /// Registers source-generated JSON contexts (AOT), consulted in order before the reflection
    /// fallback, so the application's types stay trimmable and work even when
    /// <see cref="JsonSerializer"/> has reflection serialization disabled.
    /// </summary>
    public RepositoryOptions UseJsonContext(params IJsonTypeInfoResolver[] contexts)
    {
        ArgumentNullException.ThrowIfNull(contexts);

        var chain = JsonSerializerOptions.TypeInfoResolverChain;

        // Only when the chain is empty and no resolver is configured: the options do not include
        // the runtime reflection fallback by default (AOT trimming), so it is added here.
        var addFallback = chain.Count == 0 && JsonSerializerOptions.TypeInfoResolver == null;

        for (var i = 0; i < contexts.Length; i++)
        {
            // Inserted at the front in the given order, so these contexts take priority over
            // resolvers already in the chain; a null entry throws partway, leaving earlier ones
            // inserted.
            chain.Insert(i, contexts[i] ?? throw new ArgumentNullException(nameof(contexts)));
        }

        if (addFallback)
        {
            AddReflectionFallback(chain);
        }

        return this;
    }

    /// <summary>
    /// Makes <see cref="JsonSerializerOptions"/> read-only (required once it is used) and, when no
    /// resolver has been set and the application has not disabled reflection serialization, adds
    /// the reflection fallback: the repository receives DTOs from other modules that may have no
    /// source-generated context. <c>AddPelremexRepository</c> calls this as soon as the options are
    /// configured, so the DI singleton is already read-only when injected.
    /// </summary>
    internal void Freeze()
    {
        // Already-frozen options are left as they are; calling Freeze twice, from DI and from the
        // Repository constructor, is harmless.
        if (JsonSerializerOptions.IsReadOnly)
        {
            return;
        }

        // The fallback is added only when nothing was configured, so a resolver from
        // UseJsonContext or the consumer is never joined by reflection.
        if (JsonSerializerOptions.TypeInfoResolver == null)
        {
            AddReflectionFallback(JsonSerializerOptions.TypeInfoResolverChain);
        }

        // After this, setters on JsonSerializerOptions throw; the other properties of this class
        // stay writable but are read per request.
        JsonSerializerOptions.MakeReadOnly();
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = "Solo se usa si la aplicación tiene la reflexión JSON activa (JsonSerializer.IsReflectionEnabledByDefault); con ella desactivada el trimmer elimina esta rama.")]
    [UnconditionalSuppressMessage("AOT", "IL3050",
        Justification = "Igual que IL2026: rama protegida por JsonSerializer.IsReflectionEnabledByDefault.")]
    private static void AddReflectionFallback(IList<IJsonTypeInfoResolver> chain)
    {
        // With reflection disabled no resolver is added, and a type missing from the registered
        // contexts fails in GetTypeInfo at use time.
        if (JsonSerializer.IsReflectionEnabledByDefault)
        {
            chain.Add(new DefaultJsonTypeInfoResolver());
        }
    }
}
