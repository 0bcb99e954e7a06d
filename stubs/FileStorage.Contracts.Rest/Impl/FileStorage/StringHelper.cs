// Stand-in for FileStorage.Contracts.Rest: the SHA-1 key of a text, as FileStorage.Core makes it.
namespace FileStorage.Contracts.Rest.Impl.FileStorage
{
    public static class StringHelper
    {
        public static string GetSha1Hash(this string value)
        {
            return global::FileStorage.Core.Helpers.StringHelper.GetSha1Hash(value);
        }
    }
}
