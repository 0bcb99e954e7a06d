/*
 * Five job states with implicit values 0 to 4 in declaration order.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    /// <summary>Import job lifecycle.</summary>
    public enum ImportJobStatus
    {
        PENDING,
        RUNNING,
        DONE,
        FAILED,
        CANCELLED
    }
}
