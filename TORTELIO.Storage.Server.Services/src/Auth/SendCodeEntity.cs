namespace TORTELIO.Storage.Server.Services.Auth
{
    /// <summary>
    /// Asks for a confirmation code by phone or by email for one device.
    /// </summary>
    public class SendCodeEntity
    {
        public string Email { get; set; }

        public string Phone { get; set; }

        public string DeviceId { get; set; }

        public string UserPassword { get; set; }
    }
}
