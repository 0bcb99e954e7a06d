namespace TORTELIO.Pages.Service.Impl.Http;

/// <summary>
/// Имена именованных <c>HttpClient</c>.
/// </summary>
public static class Ks24HttpClientNames
{
    /// <summary>Клиент к API SOLNOLIX.</summary>
    public const string Solnolix = "pages-solnolix";

    /// <summary>Клиент документ-сервера.</summary>
    public const string DocumentServer = "pages-docserver";
}
