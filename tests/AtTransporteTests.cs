using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using at_transporte;
using Xunit;

namespace tests
{
    // Starts the stand-in of the AT service and points the library at it as the README does:
    // its CA in a Mono store of its own (XDG_CONFIG_HOME) and http_proxy at its port.
    public sealed class ServicoAT : IDisposable
    {
        public const string Utilizador = "599999993/1", Senha = "senhaAT", ChavePFX = "chavePFX";
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly List<string> Linhas = new List<string>();
        readonly Process servico;

        public ServicoAT()
        {
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // tests/bin/<Configuration>/net48 -> stubs/ServicoAT/bin/<Configuration>/net10.0
            var saida = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent;
            string dll = Path.Combine(saida.Parent.Parent.Parent.FullName, "stubs/ServicoAT/bin", saida.Name, "net10.0/ServicoAT.dll");
            servico = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{Pasta}\" {porta} {Utilizador} {Senha} {ChavePFX}") { UseShellExecute = false, RedirectStandardOutput = true });
            servico.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Linhas) Linhas.Add(e.Data); };
            servico.BeginOutputReadLine();
            Assert.True(SpinWait.SpinUntil(() => Linhas.Count > 0, 30000), "o serviço não arrancou");

            string configuracao = Path.Combine(Pasta, "config");
            var confiar = new ProcessStartInfo("cert-sync", $"--user \"{Pasta}/ca.pem\"") { UseShellExecute = false, RedirectStandardOutput = true };
            confiar.EnvironmentVariables["XDG_CONFIG_HOME"] = configuracao;
            // Reading to the end waits for cert-sync to finish, so the CA is in the store before
            // the first TLS handshake.
            Process.Start(confiar).StandardOutput.ReadToEnd();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configuracao);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + porta);
        }

        public void Dispose()
        {
            servico.Kill();
            Directory.Delete(Pasta, true);
        }
    }

    public class AtTransporteTests : IClassFixture<ServicoAT>
    {
        /// <summary>
        /// The body supplies Body and the closing Envelope tag because GenerateSoapFile stops after
        /// the Header. {0} makes each document number distinct.
        /// </summary>
        const string Guia = "<soapenv:Body><doc:envioDocumentoTransporteRequestElem><TaxRegistrationNumber>599999993</TaxRegistrationNumber>"
            + "<DocumentNumber>GT 2026/{0}</DocumentNumber></doc:envioDocumentoTransporteRequestElem></soapenv:Body></soapenv:Envelope>";
        readonly ServicoAT servico;
        string ReturnCode, ReturnMessage, DocumentNumber, ATDocCodeID;

        public AtTransporteTests(ServicoAT servico)
        {
            this.servico = servico;
        }

        bool Submeter(string senha, string body, bool testing)
        {
            iInterface guia = new at_transporte.at_transporte();
            return guia.SubmeterGuiaTransporte(ServicoAT.Utilizador, senha, servico.Pasta + "/ChavePublicaAT.cer", servico.Pasta + "/cliente.pfx", ServicoAT.ChavePFX,
                body, testing, out ReturnCode, out ReturnMessage, out DocumentNumber, out ATDocCodeID);
        }

        [Theory]
        [InlineData(true, "701")]
        [InlineData(false, "401")]
        public void SubmeteGuiaAoEnderecoDeTesteOuProducao(bool testing, string porta)
        {
            Assert.True(Submeter(ServicoAT.Senha, string.Format(Guia, porta), testing), ReturnMessage);
            Assert.Equal("0", ReturnCode);
            Assert.Equal("GT 2026/" + porta, DocumentNumber);
            Assert.NotEmpty(ATDocCodeID);
            lock (servico.Linhas)
                Assert.Contains(servico.Linhas, l => l.StartsWith("porta " + porta + " ") && l.EndsWith(ATDocCodeID));
        }

        [Fact]
        public void SenhaErradaDevolveFalsoComOCodigoEAMensagemDaAT()
        {
            Assert.False(Submeter("errada", string.Format(Guia, 1), true));
            Assert.Equal("-1", ReturnCode);
            Assert.Equal("Utilizador ou senha inválidos.", ReturnMessage);
            Assert.Equal("", DocumentNumber);
        }

        [Fact]
        public void RespostaInesperadaDevolveFalsoComARespostaEmBruto()
        {
            Assert.False(Submeter(ServicoAT.Senha, "<soapenv:Body><doc:envioDocumentoTransporteRequestElem>", true));
            Assert.StartsWith("<?xml", ReturnMessage);
            Assert.Contains("<soapenv:Fault>", ReturnMessage);
            Assert.Contains("</soapenv:Envelope> ----- ", ReturnMessage);
        }
    }
}
