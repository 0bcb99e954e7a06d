/*
 * Wraps another Swagger provider and keeps each OpenAPI document it produces in an in-memory cache
 * for ten minutes, so repeated requests skip regeneration.
 */
using System;
using Swashbuckle.AspNetCore.Swagger;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.OpenApi.Models;

namespace TORTELIO.Storage.Server.Api.Host
{
    internal sealed class CachingSwaggerProvider : ISwaggerProvider
    {
        readonly ISwaggerProvider _innerProvider;
        readonly IMemoryCache _cache;
        readonly string _cacheKey = "SwaggerDocument";

        public CachingSwaggerProvider (ISwaggerProvider innerProvider, IMemoryCache memoryCache)
        {
            _innerProvider = innerProvider;
            _cache = memoryCache;
        }

        public OpenApiDocument GetSwagger (string documentName, string host = null, string basePath = null)
        {
            // The key holds the fixed prefix plus every argument, including nulls, so each
            // distinct name, host and base path gets its own entry.
            var key = (_cacheKey, documentName, host, basePath);
            if (_cache.TryGetValue (key, out OpenApiDocument document))
                return document;

            var providedDocument = _innerProvider.GetSwagger (documentName, host, basePath);
            // The expiry counts from when the entry is stored; reads do not extend it.
            _cache.Set (key, providedDocument, TimeSpan.FromMinutes (10));
            return providedDocument;
        }
    }
}
