/*
 * Gives subclasses blocking access to a single S3 bucket; they only build keys and call the
 * protected Exists, Put, Read, Copy and Remove. Every operation waits on the async SDK call
 * through GetAwaiter().GetResult(), so the methods are synchronous and SDK exceptions reach the
 * caller unwrapped, not inside an AggregateException.
 */
using System.IO;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using TORTELIO.Storage.Server.Contracts.FileStorages;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Objects of the bucket of the "s3" settings: the client is made for "url" (path-style
    /// addresses) or, without it, for the "region".
    /// </summary>
    public abstract class S3PersistBase
    {
        private readonly IAmazonS3 _client;
        private readonly string _bucket;

        protected S3PersistBase(IS3Settings settings)
        {
            // ForcePathStyle puts the bucket in the URL path instead of the host name, in both
            // branches below.
            var config = new AmazonS3Config { ForcePathStyle = true };
            if (string.IsNullOrEmpty(settings.Url))
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(settings.SystemName);
            }
            else
            {
                config.ServiceURL = settings.Url;
                // With a custom URL, SystemName only sets the signing region and does not pick the
                // endpoint.
                config.AuthenticationRegion = settings.SystemName;
            }

            _client = new AmazonS3Client(new BasicAWSCredentials(settings.Key, settings.Secret), config);
            _bucket = settings.Bucket;
        }

        protected bool Exists(string key)
        {
            try
            {
                // Only a 404 counts as absent; any other S3 error propagates.
                _client.GetObjectMetadataAsync(_bucket, key).GetAwaiter().GetResult();
                return true;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        protected void Put(string key, Stream stream)
        {
            if (stream.CanSeek)
            {
                // Rewinding makes a stream that was already read or written upload from its start.
                // A stream that cannot seek is sent from its current position.
                stream.Position = 0;
            }

            // AutoCloseStream false leaves the stream open; the caller still owns it.
            _client.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = key, InputStream = stream, AutoCloseStream = false })
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// The object's content read into memory; null when there is none.
        /// </summary>
        protected Stream Read(string key)
        {
            // A missing object gives null instead of an exception, which lets subclasses fall back
            // to another key.
            if (!Exists(key))
            {
                return null;
            }

            using (var response = _client.GetObjectAsync(_bucket, key).GetAwaiter().GetResult())
            {
                // The whole object is buffered in memory so the response can be disposed before
                // returning, and the caller gets the buffer at position 0.
                var result = new MemoryStream();
                response.ResponseStream.CopyTo(result);
                result.Position = 0;
                return result;
            }
        }

        protected void Copy(string fromKey, string toKey)
        {
            _client.CopyObjectAsync(_bucket, fromKey, _bucket, toKey).GetAwaiter().GetResult();
        }

        protected void Remove(string key)
        {
            _client.DeleteObjectAsync(_bucket, key).GetAwaiter().GetResult();
        }
    }
}
