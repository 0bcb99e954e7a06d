/*
 * Turns an id string into a nested relative path. Each of its first depth characters becomes a
 * folder name joined by separator, followed by the rest of the id, so ids sharing a prefix share
 * parent folders. The overload taking a file id keeps the whole remainder and appends separator
 * and file id. The other cuts the remainder so the path covers at most elementsCount characters of
 * the id.
 */
using System;
using System.Text;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public static class PathFileExt
    {
        public static string GetDirectory(this string folderId, string fileId, char separator = '/', int depth = 3, int elementsCount = 6)
        { 
            var id = folderId;
            if (folderId is null) throw new ArgumentNullException("FolderId");
            if (fileId is null) throw new ArgumentNullException("FileId");

            // Here elementsCountF is used only when depth is 1 or less; the depth>1 branch keeps
            // everything after the first depth characters.
            var elementsCountF = elementsCount > id.Length ? id.Length : elementsCount;

            var pathBuilder = new StringBuilder(id.Length * 2 + fileId.Length);
            if (depth > 1)
            {
                var flag = false;
                var ids = new char[depth];
                for (var i = 0; i < depth; i++)
                {
                    if (i >= id.Length)
                    {
                        flag = true;
                        break;
                    }

                    ids[i] = id[i];
                }

                if (!flag)
                {
                    // Example with depth 3: id "abcdefgh" and file "f1" give "a/b/c/defgh/f1"; an
                    // id of depth characters or fewer adds nothing here, giving "/f1".
                    var count = id.Length - depth;
                    if (count > 0)
                    {
                        pathBuilder.Append(string.Join(separator, ids));
                        pathBuilder.Append(separator);
                        pathBuilder.Append(id.Substring(depth, count));
                    }
                }
            }
            else
            {
                pathBuilder.Append(id.Substring(depth, elementsCountF));
            }

            pathBuilder.Append(separator);
            pathBuilder.Append(fileId);

            return pathBuilder.ToString();
        }

        public static string GetDirectory(this string id, char separator = '/', int depth = 3, int elementsCount = 6)
        {
            if (id is null) throw new ArgumentNullException(nameof(id));

            var elementsCountF = elementsCount > id.Length ? id.Length : elementsCount;

            var pathBuilder = new StringBuilder(id.Length * 2);
            if (depth > 1)
            {
                var flag = false;
                var ids = new char[depth];
                for (var i = 0; i < depth; i++)
                {
                    if (i >= id.Length)
                    {
                        flag = true;
                        break;
                    }

                    ids[i] = id[i];
                }

                if (!flag)
                {
                    // Example with depth 3 and elementsCount 6: "abcdefgh" gives "a/b/c/def",
                    // "abcd" gives "a/b/c/d", and ids of three characters or fewer give an empty
                    // string.
                    var count = elementsCountF - depth;
                    if (count > 0)
                    {
                        pathBuilder.Append(string.Join(separator, ids));
                        pathBuilder.Append(separator);
                        pathBuilder.Append(id.Substring(depth, count));
                    }
                }
            }
            else
            {
                // With depth 0 the result is the first elementsCount characters of the id, without
                // separators.
                pathBuilder.Append(id.Substring(depth, elementsCountF));
            }

            return pathBuilder.ToString();
        }
    }
}
