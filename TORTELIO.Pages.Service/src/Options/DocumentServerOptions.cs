namespace TORTELIO.Pages.Service.Options;

/// <summary>
/// Configuração de integração com o document server embarcado.
/// </summary>
public sealed class DocumentServerOptions
{
    /// <summary>URL do document server.</summary>
    public string Url { get; set; }

    /// <summary>Segredo JWT do document server.</summary>
    public string Secret { get; set; }

    /// <summary>Cabeçalho que carrega o JWT.</summary>
    public string JwtHeader { get; set; } = "Authorization";

    /// <summary>Timeout das chamadas ao document server, em segundos. Default 300.</summary>
    public int TimeoutSeconds { get; set; } = 300;

    /// <summary>
    /// Aceitar certificados TLS inválidos do document server. Default false.
    /// </summary>
    public bool AllowInvalidCertificates { get; set; } = false;

    /// <summary>
    /// Base pública da aplicação usada para construir as URLs de arquivos
    /// lidas pelo document server.
    /// </summary>
    public string SourceBaseUrl { get; set; }

    /// <summary>
    /// Connection string do banco do portal.
    /// </summary>
    public string Ks24ConnectionString { get; set; }

    /// <summary>
    /// Seconds that document server settings stay cached. The default of 300 is 5 minutes.
    /// </summary>
    public int SettingsCacheSeconds { get; set; } = 300;
}
