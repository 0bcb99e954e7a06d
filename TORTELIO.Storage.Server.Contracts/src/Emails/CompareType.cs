/*
 * MoreOrEqual (3) and LessOrEqual (5) equal Equal plus MoreThan or LessThan, though the type
 * carries no Flags attribute.
 */
namespace TORTELIO.Storage.Server.Contracts.Emails
{
    /// <summary>
    /// Тип сравнения
    /// </summary>
    public enum CompareType
    {
        Equal = 1,
        MoreThan = 2,
        LessThan = 4,
        MoreOrEqual = 3,
        LessOrEqual = 5
    }
}
