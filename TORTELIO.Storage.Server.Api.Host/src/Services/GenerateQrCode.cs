/*
 * Extension method that turns any string into a QR code and returns its PNG bytes as a stream
 * positioned at the start.
 */
using System.IO;
using QRCoder;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public static class GenerateQrCode
    {
        public static MemoryStream Generate(this string json)
        {
            var qrCode = new QRCodeGenerator();
            // Level Q tolerates roughly a quarter of the code being damaged.
            var qrData = qrCode.CreateQrCode(json, QRCodeGenerator.ECCLevel.Q);
            var qrCodeImage = new PngByteQRCode(qrData);
            // 20 pixels per module.
            byte[] arrayByte = qrCodeImage.GetGraphic(20);
            return new MemoryStream(arrayByte);
        }
    }
}
