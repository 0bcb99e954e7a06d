namespace TORTELIO.Storage.Server.Api.Host.Controllers.Payments
{
    /// <summary>
    /// Whether the user's paid period is still running.
    /// </summary>
    public enum UserTariffStatus
    {
        Active,
        Expired
    }
}
