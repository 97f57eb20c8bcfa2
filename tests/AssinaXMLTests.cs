/*
 * Tests the AssinaXML program end to end, running it under mono as a user would. A class fixture
 * builds a CA and a certificate with openssl and installs both into the stores of a temporary
 * HOME. Each test writes an input XML to its own temporary folder and runs the program with that
 * HOME. It then loads the output with SignedXml and checks its one Signature against the fixture's
 * certificate. The tests either pass the start of the certificate's subject as an argument or
 * leave it out and answer a numbered list on standard input.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Security.Tests;

// A CA and a certificate that it issues, made with openssl for the run and put into Mono's stores
// under a temporary HOME: the CA trusted with cert-sync, the certificate and its key with certmgr.
public sealed class Certificados : IDisposable
{
    /// <summary>
    /// This folder is both the working folder of openssl and the HOME of cert-sync, certmgr and the
    /// signer, so every key, file and store lives here and Dispose removes them together.
    /// </summary>
    public readonly string Home = Programa.PastaTemporaria();
    public readonly X509Certificate2 Certificado;

    public Certificados()
    {
        // The self-signed CA is valid for two days, and -nodes leaves ac.key unencrypted so the
        // later x509 -req step can sign with it without a passphrase.
        Openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "ac.key", "-out", "ac.pem", "-days", "2", "-subj", "/CN=AC TESTE");
        // Mono leaves a certificate of its store without its private key when the key's private exponent or
        // CRT values are a byte shorter than usual (a few keys in a hundred), so such a key is made again.
        do Openssl("genrsa", "-out", "certificado.key", "2048");
        while (!ChaveCompleta(Path.Combine(Home, "certificado.key")));
        Openssl("req", "-new", "-key", "certificado.key", "-out", "certificado.csr", "-subj", "/CN=EMPRESA TESTE LTDA:12345678000199");
        Openssl("x509", "-req", "-in", "certificado.csr", "-CA", "ac.pem", "-CAkey", "ac.key", "-CAcreateserial", "-out", "certificado.pem", "-days", "2");
        // The export password SENHA must match the -p given to certmgr below, or the pfx cannot be
        // imported.
        Openssl("pkcs12", "-export", "-in", "certificado.pem", "-inkey", "certificado.key", "-out", "certificado.pfx", "-passout", "pass:SENHA",
            "-certpbe", "PBE-SHA1-3DES", "-keypbe", "PBE-SHA1-3DES", "-macalg", "sha1");
        // Because HOME is the temporary folder, cert-sync --user and certmgr write into its stores
        // instead of the real user's: the CA goes into the trusted roots, and the pfx, with its
        // key, goes into My.
        Programa.Executa("cert-sync", Home, Home, "", "--user", "ac.pem");
        Programa.Executa("certmgr", Home, Home, "", "-add", "-c", "-p", "SENHA", "My", "certificado.pfx");
        // Only the public certificate is loaded, which is enough to verify signatures and to
        // compare with the certificate carried in KeyInfo.
        Certificado = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Home, "certificado.pem"));
    }

    void Openssl(params string[] args) => Programa.Executa("openssl", Home, Home, "", args);

    /// <summary>
    /// Reads the PKCS#1 export and compares the minimal unsigned byte counts of its integers. For a
    /// 2048-bit key the modulus takes 256 bytes, so the private exponent must also take 256 bytes
    /// and P, Q, DP, DQ and InverseQ 128 each; a 255-byte private exponent makes this return false.
    /// </summary>
    static bool ChaveCompleta(string arquivo)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(arquivo));
        AsnReader valores = new AsnReader(rsa.ExportRSAPrivateKey(), AsnEncodingRules.DER).ReadSequence();
        // Skips the version integer that opens the RSAPrivateKey sequence.
        valores.ReadInteger();
        // modulus, public exponent, private exponent, P, Q, DP, DQ, InverseQ
        int[] bytes = [.. Enumerable.Range(0, 8).Select(_ => valores.ReadInteger().GetByteCount(true))];
        return bytes[2] == bytes[0] && bytes[3..].All(n => n == bytes[0] / 2);
    }

    public void Dispose() => Directory.Delete(Home, true);
}

/// <summary>
/// One Certificados is shared by the whole class, while each test gets its own folder, so the
/// nota.xml and output of one test are never seen by another.
/// </summary>
public class AssinaXMLTests : IClassFixture<Certificados>, IDisposable
{
    const string IdNFe = "NFe35261212345678000199550010000000011000000019";
    const string NFe = "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"" + IdNFe + "\" versao=\"4.00\"><ide><cUF>35</cUF></ide></infNFe></NFe>";
    const string IdEvento = "ID1101113526121234567800019955001000000001100000001901";
    const string Evento = "<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><infEvento Id=\"" + IdEvento + "\"><tpEvento>110111</tpEvento></infEvento></evento>";

    readonly Certificados certificados;
    readonly string pasta = Programa.PastaTemporaria();
    /// <summary>
    /// The expected output sits beside nota.xml under the name nota-sign.xml; tests compare this
    /// path with the path the program prints.
    /// </summary>
    readonly string assinado;

    public AssinaXMLTests(Certificados certificados)
    {
        this.certificados = certificados;
        assinado = Path.Combine(pasta, "nota-sign.xml");
    }

    public void Dispose() => Directory.Delete(pasta, true);

    // Signs nota.xml, given without a folder, from the temporary working folder.
    string Assina(string xml, string entrada, params string[] certificado)
    {
        File.WriteAllText(Path.Combine(pasta, "nota.xml"), xml);
        // Giving certificados.Home as HOME lets the program see the fixture's stores. Because
        // Executa fails the test on a non-zero exit code, even the refusal cases must end with
        // code 0.
        return Programa.Executa("mono", pasta, certificados.Home, entrada, [Programa.AssinaXML, "nota.xml", .. certificado]);
    }

    // Checks the one Signature of the output, appended to raiz, against the certificate, and returns
    // its reference URI.
    string Verifica(string raiz)
    {
        var documento = new XmlDocument();
        documento.Load(assinado);
        var assinatura = (XmlElement)Assert.Single(documento.GetElementsByTagName("Signature").Cast<XmlNode>());
        Assert.Equal(raiz, assinatura.ParentNode!.Name);
        var signedXml = new SignedXml(documento);
        signedXml.LoadXml(assinatura);
        // With verifySignatureOnly true, only the signature value is checked against the
        // certificate's key, not its chain or validity.
        Assert.True(signedXml.CheckSignature(certificados.Certificado, true));
        var dados = (KeyInfoX509Data)Assert.Single(signedXml.KeyInfo.Cast<KeyInfoClause>());
        // KeyInfo must hold exactly one X509Data clause, and its first certificate must equal the
        // fixture's certificate.
        Assert.Equal(certificados.Certificado, dados.Certificates![0]);
        return ((Reference)Assert.Single(signedXml.SignedInfo!.References)).Uri!;
    }

    [Fact]
    public void Ajuda()
    {
        Assert.Contains("AssinaXML <arquivo XML> <certificado>", Programa.Executa("mono", pasta, certificados.Home, "", Programa.AssinaXML, "?"));
    }

    [Fact]
    public void AssinaNFeAoLadoDaEntrada()
    {
        Assert.Equal(assinado, Assina(NFe, "", "EMPRESA TESTE").Trim());
        Assert.Equal("#" + IdNFe, Verifica("NFe"));
    }

    [Fact]
    public void AssinaEvento()
    {
        Assert.Equal(assinado, Assina(Evento, "", "EMPRESA TESTE").Trim());
        Assert.Equal("#" + IdEvento, Verifica("evento"));
    }

    [Fact]
    public void EscolheOCertificadoNaEntradaPadrao()
    {
        string saida = Assina(NFe, "1\n");
        Assert.Contains("1 - CN=EMPRESA TESTE LTDA:12345678000199", saida);
        Assert.EndsWith(assinado, saida.Trim());
        Verifica("NFe");

        File.Delete(assinado);
        // An empty answer selects nothing, so no signed file may be written and no output path
        // printed.
        Assert.DoesNotContain("-sign.xml", Assina(NFe, "\n"));
        Assert.False(File.Exists(assinado));
    }

    [Theory]
    [InlineData("<NFe><ide /></NFe>", "EMPRESA TESTE", "A tag de assinatura infNFe não existe no XML. (Código do Erro: 4)")]
    [InlineData(NFe, "OUTRA EMPRESA", "Object reference not set to an instance of an object")]
    public void RecusaSemTagOuSemCertificadoEDizPorque(string xml, string certificado, string erro)
    {
        Assert.Equal(erro, Assina(xml, "", certificado).Trim());
        Assert.False(File.Exists(assinado));
    }

    [Fact]
    public void ComInfNFeEInfEventoAssinaComoNFe()
    {
        // When a document holds both infNFe and infEvento, the signature goes on NFe and
        // references the NFe Id, not the event Id.
        Assina("<lote>" + NFe + Evento + "</lote>", "", "EMPRESA TESTE");
        Assert.Equal("#" + IdNFe, Verifica("NFe"));
    }

    [Fact]
    public void IdMinusculoDaAReferencia()
    {
        // Even with a lowercase id attribute, the reference URI is still built from the element's
        // Id value.
        Assina(NFe.Replace("Id=", "id="), "", "EMPRESA TESTE");
        Assert.Equal("#" + IdNFe, Verifica("NFe"));
    }
}
