/*
 * Two enums and a mutable settings class whose DbType and EsiaType properties default to postgre
 * and etd.
 */
namespace TORTELIO.Storage.Server.Processing.Host
{
    public enum DbType
    {
        mssql = 0,
        postgre = 1
    }

    public enum EsiaType
    {
        esia=0,
        saml2=1,
        etd=2,
        gasu=3,
        kerberos=4,
        gos=5
    }

    public sealed class AppConfig
    {
        public DbType DbType { get; set; } = DbType.postgre;
        public EsiaType EsiaType { get; set; } = EsiaType.etd;
    }
}
