/*
 * Node for a group in a parsed query. Only the parameterless constructor sets ItemType to Group;
 * the other constructors leave it at its default.
 */
namespace Bralanor.Search.Core.Queries.Containers
{
    class GroupContainer : ItemContainerBase
    {
        public GroupContainer()
        {
            this.ItemType = ItemType.Group;
        }


        public GroupContainer(int startIndex) : base(startIndex)
        {
        }

        public GroupContainer(int startIndex, int endIndex, string value, string name) : base(startIndex, endIndex, value, name)
        {
        }
    }
}
