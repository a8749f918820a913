using PiperAgent.Service;

namespace PiperAgent.Installer;

/// <summary>
/// Un solo eseguibile: il comando sceglie il lavoro (servizio, aggiornamento, rimozione, stato);
/// senza comando si installa. Il codice di uscita è quello del lavoro.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var version = typeof(Program).Assembly.GetName().Version!.ToString(3);
        if (args.Contains("--service")) return ServiceHost.Run(version);
        if (args.Contains("--update")) return Setup.Update(version);
        if (args.Contains("--remove-self")) return Setup.RemoveSelf(version);
        if (args.Contains("--uninstall")) return Setup.Uninstall(version, args);
        if (args.Contains("--status")) return ServiceInstaller.Status();
        return Setup.Install(version, args);
    }
}
