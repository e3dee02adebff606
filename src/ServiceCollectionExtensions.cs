using Microsoft.Extensions.DependencyInjection;

namespace Pelremex.Shared.Repository;

/// <summary>
/// Set of extension methods for registering <see cref="IRepository"/> in a
/// <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="Repository"/> as the <see cref="IRepository"/> implementation, resolving
    /// <c>HttpClient</c> from the service container. The server-relative endpoints
    /// (e.g. <c>"api/groups"</c>) are resolved against <paramref name="baseUriServer"/>.
    /// The <see cref="RepositoryOptions"/> instance is also registered so it can be injected or
    /// reused by consumers (e.g. with a named <c>HttpClient</c>).
    /// </summary>
    public static IServiceCollection AddPelremexRepository(
        this IServiceCollection services,
        string baseUriServer,
        Action<RepositoryOptions>? configure = null)
    {
        // Only services is checked here; configure may be null and is then skipped.
        ArgumentNullException.ThrowIfNull(services);

        if (string.IsNullOrWhiteSpace(baseUriServer))
        {
            throw new ArgumentException(
                "La URL base del servidor no puede ser nula o vacía.",
                nameof(baseUriServer));
        }

        // The options are configured and frozen once, before any request, so every scoped
        // Repository shares one read-only JsonSerializerOptions instance.
        var options = new RepositoryOptions();
        configure?.Invoke(options);
        // Freezing here also adds the reflection fallback when no resolver was set, so the
        // singleton injected elsewhere is already read-only and usable.
        options.Freeze();

        services.AddSingleton(options);
        // HttpClient must already be registered; the token provider is optional and, when absent,
        // no Authorization header is sent.
        services.AddScoped<IRepository>(provider => new Repository(
            provider.GetRequiredService<HttpClient>(),
            baseUriServer,
            options,
            provider.GetService<IRepositoryTokenProvider>()));

        return services;
    }

    /// <summary>
    /// Registers <see cref="Repository"/> using the base server URL configured in
    /// <see cref="ClientSetting"/> (see <see cref="ClientSetting.EnvironmentProduction"/>).
    /// </summary>
    public static IServiceCollection AddPelremexRepository(
        this IServiceCollection services,
        ClientSetting clientSetting,
        Action<RepositoryOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(clientSetting);

        // Address is null-checked because a deserialized ClientSetting may carry a null Address
        // despite the initializer.
        var baseUriServer = clientSetting.EnvironmentProduction
            ? clientSetting.Address?.Production
            : clientSetting.Address?.Development;

        // Fails at startup rather than on the first request when the chosen address is missing.
        if (string.IsNullOrWhiteSpace(baseUriServer))
        {
            throw new InvalidOperationException(
                "No se pudo resolver la URL base del servidor desde ClientSetting.");
        }

        return services.AddPelremexRepository(baseUriServer, configure);
    }
}
