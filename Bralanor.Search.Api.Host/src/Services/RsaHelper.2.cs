/*
 * Checks a license file against a detached RSA signature. Verify reads license.json, license.sign
 * and public.cer from the application base directory and returns false at the first file that is
 * missing. It then checks the signature with the certificate's public key. VerifySignature
 * performs a SHA-256 check with PKCS#1 v1.5 padding, and SignData makes signatures of the same
 * kind, so bytes signed with a certificate's private key pass VerifySignature with the matching
 * certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Bralanor.Search.Api.Host.Services
{
    public static class RsaHelper
    {
        public static bool Verify()
        {
            var filePublicSertificate = "public.cer";
            var filelicense = "license.json";
            var fileLicenseSign = "license.sign";

            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filelicense);
            bool fileExists = File.Exists(path);
            if (!fileExists)
            {
                Console.WriteLine("File not found " + path);
                return false;
            }

            // ReadAllText strips a UTF-8 byte order mark and GetBytes adds none, so the verified
            // bytes are the file's text without a BOM, and the signature must cover exactly those
            // bytes.
            string json = File.ReadAllText(path, Encoding.UTF8);
            byte[] jsonByte = Encoding.UTF8.GetBytes(json);

            path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileLicenseSign);
            fileExists = File.Exists(path);
            if (!fileExists)
            {
                Console.WriteLine("File not found " + path);
                return false;
            }

            byte[] signed = File.ReadAllBytes(path);

            path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePublicSertificate);
            fileExists = File.Exists(path);
            if (!fileExists)
            {
                Console.WriteLine("File not found " + path);
                return false;
            }

            // Only the public key of this certificate is used below.
            var certificatePubcli = new X509Certificate2(path, "");

            // Order matters here: the signature bytes go second and the license bytes third,
            // matching signedData and unsignedData.
            if (VerifySignature(certificatePubcli, signed, jsonByte))
            {
                Console.WriteLine("License is valid " + filelicense);
                return true;
            }
            else
            {
                Console.WriteLine("License is not valid " + filelicense);
                return false;
            }
        }

        public static bool VerifySignature(this X509Certificate2 certificate, byte[] signedData, byte[] unsignedData)
        {
            using (var rsa = (RSA)certificate.PublicKey.Key)
            {
                // VerifyData returns false rather than throwing when the signature does not match
                // the data.
                var actual = rsa.VerifyData(unsignedData, signedData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return actual;
            }
        }

        public static byte[] SignData(X509Certificate2 certificate, byte[] dataToSign)
        {
            // The certificate must carry a private key, because PrivateKey is null otherwise and
            // the SignData call then throws.
            RSA rsa = (RSA)certificate.PrivateKey;
            var actual = rsa.SignData(dataToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return actual;
        }
    }
}
