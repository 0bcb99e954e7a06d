/*
 * Declares lookups for a tenant's cookie settings and expiry time, keyed by tenant id.
 */
using System;
using TORTELIO.Storage.Server.Dal.Impl;

namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer
{
    public interface ICsSettingsRepository
    {
        /// <summary>
        /// The userId argument defaults to null when callers leave it out.
        /// </summary>
        TenantCookieSettings GetForTenant (int tenantId, Guid? userId = null);

        DateTime GetExpiresTime (int tenantId);
    }
}
