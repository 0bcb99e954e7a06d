/*
 * Declares a sealed class with no members.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Settings
{
    public sealed class FeedbackRequest
    {
    }
}
