/*
 * Declares one cancellable async call that takes system and user text and returns a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObriTro;

public interface IAiProvider
{
    Task<string> AskAsync(string system, string user, CancellationToken ct = default);
}
