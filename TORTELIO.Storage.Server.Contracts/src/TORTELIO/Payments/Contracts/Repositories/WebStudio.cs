/*
 * Declares an empty sealed class with no members or behavior.
 */
namespace TORTELIO.Payments.Contracts.Repositories
{
    public sealed class WebStudio
    {
    }
}
