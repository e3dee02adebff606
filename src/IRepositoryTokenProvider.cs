/*
 * Asynchronously yields a token that may be null, with cancellation support.
 */
namespace Pelremex.Shared.Repository
{
    public interface IRepositoryTokenProvider
    {
        ValueTask<string?> GetTokenAsync(CancellationToken cancellationToken = default);
    }
}
