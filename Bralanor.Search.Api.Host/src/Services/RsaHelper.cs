/*
 * Checks a license by verifying the RSA signature in license.sign over license.json with the
 * public key of public.cer, all read from the application base directory. Verify stops with false
 * and a console message when any file is missing or the signature fails. SignData produces
 * signatures in the same SHA-256 / PKCS#1 v1.5 scheme that VerifySignature checks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Bralanor.Search.Api.Host.Services;

public static class RsaHelper
{
    public static bool Verify()
    {
        var certFile = "public.cer";
        var licenseFile = "license.json";
        var signFile = "license.sign";

        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, licenseFile);
        if (!File.Exists(file))
        {
            Console.WriteLine("File not found " + file);
            return false;
        }

        // The text is decoded and re-encoded as UTF-8; ReadAllText drops a leading byte order mark
        // and GetBytes does not add one back, so the signature must cover the bytes without it.
        var text = File.ReadAllText(file, Encoding.UTF8);
        var dataToVerify = Encoding.UTF8.GetBytes(text);

        file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, signFile);
        if (!File.Exists(file))
        {
            Console.WriteLine("File not found " + file);
            return false;
        }

        var signBytes = File.ReadAllBytes(file);

        file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certFile);
        if (!File.Exists(file))
        {
            Console.WriteLine("File not found " + file);
            return false;
        }

        var certificate = new X509Certificate2(file, "");
        var isSuccess = certificate.VerifySignature(signBytes, dataToVerify);

        if (isSuccess)
        {
            Console.WriteLine("License is valid " + licenseFile);
            return true;
        }
        else
        {
            Console.WriteLine("License is not valid " + licenseFile);
            return false;
        }
    }

    /// <summary>
    /// signedData holds the signature and unsignedData the original content; swapping them makes
    /// verification fail.
    /// </summary>
    public static bool VerifySignature(this X509Certificate2 certificate, byte[] signedData, byte[] unsignedData)
    {
        using RSA rsa = (RSA)certificate.PublicKey.Key;
        return rsa.VerifyData(unsignedData, signedData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Needs a certificate that carries its private key; the result is raw signature bytes suitable
    /// for license.sign.
    /// </summary>
    public static byte[] SignData(X509Certificate2 certificate, byte[] dataToSign)
    {
        RSA rsa = (RSA)certificate.PrivateKey;
        var signature = rsa.SignData(dataToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signature;
    }
}
