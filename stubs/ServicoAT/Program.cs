// Stand-in for the AT (Autoridade Tributária) transport documents web service, which cannot be
// reached from here; not the real service. It makes its own CA, AT key and certificates, is the
// HTTP proxy that the client's http_proxy names, speaks TLS as servicos.portaldasfinancas.gov.pt,
// checks the WS-Security UsernameToken and answers as AT does.
// Usage: ServicoAT <pasta> <porta> <utilizador> <senha> <chavePFX>
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace ServicoAT
{
    class Program
    {
        const string Anfitriao = "servicos.portaldasfinancas.gov.pt";
        static X509Certificate2 ca, servidor;
        static RSA chaveAT = RSA.Create(2048);
        static string utilizador, senha;
        static int codigos;

        static void Main(string[] args)
        {
            string pasta = args[0];
            utilizador = args[2];
            senha = args[3];
            Directory.CreateDirectory(pasta);

            var pedidoCA = new CertificateRequest("CN=AT Teste CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            pedidoCA.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            ca = pedidoCA.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(Path.Combine(pasta, "ca.pem"), ca.ExportCertificatePem() + "\n");
            File.WriteAllBytes(Path.Combine(pasta, "ChavePublicaAT.cer"), Emitir("CN=Chave Publica AT", chaveAT, null).RawData);
            File.WriteAllBytes(Path.Combine(pasta, "cliente.pfx"), Emitir("CN=Cliente AT Teste", RSA.Create(2048), "1.3.6.1.5.5.7.3.2").Export(X509ContentType.Pfx, args[4]));
            servidor = Emitir("CN=" + Anfitriao, RSA.Create(2048), "1.3.6.1.5.5.7.3.1");

            var escuta = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            escuta.Start();
            Console.WriteLine("pronto em 127.0.0.1:" + args[1]);
            while (true)
            {
                TcpClient ligacao = escuta.AcceptTcpClient();
                Task.Run(() => Atender(ligacao));
            }
        }

        // A certificate issued by the CA, with its private key; with a usage, also named for the server.
        static X509Certificate2 Emitir(string nome, RSA chave, string uso)
        {
            var pedido = new CertificateRequest(nome, chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (uso != null)
            {
                pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(uso) }, false));
                var nomes = new SubjectAlternativeNameBuilder();
                nomes.AddDnsName(Anfitriao);
                pedido.CertificateExtensions.Add(nomes.Build());
            }
            byte[] serie = RandomNumberGenerator.GetBytes(8);
            serie[0] &= 0x7f;
            return pedido.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), ca.NotAfter.AddDays(-1), serie).CopyWithPrivateKey(chave);
        }

        static void Atender(TcpClient ligacao)
        {
            string porta = "?", resultado;
            try
            {
                using (ligacao)
                {
                    Stream rede = ligacao.GetStream();
                    string connect = LerLinha(rede);
                    while (LerLinha(rede) != "") { }
                    porta = connect.Split(' ')[1].Split(':')[1];
                    Escrever(rede, "HTTP/1.1 200 Connection established\r\n\r\n");

                    using var tls = new SslStream(rede, false, ClienteDaCA);
                    tls.AuthenticateAsServer(servidor, true, false);
                    int tamanho = 0;
                    for (string linha; (linha = LerLinha(tls)) != "";)
                        if (linha.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            tamanho = int.Parse(linha.Substring(15));
                    byte[] corpo = new byte[tamanho];
                    tls.ReadExactly(corpo);

                    string estado = "200 OK", resposta;
                    try
                    {
                        resposta = Responder(Encoding.UTF8.GetString(corpo), out resultado);
                    }
                    catch (XmlException ex)
                    {
                        (estado, resultado) = ("500 Internal Server Error", "SOAP Fault: " + ex.Message);
                        resposta = Envelope("<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soapenv:Fault>");
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                    Escrever(tls, "HTTP/1.1 " + estado + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    tls.Write(bytes);
                }
            }
            catch (Exception ex)
            {
                resultado = "ligação falhada: " + ex.Message;
            }
            Console.WriteLine("porta " + porta + " | " + resultado);
        }

        // Checks the UsernameToken and the document; returns the reply, and in resultado the user and the result.
        static string Responder(string pedido, out string resultado)
        {
            var xml = new XmlDocument();
            xml.LoadXml(pedido);
            string Token(string nome) => xml.SelectSingleNode("//*[local-name()='UsernameToken']/*[local-name()='" + nome + "']")?.InnerText ?? "";
            string user = Token("Username"), motivo = null, codigo = "0";
            try
            {
                using Aes aes = Aes.Create();
                aes.Key = chaveAT.Decrypt(Convert.FromBase64String(Token("Nonce")), RSAEncryptionPadding.Pkcs1);
                string Decifrar(string nome) => Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(Token(nome)), PaddingMode.PKCS7));
                DateTime criado = DateTime.Parse(Decifrar("Created"), null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                if (user != utilizador || Decifrar("Password") != senha)
                    (codigo, motivo) = ("-1", "Utilizador ou senha inválidos.");
                else if (Math.Abs((criado - DateTime.UtcNow).TotalMinutes) > 5)
                    (codigo, motivo) = ("-2", "Created fora do prazo: " + criado.ToString("s") + "Z.");
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                (codigo, motivo) = ("-3", "Token de segurança inválido: " + ex.Message);
            }
            string numero = xml.SelectSingleNode("//*[local-name()='envioDocumentoTransporteRequestElem']/DocumentNumber")?.InnerText ?? "";
            if (motivo == null && numero.Trim() == "")
                (codigo, motivo) = ("-4", "Documento sem DocumentNumber.");

            string conteudo = "<ResponseStatus><ReturnCode>" + codigo + "</ReturnCode><ReturnMessage>" + SecurityElement.Escape(motivo ?? "Documento registado com sucesso.") + "</ReturnMessage></ResponseStatus>";
            resultado = "utilizador " + user + " | " + codigo + " " + (motivo ?? numero);
            if (motivo == null)
            {
                string atDocCodeID = "AT" + (100000000 + Interlocked.Increment(ref codigos));
                conteudo += "<DocumentNumber>" + SecurityElement.Escape(numero) + "</DocumentNumber><ATDocCodeID>" + atDocCodeID + "</ATDocCodeID>";
                resultado += " " + atDocCodeID;
            }
            return Envelope("<ns2:envioDocumentoTransporteResponseElem xmlns:ns2=\"https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/\">" + conteudo + "</ns2:envioDocumentoTransporteResponseElem>");
        }

        static string Envelope(string corpo) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>" + corpo + "</soapenv:Body></soapenv:Envelope>";

        // TLS client authentication: only a certificate issued by this stand-in's CA.
        static bool ClienteDaCA(object remetente, X509Certificate certificado, X509Chain cadeia, SslPolicyErrors erros)
        {
            if (certificado == null)
                return false;
            using var verificacao = new X509Chain();
            verificacao.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            verificacao.ChainPolicy.CustomTrustStore.Add(ca);
            verificacao.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return verificacao.Build(new X509Certificate2(certificado));
        }

        static string LerLinha(Stream s)
        {
            var linha = new StringBuilder();
            for (int c; (c = s.ReadByte()) != '\n'; linha.Append((char)c))
                if (c == -1) throw new IOException("ligação fechada");
            return linha.ToString().TrimEnd('\r');
        }

        static void Escrever(Stream s, string texto) => s.Write(Encoding.ASCII.GetBytes(texto));
    }
}
