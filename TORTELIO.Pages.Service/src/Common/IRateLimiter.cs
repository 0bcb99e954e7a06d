/*
 * Declares one yes-or-no check of whether calls under a given key are rate limited.
 */
namespace TORTELIO.Pages.Service.Common;

public interface IRateLimiter
{
    bool IsRateLimited(string key);
}
