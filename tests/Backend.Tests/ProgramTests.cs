using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Xunit;

// Starts the eSocial stand-in once, in its own folder on a free port, and keeps the lines it prints
public class StandIn : IDisposable
{
    /// <summary>
    /// Five levels up from root/tests/Backend.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/ is
    /// the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public readonly string Folder = Directory.CreateTempSubdirectory("esocial-stub").FullName;
    public readonly int Port;
    readonly List<string> lines = new List<string>();
    readonly Process process;

    public StandIn()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Build maps "stubs/ESocialStub/ESocialStub" to
        // root/stubs/ESocialStub/bin/<configuration>/<framework>/ESocialStub.dll, matching this
        // test project's own output path.
        process = Process.Start(new ProcessStartInfo("dotnet", $"{Build("stubs/ESocialStub/ESocialStub")} {Port}") { WorkingDirectory = Folder, RedirectStandardOutput = true });
        // OutputDataReceived fires on another thread, hence the lock; a null Data marks the end of
        // output.
        process.OutputDataReceived += (sender, line) => { if (line.Data != null) lock (lines) lines.Add(line.Data); };
        process.BeginOutputReadLine();
        // The startup line is printed only after the certificate file is written and the proxy
        // listens, so waiting for it (up to 30 s) makes both usable.
        Assert.True(SpinWait.SpinUntil(() => Lines.Any(line => line.StartsWith("eSocial stand-in")), 30000));
    }

    public string[] Lines { get { lock (lines) return lines.ToArray(); } }

    // <project folder>/bin/<configuration>/<framework>/<name>.dll, built as this test project is
    public static string Build(string program) =>
        Path.Combine(Root, Path.GetDirectoryName(program), Path.GetRelativePath(Path.Combine(Root, "tests/Backend.Tests"), AppContext.BaseDirectory), Path.GetFileName(program) + ".dll");

    public void Dispose()
    {
        // Killing the process first frees the PEM file before the folder is deleted.
        process.Kill();
        Directory.Delete(Folder, true);
    }
}

public class ProgramTests : IClassFixture<StandIn>
{
    /// <summary>
    /// The last segment of each path is the program's dll name, and its directory is where Build
    /// looks for the output.
    /// </summary>
    const string Folha = "001_SOAPfolhaprod/src/SOAP_folha_prod/SOAP_folha_prod";
    const string Consulta = "002_Consulta20220124100110066/src/SOAP/ConsultarLoteEventos/Consulta_2022-01-24_10_01_10.066/ConsultarLoteEventos";
    const string EnvioRestrita = "003_part/src/EnviarLoteEventosRestrita";
    const string ConsultaRestrita = "004_part/src/ConsultarLoteEventosRestrita";
    /// <summary>
    /// Each Id becomes one signed event in Lote; AssertConsulta expects them back in this order,
    /// each with a receipt.
    /// </summary>
    static readonly string[] Ids = { "ID1123456780000002026121100000000000001", "ID1123456780000002026121100000000000002" };
    static readonly string Lote = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
        + "<EnviarLoteEventos xmlns=\"http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/v1_1_0\"><loteEventos>"
        + "<eSocial xmlns=\"http://www.esocial.gov.br/schema/lote/eventos/envio/v1_1_1\"><envioLoteEventos grupo=\"1\">"
        + "<ideEmpregador><tpInsc>1</tpInsc><nrInsc>12345678</nrInsc></ideEmpregador><ideTransmissor><tpInsc>1</tpInsc><nrInsc>12345678000195</nrInsc></ideTransmissor>"
        + "<eventos>" + string.Concat(Ids.Select(Assinado)) + "</eventos>"
        + "</envioLoteEventos></eSocial></loteEventos></EnviarLoteEventos></soapenv:Body></soapenv:Envelope>";

    readonly StandIn standIn;

    // Evento como o assinador o grava: endentado, com a assinatura (Reference URI="") sobre o seu eSocial
    static string Assinado(string id)
    {
        var evento = new XmlDocument { PreserveWhitespace = true };
        evento.LoadXml($"<eSocial xmlns=\"http://www.esocial.gov.br/schema/evt/evtInfoEmpregador/v_S_01_02_00\">\n  <evtInfoEmpregador Id=\"{id}\">\n    <ideEvento><tpAmb>1</tpAmb></ideEvento>\n  </evtInfoEmpregador>\n</eSocial>");
        using RSA key = RSA.Create(2048);
        var assinatura = new SignedXml(evento) { SigningKey = key };
        // The empty URI signs the whole document, and the enveloped transform leaves the Signature
        // element itself out of the digest.
        var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigC14NTransform());
        assinatura.AddReference(reference);
        assinatura.KeyInfo.AddClause(new RSAKeyValue(key));
        assinatura.ComputeSignature();
        evento.DocumentElement.AppendChild(evento.ImportNode(assinatura.GetXml(), true));
        return $"<evento Id=\"{id}\">{evento.OuterXml}</evento>";
    }

    public ProgramTests(StandIn standIn) => this.standIn = standIn;

    /// <summary>
    /// The stale SOAP_response.xml written beforehand proves the program overwrites it; the
    /// program's console output must also contain the response.
    /// </summary>
    [Fact]
    public void Folha_envia_o_lote_e_substitui_a_resposta_anterior()
    {
        (int exitCode, string printed, string response) = Run(Folha, Lote, folder => File.WriteAllText(Path.Combine(folder, "SOAP_response.xml"), "resposta anterior"));

        Assert.Equal(0, exitCode);
        Assert.Equal("201", Find(response, "cdResposta").Single().Value);
        Assert.Matches(@"^1\.2\.\d{8}\.\d+$", Find(response, "protocoloEnvio").Single().Value);
        Assert.Contains(response.Trim(), printed);
        Assert.DoesNotContain("resposta anterior", response);
    }

    [Fact]
    public void Consulta_devolve_os_eventos_do_lote_enviado_pela_folha() => AssertConsulta(Folha, Consulta);

    [Fact]
    public void EnvioRestrita_envia_o_lote() => Assert.Equal("201", Find(Send(EnvioRestrita), "cdResposta").Single().Value);

    [Fact]
    public void ConsultaRestrita_devolve_os_eventos_do_lote_enviado_na_restrita() => AssertConsulta(EnvioRestrita, ConsultaRestrita);

    [Fact]
    public void Protocolos_de_seguranca_do_config_valem_nas_requisicoes_da_restrita()
    {
        AssertConsulta(EnvioRestrita, ConsultaRestrita, folder => File.WriteAllText(Directory.GetFiles(folder, "*.dll.config").Single(),
            "<configuration><appSettings><add key=\"SecurityProtocols.Remove\" value=\"Tls12\" /><add key=\"SecurityProtocols.Add\" value=\"Tls13\" /></appSettings></configuration>"), "CN=Protocolos TLS");

        Assert.True(SpinWait.SpinUntil(() => standIn.Lines.Count(line => line.Contains(" Tls13 CN=Protocolos TLS ")) == 2, 5000));
    }

    void AssertConsulta(string sender, string query, Action<string> prepare = null, string subject = "CN=Empresa Teste")
    {
        string protocolo = Find(Send(sender, prepare, subject), "protocoloEnvio").Single().Value;
        (int exitCode, _, string response) = Run(query, $"<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
            + "<ConsultarLoteEventos xmlns=\"http://www.esocial.gov.br/servicos/empregador/lote/eventos/envio/consulta/retornoProcessamento/v1_1_0\"><consulta>"
            + $"<eSocial xmlns=\"http://www.esocial.gov.br/schema/lote/eventos/envio/consulta/retornoProcessamento/v1_0_0\"><consultaLoteEventos><protocoloEnvio>{protocolo}</protocoloEnvio></consultaLoteEventos></eSocial>"
            + "</consulta></ConsultarLoteEventos></soapenv:Body></soapenv:Envelope>", prepare, subject);

        Assert.Equal(0, exitCode);
        Assert.Equal(Ids, Find(response, "evento").Select(evento => (string)evento.Attribute("Id")));
        Assert.Equal(Ids.Length, Find(response, "nrRecibo").Count(recibo => recibo.Value != ""));
    }

    string Send(string program, Action<string> prepare = null, string subject = "CN=Empresa Teste")
    {
        (int exitCode, _, string response) = Run(program, Lote, prepare, subject);
        Assert.Equal(0, exitCode);
        return response;
    }

    // Runs a program's build output from a folder of its own, with a new PFX, as its user runs it
    (int, string, string) Run(string program, string request, Action<string> prepare = null, string subject = "CN=Empresa Teste")
    {
        // A new GUID folder per run keeps the request, response and config files of separate runs
        // apart.
        string folder = Directory.CreateDirectory(Path.Combine(standIn.Folder, Guid.NewGuid().ToString())).FullName;
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(StandIn.Build(program))))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        using (RSA key = RSA.Create(2048))
        using (X509Certificate2 certificate = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            File.WriteAllBytes(Path.Combine(folder, "empresa.pfx"), certificate.Export(X509ContentType.Pfx, "senha"));
        // assina.config holds the PFX path on the first line and its password on the second.
        File.WriteAllText(Path.Combine(folder, "assina.config"), Path.Combine(folder, "empresa.pfx") + "\nsenha \n");
        File.WriteAllText(Path.Combine(folder, "SOAP_request.xml"), request);
        prepare?.Invoke(folder);

        // Working directory is the run folder, so the program finds SOAP_request.xml and
        // assina.config by relative path.
        var start = new ProcessStartInfo("dotnet", Path.GetFileName(program) + ".dll") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.Environment["HTTPS_PROXY"] = "http://127.0.0.1:" + standIn.Port;
        start.Environment["SSL_CERT_FILE"] = Path.Combine(standIn.Folder, "esocial-stub.pem");
        using Process process = Process.Start(start);
        // Reading all output before WaitForExit keeps a full stdout pipe from blocking the child.
        string printed = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, printed, File.ReadAllText(Path.Combine(folder, "SOAP_response.xml")));
    }

    /// <summary>
    /// Matches by local name only, ignoring namespaces, and includes the root element itself.
    /// </summary>
    static IEnumerable<XElement> Find(string xml, string localName) => XElement.Parse(xml).DescendantsAndSelf().Where(element => element.Name.LocalName == localName);
}
