/*
 * Signs an XML file with an enveloped XML digital signature, using an X.509 certificate from the
 * current user's personal store. Main reads the command-line arguments: "?" prints usage,
 * otherwise the first argument is the file and the optional second is a subject name.
 * GetCertificate turns that name into a certificate, and AssinaXML receives it. AssinaXML picks
 * the element to sign (infNFe under NFe, or infEvento under evento) and appends a Signature to
 * each parent. It then writes the result beside the input as "<name>-sign.xml".
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace AssinaXML
{
    static internal class Module1
    {
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining|System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        [STAThread]
        static public void Main()
        {
            ReadOnlyCollection<string> argumentos = My.MyProject.Application.CommandLineArgs;
            // With no arguments nothing is signed and the application just ends.
            if (argumentos.Count > 0)
            {
                if (string.Compare(argumentos[0], "?", StringComparison.Ordinal) ==  0)
                {
                    Console.WriteLine("Ajuda ");
                    Console.WriteLine("Sintaxe: ");
                    Console.WriteLine("AssinaXML <arquivo XML> <certificado>");
                    Microsoft.VisualBasic.CompilerServices.ProjectData.EndApp();
                }
                else
                {
                    string arqXMLAssinar = argumentos[0];
                    // A null name makes GetCertificate show a selection dialog instead of
                    // searching by subject.
                    string Certificado = argumentos.Count > 1 ? argumentos[1] : null;

                    X509Certificate2 MY_X509CRT = GetCertificate(Certificado);
                    // The boolean result is discarded, so success or failure shows only in the
                    // console output.
                    AssinaXML(arqXMLAssinar, MY_X509CRT);
                }
            }
            Microsoft.VisualBasic.CompilerServices.ProjectData.EndApp();
        }

        static public bool AssinaXML(string arqXMLAssinar, X509Certificate2 MY_X509CRT)
        {

            // These defaults remain when neither tag exists, so the checks below then report the
            // NFe names.
            string RootTag = "NFe", suri = "infNFe", _xmlStr;

            System.Xml.XmlDocument XmlDoc = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            XmlDoc.XmlResolver = null;

            System.IO.StreamReader sr = null;
            sr = System.IO.File.OpenText(arqXMLAssinar);
            _xmlStr = sr.ReadToEnd();
            sr.Close();
            sr = null;


            //carrega o arquivo XML
            XmlDoc.PreserveWhitespace = false;
            XmlDoc.LoadXml(_xmlStr);

            // infNFe is tested first, so a document containing both tags is signed as NFe.
            if (XmlDoc.GetElementsByTagName("infNFe").Count > 0)
            {
                RootTag = "NFe";
                suri = "infNFe";
            }
            else if (XmlDoc.GetElementsByTagName("infEvento").Count > 0)
            {
                RootTag = "evento";
                suri = "infEvento";
            }

            try
            {
                // These checks look for the tag anywhere in the document, not for nesting; error
                // code 5 is for the parent, 4 for the signed element.
                if (XmlDoc.GetElementsByTagName(RootTag).Count == 0)
                {
                    throw new Exception("A tag de assinatura " + RootTag.Trim() + " não existe no XML. (Código do Erro: 5)");
                }
                if (XmlDoc.GetElementsByTagName(suri).Count == 0)
                {
                    throw new Exception("A tag de assinatura " + suri.Trim() + " não existe no XML. (Código do Erro: 4)");
                }

                System.Xml.XmlNodeList nodelist = XmlDoc.GetElementsByTagName(RootTag);

                // Only direct children named suri are signed; e.g. an evento with one infEvento
                // child gets one Signature appended after it as evento's last child.
                foreach (System.Xml.XmlNode nodes in nodelist)
                {
                    foreach (System.Xml.XmlNode node in nodes.ChildNodes)
                    {
                        if (string.Compare(node.Name, suri, StringComparison.Ordinal) != 0)
                            continue;

                        System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference();
                        // If the element has neither Id nor id, the empty URI makes the reference
                        // cover the whole document; "Id" wins over "id".
                        reference.Uri = "";

                        System.Xml.XmlElement elemento = (System.Xml.XmlElement)node;

                        if (elemento.GetAttributeNode("Id") != null)
                            reference.Uri = "#" + elemento.GetAttributeNode("Id").Value;
                        else if (elemento.GetAttributeNode("id") != null)
                            reference.Uri = "#" + elemento.GetAttributeNode("id").Value;

                        System.Security.Cryptography.Xml.SignedXml signedXml = new System.Security.Cryptography.Xml.SignedXml(XmlDoc);
                        // A null certificate throws here and ends in the catch below, returning
                        // false.
                        signedXml.SigningKey = MY_X509CRT.PrivateKey;

                        // The enveloped transform keeps the Signature element out of its own
                        // digest, and canonicalization follows it so the digest does not depend on
                        // serialization details.
                        System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform env = new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform();
                        reference.AddTransform(env);

                        System.Security.Cryptography.Xml.XmlDsigC14NTransform c14 = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
                        reference.AddTransform(c14);

                        signedXml.AddReference(reference);

                        System.Security.Cryptography.Xml.KeyInfo keyInfo = new System.Security.Cryptography.Xml.KeyInfo();
                        // Embedding the certificate lets a verifier obtain the public key from the
                        // signature itself.
                        keyInfo.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(MY_X509CRT));
                        signedXml.KeyInfo = keyInfo;

                        signedXml.ComputeSignature();

                        System.Xml.XmlElement xmlDigitalSignature = signedXml.GetXml();
                        // ImportNode copies the generated signature into XmlDoc so it can be
                        // appended to the parent.
                        nodes.AppendChild(XmlDoc.ImportNode(xmlDigitalSignature, true));

                    }
                }

                //Salvar Assinado em um arquivo XML
                string conteudoXMLAssinado = XmlDoc.OuterXml;
                // The folder comes from the full path, so "notas/a.xml" becomes "<current
                // dir>/notas/a-sign.xml"; CreateText overwrites an existing file.
                string pastaDoXMLAssinado = Path.GetDirectoryName(Path.GetFullPath(arqXMLAssinar));
                string nomeDoXMLAssinado = Path.GetFileNameWithoutExtension(arqXMLAssinar);

                var sw = System.IO.File.CreateText(pastaDoXMLAssinado + "/" + nomeDoXMLAssinado + "-sign.xml");
                sw.Write(conteudoXMLAssinado);
                sw.Close();

                // The printed output path is the only success signal.
                Console.WriteLine(pastaDoXMLAssinado + "/" + nomeDoXMLAssinado + "-sign.xml");

                return true;

            }
            catch (Exception ex)
            {
                // Any failure, including a null certificate, prints its message and yields false.
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        static public X509Certificate2 GetCertificate(string _CertName)
        {

            try
            {

                // OpenExistingOnly opens the CurrentUser "My" store without creating it.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection;
                // The true argument keeps only certificates that pass validation; the first match
                // is returned.
                if (_CertName != null)
                    collection = store.Certificates.Find(X509FindType.FindBySubjectName, _CertName, true);
                else
                {
                    // Cancelling the dialog yields an empty collection, which leads to null.
                    collection = X509Certificate2UI.SelectFromCollection(store.Certificates, "Certificado(s) Digital(is) disponível(is)", "Selecione o certificado digital para uso no aplicativo", X509SelectionFlag.SingleSelection);
                }

                if (collection.Count > 0)
                    return collection[0];

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return  null;

            }
            // Null when no certificate matched or none was chosen.
            return null;

        }



    }
}
