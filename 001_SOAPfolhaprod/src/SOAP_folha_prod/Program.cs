/*
 * Reads a PFX certificate path and its password from assina.config, then posts the SOAP envelope
 * in SOAP_request.xml over HTTPS with that certificate attached as the client certificate. Main
 * must fill the two static fields before Execute runs, because CreateWebRequest loads the
 * certificate from them. The reply is printed to the console and saved to SOAP_response.xml.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using System.Net;
using System.Xml;

class Program
{
	public static string arquivopfx;
	public static string senha;
	public static void Main(string[] args)
	{
		
		int x=0;
		string line;
		        System.IO.StreamReader file = new System.IO.StreamReader("assina.config");
		        while((line = file.ReadLine()) != null) 
		        {
		        	// Only the first two lines are assigned; reading stops once three lines have
		        	// been consumed.
		        	if (x==3) {break;}
		        	if (x==0) {arquivopfx=line;} 
		        	// Only the password is trimmed, so whitespace on the path line stays part of
		        	// the file name.
		        	if (x==1) {senha=line.Trim();} 
		        	x++;
		        }
		        file.Close();

        Execute();
	}

    public static void Execute()
    {
  
        // Create a request for the URL. 		
        HttpWebRequest request = CreateWebRequest();
        
        XmlDocument soapEnvelopeXml = new XmlDocument();
        // Save then writes the envelope's whitespace as it was in the file instead of reformatting
        // it.
        soapEnvelopeXml.PreserveWhitespace = true;
        soapEnvelopeXml.Load("SOAP_request.xml");
 		try { 
	   		        		// The previous response file is removed before sending, so a failed
	   		        		// call leaves no earlier reply behind; File.Delete does not throw when
	   		        		// the file is absent.
	   		        		File.Delete("SOAP_response.xml");
	            
        		using (Stream stream = request.GetRequestStream())
            	{
                    soapEnvelopeXml.Save(stream);
        		}
                using (WebResponse response=request.GetResponse())
                {
                    // The last argument leaves the response stream open; the enclosing using on
                    // the response disposes it.
                    using (StreamReader rd = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8"), true, 1024, true))
                    {
                        String xmlresponse = rd.ReadToEnd();
                        Console.WriteLine(xmlresponse);     
                        // The UTF-8 text is rewritten in Encoding.Default, so the saved file's
                        // encoding can differ from what was received.
                        using (StreamWriter responsefile = new StreamWriter("SOAP_response.xml", false, Encoding.Default))
                        {
        		            responsefile.WriteLine(xmlresponse);
                        }
                    }
                }
        	} catch (WebException e) {

	     throw e;
	}
    }

    public static HttpWebRequest CreateWebRequest()
    {
    	
    			ServicePointManager.SecurityProtocol =  SecurityProtocolType.Tls12;

        string url ="https://webservices.envio.esocial.gov.br/servicos/empregador/enviarloteeventos/WsEnviarLoteEventos.svc";
        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
        webRequest.Headers.Add("SOAPAction","http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/v1_1_0/ServicoEnviarLoteEventos/EnviarLoteEventos");
	        webRequest.ContentType = "text/xml;charset=\"utf-8\"";
	        webRequest.Accept = "text/xml";
	        webRequest.KeepAlive = false;
	        webRequest.ProtocolVersion = HttpVersion.Version10;
	        webRequest.Method = "POST";
	        // 30000 ms is 30 seconds, applied to GetRequestStream and GetResponse.
	        webRequest.Timeout = 30000;
	        // A missing file or wrong password throws here, before any request is sent.
	        webRequest.ClientCertificates.Add(new X509Certificate2(arquivopfx, senha));
	        webRequest.Credentials = CredentialCache.DefaultCredentials; 
	        webRequest.ServicePoint.Expect100Continue=false;
 

        return webRequest;
    }
}
