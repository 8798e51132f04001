// Stand-in for the eSocial web services (EnviarLoteEventos and ConsultarLoteEventos), not the real service.
// It listens on 127.0.0.1:PORT as an HTTP proxy, takes CONNECT to the eSocial hosts and serves each tunnel
// itself over TLS, with a self-signed certificate that it writes to esocial-stub.pem at each start.
// The programs reach it with HTTPS_PROXY=http://127.0.0.1:PORT and SSL_CERT_FILE=<path of esocial-stub.pem>.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Imitates the eSocial batch send and batch query SOAP operations for local runs. A loopback TCP
// proxy accepts CONNECT to the three listed hosts and pipes each tunnel into a Kestrel HTTPS
// listener on an ephemeral port, which maps one POST route per operation. Answer checks the
// SOAPAction, calls the operation and wraps its result in a SOAP envelope, printing host,
// operation, TLS protocol, client certificate subject and response code. Sent batches live only in
// memory, keyed by protocol, so a query only finds batches sent to the same running process.
string[] hosts = { "webservices.envio.esocial.gov.br", "webservices.consulta.esocial.gov.br", "webservices.producaorestrita.esocial.gov.br" };
int port = args.Length > 0 ? int.Parse(args[0]) : 8443;

// Certificado do servidor para os três hosts, gravado em PEM para o SSL_CERT_FILE dos programas
var certificateRequest = new CertificateRequest("CN=eSocial stand-in", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var hostNames = new SubjectAlternativeNameBuilder();
foreach (string host in hosts)
    hostNames.AddDnsName(host);
certificateRequest.CertificateExtensions.Add(hostNames.Build());
X509Certificate2 certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText("esocial-stub.pem", certificate.ExportCertificatePem());

// Lotes recebidos: protocolo -> eventos (Id, recibo; sem recibo quando a assinatura do evento não confere)
var lotes = new ConcurrentDictionary<string, (string Id, string Recibo)[]>();
int protocolos = 0, recibos = 0;

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
// Any client certificate is accepted, whatever its chain or errors, unlike the real service, which
// only admits ICP-Brasil certificates.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
{
    ServerCertificate = certificate,
    ClientCertificateMode = ClientCertificateMode.RequireCertificate,
    ClientCertificateValidation = (clientCertificate, chain, errors) => true,
})));
WebApplication app = builder.Build();
app.MapPost("/servicos/empregador/enviarloteeventos/WsEnviarLoteEventos.svc", context => Answer(context, EnviarLoteEventos,
    "http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/v1_1_0/ServicoEnviarLoteEventos/EnviarLoteEventos")).RequireHost(hosts[0], hosts[2]);
app.MapPost("/servicos/empregador/consultarloteeventos/WsConsultarLoteEventos.svc", context => Answer(context, ConsultarLoteEventos,
    "http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/consulta/retornoProcessamento/v1_1_0/ServicoConsultarLoteEventos/ConsultarLoteEventos")).RequireHost(hosts[1], hosts[2]);
await app.StartAsync();
int tlsPort = new Uri(app.Urls.First()).Port;

var proxy = new TcpListener(IPAddress.Loopback, port);
proxy.Start();
_ = Task.Run(async () =>
{
    while (true)
        _ = Tunnel(await proxy.AcceptTcpClientAsync());
});
Console.WriteLine($"eSocial stand-in: proxy on 127.0.0.1:{port}, certificate in {Path.GetFullPath("esocial-stub.pem")}");
await app.WaitForShutdownAsync();

// CONNECT host:443 para um host do eSocial: responde 200 e liga o túnel ao listener TLS
async Task Tunnel(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        string[] connect = (await reader.ReadLineAsync() ?? "").Split(' ');
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
        bool known = connect.Length == 3 && connect[0] == "CONNECT" && hosts.Any(host => connect[1] == host + ":443");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(known ? "HTTP/1.1 200 Connection established\r\n\r\n" : "HTTP/1.1 403 Forbidden\r\n\r\n"));
        if (!known)
            return;
        using var server = new TcpClient();
        await server.ConnectAsync(IPAddress.Loopback, tlsPort);
        NetworkStream tls = server.GetStream();
        await Task.WhenAny(stream.CopyToAsync(tls), tls.CopyToAsync(stream));
    }
}

async Task Answer(HttpContext context, Func<XElement, (string, XElement)> operation, string soapAction)
{
    XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
    XNamespace servico = soapAction.Remove(soapAction.LastIndexOf("/Servico"));
    string nome = soapAction.Substring(soapAction.LastIndexOf('/') + 1);
    XElement envelope = await XElement.LoadAsync(context.Request.Body, LoadOptions.PreserveWhitespace, context.RequestAborted);
    string cdResposta;
    XElement body;
    if (context.Request.Headers["SOAPAction"].ToString().Trim('"') == soapAction)
    {
        (cdResposta, XElement result) = operation(envelope);
        body = new XElement(servico + (nome + "Response"), new XElement(servico + (nome + "Result"), new XElement(result.Name.Namespace + "eSocial", result)));
    }
    else
    {
        // Como o serviço real: HTTP 500 com SOAP Fault quando a SOAPAction não é a da operação
        cdResposta = "SOAP Fault";
        context.Response.StatusCode = 500;
        body = new XElement(soap + "Fault", new XElement("faultcode", "s:Client"),
            new XElement("faultstring", $"The message with Action '{context.Request.Headers["SOAPAction"]}' cannot be processed at the receiver (ContractFilter mismatch)."));
    }
    Console.WriteLine($"{context.Request.Host.Host} {nome} {context.Features.Get<ITlsHandshakeFeature>().Protocol} {context.Connection.ClientCertificate.Subject} {cdResposta}");
    context.Response.ContentType = "text/xml; charset=utf-8";
    await context.Response.WriteAsync(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body", body)).ToString(SaveOptions.DisableFormatting));
}

(string, XElement) EnviarLoteEventos(XElement envelope)
{
    XNamespace r = "http://www.esocial.gov.br/schema/lote/eventos/envio/retornoEnvio/v1_1_0";
    XElement[] eventos = Find(envelope, "evento").Where(evento => evento.Parent.Name.LocalName == "eventos").ToArray();
    var retorno = new XElement(r + "retornoEnvioLoteEventos", Find(envelope, "ideEmpregador").Take(1), Find(envelope, "ideTransmissor").Take(1));
    if (eventos.Length == 0)
    {
        retorno.Add(Status(r, "401", "Lote Incorreto - Erro preenchimento."));
        return ("401", retorno);
    }
    string protocolo = $"1.2.{DateTime.Now:yyyyMMdd}.{Interlocked.Increment(ref protocolos)}";
    // Each event gets a receipt only when Assinado passes. Unlike the real service, which rejects
    // an event without a signature, an unsigned event also gets a receipt here.
    lotes[protocolo] = eventos.Select(evento => ((string)evento.Attribute("Id"), Assinado(evento) ? $"1.2.{Interlocked.Increment(ref recibos):D19}" : null)).ToArray();
    retorno.Add(Status(r, "201", "Lote Recebido com Sucesso."),
        new XElement(r + "dadosRecepcaoLote", new XElement(r + "dhRecepcao", DateTime.Now.ToString("s")), new XElement(r + "protocoloEnvio", protocolo)));
    return ("201", retorno);
}

(string, XElement) ConsultarLoteEventos(XElement envelope)
{
    XNamespace r = "http://www.esocial.gov.br/schema/lote/eventos/envio/retornoProcessamento/v1_3_0";
    string protocolo = ((string)Find(envelope, "protocoloEnvio").FirstOrDefault() ?? "").Trim();
    var retorno = new XElement(r + "retornoProcessamentoLoteEventos");
    if (!lotes.TryGetValue(protocolo, out var eventos))
    {
        retorno.Add(Status(r, "501", "Solicitação de consulta incorreta - Erro preenchimento.",
            new XElement(r + "ocorrencias", new XElement(r + "ocorrencia", new XElement(r + "codigo", "748"), new XElement(r + "descricao", "O protocolo informado é inválido.")))));
        return ("501", retorno);
    }
    retorno.Add(Status(r, "201", "Lote processado com sucesso."), new XElement(r + "dadosRecepcaoLote", new XElement(r + "protocoloEnvio", protocolo)),
        new XElement(r + "retornoEventos", eventos.Select(evento => new XElement(r + "evento", new XAttribute("Id", evento.Id),
            new XElement(r + "retornoEvento", evento.Recibo == null
                ? (object)new XElement(r + "processamento", new XElement(r + "cdResposta", "401"), new XElement(r + "descResposta", "Assinatura do evento inválida."))
                : new object[] { new XElement(r + "processamento", new XElement(r + "cdResposta", "201")), new XElement(r + "recibo", new XElement(r + "nrRecibo", evento.Recibo)) })))));
    return ("201", retorno);
}

// Confere a assinatura (Signature) do eSocial do evento, tomado como documento à parte, com a chave do KeyInfo; evento sem assinatura passa
static bool Assinado(XElement evento)
{
    var documento = new XmlDocument { PreserveWhitespace = true };
    documento.LoadXml(new XElement(evento.Elements().First()).ToString(SaveOptions.DisableFormatting));
    XmlNodeList signature = documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
    if (signature.Count == 0)
        return true;
    var assinatura = new SignedXml(documento);
    assinatura.LoadXml((XmlElement)signature[0]);
    return assinatura.CheckSignature();
}

static IEnumerable<XElement> Find(XElement root, string localName) => root.Descendants().Where(element => element.Name.LocalName == localName);

static XElement Status(XNamespace r, string cdResposta, string descResposta, params XElement[] ocorrencias) =>
    new XElement(r + "status", new XElement(r + "cdResposta", cdResposta), new XElement(r + "descResposta", descResposta), ocorrencias);
