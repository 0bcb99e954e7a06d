/*
 * Marks an entity's change state: Default, New, Changed or Deleted.
 */
namespace Bralanor.Search.Core.Common.Entities
{
    public enum Status
    {
        Default,
        New,
        Changed,
        Deleted
    }
}
