/*
 * Installs, starts, stops, removes and reports on the Windows service, using sc.exe for
 * configuration and ServiceController for status and waiting. Find locates the service by name
 * without regard to case, and every public method works on that single name. Install therefore
 * reconfigures an existing service instead of adding a second one. Messages go through Out, which
 * defaults to the console. Install and Uninstall return 0 on success, 2 for a missing file, 3 when
 * sc.exe fails and 4 when the start fails.
 */
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

namespace PiperAgent.Service;

/// <summary>
/// Installa e gestisce il servizio senza API Win32 a mano: usa sc.exe (presente su ogni Windows, comportamento noto e verificabile).
/// </summary>
public static class ServiceInstaller
{
    /// <summary>
    /// Generic access bits can appear in the raw mask of an ACE but have no FileSystemRights
    /// member, so they are tested on the int value.
    /// </summary>
    private const int GenericAll = 0x10000000;
    private const int GenericWrite = 0x40000000;

    /// <summary>
    /// Limit for each WaitForStatus call; when it runs out, the wait throws and the callers' catch
    /// blocks report it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    public static Action<string> Out { get; set; } = Console.WriteLine;

    public static bool Exists() { using var s = Find(); return s != null; }
    /// <summary>
    /// Refresh makes the check read the current state and not the state cached when the controller
    /// was created.
    /// </summary>
    public static bool IsRunning() { using var s = Find(); if (s == null) return false; s.Refresh(); return s.Status == ServiceControllerStatus.Running; }

    /// <summary>Ferma il servizio e aspetta. True anche se non e' installato.</summary>
    public static bool Stop()
    {
        using var svc = Find();
        if (svc == null) return true;
        StopAndWait(svc);
        svc.Refresh();
        return svc.Status == ServiceControllerStatus.Stopped;
    }

    /// <summary>
    /// An already running service only passes through the wait; any exception, including a service
    /// that is not installed, gives false.
    /// </summary>
    public static bool Start()
    {
        try
        {
            using var s = new ServiceController(ServiceHost.ServiceName);
            if (s.Status != ServiceControllerStatus.Running) s.Start();
            s.WaitForStatus(ServiceControllerStatus.Running, Wait);
            return true;
        }
        catch (Exception ex) { Out("Avvio non riuscito: " + ex.Message); return false; }
    }

    /// <summary>Installa o aggiorna il binPath del servizio esistente (update atomico, mai due servizi).</summary>
    public static int Install(string exePath)
    {
        if (!File.Exists(exePath)) { Out("File non trovato: " + exePath); return 2; }
        WarnIfFolderWritable(exePath);
        // The path is quoted so that folders with spaces work, and --service selects service mode.
        var bin = $"\"{exePath}\" --service";
        using var existing = Find();
        if (existing != null)
        {
            Out("Servizio gia' presente: aggiorno la configurazione (nessun secondo servizio).");
            StopAndWait(existing);
            // The service is stopped before sc.exe changes it; sc.exe needs "binPath=" and its
            // value as separate arguments.
            if (Sc("config", ServiceHost.ServiceName, "binPath=", bin, "start=", "delayed-auto", "obj=", "LocalSystem", "DisplayName=", ServiceHost.ServiceName) != 0) return 3;
        }
        else
        {
            if (Sc("create", ServiceHost.ServiceName, "binPath=", bin, "start=", "delayed-auto", "obj=", "LocalSystem", "DisplayName=", ServiceHost.ServiceName) != 0) return 3;
        }
        // Exit codes here are not checked; failure actions reset the count after 86400 s and
        // restart after 60 s, 60 s and then 300 s, and failureflag 1 applies them also when the
        // service stops with an error.
        Sc("description", ServiceHost.ServiceName, "Agent di inventario GarraVik (sola lettura, invia i dati a agent.garravik.example).");
        Sc("failure", ServiceHost.ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/300000");
        Sc("failureflag", ServiceHost.ServiceName, "1");
        using var svc = new ServiceController(ServiceHost.ServiceName);
        // A failed start returns 4, but the service stays installed and configured.
        try { svc.Start(); svc.WaitForStatus(ServiceControllerStatus.Running, Wait); }
        catch (Exception ex) { Out("Avvio non riuscito: " + ex.Message); return 4; }
        Out("Servizio " + ServiceHost.ServiceName + " installato e avviato (LocalSystem, avvio automatico ritardato).");
        return 0;
    }

    public static int Uninstall()
    {
        using var svc = Find();
        if (svc == null) { Out("Il servizio " + ServiceHost.ServiceName + " non e' installato."); return 0; }
        StopAndWait(svc);
        if (Sc("delete", ServiceHost.ServiceName) != 0) return 3;
        Out("Servizio " + ServiceHost.ServiceName + " rimosso (stato e log in C:\\ProgramData\\PiperAgent non toccati).");
        return 0;
    }

    public static int Status()
    {
        using var svc = Find();
        if (svc == null) { Out("Il servizio " + ServiceHost.ServiceName + " non e' installato."); return 1; }
        Out($"Servizio {ServiceHost.ServiceName}: {svc.Status}");
        // Sc prints the output of "qc" even when it succeeds.
        Sc("qc", ServiceHost.ServiceName);
        return svc.Status == ServiceControllerStatus.Running ? 0 : 1;
    }

    private static ServiceController? Find()
    {
        // GetServices returns a controller for every service; the loop below disposes all but the
        // one returned.
        var all = ServiceController.GetServices();
        var match = all.FirstOrDefault(s => s.ServiceName.Equals(ServiceHost.ServiceName, StringComparison.OrdinalIgnoreCase));
        // Every controller but the match is released here; the caller disposes the match.
        foreach (var s in all) if (s != match) s.Dispose();
        return match;
    }

    private static void StopAndWait(ServiceController svc)
    {
        try
        {
            svc.Refresh();
            if (svc.Status == ServiceControllerStatus.Stopped) return;
            // A service that is already stopping only gets the wait, not a second Stop.
            if (svc.Status != ServiceControllerStatus.StopPending) svc.Stop();
            svc.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
        }
        catch (Exception ex) { Out("Arresto: " + ex.Message); }
    }

    /// <summary>
    /// Each argument is passed separately; output is shown only when the exit code is not zero or
    /// for "qc".
    /// </summary>
    private static int Sc(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var outText = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0 || args[0] == "qc") Out(outText.Trim());
        return p.ExitCode;
    }

    private static void WarnIfFolderWritable(string exePath)
    {
        var dir = Path.GetDirectoryName(exePath)!;
        if (IsFolderWritableByUsers(dir))
            Out("ATTENZIONE: la cartella " + dir + " e' scrivibile da utenti non amministratori; il servizio gira come SYSTEM. In produzione installare in una cartella protetta (es. Program Files).");
    }

    /// <summary>True se utenti comuni possono scrivere/riscrivere file nella cartella (rischio per servizio SYSTEM).</summary>
    public static bool IsFolderWritableByUsers(string dirPath)
    {
        try
        {
            // Failure to read the ACL gives false, so installation goes on.
            var acl = new DirectoryInfo(dirPath).GetAccessControl();
            // Asking for SecurityIdentifier yields SIDs, not account names, so the comparison
            // below works on any system language.
            var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            var groups = new[] { WellKnownSidType.BuiltinUsersSid, WellKnownSidType.AuthenticatedUserSid, WellKnownSidType.WorldSid };
            foreach (FileSystemAccessRule rule in rules)
            {
                // Only Allow rules are examined, both explicit and inherited ones.
                if (rule.AccessControlType != AccessControlType.Allow) continue;
                var r = rule.FileSystemRights;
                // CreateFiles has the same value as WriteData and AppendData the same as
                // CreateDirectories, so file writes are covered too.
                bool canWrite = (r & (FileSystemRights.CreateFiles | FileSystemRights.AppendData
                                    | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
                                    | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
                                    | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes)) != 0
                             || ((int)r & (GenericWrite | GenericAll)) != 0;
                if (!canWrite) continue;
                foreach (var g in groups)
                {
                    // A match with Users, Authenticated Users or Everyone is enough to return
                    // true.
                    if (rule.IdentityReference.Value == new SecurityIdentifier(g, null).Value) return true;
                }
            }
        }
        catch { /* se non leggo l'ACL non blocco l'installazione */ }
        return false;
    }
}
