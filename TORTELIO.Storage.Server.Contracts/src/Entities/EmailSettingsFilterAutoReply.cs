/*
 * An auto-reply text with optional start and end dates and an IsAddressNotExists flag.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailSettingsFilterAutoReply
    {
        public DateTime? StartDate { get; set; }


        public DateTime? TillDate { get; set; }


        public string Text { get; set; }


        public bool IsAddressNotExists { get; set; }
    }
}
