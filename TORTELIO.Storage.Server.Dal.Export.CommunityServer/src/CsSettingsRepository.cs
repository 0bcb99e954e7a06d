using System;
using Dapper;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer
{
    /// <summary>
    /// Login cookie settings of a tenant (or of one of its users) in the export source's MySQL
    /// database (ConnectionStrings:CommunityServer), kept as JSON under the id "CookieSettings".
    /// </summary>
    public sealed class CsSettingsRepository : ICsSettingsRepository
    {
        readonly IConfiguration _configuration;

        public CsSettingsRepository(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public TenantCookieSettings GetForTenant(int tenantId, Guid? userId = null)
        {
            using (var connection = new MySqlConnection(_configuration.GetConnectionString("CommunityServer")))
            {
                var json = connection.QueryFirstOrDefault<string>(
                    "SELECT data FROM webstudio_settings WHERE tenantid = @tenantId AND id = 'CookieSettings' AND userid = @userId",
                    new { tenantId, userId = (userId ?? Guid.Empty).ToString() });
                return json == null ? new TenantCookieSettings() : JsonConvert.DeserializeObject<TenantCookieSettings>(json);
            }
        }

        /// <summary>
        /// A lifetime of 0 minutes means the cookie does not expire.
        /// </summary>
        public DateTime GetExpiresTime(int tenantId)
        {
            var settings = GetForTenant(tenantId);
            return settings.LifeTime > 0 ? DateTime.UtcNow.AddMinutes(settings.LifeTime) : DateTime.MaxValue;
        }
    }
}
