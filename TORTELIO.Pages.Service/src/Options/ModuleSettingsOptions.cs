namespace TORTELIO.Pages.Service.Options;

/// <summary>
/// Configuração do cliente de configuração por módulo.
/// </summary>
public sealed class ModuleSettingsOptions
{
    /// <summary>Base URL do serviço de configuração (sem barra final).</summary>
    public string BaseUrl { get; set; }

    /// <summary>TTL do cache em memória em segundos. Default 30.</summary>
    public int CacheTtlSeconds { get; set; } = 30;

    /// <summary>
    /// Comportamento em falha da API de configuração: OPEN = permitir operação; CLOSE = negar.
    /// </summary>
    public string FailMode { get; set; } = "OPEN";
}
