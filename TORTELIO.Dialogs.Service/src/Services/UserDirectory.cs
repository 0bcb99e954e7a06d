/*
 * Resolves user display data through the solnolix client and keeps each UserDto in the memory
 * cache under a key built from the user id alone, so entries are shared across callers whatever
 * credentials they used. Batch lookups serve cached users first and fetch the rest in one call,
 * searches also fill the cache, and profiles are always fetched fresh.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Solnolix;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Пользователи solnolix для показа в чатах: имена и аватары добираются батчем и кэшируются,
/// чтобы лента не дёргала ядро на каждое сообщение.
/// </summary>
public sealed class UserDirectory: IUserDirectory
{
    const int SearchSize = 20;

    readonly IKs24Client _solnolix;
    readonly IMemoryCache _cache;
    readonly TimeSpan _ttl;

    public UserDirectory (IKs24Client solnolix, IMemoryCache cache, IOptions<DialogsOptions> options)
    {
        _solnolix = solnolix ?? throw new ArgumentNullException (nameof (solnolix));
        _cache = cache ?? throw new ArgumentNullException (nameof (cache));
        // Entry lifetime in minutes comes from options, defaults to 10 and is never below 1; a
        // setting of 0 or -5 gives one minute.
        _ttl = TimeSpan.FromMinutes (Math.Max (1, options?.Value?.UserCacheMinutes ?? 10));
    }

    public async Task<IReadOnlyList<UserDto>> GetUsersAsync (
        Ks24Credentials credentials, IReadOnlyCollection<long> ids, CancellationToken cancellationToken)
    {
        if (ids == null || ids.Count == 0)
            return Array.Empty<UserDto> ();

        var result = new List<UserDto> ();
        var missing = new List<long> ();
        // Ids are deduplicated, and the result lists cache hits first, then loaded users in the
        // client's order, not in the order of ids.
        foreach (var id in ids.Distinct ()) {
            if (_cache.TryGetValue (Key (id), out UserDto? cached))
                result.Add (cached!);
            else
                missing.Add (id);
        }
        if (missing.Count > 0) {
            // Ids the client does not return are left out of the result and not cached, so they
            // are requested again on the next call.
            var loaded = await _solnolix.GetUsersAsync (credentials, missing, cancellationToken).ConfigureAwait (false);
            foreach (var user in loaded) {
                _cache.Set (Key (user.Id), user, _ttl);
                result.Add (user);
            }
        }
        return result;
    }

    public async Task<IReadOnlyList<UserDto>> SearchAsync (
        Ks24Credentials credentials, string? query, CancellationToken cancellationToken)
    {
        // The query is trimmed and at most SearchSize (20) users are requested; each hit is cached
        // so a later GetUsersAsync can skip the client.
        var users = await _solnolix.SearchUsersAsync (credentials, query?.Trim (), SearchSize, cancellationToken)
            .ConfigureAwait (false);
        foreach (var user in users)
            _cache.Set (Key (user.Id), user, _ttl);
        return users;
    }

    public async Task<UserProfileDto> GetProfileAsync (
        Ks24Credentials credentials, long userId, CancellationToken cancellationToken)
    {
        var profile = await _solnolix.GetProfileAsync (credentials, userId, cancellationToken).ConfigureAwait (false);
        // Profiles bypass the cache; a null from the client becomes NotFound.
        return profile ?? throw DialogsException.NotFound ("Пользователь не найден");
    }

    static string Key (long id) => "dialogs-user:" + id;
}
