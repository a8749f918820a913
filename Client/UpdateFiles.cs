using System.Text.Json;

namespace PiperAgent.Client;

/// <summary>
/// <para>Facciata file-based dell'aggiornamento: marker di avvio, conferma del nuovo processo, versione
/// cattiva e tetto dei tentativi.</para>
/// <para>Ogni scrittura e' atomica: temporaneo + sostituzione.</para>
/// </summary>
public static class UpdateFiles
{
    /// <summary>Cartella degli aggiornamenti, dentro la cartella dati dell'agent.</summary>
    public static string Dir => Path.Combine(AgentState.Directory, "aggiornamenti");

    // Marker: aggiornamento atteso, conferma del processo nuovo, versione cattiva, conteggio dei tentativi.
    private static string PendingPath => Path.Combine(AgentState.Directory, "update-pending.json");
    /// <summary>
    /// Removed whenever a new pending marker is written, so a confirmation never carries over from
    /// an earlier update.
    /// </summary>
    private static string OkPath => Path.Combine(AgentState.Directory, "update-ok.json");
    private static string BadPath => Path.Combine(AgentState.Directory, "update-bad.json");
    private static string AttemptsPath => Path.Combine(AgentState.Directory, "update-tentativi.json");

    /// <summary>
    /// Missing, unreadable or malformed files all read as default, so a corrupt marker counts as
    /// absent rather than throwing.
    /// </summary>
    private static T? Read<T>(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default; }
        catch { return default; }
    }

    /// <summary>
    /// The temporary file plus an overwriting move means a crash mid-write leaves either the old
    /// file or the new one, never a partial JSON.
    /// </summary>
    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(AgentState.Directory);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value));
        File.Move(tmp, path, true);
    }

    // --- marker di avvio ---

    public sealed record PendingInfo(string Version, string Previous, DateTime StartedUtc);

    public static PendingInfo? ReadPending() => Read<PendingInfo>(PendingPath);
    /// <summary>
    /// The old confirmation is deleted after the pending marker is written, so a later IsConfirmed
    /// only succeeds for the process started by this update.
    /// </summary>
    public static void WritePending(string version, string previous)
        { Write(PendingPath, new PendingInfo(version, previous, DateTime.UtcNow)); TryDelete(OkPath); }
    public static void ClearPending() => TryDelete(PendingPath);

    /// <summary>Un'installazione avviata da meno di 40 minuti e' ancora in corso.</summary>
    public static bool IsInProgress()
    {
        var p = ReadPending();
        // After 40 minutes a pending marker no longer blocks, so a stuck install does not hold
        // things up forever.
        return p is not null && DateTime.UtcNow - p.StartedUtc < TimeSpan.FromMinutes(40);
    }

    // --- conferma del nuovo processo ---

    public static void Confirm(string version) => Write(OkPath, new Marker(version, DateTime.UtcNow));

    /// <summary>Il nuovo processo e' gia' partito ed ha confermato questa versione.</summary>
    public static bool IsConfirmed(string version)
    {
        var o = Read<Marker>(OkPath);
        return o is not null && Same(o.Version, version);
    }

    /// <summary>Al ritorno del processo NUOVO (versione uguale a quella del pending): conferma l'attesa.</summary>
    public static bool ConfirmIfPending(string runningVersion)
    {
        var p = ReadPending();
        // Only the new process, whose running version matches the pending one, may write the
        // confirmation; the old process returns false.
        if (p is null || !Same(p.Version, runningVersion)) return false;
        Confirm(runningVersion);
        return true;
    }

    // --- mai piu' quella versione che morde ---

    public static void MarkBad(string version) => Write(BadPath, new Marker(version, DateTime.UtcNow));

    /// <summary>Il marker vale per sette giorni e per la versione che ha morso: un'altra versione riparte da capo.</summary>
    public static bool IsBad(string version)
    {
        var b = Read<Marker>(BadPath);
        // Only one bad version is remembered: marking another overwrites it, and after seven days
        // the same version may be tried again.
        return b is not null && Same(b.Version, version) && DateTime.UtcNow - b.Utc < TimeSpan.FromDays(7);
    }

    // --- il tetto dei tentativi ---

    private static readonly TimeSpan AttemptWindow = TimeSpan.FromHours(24);

    /// <summary>Prima di scaricare: per la stessa versione, entro <see cref="AttemptWindow"/>, al piu' tre
    /// tentativi e almeno un'ora tra l'uno e l'altro.</summary>
    public static bool MayAttempt(string version)
    {
        var a = Read<Attempt>(AttemptsPath);
        if (a is null || !Same(a.Version, version)) return true;
        // A last attempt timestamp in the future, from a clock moved back, is treated like an
        // expired window so the cap cannot lock updates out.
        if (DateTime.UtcNow - a.LastUtc >= AttemptWindow || a.LastUtc > DateTime.UtcNow) return true;            // finestra scaduta
        // Example: attempts at 10:00 and 11:30 give Count 2, so one more is allowed from 12:30;
        // after the third, nothing until 24 hours after the last.
        return a.Count < 3 && DateTime.UtcNow - a.LastUtc >= TimeSpan.FromHours(1);
    }

    public static void RecordAttempt(string version)
    {
        var a = Read<Attempt>(AttemptsPath);
        // This uses the same window and clock tests as MayAttempt; if they differ, the count could
        // keep growing while MayAttempt still allows attempts.
        bool stessa = a is not null && Same(a.Version, version) && DateTime.UtcNow - a.LastUtc < AttemptWindow
                      && a.LastUtc <= DateTime.UtcNow;
        Write(AttemptsPath, stessa
            ? a! with { LastUtc = DateTime.UtcNow, Count = a!.Count + 1 }
            : new Attempt(version, DateTime.UtcNow, 1));
    }

    // --- utilita' ---

    public static bool Same(string a, string b)
        => Version.TryParse(a, out var va) && Version.TryParse(b, out var vb)
           && UpdateVerifier.Norm(va) == UpdateVerifier.Norm(vb);

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    private sealed record Marker(string Version, DateTime Utc);
    private sealed record Attempt(string Version, DateTime LastUtc, int Count);
}
