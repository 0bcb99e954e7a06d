/*
 * Lists the index storage formats; Segment is 0, so it is the default value.
 */
namespace Bralanor.Search.Core.Indexes.Entities
{
    public enum IndexFormat
    {
        Segment,
        Legacy
    }
}
