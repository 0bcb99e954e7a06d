namespace TORTELIO.Pages.Service.Options;

/// <summary>
/// Configuração de autenticação do módulo de páginas.
/// </summary>
public sealed class AuthOptions
{
    /// <summary>
    /// URL de login para redirecionamento quando não autenticado.
    /// </summary>
    public string LoginUrl { get; set; }

    /// <summary>
    /// Parâmetro de query string para URL de retorno após login.
    /// </summary>
    public string LoginReturnParam { get; set; }

    /// <summary>
    /// Segundos que um resultado da validação do token pode ser reutilizado
    /// para um token idêntico. Default: 15.
    /// </summary>
    public int CacheSeconds { get; set; } = 15;

    /// <summary>
    /// Base pública do portal usada em links compartilháveis (e-mail de convite de página).
    /// </summary>
    public string Ks24PublicUrl { get; set; }
}
