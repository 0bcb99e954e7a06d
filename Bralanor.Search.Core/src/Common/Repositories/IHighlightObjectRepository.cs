/*
 * Reads highlight objects and their changes; the change type is a flags enum, so New, Deleted and
 * Changed can combine.
 */
namespace Bralanor.Search.Core.Common.Repositories
{
    using System;
    using System.Collections.Generic;

    public interface IHighlightObjectRepository
    {
        List<HighlightObjectInfo> Get();
        List<HighlightObjectChanges> GetChanges();
    }

    [Flags]
    public enum HighlightObjectChangesType
    {
        New = 1,
        Deleted = 2,
        Changed = 4
    }
}
