/*
 * Issues and checks RS256-signed JWT access and refresh tokens, creates client credentials and
 * authorization codes, and decrypts RSA-encrypted data. Key material is loaded lazily on first
 * use, from a signing certificate file or from a single .crt/.key pair found in configured
 * folders. Every issued pair is stored through the access token repository, and refreshing marks
 * the stored record Expired and adds a new Active record, so a refresh token works only once.
 * Validation checks the stored record's status before the signature and expiry.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using JWT;
using JWT.Algorithms;
using JWT.Exceptions;
using JWT.Serializers;
using Microsoft.IdentityModel.Tokens;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    public class OAuth20ServerService: IOAuth20ServerService
    {
        /// <summary>
        /// These five fields are filled only by Init and are read through the matching private
        /// properties below.
        /// </summary>
        private JwtEncoder _jwtEncoder;
        private JwtDecoder _jwtDecoder;
        private string _publicKey;
        private RSA _rsa;
        private JsonWebKey _jwk;
        
        private readonly IOAuth20ServerSettings _settings;
        private readonly IUserService _userService;
        private readonly IAccessTokenRepository _accessTokenRepository;

        /// <summary>
        /// Each key property calls Init first, so no method needs its own initialization call
        /// before using keys.
        /// </summary>
        private JwtEncoder JwtEncoder
        {
            get
            {
                Init();
                return _jwtEncoder;
            }
        }

        private JwtDecoder JwtDecoder
        {
            get
            {
                Init();
                return _jwtDecoder;
            }
        }

        private RSA DeCrypter
        {
            get
            {
                Init();
                return _rsa;
            }
        }

        private string PublicKey
        {
            get
            {
                Init();
                return _publicKey;
            }
        }

        private JsonWebKey Jwk
        {
            get
            {
                Init();
                return _jwk;
            }
        }

        private readonly object _sync = new object();
        
        
        public OAuth20ServerService(IOAuth20ServerSettings settings, IUserService userService, IAccessTokenRepository accessTokenRepository)
        {
            _settings = settings;
            _userService = userService;
            _accessTokenRepository = accessTokenRepository;
        }

        /// <summary>
        /// Double-checked lock on _jwtEncoder: it is assigned last, so a non-null value means every
        /// other key field has already been set.
        /// </summary>
        void Init()
        {
            if (_jwtEncoder == null)
            {
                lock (_sync)
                {
                    if (_jwtEncoder == null)
                    {
                        X509Certificate2 cert;
                        if (!string.IsNullOrEmpty(_settings.SigningCertificateFile))
                        {
                            string webConfigCertPath = _settings.SigningCertificateFile;

                            // A path that does not exist as given is tried again relative to the
                            // application base directory.
                            if (!File.Exists(webConfigCertPath))
                            {
                                string pathToBin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    _settings.SigningCertificateFile);
                                if (File.Exists(pathToBin))
                                    webConfigCertPath = pathToBin;
                            }

                            // If the file is found in neither place, the folder-based key pair is
                            // used instead.
                            if (!File.Exists(webConfigCertPath))
                            {
                                AutoInit(out cert);
                            }
                            else
                            {
                                cert = new X509Certificate2(webConfigCertPath);
                                // With a certificate file, the private key must come from that
                                // certificate.
                                _rsa = cert.GetRSAPrivateKey();
                            }
                        }
                        else
                        {
                            AutoInit(out cert);
                        }

                        // The public key is exposed as the Base64 of the certificate's raw public
                        // key bytes.
                        _publicKey  = Convert.ToBase64String(cert.GetPublicKey());
                        // Only public parameters are exported, so the JWK never holds private key
                        // data.
                        _jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(cert.GetRSAPublicKey().ExportParameters(false)));

                        var serializer = new JsonNetSerializer();
                        var urlEncoder = new JwtBase64UrlEncoder();
                        var validator = new JwtValidator(serializer, new UtcDateTimeProvider());
                        // One algorithm object serves both signing with the private key and
                        // verifying with the certificate's public key.
                        var algorithm = new RS256Algorithm(cert.GetRSAPublicKey(), _rsa);

                        _jwtDecoder = new JwtDecoder(serializer, validator, urlEncoder, algorithm);
                        _jwtEncoder = new JwtEncoder(algorithm, serializer, urlEncoder);

                    }
                }
            }
        }

        /// <summary>
        /// Loads the certificate and private key from CertPath and KeyPath; any missing setting,
        /// missing folder, or file count other than exactly one throws a 500 ApiException.
        /// </summary>
        void AutoInit(out X509Certificate2 cert)
        {
            if (string.IsNullOrWhiteSpace(_settings.CertPath) || string.IsNullOrWhiteSpace(_settings.KeyPath))
                throw new ApiException(ApiStatusCode.Status500InternalServerError, "Set CertPath or KeyPath settings");

            if (!Directory.Exists(_settings.CertPath) || !Directory.Exists(_settings.KeyPath))
                throw new ApiException(ApiStatusCode.Status500InternalServerError,
                    "Not found cert or key file by default path. Set CertFile or KeyFile.");

            var certs = Directory.GetFiles(_settings.CertPath, "*.crt").ToList();

            if (certs.Count == 0 || certs.Count > 1)
                throw new ApiException(ApiStatusCode.Status500InternalServerError,
                    "Incorrect crt files count in " + _settings.CertPath);

            var keys = Directory.GetFiles(_settings.KeyPath, "*.key").ToList();

            if (keys.Count == 0 || keys.Count > 1)
                throw new ApiException(ApiStatusCode.Status500InternalServerError,
                    "Incorrect key files count in " + _settings.KeyPath);

            cert = new X509Certificate2(certs.First());

            // Lines starting with "-" are the PEM begin and end markers; the rest are joined into
            // one Base64 string of the PKCS#8 key.
            var keyLines = File.ReadAllLines(keys.First()).Where(x => !x.StartsWith("-"));

            _rsa = RSA.Create();
            _rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(string.Join(null, keyLines)), out _);
        }

        /// <summary>
        /// SHA-512 yields 64 bytes, 88 Base64 characters; that Base64 text is Base64Url-encoded
        /// again, so it is always longer than the 63 characters kept. The new GUID makes each code
        /// differ for the same client.
        /// </summary>
        public string GetAuthorizationCode(string clientId)
        {
            var array = new ASCIIEncoding().GetBytes(string.Format("{0}_{1}", clientId, Guid.NewGuid()));
            using (var shaM = SHA512.Create())
                return Base64UrlEncoder.Encode(Convert.ToBase64String(shaM.ComputeHash(array))).Substring(0, 63);
        }

        /// <summary>
        /// Checks, in order, signature, token type, expiry, user existence and the stored record's
        /// Active status; every failure sets the same invalid_grant error object and returns false.
        /// </summary>
        public bool TryRefreshToken(string refreshToken, out TokenPair tokens, out object error)
        {
            tokens = null;
            error = null;

            Payload payload;
            try
            {
                // Only signature failures are caught; other decoding errors from the library reach
                // the caller.
                payload = JwtDecoder.DecodeToObject<Payload>(refreshToken);
                
            }
            catch (SignatureVerificationException)
            {
                error = new
                {
                    error = "invalid_grant"
                };

                return false;
            }


            if (payload.Type != "refresh")
            {
                error = new
                {
                    error = "invalid_grant"
                };

                return false;
            }
            
            
            // A token without an expiry claim skips this check.
            if (payload.Exp != null)
            {
                var dateTime = payload.Exp.Value.UnixTimeStampToDateTime();

                if (dateTime < DateTime.UtcNow)
                {
                    error = new
                    {
                        error = "invalid_grant"
                    };

                    return false;
                }
            }

            var user = _userService.GetByIds(new System.Collections.Generic.List<long> { payload.UserId }, false).FirstOrDefault();
            if (user == null)
            {
                error = new
                {
                    error = "invalid_grant"
                };

                return false;
            }

            // The stored record is looked up by the exact refresh token string, which ties the
            // refresh to the record it was issued with.
            var oldToken = _accessTokenRepository.GetByRefreshToken(refreshToken);
            if (oldToken == null || oldToken.Status != AccessTokenStatus.Active)
            {
                error = new
                {
                    error = "invalid_grant"
                };

                return false;
            }
            
            // This also expires the old record, so the same refresh token fails at the status
            // check next time.
            tokens = GetTokens(user, oldToken);
            return true;
        }

        /// <summary>
        /// Generates a random client id and secret of 32 bytes each; the buffer is refilled between
        /// the two, so they are independent.
        /// </summary>
        public AuthClient GetClientData(string returnUrl, string applicationKey, string name)
        {
            var rng = new RNGCryptoServiceProvider();
            var secret = new byte[32];
            
            rng.GetBytes(secret);
            
            var token = Base64UrlEncoder.Encode(Convert.ToBase64String(secret));
            
            rng.GetBytes(secret);
            
            var key = Base64UrlEncoder.Encode(Convert.ToBase64String(secret));

            return new TORTELIO.Storage.Server.Contracts.Models.AuthClient
            {
                ClientId = token,
                ClientSecret = key,
                ApplicationKey = applicationKey,
                Name = name,
                RedirectUrl = returnUrl
            };
        }
        
        /// <summary>
        /// Builds a new pair for the user, marks the old record Expired, and stores a new Active
        /// record that keeps the old application id and system name.
        /// </summary>
        TokenPair GetTokens(Contracts.Models.User user, AccessToken oldToken)
        {
            var expiredToken = DateTime.UtcNow.AddHours(_settings.AccessTokenExpiration);
            var payload = new Payload
            {
                Name = user.Name, UserId = user.Id, ExternalId = user.Contact.ExternalId, 
                Type = "access", 
                Exp = expiredToken.ToUnixTime()
            };

            // The refresh payload carries no ExternalId and uses RefreshTokenExpiration hours
            // instead of the access lifetime.
            var refreshToken = new Payload
            {
                Name = user.Name, UserId = user.Id, 
                Type = "refresh", 
                Exp = DateTime.UtcNow.AddHours(_settings.RefreshTokenExpiration).ToUnixTime()
            };

            var extraHeaders = new System.Collections.Generic.Dictionary<string, object>();

            var response = new TokenPair();
            response.AccessToken = JwtEncoder.Encode(extraHeaders, payload, new byte[0]);

            response.RefreshToken = JwtEncoder.Encode(extraHeaders, refreshToken, new byte[0]);
            
            oldToken.Status = AccessTokenStatus.Expired;
            
            _accessTokenRepository.Update(oldToken);
            
            // ExpiredAt records the access token's expiry, not the refresh token's.
            var token = new AccessToken
            {
                UserId = user.Id,
                ExpiredAt = expiredToken,
                ApplicationId = oldToken.ApplicationId,
                SystemName = oldToken.SystemName,
                Token = response.AccessToken,
                RefreshToken = response.RefreshToken,
                Status = AccessTokenStatus.Active
            };
            
            _accessTokenRepository.Add(token);
            
            return response;
        }

        /// <summary>
        /// The stored record is checked first, so a token unknown to the repository fails even with
        /// a valid signature; only a missing record or Disabled status is rejected at that step.
        /// </summary>
        public bool ValidateToken(string token, out Payload payload, out string message)
        {
            payload = null;
            message = string.Empty;
            
            var applicationToken = _accessTokenRepository.Get(token);
            if (applicationToken == null || applicationToken.Status == AccessTokenStatus.Disabled)
            {
                message = "Token is disabled";
                return false;
            }

            try
            {
                payload = JwtDecoder.DecodeToObject<Payload>(token);
            }
            catch (SignatureVerificationException)
            {
                message = "Not valid signature";
                return false;
            }

            // Expiry is compared against the current UTC time; a token without an expiry claim
            // passes.
            if (payload.Exp != null)
            {
                var dateTime = payload.Exp.Value.UnixTimeStampToDateTime();

                if (dateTime < DateTime.UtcNow)
                {
                    message = "Refresh token expired";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads user.Contact.ExternalId, so the user must have a Contact. Unlike GetTokens, it
        /// expires no earlier record.
        /// </summary>
        public AccessToken CreateToken(Contracts.Models.User user, Application application)
        {
            var expireToken = DateTime.UtcNow.AddHours(_settings.AccessTokenExpiration);

            var payload = new Payload
            {
                Name = user.Name, UserId = user.Id, ExternalId = user.Contact.ExternalId, 
                Type = "access", 
                Exp = expireToken.ToUnixTime()
            };

            var refreshToken = new Payload
            {
                Name = user.Name, UserId = user.Id,
                Type = "refresh", 
                Exp = DateTime.UtcNow.AddHours(_settings.RefreshTokenExpiration).ToUnixTime()
            };
            
            var extraHeaders = new System.Collections.Generic.Dictionary<string, object>();
            
            var accessToken = new AccessToken
            {
                UserId = user.Id,
                ExpiredAt = expireToken,
                ApplicationId = application.Id,
                SystemName = application.Name,
                Token = JwtEncoder.Encode(extraHeaders, payload, new byte[0]),
                RefreshToken = JwtEncoder.Encode(extraHeaders, refreshToken, new byte[0]),
                Status = AccessTokenStatus.Active
            };

            _accessTokenRepository.Add(accessToken);
            
            return accessToken;
        }

        /// <summary>
        /// Loads the user by id and throws a 400 ApiException when it is not found.
        /// </summary>
        public AccessToken CreateToken(long userId, Application application)
        {
            var user = _userService.GetByIds(new System.Collections.Generic.List<long> { userId }, false).FirstOrDefault();
            if (user == null)
                throw new ApiException(ApiStatusCode.Status400BadRequest, "User doesn't exists");

            return CreateToken(user, application);
        }

        /// <summary>
        /// Converts the configured hours to seconds, for example 24 hours gives 86400.
        /// </summary>
        public int AccessTokenExpiration()
        {
            return _settings.AccessTokenExpiration * 3600;
        }

        public string GetPublicKey()
        {
            return PublicKey;
        }

        /// <summary>
        /// Decrypts with the private key using OAEP with SHA-256 and reads the plaintext as UTF-8.
        /// </summary>
        public string DeCrypt(byte[] bytes)
        {
            byte[] decrypted = DeCrypter.Decrypt(bytes, RSAEncryptionPadding.OaepSHA256);
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// Takes the string as the base64 form of the ciphertext, so the text has to carry the
        /// encrypted bytes base64-encoded.
        /// </summary>
        public string DeCrypt(string value)
        {
            var bytes = Convert.FromBase64String(value);
            byte[] decrypted = DeCrypter.Decrypt(bytes, RSAEncryptionPadding.OaepSHA256);
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// Returns the public key in JWK form, as built in Init.
        /// </summary>
        public JsonWebKey GetJwk()
        {
            return Jwk;
        }
    }
}
