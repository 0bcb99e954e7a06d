/*
 * Document kinds; Unknown is the zero value, then Deleted and Default.
 */
namespace Bralanor.Search.Core.Documents
{
    public enum DocumentType
    {
        Unknown,
        Deleted,
        Default
    }
}
