namespace TORTELIO.Pages.Service.Options;

/// <summary>
/// Política HTTP compartilhada para integrações síncronas externas.
/// </summary>
public sealed class ExternalHttpOptions
{
    /// <summary>
    /// Defaults are a 2 s connect timeout and a 5 s read timeout. MaxAttempts counts the first try,
    /// so 2 allows one retry after a 150 ms backoff.
    /// </summary>
    public int ConnectTimeoutMs { get; set; } = 2000;
    public int ReadTimeoutMs { get; set; } = 5000;
    public int MaxAttempts { get; set; } = 2;
    public int BackoffMs { get; set; } = 150;
}
