/*
 * Submits a transport document to a SOAP web service over HTTPS and hands the reply's fields back
 * through out parameters. SubmeterGuiaTransporte runs the whole sequence. EncryptAT fills three
 * instance fields with the encrypted password, the encrypted timestamp and the RSA-encrypted
 * random key. GenerateSoapFile reads those fields into a WS-Security UsernameToken header, and
 * GetATGTCode posts the result with a client certificate and returns the raw response text.
 * Because these fields are shared state written by one call and read by the next, EncryptAT must
 * run before GenerateSoapFile on each submission.
 */
using System;
using System.Linq;
using System.Text;
using System.EnterpriseServices;
// For XML
using System.Xml;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace at_transporte
{
    /// <summary>
    /// The four out parameters carry the reply fields back to the caller, alongside the Boolean
    /// result.
    /// </summary>
    public interface iInterface
    {
        Boolean SubmeterGuiaTransporte(string userAT, string passAT, string pathChavePublicaATCer, string pathCertificadoPFX, string chaveCertificado, string bodyXML, Boolean testing, out string ReturnCode, out string ReturnMessage, out string DocumentNumber, out string ATDocCodeID);
    }

    /// <summary>
    /// Enables COM+ event tracking so the component services tools can show this component's
    /// activity.
    /// </summary>
    [EventTrackingEnabled(true)]
    [Description("Interface at_transporte Serviced Component")]

    public class at_transporte:ServicedComponent, iInterface
    {
        /// <summary>
        /// Base64 text set by EncryptAT and read by GenerateSoapFile, like the next two fields; all
        /// three become empty when encryption fails.
        /// </summary>
        string strEncryptPasswordAT = "";
        string strEncryptCreatedAT = "";
        string strEncryptNonceAT = "";



        /// <summary>
        /// A fresh 16-byte random value serves as both key and IV. It encrypts the password and a
        /// timestamp, and is itself encrypted with the certificate's RSA public key. Any exception
        /// empties all three fields instead of propagating, so the header is still built, with
        /// empty values.
        /// </summary>
        private void EncryptAT(string PassFinancas, string CaminhoChavePublica)
        {
            try
            {
                // UTC moved 30 seconds ahead in sortable format plus Z; a clock reading of
                // 10:00:00 UTC yields a string ending in T10:00:30Z.
                string strTimeStamp = DateTime.UtcNow.AddSeconds(30).ToString("s") + "Z";

                // Only the public key is used; its XML form is reloaded into the RSA provider
                // below.
                X509Certificate2 certificate = new X509Certificate2(CaminhoChavePublica);
                string rsaPublicKey = certificate.PublicKey.Key.ToXmlString(false);
                // Generate key
                RandomNumberGenerator rand = RandomNumberGenerator.Create();
                // Sixteen bytes give a 128-bit key, a size the default symmetric algorithm
                // accepts.
                byte[] nonceBytes = new byte[16];
                rand.GetBytes(nonceBytes);
                // PasswordPFT Encrypt
                SymmetricAlgorithm key = SymmetricAlgorithm.Create();
                key.Key = nonceBytes;
                key.IV = nonceBytes;
                // PKCS7 padding fills each plaintext to whole 16-byte blocks, so a 10-character
                // ASCII password becomes 16 ciphertext bytes and 24 Base64 characters.
                key.Mode = CipherMode.ECB;
                key.Padding = PaddingMode.PKCS7;
                MemoryStream memStreamEncryptedPassword = new MemoryStream();
                CryptoStream encStreamEncryptedPassword = new CryptoStream(memStreamEncryptedPassword, key.CreateEncryptor(key.Key, key.IV), CryptoStreamMode.Write);
                // Disposing the writer flushes it and closes the CryptoStream, which writes the
                // final padded block; ToArray still works afterwards on the closed MemoryStream.
                using (StreamWriter sw = new StreamWriter(encStreamEncryptedPassword))
                {
                    sw.Write(PassFinancas);
                }
                //Timestamp Encrypt
                MemoryStream memStreamEncryptedTimeStamp = new MemoryStream();
                // A second encryptor with the same key is created because the first stream is
                // already closed.
                CryptoStream encStreamEncryptedTimeStamp = new CryptoStream(memStreamEncryptedTimeStamp, key.CreateEncryptor(key.Key, key.IV), CryptoStreamMode.Write);
                using (StreamWriter sw = new StreamWriter(encStreamEncryptedTimeStamp))
                {
                    sw.Write(strTimeStamp);
                }

                // Encode encrypted data to Base64
                string strEncPassword = Convert.ToBase64String(memStreamEncryptedPassword.ToArray());
                string strEncTimeStamp = Convert.ToBase64String(memStreamEncryptedTimeStamp.ToArray());

                // Encrypt the secret key generated ( Key ) with the RSA public key from the certificate
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(rsaPublicKey);
                // false selects PKCS#1 v1.5 padding rather than OAEP; the raw key bytes become the
                // Nonce value.
                byte[] encodedKey = rsa.Encrypt(nonceBytes, false);
                string strEncKey = Convert.ToBase64String(encodedKey);

                strEncryptPasswordAT = strEncPassword;
                strEncryptCreatedAT = strEncTimeStamp;
                strEncryptNonceAT = strEncKey;
            }
            catch (Exception)
            {
                strEncryptPasswordAT = "";
                strEncryptCreatedAT = "";
                strEncryptNonceAT = "";
            }
        }


        /// <summary>
        /// Builds the envelope by string concatenation and never writes a closing Envelope tag, so
        /// a well-formed request needs body to contain the SOAP Body and that closing tag.
        /// </summary>
        private string GenerateSoapFile( string pUserAT, string body)
        {
            string strOutput = null;
            try
            {
                string strSoapHeader = "";
                strSoapHeader += "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>";
                strSoapHeader += "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:doc=\"https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/\">";
                strSoapHeader += "<soapenv:Header>";
                strSoapHeader += "<wss:Security xmlns:wss=\"http://schemas.xmlsoap.org/ws/2002/12/secext\">";
                strSoapHeader += "<wss:UsernameToken>";
                strSoapHeader += "<wss:Username>" + pUserAT + "</wss:Username>";
                strSoapHeader += "<wss:Password>" + strEncryptPasswordAT + "</wss:Password>";
                strSoapHeader += "<wss:Nonce>" + strEncryptNonceAT + "</wss:Nonce>";
                strSoapHeader += "<wss:Created>" + strEncryptCreatedAT + "</wss:Created>";
                strSoapHeader += "</wss:UsernameToken> ";
                strSoapHeader += "</wss:Security> ";
                strSoapHeader += "</soapenv:Header>";
                // A null or empty body leaves a header-only document with the Envelope still open.
                if (!String.IsNullOrEmpty(body))
                {
                    strSoapHeader += body;
                }
                strOutput = strSoapHeader;
            }
            catch (Exception)
            {
                strOutput = "";
            }
            return strOutput;
        }

        /// <summary>
        /// Only WebException is caught. An HTTP error status still returns the server's response
        /// body, and any other web failure returns the exception message. Other exceptions, such as
        /// a certificate that fails to load, reach the caller.
        /// </summary>
        private string GetATGTCode(string pSoapFile, string EnderecoWebService, string pServiceAction,string CaminhoCertificado, string SenhaCertificado)
        {


            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(EnderecoWebService);
                webRequest.Headers.Add("SOAPAction", pServiceAction);

                // The PFX and its password supply the client certificate presented during the TLS
                // handshake.
                X509Certificate2 cert = new X509Certificate2(CaminhoCertificado, SenhaCertificado, X509KeyStorageFlags.DefaultKeySet);
                webRequest.ClientCertificates.Add(cert);

                webRequest.Method = "POST";

                webRequest.ContentType = "text/xml; charset=utf-8";
                webRequest.Accept = "text/xml";
                Byte[] requestInBytes = System.Text.Encoding.UTF8.GetBytes(pSoapFile);
                // ContentLength counts encoded bytes, not characters, because non-ASCII characters
                // take several bytes in UTF-8.
                webRequest.ContentLength = requestInBytes.Length;

                //write soap file to request request stream
                using (Stream requestStream = webRequest.GetRequestStream())
                    requestStream.Write(requestInBytes, 0, requestInBytes.Length);

                // The streams and the response are closed even when a read fails.
                using (WebResponse httpResponse = webRequest.GetResponse())
                using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    return streamReader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // ProtocolError means a response with a non-success status arrived, so its body
                // can still be read.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    WebResponse errorResponse = ex.Response;
                    using (StreamReader streamReader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
                else return ex.Message;
            }
        }


        /// <summary>
        /// Returns true only when the reply parses as XML and holds ReturnCode, ReturnMessage,
        /// DocumentNumber and ATDocCodeID. The unprefixed .//name lookups match only elements in no
        /// namespace.
        /// </summary>
        public Boolean SubmeterGuiaTransporte(string userAT, string passAT, string pathChavePublicaATCer, string pathCertificadoPFX, string chaveCertificado, string bodyXML, Boolean testing, out string ReturnCode, out string ReturnMessage, out string DocumentNumber, out string ATDocCodeID)
        {
            // get time stamp and nonce
            EncryptAT(passAT, pathChavePublicaATCer);


            // build and send soap file
            string urlProducaoAT = "https://servicos.portaldasfinancas.gov.pt:401/sgdtws/documentosTransporte";
            string urlTeste = "https://servicos.portaldasfinancas.gov.pt:701/sgdtws/documentosTransporte";

            // Testing switches to the test endpoint on another port, keeping the same SOAPAction.
            if (testing)
                urlProducaoAT = urlTeste;

            string stringATCode = GetATGTCode(GenerateSoapFile(userAT, bodyXML), urlProducaoAT, "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/", pathCertificadoPFX, chaveCertificado);


            // Any field the reply lacks keeps this empty value.
            ReturnCode = "";
            ReturnMessage = "";
            DocumentNumber = "";
            ATDocCodeID = "";

            try
            {
                XmlDocument oXML = new XmlDocument();
                oXML.LoadXml(stringATCode);

                // A missing ReturnCode or ReturnMessage makes SelectSingleNode return null, and
                // the property access then throws into the outer catch.
                ReturnCode = oXML.SelectSingleNode(".//ReturnCode").InnerXml;
                ReturnMessage = oXML.SelectSingleNode(".//ReturnMessage").InnerXml;

                // If code and message are present but the document fields are not, the result is
                // false and the code and message already read are kept.
                try
                {
                    DocumentNumber = oXML.SelectSingleNode(".//DocumentNumber").InnerXml;
                    ATDocCodeID = oXML.SelectSingleNode(".//ATDocCodeID").InnerXml;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Keeps the raw response and the stack trace, joined by " ----- ", so a non-XML
                // reply such as a web error message still reaches the caller.
                ReturnMessage =stringATCode+" ----- "+ ex.StackTrace;
                return false;
            }

        }
    }
}
