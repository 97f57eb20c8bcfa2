using System.Diagnostics;

namespace Security.Tests;

// Starts the built programs with mono, as a user does, and the tools the tests need.
static class Programa
{
    static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static readonly string MMail = Path.Combine(Raiz, "001_mMail/bin/Debug/net48/mMail.exe");
    public static readonly string AssinaXML = Path.Combine(Raiz, "002_AssinaXML/bin/Debug/net48/AssinaXML.exe");

    public static Process Inicia(string nome, string pasta, string? home, params string[] args)
    {
        var info = new ProcessStartInfo(nome) { WorkingDirectory = pasta, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        if (home != null)
            info.Environment["HOME"] = home;
        return Process.Start(info)!;
    }

    // Runs to the end with entrada on standard input, fails unless the exit code is 0, and returns the output.
    public static string Executa(string nome, string pasta, string? home, string entrada, params string[] args)
    {
        using Process p = Inicia(nome, pasta, home, args);
        p.StandardInput.Write(entrada);
        p.StandardInput.Close();
        Task<string> saida = p.StandardOutput.ReadToEndAsync(), erro = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), nome + " não terminou");
        Assert.True(p.ExitCode == 0, nome + " terminou com " + p.ExitCode + ": " + saida.Result + erro.Result);
        return saida.Result;
    }

    public static string PastaTemporaria() => Directory.CreateTempSubdirectory("security-").FullName;
}
