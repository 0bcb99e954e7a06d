/*
 * An unassigned value reads as NotEqual (0), not Equal (1).
 */
namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
    public enum EmailFilterCondition
    {
        NotEqual = 0,
        Equal = 1,
        ForAllTrue = 2
    }
}
