using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Options;

/// <summary>
/// Configurações específicas da aplicação Pages.
/// </summary>
public sealed class PagesAppOptions
{
    /// <summary>
    /// URL de redirecionamento após importação bem-sucedida.
    /// </summary>
    public string RedirectUrl { get; set; }

    /// <summary>
    /// URL para consultar informações do usuário em site externo.
    /// </summary>
    public string ExternalUserInfoUrl { get; set; }

    /// <summary>
    /// Domínio para cookies.
    /// </summary>
    public string Domain { get; set; } = "localhost";

    /// <summary>Prefixo público da API. Default `/app`.</summary>
    public string PublicApiPrefix { get; set; } = "/app";

    /// <summary>Origens CORS permitidas.</summary>
    public IList<string> CorsAllowedOrigins { get; } = new List<string> ();

    /// <summary>Limite de corpo HTTP em bytes. Default de 20 MiB.</summary>
    public long MaxRequestBodySize { get; set; } = 20971520;

    /// <summary>
    /// Each nested options block is created up front, so it is never null when its configuration
    /// section is missing.
    /// </summary>
    public ModuleSettingsOptions Modules { get; set; } = new ModuleSettingsOptions();

    public ExternalHttpOptions ExternalHttp { get; set; } = new ExternalHttpOptions();

    public FileStorageOptions Files { get; set; } = new FileStorageOptions();

    public DocumentServerOptions DocumentServer { get; set; } = new DocumentServerOptions();

    public PageImportOptions Import { get; set; } = new PageImportOptions();

    /// <summary>
    /// URL de participação em convites de workspace.
    /// </summary>
    public string InvitationUrl { get; set; }

    /// <summary>
    /// Horas de expiração do token de convite de workspace. Default 24h.
    /// </summary>
    public int InvitationTokenExpirationHours { get; set; } = 24;

    /// <summary>
    /// Encaminha o identificador do dispositivo ao admin no login. Default false.
    /// </summary>
    public bool ForwardDeviceUidToAdmin { get; set; }

    /// <summary>
    /// Opções de autenticação do Pages (timeout + URL de login).
    /// </summary>
    public AuthOptions Auth { get; set; } = new AuthOptions();

    /// <summary>
    /// Configurações de autenticação cookie.
    /// </summary>
    public bool AuthCookieHttpOnly { get; set; } = true;
}
