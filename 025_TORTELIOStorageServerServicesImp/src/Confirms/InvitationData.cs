using System;

namespace TORTELIO.Storage.Server.Services.Impl.Confirms
{
    /// <summary>
    /// An invitation: its code, its name and the date it stops working.
    /// </summary>
    public class InvitationData
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public DateTime? Date { get; set; }
    }
}
