/*
 * Two answer block kinds; TEXT_CARDS has the underlying value 0.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum AnswerBlockType
    {
        TEXT_CARDS,
        CHART
    }
}
