using System;
using System.IO;
using at_transporte;

namespace exemplo
{
    // A COM client's part: creates at_transporte as an iInterface and submits one transport document.
    // Usage: exemplo <userAT> <passAT> <chavePublicaAT.cer> <certificado.pfx> <chaveCertificado> <body.xml> <testing true|false>
    class Program
    {
        static void Main(string[] args)
        {
            iInterface guia = new at_transporte.at_transporte();
            string ReturnCode, ReturnMessage, DocumentNumber, ATDocCodeID;
            Boolean resultado = guia.SubmeterGuiaTransporte(args[0], args[1], args[2], args[3], args[4], File.ReadAllText(args[5]), Boolean.Parse(args[6]),
                out ReturnCode, out ReturnMessage, out DocumentNumber, out ATDocCodeID);
            Console.WriteLine("Resultado: " + resultado);
            Console.WriteLine("ReturnCode: " + ReturnCode);
            Console.WriteLine("ReturnMessage: " + ReturnMessage);
            Console.WriteLine("DocumentNumber: " + DocumentNumber);
            Console.WriteLine("ATDocCodeID: " + ATDocCodeID);
        }
    }
}
