/*
 * Eighteen query condition kinds with implicit values starting at 0; inserting a member mid-list
 * renumbers every later member.
 */
namespace Bralanor.Search.Core.Queries.Containers
{
    enum ConditionType
    {
        WhiteSpace,
        And,
        Or,
        AndNot,
        Not,
        After,
        Before,
        Gt,
        Lt,
        WordDistance,
        WordForm,
        WordDistanceBothWay,
        WordDistanceBefore,
        WordDistanceAfter,
        Quot,
        OrWhiteSpace,
        ParagraphDistance,
        SentenceDistance
    }
}
