using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace mMail
{
    [DesignerGenerated()]
    public partial class Form1 : Form {
        private System.ComponentModel.IContainer components;

        [DebuggerNonUserCode()]
        public Form1() : base()
        {
            Load += Page_Load;

            // This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        // The main entry point for the application.
        [STAThread()]
        public static void Main()
        {
            Application.Run(new Form1());
        }

        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(6.0f, 13.0f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 261);
            Name = "Form1";
            Text = "Form1";
            ResumeLayout(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private void Page_Load(object sender, EventArgs e)
        {
            string email;
            string porta;
            string senha;
            string smtp;
            string usuario;
            string ssl;
            string remetente;

            ReadOnlyCollection<string> args = My.MyProject.Application.CommandLineArgs;

            if (args.Count < 3 || Operators.CompareString(args [0], "?", false) == 0)
            {
                Console.WriteLine("Ajuda ");
                Console.WriteLine("Sintaxe: ");
                Console.WriteLine("mMail <destinatário> <assunto> <corpo (txt)> <anexo> <CCo>");
                ProjectData.EndApp();
            }
            else
            {
                string CC;
                string anexos;
                string to;
                string subject;
                string body;
                to = args [0];
                subject = args [1];
                body = args [2];
                CC = "";
                anexos = "";
                if (args.Count > 3)
                {
                    if (args [3].Contains("@"))
                        CC = args [3];
                    else
                    {
                        anexos = args [3];
                    }
                }
                if (args.Count > 4)
                    CC = args [4];
                if (File.Exists("email.config"))
                {
                    var file = File.OpenText("email.config");
                    string xml = file.ReadToEnd();
                    file.Close();
                    file.Dispose();
                    var doc = new System.Xml.XmlDocument();
                    doc.LoadXml(xml);
                    smtp = doc.GetElementsByTagName("SMTP").Item(0).InnerText;
                    porta = doc.GetElementsByTagName("Porta").Item(0).InnerText;
                    remetente = doc.GetElementsByTagName("Remetente").Item(0).InnerText;
                    email = doc.GetElementsByTagName("Email").Item(0).InnerText;
                    usuario = doc.GetElementsByTagName("Usuario").Item(0).InnerText;
                    senha = doc.GetElementsByTagName("Password").Item(0).InnerText;
                    ssl = doc.GetElementsByTagName("SSL").Item(0).InnerText;
                    doc = null;
                    if (Operators.CompareString(smtp, "", false) == 0 | Operators.CompareString(porta, "", false) == 0 | Operators.CompareString(email, "", false) == 0 | Operators.CompareString(senha, "", false) == 0)
                    {
                        Interaction.MsgBox("Configurações de email inválidas!", MsgBoxStyle.Critical, "Erro");
                        ProjectData.EndApp();
                    }
                }
                else
                {
                    File.Create("email.config").Dispose();
                    string emailConfig = "";
                    emailConfig += "<Settings>\r\n";
                    emailConfig += "<SMTP></SMTP>\r\n";
                    emailConfig += "<Porta></Porta>\r\n";
                    emailConfig += "<Remetente></Remetente>\r\n";
                    emailConfig += "<Email></Email>\r\n";
                    emailConfig += "<Password></Password>\r\n";
                    emailConfig += "<Usuario></Usuario>\r\n";
                    emailConfig += "<SSL></SSL>\r\n";
                    emailConfig += "</Settings>";
                    var file = File.CreateText("email.config");
                    file.Write(emailConfig);
                    file.Close();
                    file.Dispose();
                    Interaction.MsgBox("Arquivo de configuração inválido!", MsgBoxStyle.Critical, "Erro!");
                    ProjectData.EndApp();
                    return;
                }
                string strBody = "";

                try
                {
                    var objFile = new StreamReader(body);
                    strBody = objFile.ReadToEnd();
                    objFile.Close();

                    var message = new System.Net.Mail.MailMessage();
                    message.From = new System.Net.Mail.MailAddress(email, remetente);

                    foreach (string d in to.Split(','))
                        message.To.Add(new System.Net.Mail.MailAddress(d));

                    if (Strings.Trim(CC).Length > 0)
                        message.Bcc.Add(new System.Net.Mail.MailAddress(CC));

                    message.IsBodyHtml = true;
                    message.Subject = subject;
                    message.Body = strBody;
                    message.BodyEncoding = System.Text.Encoding.UTF8;
                    if (anexos.Trim().Length > 0)
                    {
                        foreach (string anexo in anexos.Split(';'))
                            message.Attachments.Add(new System.Net.Mail.Attachment(anexo));
                    }
                    var cliente = new System.Net.Mail.SmtpClient(smtp, Conversions.ToInteger(porta));
                    Console.WriteLine("Servidor: " + smtp + ", porta: " + porta);
                    cliente.Credentials = new System.Net.NetworkCredential(usuario, senha);
                    Console.WriteLine("Usuario: " + usuario + ", Senha: *****");
                    cliente.EnableSsl = cBln(Conversions.ToChar(ssl));
                    Console.WriteLine("Enviando email para " + to + ". SSL: " + (cliente.EnableSsl ? "true" : "false"));
                    cliente.Send(message);
                    Console.WriteLine("Email enviado!!!");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                    var w = new StreamWriter(Application.StartupPath + "/mMail.err");
                    w.Write("Erro: " + ex.Message + "\r\nQuery: " + ex.StackTrace);
                    w.Close();
                    w.Dispose();
                }
                finally
                {
                    ProjectData.EndApp();
                }
            }
        }
        public bool cBln(char c)
        {
            if (Operators.CompareString(Conversions.ToString(c), "1", false) == 0 | Operators.CompareString(Conversions.ToString(c), "S", false) == 0)
                return true;
            else 
                return false;
        }
    }
}
