/*
 * Describes a paged, sortable email listing request, its optional search filters, and a helper
 * that turns a comparison kind into an operator string. GetEmailMessageRequest names a folder and
 * user with offset, size and sort settings, and may narrow the listing to ids or external ids.
 * SearchEmailContext adds text, date, size, label, flag and folder filters. HasQuery tells text
 * search apart from the other filters.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class GetEmailMessageRequest
    {
        /// <summary>
        /// FolderId, SortOrder and the search context may all be null, so a request can leave the
        /// folder, sort mode and filters unset.
        /// </summary>
        public long? FolderId { get; set; }

        public User User { get; set; }

        public int Offset { get; set; }

        public int Size { get; set; }

        public SortMode? SortOrder { get; set; }

        public string SortOrderField { get; set; }

        public List<long> ExternalIds { get; set; }

        public List<long> Ids { get; set; }

        public bool IsFirst { get; set; }

        public bool IsApi { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include child messages.
        /// </summary>
        public bool IncludeChildren { get; set; }

        /// <summary>
        /// Search parameters for Folder
        /// </summary>
        public SearchEmailContext SearchContext { get; set; }
    }

    public sealed class SearchEmailContext
    {
        public string Query { get; set; }

        public string From { get; set; }

        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// True when any of the five text fields has a non-whitespace character; dates, size,
        /// labels and flags are not counted, so a search by date alone gives false.
        /// </summary>
        public bool HasQuery => !string.IsNullOrWhiteSpace(Query) || !string.IsNullOrWhiteSpace(To) ||
                                 !string.IsNullOrWhiteSpace(Body) || !string.IsNullOrWhiteSpace(From) ||
                                 !string.IsNullOrWhiteSpace(Subject);

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? Size { get; set; }

        public CompareType CompareType { get; set; }

        public List<long> Labels { get; set; }

        public bool? HasAttachments { get; set; }

        public bool? WasRead { get; set; }

        public bool? IsImportant { get; set; }

        public bool NeedContinue { get; set; }

        public List<long> FolderIds { get; set; }
    }

    public static class CompareTypeExt
    {
        /// <summary>
        /// Maps each listed CompareType to its operator, e.g. LessOrEqual gives "&lt;=" and
        /// MoreThan gives "&gt;"; any other value keeps the initial "=", the same result as Equal.
        /// </summary>
        public static string GetConditionSing(this CompareType item)
        {
            var result = "=";
            switch (item)
            {
                case CompareType.Equal:
                    result = "=";
                    break;
                case CompareType.LessOrEqual:
                    result = "<=";
                    break;
                case CompareType.LessThan:
                    result = "<";
                    break;
                case CompareType.MoreThan:
                    result = ">";
                    break;
                case CompareType.MoreOrEqual:
                    result = ">=";
                    break;
            }

            return result;
        }
    }
}
