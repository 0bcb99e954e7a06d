/*
 * Kinds of task activity: a comment or a history record.
 */
namespace TORTELIO.Storage.Server.Dal.Projects
{
    public enum ProjectTaskActivityType
    {
        Comment = 1,
        History = 2
    }
}
