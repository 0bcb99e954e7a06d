/*
 * Node for a word in a parsed query. Only the parameterless constructor sets ItemType to Word; the
 * other constructors leave it at its default.
 */
namespace Bralanor.Search.Core.Queries.Containers
{
    class WordContainer : ItemContainerBase
    {
        public WordContainer()
        {
            ItemType = ItemType.Word;
        }

        public WordContainer(int startIndex) : base(startIndex)
        {
        }

        public WordContainer(int startIndex, int endIndex, string value, string name) : base(startIndex, endIndex, value, name)
        {
        }
    }
}
