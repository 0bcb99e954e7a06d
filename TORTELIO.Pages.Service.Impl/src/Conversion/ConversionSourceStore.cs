/*
 * Keeps uploaded byte content in memory under a random token, together with a file name and an
 * expiry time, in a concurrent dictionary that compares tokens ordinally. Add first sweeps out
 * expired entries and then stores the new one. Get drops an expired entry when it is looked up.
 * Remove deletes an entry on demand.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TORTELIO.Pages.Service.Conversion;

namespace TORTELIO.Pages.Service.Impl.Conversion {
    public sealed class ConversionSourceStore : IConversionSourceStore {
        private readonly ConcurrentDictionary<string, ConversionSource> _sources =
            new ConcurrentDictionary<string, ConversionSource>(StringComparer.Ordinal);

        public string Add(byte[] content, string fileName, TimeSpan lifetime) {
            ArgumentNullException.ThrowIfNull(content);
            RemoveExpired();

            // 32 random bytes give a 64-character hex token. It is lowercased, and because lookups
            // compare ordinally, an uppercased copy of a token will not match.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _sources[token] = new ConversionSource {
                Content = content,
                FileName = string.IsNullOrWhiteSpace(fileName) ? "source" : fileName,
                ExpiresAt = DateTime.UtcNow.Add(lifetime)
            };
            return token;
        }

        public ConversionSource Get(string token) {
            if (string.IsNullOrEmpty(token) || !_sources.TryGetValue(token, out var source)) {
                return null;
            }
            // The check uses <=, so an entry added with a zero or negative lifetime is never
            // returned.
            if (source.ExpiresAt <= DateTime.UtcNow) {
                _sources.TryRemove(token, out _);
                return null;
            }
            return source;
        }

        public void Remove(string token) {
            if (!string.IsNullOrEmpty(token)) {
                _sources.TryRemove(token, out _);
            }
        }

        private void RemoveExpired() {
            var now = DateTime.UtcNow;
            // Enumerating a ConcurrentDictionary while removing from it does not throw.
            foreach (var pair in _sources) {
                if (pair.Value.ExpiresAt <= now) {
                    _sources.TryRemove(pair.Key, out _);
                }
            }
        }
    }
}
