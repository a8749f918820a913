using PiperAgent.Client;

namespace PiperAgent.Service;

/// <summary>
/// Log del servizio su file giornaliero nella sottocartella "log" della cartella dello stato dell'agente, rotazione:
/// max 7 giorni e 5 MB in totale — i file oltre i 7 giorni vengono cancellati alla prima scrittura del giorno e il limite di spazio taglia il più vecchio — e 1 MB per il file del
/// giorno (oltre il limite si smette di scrivere, per non riempire il disco). Thread-safe. Mai fatale:
/// un errore di scrittura non deve fermare l'agente.
/// </summary>
public sealed class FileLog
{
    private const int MaxDays = 7;
    private const long MaxTotalBytes = 5 * 1024 * 1024;
    private const long MaxDayBytes = 1024 * 1024;

    private readonly string _dir;
    private readonly string _prefix;
    private string _purgedFor; // data (yyyyMMdd) già ripulita, per controllare la cartella solo a cambio giorno
    private bool _truncatedNoted; // una sola riga "log troncato" per file giornaliero

    public FileLog(string dir = null, string prefix = "agent")
    {
        // The default directory sits under the agent state folder, which is created first because
        // the log folder lives inside it.
        _dir = dir ?? Path.Combine(AgentState.Directory, "log");
        _prefix = prefix;
    }

    public void Info(string msg) => Write("INFO ", msg);
    public void Warn(string msg) => Write("WARN ", msg);
    public void Error(string msg) => Write("ERROR", msg);

    private readonly object _lock = new();

    private void Write(string level, string msg)
    {
        try
        {
            lock (_lock)
            {
                if (!Directory.Exists(_dir))
                {
                    AgentState.EnsureDirectory();
                    Directory.CreateDirectory(_dir);
                }
                // Local time is used, so files rotate at local midnight.
                var day = DateTime.Now.ToString("yyyyMMdd");
                var path = Path.Combine(_dir, _prefix + "-" + day + ".log");

                // The purge runs once per process per day, on the first write. The truncation flag
                // is reset with the new file.
                if (_purgedFor != day)
                {
                    Purge(path);
                    _purgedFor = day;
                    _truncatedNoted = false;
                }

                var size = File.Exists(path) ? new FileInfo(path).Length : 0L;
                // The check happens before writing, so the file can exceed 1 MB by one line plus
                // the notice line.
                if (size > MaxDayBytes)
                {
                    if (_truncatedNoted) return; // una sola riga di troncamento, poi il silenzio
                    _truncatedNoted = true;
                    msg = "Log del giorno oltre il limite: le prossime righe non vengono scritte.";
                }

                // CR and LF are replaced so every entry stays on one line.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {msg.Replace('\r', ' ').Replace('\n', ' ')}{Environment.NewLine}";
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // il log non deve mai interrompere il servizio
        }
    }

    /// <summary>Elimina i file oltre 7 giorni e, se la cartella supera 5 MB, cancella dal più vecchio finché non rientra (mai il file del giorno).</summary>
    private void Purge(string todayPath)
    {
        try
        {
            var info = new DirectoryInfo(_dir);
            var files = info.GetFiles(_prefix + "-*.log").OrderBy(f => f.Name).ToList();
            // Keeps today plus the 6 previous days, judged by last write time, not by the date in
            // the name.
            var limit = DateTime.Now.Date.AddDays(-(MaxDays - 1));
            foreach (var f in files.Where(f => f.LastWriteTime < limit).ToList())
            {
                f.Delete();
                files.Remove(f);
            }
            var total = files.Sum(f => f.Length);
            // Names carry yyyyMMdd, so ordinal name order goes from oldest to newest. Deletion
            // starts from the oldest.
            foreach (var f in files)
            {
                if (total <= MaxTotalBytes) break;
                // Today's file is never deleted. If it alone exceeds 5 MB the loop simply ends.
                if (string.Equals(f.FullName, todayPath, StringComparison.OrdinalIgnoreCase)) continue;
                total -= f.Length;
                f.Delete();
            }
        }
        catch
        {
            // pulizia del log best-effort
        }
    }
}
