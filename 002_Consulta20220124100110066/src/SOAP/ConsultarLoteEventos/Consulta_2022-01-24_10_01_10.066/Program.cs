/*
 * Posts a SOAP request read from SOAP_request.xml to a fixed HTTPS service with a client
 * certificate, then prints the reply and saves it to SOAP_response.xml. Main reads the certificate
 * path and password from assina.config into static fields that CreateWebRequest uses, so Main must
 * run before Execute.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

class Program
{
    public static string arquivopfx;
    public static string senha;
    public static void Main(string[] args)
    {
        // Only the first two config lines are used and later lines are ignored. A shorter file
        // leaves the fields null.
        int i = 0;
        string line;
        StreamReader srConfig = new StreamReader("assina.config");
        while ((line = srConfig.ReadLine()) != null)
        {
            if (i == 3)
                break;
            if (i == 0)
                Program.arquivopfx = line;
            if (i == 1)
                Program.senha = line.Trim();
            i++;
        }

        srConfig.Close();
        Execute();
    }

    public static void Execute()
    {
        // Create a request using a URL that can receive a post.
        HttpWebRequest request = CreateWebRequest();
        // Set up XML.
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load("SOAP_request.xml");
        try
        {
            // Post the data.
            using (Stream newStream = request.GetRequestStream())
            {
                xmlDoc.Save(newStream);
            }

            // Get the response.
            using (WebResponse response = request.GetResponse())
            {
                // Display the content.
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8"), true, 1024, true))
                {
                    string result = sr.ReadToEnd();

                    Console.WriteLine(result);
                    // Passing false overwrites any earlier file. The file is written in the system
                    // default encoding, not UTF-8.
                    using (StreamWriter sw = new StreamWriter(@"SOAP_response.xml", false, Encoding.Default))
                    {
                        sw.WriteLine(result);
                    }


                }
            }
        }
        catch (WebException e)
        {
            throw e;

        }
    }

    public static HttpWebRequest CreateWebRequest()
    {
        // This setting applies to the whole process and is set before the request is created.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        string url = "https://webservices.consulta.esocial.gov.br/servicos/empregador/consultarloteeventos/WsConsultarLoteEventos.svc";
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        //Add these, as we're doing a POST
        req.Headers.Add("SOAPAction", "http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/consulta/retornoProcessamento/v1_1_0/ServicoConsultarLoteEventos/ConsultarLoteEventos");
        req.ContentType = "text/xml;charset=\"utf-8\"";
        req.Accept = "text/xml";
        req.KeepAlive = true;

        req.Method = "POST";
        // The timeout is in milliseconds, so 30 seconds.
        req.Timeout = 30000;

        // ##############   ADICIONAR CERTIFICADOS

        req.ClientCertificates.Add(new X509Certificate2(Program.arquivopfx, Program.senha));

        return req;
    }
}
