/*
 * How a filter condition compares: not equal (the zero default), equal, or all-true.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public enum EmailFilterCondition
    {
        NotEqual = 0,


        Equal = 1,


        ForAllTrue = 2,
    }
}
