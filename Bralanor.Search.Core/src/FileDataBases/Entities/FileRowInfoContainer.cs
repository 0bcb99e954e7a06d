/*
 * Pairs a row's position record with its index document.
 */
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.FileDataBases.Entities;

public sealed class FileRowInfoContainer
{
    public FileRowInfo RowInfo;
    public IndexDocument Document;
}
