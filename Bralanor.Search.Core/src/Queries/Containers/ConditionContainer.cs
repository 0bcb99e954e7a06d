/*
 * Carries one query operator and its raw text; the query helper maps ConditionType to an Occur and
 * reads distances from Value. Only the parameterless constructor sets ItemType.Condition here.
 */
namespace Bralanor.Search.Core.Queries.Containers
{
    internal class ConditionContainer : ItemContainerBase
    {
        public ConditionType ConditionType { get; set; }
        public ConditionContainer() : base() {
            ItemType = ItemType.Condition;
        }
        public ConditionContainer(int startIndex, ConditionType conditionType) : base(startIndex)
        {
            ConditionType = conditionType;
        }

        public ConditionContainer(int startIndex, int endIndex, string value, string name) : base(startIndex, endIndex, value, name)
        {
        }
    }
}
