/*
 * Runs once at host start to seed the database with a SAML2 configuration from the Saml2
 * configuration section. It does this only when no active SAML2 record exists yet. The direct
 * children of the section become a key/value map, and their keys are prefixed with "Saml2:" and
 * serialized to JSON. The pfx file the section points to, if found, is stored as bytes together
 * with its password. Repository failures are logged as warnings instead of stopping the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Auth.Entities;

namespace TORTELIO.Sso.Api.Host.Services;

public sealed class Saml2ConfigurationBootstrapHostedService : IHostedService
{
    /// <summary>
    /// Prefix written in front of every stored key unless the key already carries it, in any letter
    /// case.
    /// </summary>
    private const string Saml2Prefix = "Saml2:";

    private readonly IAuthConfigurationRepository _repository;
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly IHostEnvironment _environment;

    public Saml2ConfigurationBootstrapHostedService(
        IAuthConfigurationRepository repository,
        IConfiguration configuration,
        ILogger<Saml2ConfigurationBootstrapHostedService> logger,
        IHostEnvironment environment)
    {
        _repository = repository;
        _configuration = configuration;
        _logger = logger;
        _environment = environment;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        AuthConfiguration existing;
        try
        {
            // If the lookup itself fails, the import is skipped completely, so nothing is inserted
            // while the database state is unknown.
            existing = _repository.GetActiveByType(AuthConfigurationType.Saml2);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Не удалось проверить наличие Saml2-конфигурации в БД");
            return Task.CompletedTask;
        }

        // An existing active record always wins; configuration values are only a first-run seed
        // and never replace it.
        if (existing != null)
        {
            _logger.LogInformation("Активная Saml2-конфигурация уже существует (Id={Id}), импорт пропущен.", existing.Id);
            return Task.CompletedTask;
        }

        var saml2Section = _configuration.GetSection("Saml2");
        if (!saml2Section.Exists())
        {
            _logger.LogWarning("Секция Saml2 в конфигурации не найдена, импорт невозможен.");
            return Task.CompletedTask;
        }

        // Only direct children are taken; a child that has its own subsection contributes a null
        // value.
        var settings = saml2Section
            .GetChildren()
            .ToDictionary(x => x.Key, x => x.Value);

        if (settings.Count == 0)
        {
            _logger.LogWarning("Секция Saml2 пуста, импорт пропущен.");
            return Task.CompletedTask;
        }

        var normalized = AddPrefix(settings);
        var json = System.Text.Json.JsonSerializer.Serialize(normalized);

        // The row starts inactive and becomes active only after every other Saml2 row has been
        // deactivated below.
        var configuration = new AuthConfiguration
        {
            Type = AuthConfigurationType.Saml2,
            Json = json,
            Pfx = TryLoadPfx(settings),
            PfxPassword = settings.TryGetValue("SigningCertificatePassword", out var password) ? password : null,
            IsActive = false
        };

        try
        {
            // Order matters: the insert supplies the Id, every other Saml2 row except that Id is
            // deactivated, then this row is flipped to active and saved. If a step throws, the
            // inserted row can remain inactive and only the warning below is logged.
            var inserted = _repository.Insert(configuration);
            _repository.DeactivateAllExcept(AuthConfigurationType.Saml2, inserted.Id);

            inserted.IsActive = true;
            inserted = _repository.Update(inserted);

            _logger.LogInformation("Импорт Saml2-конфигурации выполнен (Id={Id}).", inserted.Id);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Не удалось импортировать Saml2-конфигурацию из appsettings");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Relative paths are tried under the content root first, then under the application base
    /// directory, and duplicates collapse ignoring case when both roots are the same. Returns the
    /// bytes of the first existing file, or null when no path is configured, no candidate exists or
    /// every read fails.
    /// </summary>
    private byte[] TryLoadPfx(IReadOnlyDictionary<string, string> settings)
    {
        if (!settings.TryGetValue("SigningCertificateFile", out var file) || string.IsNullOrWhiteSpace(file))
        {
            _logger.LogInformation("В Saml2-конфигурации не указан путь до pfx файла, импорт сертификата пропущен.");
            return null;
        }

        var candidates = new List<string>();
        if (Path.IsPathRooted(file))
        {
            candidates.Add(file);
        }
        else
        {
            candidates.Add(Path.Combine(_environment.ContentRootPath, file));
            candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
        }

        // A read error on one candidate is logged and the next candidate is tried.
        foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (File.Exists(path))
                {
                    _logger.LogInformation("Импортируем pfx из {Path}.", path);
                    return File.ReadAllBytes(path);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Не удалось прочитать pfx по пути {Path}.", path);
            }
        }

        _logger.LogWarning("Не удалось найти pfx файл {FileName} ни в одном из стандартных путей.", file);

        return null;
    }

    /// <summary>
    /// Blank keys are dropped, and keys that already start with "Saml2:" in any case are kept as
    /// they are. For example, Issuer becomes Saml2:Issuer and saml2:Issuer stays unchanged. The
    /// result compares keys ignoring case, so when two keys collide the later entry overwrites the
    /// earlier one.
    /// </summary>
    private static Dictionary<string, string> AddPrefix(IReadOnlyDictionary<string, string> settings)
    {
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in settings)
        {
            if (string.IsNullOrWhiteSpace(pair.Key))
            {
                continue;
            }

            var key = pair.Key.StartsWith(Saml2Prefix, StringComparison.OrdinalIgnoreCase)
                ? pair.Key
                : Saml2Prefix + pair.Key;

            normalized[key] = pair.Value;
        }

        return normalized;
    }
}
