/*
 * Describes how an index is stored: its format and the fields that keep segment positions. Two
 * switches default to false unless an implementation overrides them.
 */
using Bralanor.Search.Core.Indexes.Entities;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Interfaces
{
    public interface IIndexFormatSettings
    {
        IndexFormat IndexFormat { get; }

        IReadOnlyList<string> SegmentPositionFields { get; }

        bool OpenLegacyBackups => false;

        bool BuildTermSnapshot => false;
    }
}
