/*
 * Declares no members, so an implementing class has nothing to provide.
 */
namespace TORTELIO.Storage.Dal.Projects
{
    public interface IProjectFlexibleTableLinkRepository
    {
    }
}
