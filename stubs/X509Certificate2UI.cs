// Stand-in for X509Certificate2UI.SelectFromCollection, which Mono ships unimplemented (it throws
// NotImplementedException): in place of the selection dialog the certificates are listed, numbered,
// on the console and the choice is read from standard input. An empty answer, or one that is no listed
// number, gives an empty collection, as a cancelled dialog does. AssinaXML.csproj compiles this file
// only where the OS is not Windows, so that on Windows the real dialog stays.
using System;
using System.Security.Cryptography.X509Certificates;

namespace AssinaXML
{
    static internal class X509Certificate2UI
    {
        static public X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
                Console.WriteLine((i + 1) + " - " + certificates[i].Subject);

            X509Certificate2Collection selecionados = new X509Certificate2Collection();
            int escolha;
            if (int.TryParse(Console.ReadLine(), out escolha) && escolha >= 1 && escolha <= certificates.Count)
                selecionados.Add(certificates[escolha - 1]);
            return selecionados;
        }
    }
}
