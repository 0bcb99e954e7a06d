using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Helpers
{
    public static class TextFieldExtension
    {
        /// <summary>
        /// An indexed text field with the given name and value.
        /// </summary>
        public static IndexField GetField(this string name, string value)
        {
            return new IndexField(name, value);
        }
    }
}
