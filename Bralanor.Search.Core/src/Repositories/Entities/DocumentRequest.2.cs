using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Repositories.Entities
{
    /// <summary>
    /// Запрос документов
    /// </summary>
    public sealed class DocumentRequest
    {
        /// <summary>
        /// IsShort is true unless the caller sets it otherwise.
        /// </summary>
        public DocumentRequest()
        {
            IsShort = true;
        }

        /// <summary>
        /// Количество документов от 0.
        /// null - без ограничений
        /// </summary>
        public int? Top;

        public DateTime? TimeStampFrom;
        public DateTime? TimeStampTo;
        public DateTime? PublishStampFrom;
        public DateTime? PublishStampTo;

        public List<long> Ids;
        public long[] ArrayIds;
        public bool? IsShort;

        /// <summary>
        /// !! COMPAT
        /// </summary>
        public string Shard;
    }
}
