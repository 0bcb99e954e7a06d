/*
 * Resolves template image paths to asset metadata taken from two JSON manifests embedded in the
 * assembly. The constructor loads both manifests once. It merges "assets" from each into the card
 * map, and "previewAssets" from the form manifest only into the preview map. Later entries
 * overwrite earlier ones with the same key. Lookups match the original path exactly and
 * case-sensitively, and fall back to echoing the given path.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal.Json;
using TORTELIO.Pages.Service.Templates;
using TORTELIO.Pages.Service.Templates.Models;
namespace TORTELIO.Pages.Service.Impl.Templates
{
    public sealed class TemplateAssetResolver : ITemplateAssetResolver
    {
        /// <summary>
        /// Keyed by original image path and read-only after construction; the form manifest's
        /// entries override the page manifest's.
        /// </summary>
        private readonly IReadOnlyDictionary<string, JObject> _cardAssets;

        private readonly IReadOnlyDictionary<string, JObject> _previewAssets;

        private const string FallbackContentType = "image/jpeg";

        private const string ResourcePrefix = "TORTELIO.Pages.Service.Impl.Resources.";


        /// <summary>
        /// A missing manifest is logged and skipped rather than thrown, so the resolver can end up
        /// with empty maps; the logger may be null.
        /// </summary>
        public TemplateAssetResolver(ILogger<TemplateAssetResolver> logger)
        {
            var card = new Dictionary<string, JObject>(StringComparer.Ordinal);
            var preview = new Dictionary<string, JObject>(StringComparer.Ordinal);

            foreach (var name in new[] { "template-page-assets-manifest.json", "template-form-assets-manifest.json" })
            {
                var manifest = Load(name);
                if (manifest is null)
                {
                    logger?.LogWarning("Манифест изображений шаблонов {Name} не найден", name);
                    continue;
                }

                Merge(card, manifest["assets"] as JObject);
                if (name.StartsWith("template-form", StringComparison.Ordinal))
                {
                    Merge(preview, manifest["previewAssets"] as JObject);
                }
            }

            _cardAssets = card;
            _previewAssets = preview;
        }

        /// <summary>
        /// A blank path gives an empty DTO. An unknown path is echoed as both Src and Src2x with
        /// the JPEG fallback type. A known path takes every field from the manifest entry.
        /// </summary>
        public TemplateCardImageDto ResolveCardImage(string originalPath)
        {
            if (string.IsNullOrWhiteSpace(originalPath))
            {
                return new TemplateCardImageDto();
            }

            if (!_cardAssets.TryGetValue(originalPath, out var asset))
            {
                return new TemplateCardImageDto { Src = originalPath, Src2x = originalPath, ContentType = FallbackContentType };
            }

            return new TemplateCardImageDto
            {
                Src = PagesJson.GetString(asset, "src"),
                Src2x = PagesJson.GetString(asset, "src2x"),
                PlaceholderUrl = PagesJson.GetString(asset, "placeholderUrl"),
                Width = Int(asset, "width"),
                Height = Int(asset, "height"),
                ContentType = PagesJson.GetString(asset, "contentType")
            };
        }

        /// <summary>
        /// A blank or unknown path yields a DTO whose only field is Src, set to the input as given.
        /// </summary>
        public TemplateResponsiveImageDto ResolvePreviewImage(string originalPath)
        {
            if (string.IsNullOrWhiteSpace(originalPath) || !_previewAssets.TryGetValue(originalPath, out var asset))
            {
                return new TemplateResponsiveImageDto { Src = originalPath };
            }

            return new TemplateResponsiveImageDto
            {
                Src = PagesJson.GetString(asset, "src"),
                Src2x = PagesJson.GetString(asset, "src2x"),
                Width = Int(asset, "width"),
                Height = Int(asset, "height"),
                ContentType = PagesJson.GetString(asset, "contentType")
            };
        }

        private static JObject Load(string name)
        {
            var assembly = typeof(TemplateAssetResolver).Assembly;
            using var stream = assembly.GetManifestResourceStream(ResourcePrefix + name);
            if (stream is null)
            {
                return null;
            }

            using var reader = new StreamReader(stream);
            return PagesJson.ParseObject(reader.ReadToEnd());
        }

        /// <summary>
        /// Only object-valued entries are copied; a null or non-object section is ignored.
        /// </summary>
        private static void Merge(Dictionary<string, JObject> target, JObject source)
        {
            if (source is null)
            {
                return;
            }

            foreach (var property in source.Properties())
            {
                if (property.Value is JObject asset)
                {
                    target[property.Name] = asset;
                }
            }
        }

        /// <summary>
        /// Returns a value only for JSON integer tokens, so "640" as a string or 640.5 gives null.
        /// </summary>
        private static int? Int(JObject asset, string name)
        {
            var token = asset[name];
            return token is not null && token.Type == JTokenType.Integer ? token.Value<int>() : null;
        }
    }
}
