using System;

namespace TORTELIO.Storage.Server.Services.Impl.Confirms
{
    /// <summary>
    /// An invitation: its code, its name, the date it stops working and the customer it leads to.
    /// </summary>
    public class InvitationData
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public DateTime? Date { get; set; }

        public int? CustomerId { get; set; }
    }
}
