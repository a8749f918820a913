using System.Diagnostics;
using PiperAgent.Client;

namespace PiperAgent.Service;

/// <summary>
/// Il server ha chiesto la disinstallazione dell'agente (PC dismesso dalla dashboard). Il servizio copia
/// il proprio eseguibile fuori dalla sua cartella e da quella copia avvia la rimozione (--remove-self).
/// </summary>
public static class SelfRemoval
{
    /// <summary>
    /// This process-wide flag stops repeated removal requests from starting more than one
    /// removal; it is reset only when the start fails.
    /// </summary>
    private static bool _started;

    public static void Start(FileLog log)
    {
        if (_started) return;
        try
        {
            var current = Environment.ProcessPath;
            // Without a readable executable no copy can be made, and the flag stays false so a
            // later request can try again.
            if (string.IsNullOrEmpty(current) || !File.Exists(current))
            {
                log.Warn("Rimozione richiesta dal server ma l'eseguibile non e' leggibile: ignorata.");
                return;
            }
            _started = true;
            Directory.CreateDirectory(UpdateFiles.Dir);
            var copy = Path.Combine(UpdateFiles.Dir, "PiperAgent-rimozione.exe");
            // Removal runs from a copy outside the install folder, so the running original is not
            // the file being deleted; overwrite replaces a copy left by an earlier attempt.
            File.Copy(current, copy, overwrite: true);
            log.Warn("Il server ha chiesto la rimozione di PiperAgent da questo PC (PC dismesso dalla dashboard): avvio la disinstallazione.");
            var psi = new ProcessStartInfo(copy, "--remove-self --silent")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory,
            };
            // The handle is disposed right away; this does not wait for the removal, which will
            // stop this service itself.
            using var p = Process.Start(psi);
        }
        catch (Exception ex)
        {
            _started = false;
            log.Warn("Avvio della rimozione non riuscito: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
