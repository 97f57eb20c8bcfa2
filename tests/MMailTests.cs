/*
 * Tests mMail end to end against a local SMTP server. A class fixture runs aiosmtpd on a free
 * loopback port. Each test writes an email.config pointing at that port, runs mMail.exe under mono
 * from a temporary folder, and reads the delivered messages back with MimeKit. In those messages
 * the X-RcptTo header shows every envelope recipient, including blind copies. The test constructor
 * drains leftover messages and deletes mMail.err, so each test sees only its own mail and error
 * file. Cases that show a message box are closed through xdotool.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MimeKit;

namespace Security.Tests;

// Debian's aiosmtpd on a free loopback port, keeping each message it receives in a Maildir with the
// envelope added (X-MailFrom, X-RcptTo).
public sealed class ServidorSmtp : IDisposable
{
    readonly string pasta = Programa.PastaTemporaria();
    readonly Process servidor;
    public readonly int Porta = PortaLivre();

    public ServidorSmtp()
    {
        // The Mailbox handler writes into caixa, a Maildir inside the fixture's folder; Recebidas
        // reads its new subfolder.
        servidor = Programa.Inicia("/usr/bin/python3", pasta, null, "-m", "aiosmtpd", "-n", "-l", "127.0.0.1:" + Porta, "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(pasta, "caixa"));
        // Polls with a TCP connect until the server accepts. It allows up to 100 failed tries 100
        // ms apart, about ten seconds; the 101st SocketException is not caught and fails the
        // fixture.
        for (int i = 0; ; i++)
        {
            try { using var cliente = new TcpClient("127.0.0.1", Porta); return; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    public static int PortaLivre()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped at once. A test also
        // uses such a port, with nothing listening on it, to make sending fail.
        var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
        escuta.Stop();
        return porta;
    }

    // The messages received since the last call.
    public List<MimeMessage> Recebidas()
    {
        var mensagens = new List<MimeMessage>();
        foreach (string arquivo in Directory.GetFiles(Path.Combine(pasta, "caixa", "new")))
        {
            mensagens.Add(MimeMessage.Load(arquivo));
            // Deleting each file after loading it is what makes the next call return only newer
            // messages.
            File.Delete(arquivo);
        }
        return mensagens;
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes of python before the folder is removed.
        servidor.Kill(true);
        servidor.WaitForExit();
        Directory.Delete(pasta, true);
    }
}

// mMail opens a form, so these need an X display (xvfb-run) and xdotool; they run one at a time.
public class MMailTests : IClassFixture<ServidorSmtp>, IDisposable
{
    readonly ServidorSmtp smtp;
    readonly string pasta = Programa.PastaTemporaria();
    /// <summary>
    /// mMail.err lies beside mMail.exe, not in the test folder, so it is shared by all tests; the
    /// constructor deletes it to start clean.
    /// </summary>
    readonly string erro = Path.Combine(Path.GetDirectoryName(Programa.MMail)!, "mMail.err");

    public MMailTests(ServidorSmtp smtp)
    {
        this.smtp = smtp;
        smtp.Recebidas();
        File.Delete(erro);
        File.WriteAllText(Path.Combine(pasta, "corpo.html"), "<p>Segue a <b>nota</b></p>");
        File.WriteAllText(Path.Combine(pasta, "a.txt"), "primeiro anexo");
        File.WriteAllText(Path.Combine(pasta, "b.txt"), "segundo anexo");
    }

    public void Dispose() => Directory.Delete(pasta, true);

    /// <summary>
    /// mMail reads email.config from its working folder. The SSL field is "0" or "N" in the sending
    /// tests, and "1" or "S" in SslLigadoComUmOuS.
    /// </summary>
    void Configura(int porta, string senha, string ssl) =>
        File.WriteAllText(Path.Combine(pasta, "email.config"), "<Settings><SMTP>127.0.0.1</SMTP><Porta>" + porta + "</Porta><Remetente>Loja Teste</Remetente>"
            + "<Email>loja@exemplo.com.br</Email><Password>" + senha + "</Password><Usuario>loja</Usuario><SSL>" + ssl + "</SSL></Settings>");

    /// <summary>
    /// Runs with the real HOME and empty input; since Executa requires exit code 0, failures must
    /// also end with code 0.
    /// </summary>
    string Envia(params string[] args) => Programa.Executa("mono", pasta, null, "", [Programa.MMail, .. args]);

    // Waits for the message box of that title, closes it with Return, and checks that mMail ends.
    void FechaCaixa(string titulo)
    {
        using Process p = Programa.Inicia("mono", pasta, null, Programa.MMail, "um@exemplo.com", "assunto", "corpo.html");
        // xdotool takes the title as a regular expression, so ^ and $ keep "Erro" from matching
        // "Erro!". The timeout bounds the --sync wait at 30 seconds, and the first window id found
        // is used.
        string janela = Programa.Executa("timeout", pasta, null, "", "30", "xdotool", "search", "--sync", "--name", titulo).Split('\n')[0];
        // Focusing the window first makes Return press the box's default button.
        Programa.Executa("xdotool", pasta, null, "", "windowfocus", "--sync", janela, "key", "--window", janela, "Return");
        Assert.True(p.WaitForExit(30000), "o mMail não terminou ao fechar a caixa");
    }

    [Theory]
    [InlineData("?", "assunto", "corpo.html")]
    [InlineData("um@exemplo.com", "assunto")]
    public void AjudaComInterrogacaoOuMenosDeTresArgumentos(params string[] args)
    {
        Assert.Contains("<assunto> <corpo (txt)> <anexo> <CCo>", Envia(args));
    }

    [Fact]
    public void PrimeiraExecucaoEscreveOModeloEAvisa()
    {
        FechaCaixa("^Erro!$");
        // When there is no email.config, mMail writes this empty template with CRLF line ends and
        // shows a box titled Erro!.
        Assert.Equal("<Settings>\r\n<SMTP></SMTP>\r\n<Porta></Porta>\r\n<Remetente></Remetente>\r\n<Email></Email>\r\n<Password></Password>\r\n<Usuario></Usuario>\r\n<SSL></SSL>\r\n</Settings>",
            File.ReadAllText(Path.Combine(pasta, "email.config")));
    }

    [Fact]
    public void ConfiguracoesInvalidasAvisamENaoEnviam()
    {
        Configura(smtp.Porta, "", "0");
        // These settings, including an empty password, bring up a box titled Erro and no message
        // reaches the server.
        FechaCaixa("^Erro$");
        Assert.Empty(smtp.Recebidas());
    }

    [Fact]
    public void EnviaOCorpoEmHtmlComAnexosECCo()
    {
        Configura(smtp.Porta, "segredo", "N");
        // Recipients are separated by commas and attachments by a semicolon; the fifth argument is
        // the blind copy.
        string saida = Envia("um@exemplo.com,dois@exemplo.com", "Nota fiscal 123", "corpo.html", "a.txt;b.txt", "oculto@exemplo.com");
        Assert.Contains("Servidor: 127.0.0.1, porta: " + smtp.Porta, saida);
        Assert.Contains("Usuario: loja, Senha: *****", saida);
        Assert.Contains("Email enviado!!!", saida);

        MimeMessage mensagem = Assert.Single(smtp.Recebidas());
        Assert.Equal("Nota fiscal 123", mensagem.Subject);
        Assert.Equal("Loja Teste", mensagem.From.Mailboxes.Single().Name);
        Assert.Equal(["um@exemplo.com", "dois@exemplo.com"], mensagem.To.Mailboxes.Select(m => m.Address));
        // The blind-copy address appears only in the envelope, and the next line checks that there
        // is no Bcc header.
        Assert.Equal("um@exemplo.com, dois@exemplo.com, oculto@exemplo.com", mensagem.Headers["X-RcptTo"]);
        Assert.False(mensagem.Headers.Contains("Bcc"));
        Assert.Contains("<p>Segue a <b>nota</b></p>", mensagem.HtmlBody);
        Assert.Equal(["a.txt", "b.txt"], mensagem.Attachments.Select(a => a.ContentDisposition.FileName));
    }

    [Theory]
    [InlineData("corpo.html")]
    [InlineData("sem-corpo.html")]
    public void FalhaNoEnvioOuNoCorpoVaiParaMMailErr(string corpo)
    {
        // With nothing listening on the port, or with a body file that does not exist, mMail still
        // exits 0 and writes mMail.err starting with "Erro: ".
        Configura(ServidorSmtp.PortaLivre(), "segredo", "0");
        Assert.DoesNotContain("Email enviado!!!", Envia("um@exemplo.com", "assunto", corpo));
        Assert.StartsWith("Erro: ", File.ReadAllText(erro));
    }

    [Fact]
    public void QuartoArgumentoComArrobaEhCCo()
    {
        Configura(smtp.Porta, "segredo", "0");
        // Here a fourth argument containing @ is taken as the blind copy, not as an attachment
        // list.
        Envia("um@exemplo.com", "assunto", "corpo.html", "oculto@exemplo.com");
        MimeMessage mensagem = Assert.Single(smtp.Recebidas());
        Assert.Equal("um@exemplo.com, oculto@exemplo.com", mensagem.Headers["X-RcptTo"]);
        Assert.Empty(mensagem.Attachments);
    }

    [Theory]
    [InlineData("1")]
    [InlineData("S")]
    public void SslLigadoComUmOuS(string ssl)
    {
        Configura(smtp.Porta, "segredo", ssl);
        // The output reports SSL as on. Because aiosmtpd was started without TLS options, the send
        // fails: nothing arrives and mMail.err is written.
        Assert.Contains("SSL: true", Envia("um@exemplo.com", "assunto", "corpo.html"));
        Assert.Empty(smtp.Recebidas());
        Assert.True(File.Exists(erro));
    }
}
