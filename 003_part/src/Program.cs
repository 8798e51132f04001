/*
 * Reads a PFX certificate path and password from assina.config, then posts SOAP_request.xml over
 * HTTPS to a SOAP batch-event service, authenticating with that certificate. Main fills the two
 * static fields before calling Execute, which needs them when CreateWebRequest loads the
 * certificate. CreateWebRequest resets the process-wide TLS setting to TLS 1.2, and the Remove and
 * Add steps then edit that setting from appSettings. The reply is printed to the console and
 * written to SOAP_response.xml.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

class Program
{
    /// <summary>
    /// Set only by Main and read by CreateWebRequest, so Execute must run after Main has loaded
    /// them.
    /// </summary>
    public static string arquivopfx, senha;
    public static void Main(string[] args)
    {        
        int cont=0;
        string arq;
        using (System.IO.StreamReader arquivo = new System.IO.StreamReader("assina.config"))
        {
            while ((arq = arquivo.ReadLine()) != null)
            {
                // Only the first two lines are used; the loop stops before handling a fourth line,
                // and a file with fewer lines leaves the fields unset.
                if(cont==3)
                {
                    break;
                }
                if(cont==0)
                {
                    //Caminho do arquivo PFX
                    arquivopfx= arq;
                }
                // Unlike the path on the first line, the password is trimmed, so surrounding
                // spaces in the file are dropped.
                if(cont==1)
                {
                    //Senha do arquivo PFX
                    senha = arq.Trim();
                }
                cont=cont+1;
            }
        }
        Execute();
    }    

    public static void Execute()
    {
        // Cria a requisição web a partir da URL
        HttpWebRequest request = CreateWebRequest();

        // Remove os protocolos de segurança se configurado
        RemoveSecurityProtocols();

         // Configurar protocolos de segurança se necessário
        AddSecurityProtocols();

        XmlDocument soapEnvelopeXml = new XmlDocument();
        // Whitespace is kept so that the file's text layout carries through to what Save writes
        // into the request body.
        soapEnvelopeXml.PreserveWhitespace = true;
        soapEnvelopeXml.Load("SOAP_request.xml");
        try
        {
             // Apaga o arquivo de retorno se existir
            File.Delete("SOAP_response.xml");
          

          // Inserindo o arquivo no corpo da requisição
            using (Stream stream = request.GetRequestStream())
            {
                soapEnvelopeXml.Save(stream);
            }

        

            // Obtendo a response
            using (WebResponse response = request.GetResponse())
            {
                // Acessando os dados da response
                using (StreamReader stIn = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                {
                    // The whole reply is read into memory before it is printed and saved.
                    string result = stIn.ReadToEnd();
                    Console.WriteLine(result);
                    // Gravando os dados em um xml
                    using (StreamWriter stOut = new StreamWriter("SOAP_response.xml", false, Encoding.Default))
                    {
                        // Overwrites any earlier file because append is false, and WriteLine adds
                        // a trailing line break after the reply.
                        stOut.WriteLine(result);
                    }
                }
            } 
        }
        catch(WebException we)
        {
            throw we;
        }
    }

    public static HttpWebRequest CreateWebRequest()
    {
        // Criando webrequest
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        string url = "https://webservices.producaorestrita.esocial.gov.br/servicos/empregador/enviarloteeventos/WsEnviarLoteEventos.svc";
     


        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

        webRequest.Headers.Add("SOAPAction", "http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/v1_1_0/ServicoEnviarLoteEventos/EnviarLoteEventos");
        webRequest.ContentType = "text/xml;charset=\"utf-8\"";
        webRequest.Accept = "text/xml";
        webRequest.KeepAlive = true;
        webRequest.Method = "POST";
        // The timeout is in milliseconds, so 30000 gives the request 30 seconds.
        webRequest.Timeout = 30000;
        
        // Uses the path and password read by Main; the certificate is attached so it can be
        // offered as the client certificate in the TLS handshake.
        X509Certificate2 certificate = new X509Certificate2(arquivopfx, senha);
        webRequest.ClientCertificates.Add(certificate);
        
        return webRequest;
    }

    /// <summary>
    /// Reads the comma-separated SecurityProtocols.Remove appSetting; a missing or empty value
    /// leaves the protocol setting untouched.
    /// </summary>
    private static void RemoveSecurityProtocols()
    {
        string setting = ConfigurationManager.AppSettings["SecurityProtocols.Remove"];
        if (string.IsNullOrEmpty(setting)) return;
        string[] parms = setting.Split(',');
        // For example, "Tls, Ssl3 " splits into "Tls" and " Ssl3 ", which are trimmed to "Tls" and
        // "Ssl3".
        string[] protocolsToRemove = parms.Select(o => o.Trim()).ToArray();
        
        if (protocolsToRemove == null || protocolsToRemove.Length == 0) return;

        foreach (string protocol in protocolsToRemove)
        {
            SecurityProtocolType parsedProtocol;
            // Names that do not parse are skipped without error; this TryParse overload is
            // case-sensitive, so "tls12" is ignored.
            if (Enum.TryParse(protocol, out parsedProtocol))
            {
                // Clears the flag from the process-wide setting; because Execute runs Add after
                // Remove, a protocol listed in both ends up enabled.
                ServicePointManager.SecurityProtocol &= ~parsedProtocol;
            }
        }
    }

    /// <summary>
    /// Parses the SecurityProtocols.Add appSetting the same way RemoveSecurityProtocols parses its
    /// own key.
    /// </summary>
    private static void AddSecurityProtocols()
    {
        string setting = ConfigurationManager.AppSettings["SecurityProtocols.Add"];
        if (string.IsNullOrEmpty(setting)) return;
        string[] parms = setting.Split(',');
        string[] protocolsToAdd = parms.Select(o => o.Trim()).ToArray();
        if (protocolsToAdd == null || protocolsToAdd.Length == 0) return;

        foreach (string protocol in protocolsToAdd)
        {
            SecurityProtocolType parsedProtocol;
            if (Enum.TryParse(protocol, out parsedProtocol))
            {
                // ORs the flag in, so with the TLS 1.2 baseline set in CreateWebRequest, adding
                // "Tls11" allows both TLS 1.1 and 1.2.
                ServicePointManager.SecurityProtocol |= parsedProtocol;
            }
        }
    }
}
