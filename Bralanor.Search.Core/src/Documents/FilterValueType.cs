/*
 * Filter value kinds numbered 1 to 5; zero names no member.
 */
namespace Bralanor.Search.Core.Documents
{
    public enum FilterValueType
    {
        Int32 = 1,

        Int64 = 2,

        DateTime = 3,

        Float = 4,

        Double = 5
    }
}
