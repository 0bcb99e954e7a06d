/*
 * The values are single bits (1, 2, 4), so Equal | Less gives 3.
 */
namespace Bralanor.Search.Core.Indexes.Requests
{
    public enum FilterCondition
    {
        Equal = 1,
        Less = 2,
        Great = 4,
    }
}
