using PiperAgent.Client;
using PiperAgent.Collectors;
using PiperAgent.Contract;

namespace PiperAgent.Service;

/// <summary>
/// Ciclo periodico del servizio: inventario (cache circa 6 ore), heartbeat, invio se richiesto o se
/// l'inventario supera le 24 ore, ordini e aggiornamento se previsti. Gli errori non interrompono mai
/// il ciclo: backoff esponenziale con tetto. Dopo 401/403/409 fermo per ~6 ore, dopo un rifiuto del
/// server per 1 ora, poi un ciclo prova comunque.
/// </summary>
public sealed class AgentLoop
{
    /// <summary>
    /// Applies when the local state sets no startup override. An update clone awaiting confirmation
    /// lowers it to at most 15 s.
    /// </summary>
    private const int DefaultStartupDelaySeconds = 120; // attesa prima del primo ciclo
    private const int UnregisteredCheckSeconds = 600; // se non registrato, ricontrollo dello stato
    private const int BackoffBaseSeconds = 60; // attesa iniziale del backoff
    private const int BackoffCapSeconds = 1800; // tetto del backoff (30 min)
    private const int AuthRetrySeconds = 6 * 3600; // credenziali/conflitto: attesa di 6 ore
    private const int RejectedRetrySeconds = 3600; // richiesta rifiutata: attesa fissa di 1 ora
    // soli guardrail di sanita' sui valori dal server
    private const int MinServerSeconds = 60;
    private const int MaxServerSeconds = 86400;

    private readonly string _version;
    private readonly FileLog _log;

    /// <summary>
    /// Null until the first successful collection. A failed collection keeps the previous inventory
    /// and hash.
    /// </summary>
    private Inventory _inv;          // inventario in cache circa 6 ore
    private string _hash;            // impronta dell'inventario in cache
    private DateTime? _invComputedUtc;
    /// <summary>
    /// Taken from the inventory when one is built, otherwise read once directly. A null result is
    /// retried on later cycles, because the null-coalescing assignment only caches non-null values.
    /// </summary>
    private EnrollComputer _identity; // impronta hardware, ricavata dall'inventario

    /// <summary>
    /// Counts consecutive backoff-type failures. It is reset only once heartbeat and inventory both
    /// succeed, so 401/403/409/rejected answers neither raise nor clear it.
    /// </summary>
    private int _failures;
    private readonly Random _rng = new();
    private string _lastNote;        // per non ripetere la stessa nota di attesa a ogni giro

    public AgentLoop(string version, FileLog log)
    {
        _version = version;
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _log.Info("Servizio avviato (versione " + _version + ").");
        try
        {
            // L'attesa iniziale arriva dall'override locale, con il default di 120 s. Eccezione:
            // dopo un auto-aggiornamento non confermato l'attesa e' al massimo di 15 s, per
            // confermare il clone entro poche decine di secondi dalla partenza.
            var (startOverride, _) = ReadOverrides();
            var startupDelay = startOverride ?? DefaultStartupDelaySeconds;
            var pending = UpdateFiles.ReadPending();
            if (pending != null && UpdateFiles.Same(pending.Version, _version))
                startupDelay = Math.Min(startupDelay, 15);

            // Ripulisce eventuali cloni di update lasciati da tentativi precedenti.
            UpdateManager.Cleanup(_version, _log);

            _log.Info($"Attesa iniziale di {startupDelay} s.");
            await WaitAsync(TimeSpan.FromSeconds(startupDelay), ct);

            while (!ct.IsCancellationRequested)
            {
                TimeSpan wait;
                try
                {
                    wait = await CycleAsync(ct);
                    // Confirms the clone also when the cycle returned a failure wait without
                    // throwing. Reaching here means the new version ran a whole cycle.
                    UpdateFiles.ConfirmIfPending(_version);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _failures++;
                    // Uses the fixed 60 s base, not the local heartbeat override, because this
                    // path only catches unexpected exceptions.
                    wait = Backoff();
                    _log.Error($"Errore imprevisto nel ciclo: {ex.GetType().Name}: {ex.Message}. Riprovo tra {wait.TotalSeconds:0} s.");
                }
                await WaitAsync(wait, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // arresto del servizio
        }
        _log.Info("Servizio in arresto.");
    }

    /// <summary>Un giro: eventuale ricalcolo dell'inventario → heartbeat → eventuale invio inventario → ordini → aggiornamento. Restituisce l'attesa prima del prossimo.</summary>
    private async Task<TimeSpan> CycleAsync(CancellationToken ct)
    {
        var st = AgentState.Load();
        // Override locale dell'intervallo di heartbeat: ha priorita' sul valore restituito dal server.
        // Zero o negativo vale come assente, altrimenti il ciclo girerebbe senza attesa.
        var heartbeatOverride = st?.HeartbeatSecondsOverride > 0 ? st.HeartbeatSecondsOverride : null;
        // Without a loaded, registered state nothing can authenticate. The check repeats every 600
        // s, or every override interval, with jitter.
        if (st is null || !st.IsRegistered)
        {
            Note("Non registrato (stato mancante o incompleto): nulla da inviare, riprovo a leggere lo stato tra poco.");
            return Jitter(TimeSpan.FromSeconds(heartbeatOverride ?? UnregisteredCheckSeconds));
        }
        // Clearing the note means a later loss of registration is logged again instead of being
        // deduplicated against the old message.
        _lastNote = null; // registrazione ripristinata: eventuali note di attesa future sono di nuovo nuove

        var now = DateTime.UtcNow;
        // Inventario in cache per circa 6 ore: la raccolta e' pesante. Si ricalcola anche se
        // l'orologio e' tornato indietro.
        if (!_invComputedUtc.HasValue || now - _invComputedUtc >= TimeSpan.FromHours(6) || now < _invComputedUtc)
            await Task.Run(RefreshInventory, ct);

        var (user, ip) = ReadLight();
        // The assignment caches the identity only when it is non-null.
        var hw = _identity ?? (_identity = ReadIdentity());

        using var client = new ServerClient(st.Server, _version);

        // 1. Heartbeat: porta tutto, esito unico, ordini e aggiornamento nella risposta.
        var hb = await client.HeartbeatAsync(st, new HeartbeatRequest
        {
            AgentVersion = _version,
            InventoryHash = _hash ?? st.LastInventoryHash,
            ActiveUser = user,
            PrimaryIp = ip,
            SmbiosUuid = hw?.SmbiosUuid,       // impronta hardware (nessun sotto-oggetto)
            SerialNumber = hw?.SerialNumber,
        }, ct);
        ct.ThrowIfCancellationRequested();

        // An Ok status with an empty body is treated as a server error, so it goes through backoff
        // instead of a null dereference.
        if (hb.Status != SendStatus.Ok || hb.Value is null)
            return OnFailure(hb.Status == SendStatus.Ok ? SendStatus.ServerError : hb.Status, hb.Detail, "heartbeat", st);
        // Risposta valida del server = contatto andato bene anche senza nota di aggiornamento:
        // conferma il clone in prova (se l'auto-aggiornamento e' stato marcato) per fermare il
        // ripristino automatico. Nessun clone in prova → nessuna operazione.
        UpdateFiles.ConfirmIfPending(_version);
        if (hb.Value.Remove) // agente rimosso dal server: disinstallazione sul posto
        {
            SelfRemoval.Start(_log);
            // Returns a fixed 10 minutes and skips inventory, orders and update, because the agent
            // is uninstalling itself.
            return TimeSpan.FromMinutes(10);
        }

        // 2. Inventario: se la risposta lo chiede, se non e' mai stato inviato, o se l'ultimo
        // e' piu' vecchio di 24 ore.
        var sent = "inventario non inviato";
        // A missing timestamp counts as old, so a never-sent inventory goes out on the first
        // successful heartbeat.
        var oldInventory = !st.LastInventoryUtc.HasValue || now - st.LastInventoryUtc.Value > TimeSpan.FromHours(24);
        if (hb.Value.SendInventory || oldInventory)
        {
            if (_inv is null)
                await Task.Run(RefreshInventory, ct);
            // The refresh above may have failed and only stamped the time. That is reported as a
            // server error so backoff applies.
            if (_inv is null)
                return OnFailure(SendStatus.ServerError, "inventario non disponibile", "inventario", st);

            var r = await client.SendInventoryAsync(st, _inv, ct);
            ct.ThrowIfCancellationRequested();
            if (r.Status != SendStatus.Ok)
            {
                // L'aggiornamento va eseguito comunque.
                if (hb.Value.Update is { } u0)
                    await UpdateManager.TryAsync(client, u0, _version, _log, ct);
                return OnFailure(r.Status, r.Detail, "invio inventario", st);
            }
            // The time is recorded after the upload, not with "now" from the start of the cycle.
            // The 24 h window therefore counts from the real send.
            st.LastInventoryUtc = DateTime.UtcNow;
            st.LastInventoryHash = _hash;
            st.Save();
            sent = hb.Value.SendInventory ? "inventario inviato (richiesto dal server)" : "inventario inviato (controllo giornaliero)";
        }
        // Order and update failures past this point do not count toward backoff.
        _failures = 0; // ciclo riuscito in tutte le sue fasi

        // 3. Ordini (se presenti): eseguiti dopo l'inventario.
        var orders = hb.Value.Orders;
        if (orders is { Count: > 0 })
            await OrderManager.HandleAsync(client, st, orders, _log, ct);

        // 4. Aggiornamento (solo a fine ciclo, prima dell'attesa).
        if (hb.Value.Update is { } u)
            await UpdateManager.TryAsync(client, u, _version, _log, ct);

        // Intervallo prossimo ciclo: override locale (heartbeat_seconds) > server > 900 s, jitter ±20 %.
        var nextSec = heartbeatOverride ?? (hb.Value.NextHeartbeatSeconds > 0 ? Math.Clamp(hb.Value.NextHeartbeatSeconds, MinServerSeconds, MaxServerSeconds) : 900);
        var next = Jitter(TimeSpan.FromSeconds(nextSec));
        _log.Info($"Heartbeat ok; {sent}; utente attivo: {(user is null ? "nessuno" : "si")}; prossimo tra {next.TotalSeconds:0} s.");
        return next;
    }

    /// <summary>Raccolta completa in background con priorita' bassa (non blocca la CPU). Un errore viene segnato per non riprovarlo a ogni giro.</summary>
    private void RefreshInventory()
    {
        try
        {
            using (LowPriority())
            {
                var inv = InventoryBuilder.Build(_version);
                _inv = inv;
                _hash = InventoryHasher.Compute(inv);
                _invComputedUtc = DateTime.UtcNow;
                // The identity is refreshed together with the inventory, so hardware changes reach
                // the heartbeat within the cache lifetime.
                _identity = new EnrollComputer { SerialNumber = inv.Computer.SerialNumber, SmbiosUuid = inv.Computer.SmbiosUuid };
                _log.Info($"Inventario calcolato in {inv.Agent.CollectionMs} ms ({inv.Errors.Count} errori dei collector).");
            }
        }
        catch (Exception ex)
        {
            // Stamping the time on failure stops the 6 h check from retrying the heavy collection
            // every cycle. Only the explicit null checks in CycleAsync retry sooner.
            _invComputedUtc = DateTime.UtcNow; // non riprovare subito in loop
            _log.Error("Calcolo inventario non riuscito: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Utente attivo e IP leggeri, mai fatali (null se non leggibili).</summary>
    private (string user, string ip) ReadLight()
    {
        string user = null, ip = null;
        try { user = LightProbe.ActiveUser(); } catch (Exception ex) { _log.Warn("Lettura utente attivo non riuscita: " + ex.GetType().Name); }
        try { ip = LightProbe.PrimaryIp(); } catch (Exception ex) { _log.Warn("Lettura IP non riuscita: " + ex.GetType().Name); }
        return (user, ip);
    }

    /// <summary>Seriale e UUID del BIOS, letti direttamente (null se non leggibili).</summary>
    private EnrollComputer ReadIdentity()
    {
        try { return HardwareIdentity.Read(); }
        catch (Exception ex) { _log.Warn("Lettura identita' non riuscita: " + ex.GetType().Name); return null; }
    }

    /// <summary>Registra l'esito di un invio/ciclo fallito e calcola l'attesa.</summary>
    private TimeSpan OnFailure(SendStatus status, string detail, string what, AgentState st)
    {
        TimeSpan wait;
        string why;
        switch (status)
        {
            case SendStatus.Unauthorized:
                wait = TimeSpan.FromSeconds(AuthRetrySeconds);
                why = "credenziali non valide (401)";
                break;
            case SendStatus.Revoked:
                wait = TimeSpan.FromSeconds(AuthRetrySeconds);
                why = "computer dismesso o revocato (403)";
                break;
            case SendStatus.Conflict:
                wait = TimeSpan.FromSeconds(AuthRetrySeconds);
                why = "conflitto (409): l'impronta hardware non corrisponde a quella registrata (PC clonato o hardware cambiato)";
                break;
            case SendStatus.Rejected:
                wait = TimeSpan.FromSeconds(RejectedRetrySeconds);
                why = "richiesta rifiutata dal server (" + detail + ")";
                break;
            default:
                _failures++;
                // With a local override the base is the override rather than 60 s. The cap stays
                // 1800 s either way. For example, 4 failures at base 60 give 60·2³ = 480 s.
                wait = Backoff(st.HeartbeatSecondsOverride); // tetto 30 min; base dall'override
                why = status == SendStatus.RateLimited ? "troppe richieste (429)"
                    : status == SendStatus.ServerError ? "errore del server (" + detail + ")"
                    : "rete o server non raggiungibile (" + detail + ")";
                break;
        }
        // Jitter sul ritardo anche negli stati di fallimento (stesso ±20 % del percorso di successo)
        // cosi' PC rimasti in fallimento dopo un outage non tornano alla stessa cadenza.
        wait = Jitter(wait);
        // The counter is shown only for the backoff statuses. Fixed-wait statuses always report
        // attempt 1.
        _log.Warn($"{what}: {why}. Tentativo {(status is SendStatus.RateLimited or SendStatus.ServerError or SendStatus.NetworkError ? _failures : 1)}; riprovo tra {wait.TotalSeconds:0} s.");
        return wait;
    }

    private TimeSpan Backoff(int? baseOverride = null)
    {
        // The minimum of 1 s guards against a zero or negative override producing a zero wait.
        var baseSec = Math.Max(1, baseOverride ?? BackoffBaseSeconds);
        // The exponent is limited to 20 so Math.Pow stays finite. The 1800 s cap makes anything
        // larger irrelevant anyway.
        var exp = Math.Min(Math.Max(_failures - 1, 0), 20);
        var sec = Math.Min((double)BackoffCapSeconds, baseSec * Math.Pow(2, exp));
        return TimeSpan.FromSeconds(sec);
    }

    private TimeSpan Jitter(TimeSpan t)
    {
        // The multiplier falls in [0.8, 1.2). For example, 600 s becomes between 480 and 720 s.
        return TimeSpan.FromSeconds(t.TotalSeconds * (0.8 + _rng.NextDouble() * 0.4));
    }

    /// <summary>Nota di attesa ripetuta a ogni giro: scrive solo al cambio, per non sporcare il log.</summary>
    private void Note(string msg)
    {
        if (_lastNote == msg) return;
        _lastNote = msg;
        _log.Warn(msg);
    }

    /// <summary>Override locale dei tempi dallo stato dell'agente (null se non leggibili).</summary>
    private (int? startup, int? heartbeat) ReadOverrides()
    {
        try
        {
            var s = AgentState.Load();
            return (s?.StartupDelaySecondsOverride, s?.HeartbeatSecondsOverride);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>Attesa in tranche da 30 s, sensibile all'orologio: se la scadenza si allontana oltre l'intervallo piu' 1 minuto (orologio spostato indietro) viene riallineata, se l'orologio salta in avanti l'attesa termina subito.</summary>
    private static async Task WaitAsync(TimeSpan span, CancellationToken ct)
    {
        var due = DateTime.UtcNow + span;
        while (!ct.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            // If the clock moved back more than a minute, the remaining time would exceed the
            // requested span. The deadline is reset to the full span from now.
            if (due - now > span + TimeSpan.FromMinutes(1)) due = now + span;
            var rest = due - now;
            if (rest <= TimeSpan.Zero) return;
            // The delay runs in slices of at most 30 s, so clock jumps are noticed within that
            // time.
            await Task.Delay(rest < TimeSpan.FromSeconds(30) ? rest : TimeSpan.FromSeconds(30), ct);
        }
        // The loop can end by cancellation without Delay throwing. This makes the caller always
        // see the cancellation.
        ct.ThrowIfCancellationRequested();
    }

    private sealed class Restore : IDisposable
    {
        private readonly Action _a;
        public Restore(Action a) { _a = a; }
        public void Dispose() => _a();
    }

    private static IDisposable LowPriority()
    {
        var t = System.Threading.Thread.CurrentThread;
        var old = t.Priority;
        // Setting the priority can throw. The failure is ignored and collection continues at
        // normal priority.
        try { t.Priority = System.Threading.ThreadPriority.BelowNormal; } catch { }
        // Il ripristino gira sempre, anche con l'attività interrotta a metà da un errore: altrimenti il thread del pool resterebbe a priorità bassa.
        return new Restore(() => { try { t.Priority = old; } catch { } });
    }
}
