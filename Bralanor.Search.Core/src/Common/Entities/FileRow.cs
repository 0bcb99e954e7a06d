/*
 * Holds a row's raw bytes together with its numeric id.
 */
namespace Bralanor.Search.Core.Common.Entities;

public sealed class FileRow
{
    public byte[] bytes;
    public long id;
}
