/*
 * Handles an update offer: the signed manifest is checked with the embedded public key, then the
 * offer must match the manifest. The version must be newer and not suspended, already failed or
 * blocked by an update in progress. The attempt is recorded, and the package is downloaded to a
 * .part file, checked against the manifest size and hash and renamed. The new executable is then
 * started with --update. Cleanup runs at service start, closing a stale pending state and deleting
 * old files. Errors are logged, except cancellation, which propagates.
 */
using System.Diagnostics;
using PiperAgent.Client;
using PiperAgent.Contract;

namespace PiperAgent.Service;

/// <summary>
/// Offerta di aggiornamento ricevuta dal server con l'invio: il manifest firmato viene verificato con la chiave
/// pubblica prima di scaricare e avviare il pacchetto.
/// </summary>
public static class UpdateManager
{
    private const string PublicKey = UpdateVerifier.PublicKeyBase64;

    public static async Task TryAsync(ServerClient client, UpdateInfo offer, string currentVersion, FileLog log, CancellationToken ct)
    {
        try
        {
            // If the current version cannot be parsed, no update is tried.
            if (!Version.TryParse(currentVersion, out var current)) return;
            var verified = UpdateVerifier.Verify(offer.Manifest, offer.Signature, PublicKey);
            var manifest = verified.Manifest;
            if (manifest is null) { log.Warn("Aggiornamento ignorato: " + verified.Error + "."); return; }
            // Hashes are hex text, so case is ignored in the comparison.
            if (!UpdateFiles.Same(manifest.Version, offer.Version) || !string.Equals(manifest.Sha256, offer.Sha256, StringComparison.OrdinalIgnoreCase))
            { log.Warn("Aggiornamento ignorato: l'offerta non coincide con il manifest firmato."); return; }
            if (manifest.Suspended) return;
            // Both sides are normalised before comparing; an invalid manifest version makes Parse
            // throw, which ends in the generic warning.
            if (UpdateVerifier.Norm(Version.Parse(manifest.Version)) <= UpdateVerifier.Norm(current)) return;
            if (UpdateFiles.IsInProgress()) return;            // un ciclo parallelo di aggiornamento
            if (UpdateFiles.IsBad(manifest.Version)) return;   // mai ritentare una release gia' fallita sullo stesso PC
            if (!UpdateFiles.MayAttempt(manifest.Version)) return;
            // The attempt is recorded before the download, so every failure path below comes after
            // it.
            UpdateFiles.RecordAttempt(manifest.Version);

            log.Info($"Aggiornamento disponibile: {currentVersion} -> {manifest.Version}. Scarico il pacchetto.");
            Directory.CreateDirectory(UpdateFiles.Dir);
            // Bytes reach the .exe name only through the Move below, after the size and hash
            // checks.
            var part = Path.Combine(UpdateFiles.Dir, "PiperAgent-" + manifest.Version + ".exe.part");
            var dest = Path.Combine(UpdateFiles.Dir, "PiperAgent-" + manifest.Version + ".exe");
            var dl = await client.DownloadAsync(manifest.Url, part, manifest.Size, ct);
            if (dl is null) { log.Warn("Scarico del pacchetto non riuscito: riprovo piu' tardi."); TryDelete(part); return; }
            // Size and SHA-256 must both match the signed manifest.
            if (dl.Value.Bytes != manifest.Size || !string.Equals(dl.Value.Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            { log.Error("Il pacchetto scaricato non corrisponde al manifest firmato (impronta o dimensione diversa): scartato."); TryDelete(part); return; }

            File.Move(part, dest, overwrite: true);
            // manifest e firma originali accanto al pacchetto
            File.WriteAllText(Path.Combine(UpdateFiles.Dir, "manifest.txt"), offer.Manifest, new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(UpdateFiles.Dir, "manifest.sig"), offer.Signature, new System.Text.UTF8Encoding(false));
            var psi = new ProcessStartInfo(dest, "--update --silent") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory };
            // The new process is not awaited; p may be null, and the log then shows an empty id.
            using var p = Process.Start(psi);
            log.Info($"Pacchetto verificato; avviato l'aggiornamento (processo {p?.Id}).");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { log.Warn("Aggiornamento non riuscito: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>All'avvio del servizio: chiude uno stato di update rimasto senza ciclo vivo e toglie i file vecchi.</summary>
    public static void Cleanup(string runningVersion, FileLog log)
    {
        try
        {
            var pending = UpdateFiles.ReadPending();
            // Pending state with no live update cycle is closed.
            if (pending != null && !UpdateFiles.IsInProgress())
            {
                log.Info($"Stato di aggiornamento rimasto aperto (verso {pending.Version}): lo chiudo.");
                UpdateFiles.ClearPending();
            }
            // senza aggiornamento in sospeso la vecchia copia del servizio non serve piu'
            if (UpdateFiles.ReadPending() == null)
            {
                var dir = Path.GetDirectoryName(Environment.ProcessPath);
                if (dir != null) TryDelete(Path.Combine(dir, "PiperAgent.exe.bak"));
            }
            // Files older than one day are deleted, and in-progress is checked again for each
            // file.
            if (Directory.Exists(UpdateFiles.Dir))
                foreach (var f in Directory.GetFiles(UpdateFiles.Dir))
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromDays(1) && !UpdateFiles.IsInProgress()) TryDelete(f);
        }
        catch (Exception ex) { log.Warn("Pulizia aggiornamenti non riuscita: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Delete errors are ignored; a file that is left behind is tried again at the next cleanup.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
