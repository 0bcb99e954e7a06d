namespace TORTELIO.Storage.Server.Services.ServicesHealth.Entities
{
    /// <summary>
    /// Kind of a service whose health is reported.
    /// </summary>
    public enum ServiceType
    {
        Search
    }
}
