/*
 * Runs the GeradorCodigoQRXP program in-process with a message and a temporary PNG path, then
 * checks the image width and that ZXing reads the same text back; the file is deleted even when an
 * assertion fails.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;
using ZXing;

namespace tests
{
    public class GeradorCodigoQRXPTests
    {
        [Fact]
        public void EscreveCodigoQRQueSeLeComOTexto()
        {
            string mensagem = "Guia nº 1/2026 — Olá";
            string ficheiro = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            try
            {
                // The string[] for Main is wrapped in an object[] so that Invoke passes it as the
                // one argument.
                Assembly.Load("GeradorCodigoQRXP").EntryPoint.Invoke(null, new object[] { new[] { mensagem, ficheiro } });

                using (var imagem = new Bitmap(ficheiro))
                {
                    // 24 UTF-8 bytes at level M take version 2: 25 modules and 4 of quiet zone each
                    // side, 2 pixels a module.
                    Assert.Equal(66, imagem.Width);
                    Result lido = new BarcodeReader().Decode(imagem);
                    Assert.Equal(mensagem, lido.Text);
                }
            }
            finally
            {
                File.Delete(ficheiro);
            }
        }
    }
}
