/*
 * Encodes the first command-line argument as a QR code and saves the image to the path in the
 * second argument.
 */
using QRCoder;
using System.Drawing.Imaging;

namespace Gerador_CodigoQR_XP
{
    class Program
    {
        static void Main(string[] args)
        {
            // Fewer than two arguments throws IndexOutOfRangeException.
            QrCoder(args[0], args[1]);
        }

        private static void QrCoder(string mensagem,
                                    string ficheiro)
        {
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // Level M lets about 15% of codewords be recovered.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(mensagem, QRCodeGenerator.ECCLevel.M);
                QRCode qrCode = new QRCode(qrCodeData);
                // Each module is drawn as 2 pixels.
                System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(2);

                qrCodeImage.Save(ficheiro);
        }
    }
}
