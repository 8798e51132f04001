/*
 * Reads a certificate path and password from the first lines of assina.config, posts the SOAP
 * envelope in SOAP_request.xml over HTTPS with that client certificate, and writes the reply to
 * the console and to SOAP_response.xml. Main must fill the two static fields before Execute runs,
 * because CreateWebRequest reads them. CreateWebRequest sets the process-wide protocol to TLS 1.2,
 * and the protocols named in the app settings are then removed from and added to that setting.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;
using System.Configuration;

class Program
{
    /// <summary>
    /// Filled from the first config line without trimming, then passed with senha to the
    /// X509Certificate2 constructor.
    /// </summary>
    public static string arquivopfx; //PFX ou CERT
    public static string senha;
    
    public static void Main(string[] args)
    {
        int posicao = 0;
        string linha;

        //Carregamento do arquivo de configuração
        System.IO.StreamReader arquivoConfig = new System.IO.StreamReader(@"assina.config");

        //Lê o stream até o fim do arquivo (senha da A1 e nome do certificado PFX
        while ((linha = arquivoConfig.ReadLine()) != null)
        {
            if (posicao == 3)
                break;

            //Responsável pelo caminho do pfx
            if (posicao == 0)
                arquivopfx = linha;

            // Trimmed so trailing spaces in the config file do not become part of the password.
            if (posicao == 1)
                senha = linha.Trim();
            
            posicao++;
        }

        arquivoConfig.Close();

        Execute();
    }

    public static void Execute()
    {
        /* Populando o objeto WebRequest */
        HttpWebRequest request = CreateWebRequest();
        // Removal runs before addition, so a protocol named in both settings ends up enabled.
        RemoveSecurityProtocols();
        AddSecurityProtocols();

        /* Criar XMLDocument para o objeto soapEnvelopeXml armazenar o conteudo */
        XmlDocument soapEnvelopeXml = new XmlDocument();

        //Seu XML
        soapEnvelopeXml.Load(@"SOAP_request.xml");

        /* Adicionar conteudo do SOAP XML para o request */
        try
        {
            // The envelope must be fully written and this stream closed before GetResponse is
            // called.
            using (Stream stream = request.GetRequestStream())
            {
                soapEnvelopeXml.Save(stream);
            }

            //Get response
            using (WebResponse response = request.GetResponse())
            {
                //Get reader for response
                using (StreamReader rd = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                {
                    //Store response in string
                    string _result = rd.ReadToEnd();
                    Console.WriteLine(_result);

                    //Salva a resposta no SOAP_response.xml
                    using (StreamWriter outputFile = new StreamWriter(@"SOAP_response.xml", false, Encoding.Default))
                    {
                        outputFile.WriteLine(_result);
                    }
                    //Close response stream
                }
                //Close the response
            }
        }
        catch (WebException ex)
        {
            throw ex;
        }
    }

    /* Criar request */
    public static HttpWebRequest CreateWebRequest()
    {
        // This setting is process-wide and applies to every later connection, not only to this
        // request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string url = "https://webservices.producaorestrita.esocial.gov.br/servicos/empregador/consultarloteeventos/WsConsultarLoteEventos.svc";
        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

        //SOAPAction ServicoConsultarLoteEventos/ - Consultar Lote
        webRequest.Headers.Add("SOAPAction", "http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/consulta/retornoProcessamento/v1_1_0/ServicoConsultarLoteEventos/ConsultarLoteEventos");

        //Content_Type
        webRequest.ContentType = "text/xml;charset=\"utf-8\"";
        webRequest.Accept = "text/xml";
        webRequest.KeepAlive = true;
        webRequest.Method = "POST";
        // Milliseconds, so the request waits 30 seconds.
        webRequest.Timeout = 30000;

        //Header
        webRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; Q312461; .NET CLR 1.1.4322)";

        // Add certificate
        webRequest.ClientCertificates.Add(new X509Certificate2(arquivopfx, senha));

        return webRequest;
    }

    private static void RemoveSecurityProtocols()
    {
        var protocolslist = ConfigurationManager.AppSettings["SecurityProtocols.Remove"] ?? string.Empty;
        // A value of "Tls, Tls11" yields ["Tls", "Tls11"], and an empty or absent setting yields a
        // single empty entry.
        var protocols = protocolslist.Split(',').Select(o => o.Trim()).ToArray();

        if (protocols == null || protocols.Length == 0) { return; }

        foreach (var protocol in protocols)
        {
            SecurityProtocolType t;

            // Entries that do not parse, including the empty one, are skipped; for example
            // Tls12|Tls11 with "Tls11" leaves Tls12.
            if (Enum.TryParse(protocol, out t))
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol & ~t;
        }
    }

    private static void AddSecurityProtocols()
    {
        var protocolslist = ConfigurationManager.AppSettings["SecurityProtocols.Add"] ?? string.Empty;
        var protocols = protocolslist.Split(',').Select(o => o.Trim()).ToArray();

        if (protocols == null || protocols.Length == 0) { return; }

        foreach (var protocol in protocols)
        {
            SecurityProtocolType t;

            // The OR sets the parsed protocol's flag and leaves the flags already set unchanged.
            if (Enum.TryParse(protocol, out t))
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | t;
        }
    }
}
