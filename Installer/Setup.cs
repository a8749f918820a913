/*
 * Manages the agent's life cycle on a Windows machine: interactive or silent install, uninstall,
 * removal requested by the server, and self-update with rollback. Each public entry point follows
 * the same order. It requires administrator rights: Install and Uninstall relaunch themselves
 * elevated, and the others just return. It then takes a machine-wide mutex so only one of these
 * operations runs at a time, opens a FileLog that also receives ServiceInstaller output, and does
 * its work inside handlers that turn failures into exit codes. Install enrolls the machine when no
 * valid saved state exists, copies the running executable into Program Files, installs and starts
 * the service, writes the Programs and Features entry, and tries a first heartbeat and inventory.
 * Update checks a signed manifest and the executable's SHA-256, swaps the executable, waits for
 * the new service to confirm, and restores a backup if it does not.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;
using PiperAgent.Client;
using PiperAgent.Collectors;
using PiperAgent.Contract;
using PiperAgent.Service;

namespace PiperAgent.Installer;

/// <summary>Installazione e rimozione silenziose di PiperAgent. L'installazione registra il computer senza
/// codice, copia il programma, installa il servizio e invia subito il primo inventario: poi il lavoro è
/// del servizio. Il risultato va a un file di log e al codice di uscita.</summary>
public static class Setup
{
    /// <summary>Dove il programma vive dopo l'installazione.</summary>
    public static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PiperAgent");
    /// <summary>
    /// Fixed target path; SamePath compares the running executable against it to tell whether setup
    /// was launched from the installed copy itself.
    /// </summary>
    public static readonly string InstalledExe = Path.Combine(InstallDir, "PiperAgent.exe");

    /// <summary>"Programmi installati" di Windows deriva da questa chiave: serve a disinstallare dal
    /// Pannello di controllo.</summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PiperAgent";
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so setup runs in different
    /// user sessions still exclude one another.
    /// </summary>
    private const string MutexName = @"Global\PiperAgentSetup";

    /// <summary>Tempo massimo per il primo invio: oltre, il servizio (già installato e attivo) farà da sé.</summary>
    private static readonly TimeSpan FirstSendMax = TimeSpan.FromSeconds(20);

    /// <summary>Quanto aspettare che il nuovo servizio confermi l'aggiornamento.</summary>
    private static readonly TimeSpan UpdateConfirmMax = TimeSpan.FromMinutes(30);

    /// <summary>Installazione silenziosa: <c>--silent --server &lt;url&gt;</c>. Codici: 0 ok, 14 annullata
    /// (permessi negati), 15 errore generico, 16 registrazione non attiva sul server, 11 PC ancora non
    /// registrato, 12 downgrade rifiutato, 13 problema col servizio.</summary>
    public static int Install(string version, string[] args)
    {
        var opt = SetupOptions.Parse(args);
        var ui = new Ui(opt.Silent);
        ui.HideConsole();

        // A non-elevated run installs nothing itself: Relaunch starts an elevated copy with the
        // same raw arguments and this method returns that copy's exit code.
        if (!AgentState.IsAdministrator())
        {
            return Relaunch(args, ui);
        }

        // Taken only after the elevation check, so a non-elevated parent never holds the mutex
        // while its elevated child tries to acquire it; using releases it on every return path.
        using var mutex = AcquireMutex();
        if (mutex == null)
        {
            ui.Error("È già in corso un'altra installazione di PiperAgent. Attendi che finisca e riprova.",
                     "PiperAgent");
            return ExitCodes.Other;
        }

        var log = new FileLog(null, "installazione");
        // Out is a static hook; pointing it at this run's log sends every sc output line into the
        // installation log.
        ServiceInstaller.Out = line => log.Info("sc: " + line);
        log.Info($"=== Installazione PiperAgent {version} (file {Path.GetFileName(Environment.ProcessPath)}, silenzioso={opt.Silent}) ===");

        // SetupException carries its own exit code and a user-facing message; any other exception
        // becomes Other, and its full text goes only to the log.
        try
        {
            return InstallCore(version, opt, ui, log);
        }
        catch (SetupException se)
        {
            log.Error($"Errore {se.Code}: {se.Message}");
            ui.Error(Failure(se.Code, se.UserMessage), "PiperAgent");
            return se.Code;
        }
        catch (Exception ex)
        {
            log.Error($"Errore imprevisto: {ex}");
            ui.Error(Failure(ExitCodes.Other, "Si è verificato un errore imprevisto durante l'installazione."), "PiperAgent");
            return ExitCodes.Other;
        }
    }

    private static int InstallCore(string version, SetupOptions opt, Ui ui, FileLog log)
    {
        // ProcessPath is the running executable, either a downloaded setup or the installed copy.
        var source = Environment.ProcessPath!;
        // When setup runs from the installed executable, the self-copy is skipped and
        // installedVersion stays null, which also skips the downgrade check.
        bool fromInstalled = SamePath(source, InstalledExe);
        // Loaded before asking the user, so the question can tell a fresh install from an update
        // or repair of a registered machine.
        var existing = LoadValidState(log);
        var installedVersion = fromInstalled ? null : ReadVersion(InstalledExe);

        if (installedVersion != null && Version.TryParse(version, out var incoming)
            && Norm(installedVersion) > Norm(incoming))
        {
            throw new SetupException(ExitCodes.DowngradeRefused,
                $"Su questo computer c'è già una versione più recente di PiperAgent ({installedVersion.ToString(3)}): questo programma è più vecchio ({version}) e non viene installato.",
                $"downgrade rifiutato: installata {installedVersion}, setup {version}");
        }

        string pc = Environment.MachineName;
        string question = existing == null
            ? $"Installare PiperAgent su questo computer ({pc})?\n"
              + "\nIl programma raccoglie solo informazioni tecniche (hardware, Windows, rete, programmi installati, stampanti)."
              + " Non legge documenti, email, password né attività dell'utente.\n"
              + "\nPremi OK per installare, Annulla per uscire."
            : $"PiperAgent è già registrato su questo computer ({pc}). Aggiornare/riparare l'installazione?\n"
              + "\nIl programma raccoglie solo informazioni tecniche (hardware, Windows, rete, programmi installati, stampanti)."
              + " Non legge documenti, email, password né attività dell'utente.\n"
              + "\nPremi OK per procedere, Annulla per uscire.";
        // Declining returns before enrollment, copying or service changes, so only the log file
        // has been written.
        if (!ui.Confirm(question, "PiperAgent"))
        {
            log.Info("Annullato dall'utente.");
            return ExitCodes.CancelledOrUacDenied;
        }

        // Registrazione senza codice; un computer già registrato salta questo passaggio.
        bool updating = existing != null;
        // Only an unregistered machine is enrolled; a registered one keeps its DeviceId, Customer
        // and Secret across repairs and updates.
        if (existing == null)
        {
            existing = Enroll(version, opt, log);
            log.Info($"Registrato: cliente {existing.Customer}, DeviceId {existing.DeviceId}");
        }
        else
        {
            log.Info($"PC gia' registrato (cliente {existing.Customer}, DeviceId {existing.DeviceId}): nessuna nuova registrazione.");
        }

        // Captured before any change, so the rollback below can tell a fresh install from an
        // update and remove the folder only if this run created it.
        bool serviceExisted = ServiceInstaller.Exists();
        bool dirExisted = Directory.Exists(InstallDir);
        try
        {
            if (!fromInstalled)
            {
                CopyToProgramFiles(source, log);
            }
            else
            {
                log.Info("Il setup parte dalla copia installata: nessuna copia.");
            }

            // Install returns a numeric status; any nonzero value becomes a ServiceError, so it
            // goes through the rollback and into the exit code.
            int sc = ServiceInstaller.Install(InstalledExe);
            if (sc != 0)
            {
                throw new SetupException(ExitCodes.ServiceError,
                    "Non è stato possibile installare o avviare il servizio di Windows di PiperAgent.",
                    $"ServiceInstaller.Install ha restituito {sc}");
            }
            log.Info("Servizio installato e avviato.");

            WriteUninstallEntry(version);
            log.Info("Voce 'App e funzionalita'' scritta.");
        }
        catch when (!serviceExisted)
        {
            // Installazione nuova e fallita a metà: non lasciare un servizio a metà.
            log.Warn("Installazione nuova non riuscita: rimuovo servizio e cartella.");
            // The catch filter accepts any exception type, but only when no service existed
            // before; an update that fails here keeps its previous service and files. Each cleanup
            // step swallows its own failure, so the original exception still reaches the rethrow.
            try { ServiceInstaller.Uninstall(); } catch { }
            if (!dirExisted)
            {
                TryDeleteDirectory(InstallDir);
            }
            try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch { }
            // A bare throw rethrows the original exception, so Install's handlers still report its
            // own code and message.
            throw;
        }

        // Checked separately because a zero status from ServiceInstaller.Install is not taken as
        // proof that the service is running.
        if (!ServiceInstaller.IsRunning())
        {
            throw new SetupException(ExitCodes.ServiceError,
                "Il servizio di PiperAgent è stato installato ma non risulta in esecuzione.",
                "servizio non in esecuzione dopo l'installazione");
        }

        // Re-reading from disk confirms that the saved state is registered and that its Secret can
        // be read. This also covers the update path, where no enrollment ran in this process.
        var loaded = LoadValidState(log);
        if (loaded == null)
        {
            throw new SetupException(ExitCodes.Other,
                "Lo stato di registrazione non risulta valido dopo l'installazione.",
                "stato non valido in verifica finale");
        }

        // FirstSend never throws and blocks for at most FirstSendMax, so the completion message
        // below does not depend on the server answering.
        FirstSend(version, log);

        log.Info("Installazione completata.");
        // updating was fixed before enrollment, so a machine enrolled in this run is reported as
        // newly installed.
        ui.Info(updating
                ? $"PiperAgent è stato aggiornato su questo computer ({pc}).\n\nIl programma lavora in automatico in background: non serve fare altro. Puoi chiudere questa finestra."
                : $"PiperAgent è stato installato e questo computer ({pc}) è stato registrato.\n\nIl programma lavora in automatico in background: non serve fare altro. Puoi chiudere questa finestra.",
                "Installazione completata");
        if (opt.Silent)
        {
            Console.WriteLine("OK: installazione completata.");
        }
        return ExitCodes.Ok;
    }

    /// <summary>Disinstallazione silenziosa: <c>--uninstall [--keep-state]</c>.</summary>
    public static int Uninstall(string version, string[] args)
    {
        var opt = SetupOptions.Parse(args);
        var ui = new Ui(opt.Silent);
        ui.HideConsole();

        if (!AgentState.IsAdministrator())
        {
            return Relaunch(args, ui);
        }

        // KeepState changes only this wording and whether AgentState.Directory is deleted at the
        // end; the service, registry entry and install folder are removed in both cases.
        string question = opt.KeepState
            ? "Rimuovere PiperAgent da questo computer?\n\nVerranno tenuti lo stato di registrazione e i log (C:\\ProgramData\\PiperAgent).\n\nPremi OK per rimuovere, Annulla per uscire."
            : "Rimuovere PiperAgent da questo computer?\n\nVerranno cancellati anche lo stato di registrazione e i log (C:\\ProgramData\\PiperAgent).\n\nPremi OK per rimuovere, Annulla per uscire.";
        // Unlike Install, confirmation comes before the mutex and the log, so a declined uninstall
        // writes no log file.
        if (!ui.Confirm(question, "Disinstalla PiperAgent"))
        {
            return ExitCodes.CancelledOrUacDenied;
        }

        using var mutex = AcquireMutex();
        if (mutex == null)
        {
            ui.Error("È in corso un'altra operazione di PiperAgent. Attendi che finisca e riprova.", "PiperAgent");
            return ExitCodes.Other;
        }

        var log = new FileLog(null, "installazione");
        ServiceInstaller.Out = line => log.Info("sc: " + line);
        log.Info($"=== Disinstallazione PiperAgent {version} (keep-state={opt.KeepState}) ===");

        try
        {
            // Stop's result is not checked; only a nonzero Uninstall status aborts, before the
            // registry entry and files are touched.
            if (ServiceInstaller.Exists())
            {
                ServiceInstaller.Stop();
                int sc = ServiceInstaller.Uninstall();
                if (sc != 0)
                {
                    throw new SetupException(ExitCodes.ServiceError,
                        "Non è stato possibile rimuovere il servizio di PiperAgent.",
                        $"ServiceInstaller.Uninstall ha restituito {sc}");
                }
                log.Info("Servizio rimosso.");
            }

            // Passing false makes a missing key a no-op rather than an error, so a second
            // uninstall does not fail here.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            log.Info("Voce 'App e funzionalita'' rimossa.");

            // The running executable may be the installed copy, which cannot be deleted while it
            // runs; RemoveInstallDir then hands the deletion to a background cmd.exe.
            RemoveInstallDir(log);

            log.Info(opt.KeepState
                ? "Stato e log conservati (--keep-state)."
                : "Cancello C:\\ProgramData\\PiperAgent (stato e log).");
            if (!opt.KeepState)
            {
                // TryDeleteDirectory gives up silently after three attempts, so state that cannot
                // be deleted does not fail the uninstall.
                TryDeleteDirectory(AgentState.Directory);
            }

            ui.Info("PiperAgent è stato rimosso da questo computer.", "Disinstallazione completata");
            if (opt.Silent)
            {
                Console.WriteLine("OK: disinstallazione completata.");
            }
            return ExitCodes.Ok;
        }
        catch (SetupException se)
        {
            log.Error($"Errore {se.Code}: {se.Message}");
            ui.Error(Failure(se.Code, se.UserMessage), "PiperAgent");
            return se.Code;
        }
        catch (Exception ex)
        {
            log.Error($"Errore imprevisto: {ex}");
            ui.Error(Failure(ExitCodes.Other, "Si è verificato un errore imprevisto durante la disinstallazione."), "PiperAgent");
            return ExitCodes.Other;
        }
    }

    /// <summary>Cancella la cartella di installazione: il setup, il cui eseguibile può risiedere qui, non
    /// sempre può cancellarla subito; in quel caso un cmd.exe riprova dopo l'uscita del programma.</summary>
    private static void RemoveInstallDir(FileLog log)
    {
        if (!Directory.Exists(InstallDir))
        {
            return;
        }

        TryDeleteDirectory(InstallDir);
        if (!Directory.Exists(InstallDir))
        {
            log.Info("Cartella Program Files rimossa.");
            return;
        }

        // At most 15 passes. Each pass runs rmdir, exits with 0 as soon as the folder is gone, and
        // otherwise pings localhost three times, which pauses about two seconds. cmd.exe therefore
        // keeps trying for roughly half a minute after this process exits.
        string cmd = $"for /l %i in (1,1,15) do (rmdir /s /q \"{InstallDir}\" 2>nul & (if not exist \"{InstallDir}\" exit /b 0) & ping -n 3 127.0.0.1 >nul)";
        // /d skips cmd AutoRun commands and /c ends cmd when the loop finishes. Using the system
        // directory as working directory keeps cmd from holding open the folder it is deleting.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
        {
            Arguments = "/d /c \"" + cmd + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.SystemDirectory
        };
        // The handle is released at once without waiting, so cmd.exe outlives this process and can
        // delete the executable once it is no longer running.
        Process.Start(psi)?.Dispose();
        log.Info("Cancellazione della cartella Program Files pianificata dopo l'uscita del programma.");
    }

    /// <summary>Stato esistente, solo se registrato e leggibile; altrimenti null.</summary>
    private static AgentState? LoadValidState(FileLog log)
    {
        try
        {
            var state = AgentState.Load();
            // Missing state and state without registration both count as not registered.
            if (state == null || !state.IsRegistered)
            {
                return null;
            }
            // Reading Secret inside the try means any exception from its getter makes the state
            // count as unregistered, so setup enrolls again rather than keeping state whose secret
            // cannot be read.
            _ = state.Secret;
            return state;
        }
        catch (Exception ex)
        {
            log.Warn("Stato esistente non leggibile (" + ex.GetType().Name + "): verra' trattato come non registrato.");
            return null;
        }
    }

    /// <summary>Registrazione senza codice: il server riconosce il computer dall'identità hardware che
    /// viaggia nel corpo. Se il server rifiuta la registrazione oppure non è raggiungibile, l'installazione
    /// si ferma con un messaggio chiaro.</summary>
    private static AgentState Enroll(string version, SetupOptions opt, FileLog log)
    {
        log.Info("Registrazione presso " + opt.Server + " (senza codice)");
        // The hardware identity is what lets the server recognise the machine, since the request
        // carries no code.
        var computer = HardwareIdentity.Read();
        using var client = new ServerClient(opt.Server, version);
        // GetAwaiter().GetResult() blocks until the call ends and rethrows a failure directly
        // rather than wrapped. A thrown exception escapes to the generic handler, while a returned
        // status is mapped below.
        var result = client.EnrollAsync(new EnrollRequest
        {
            Code = "",
            AgentVersion = version,
            Computer = computer
        }).GetAwaiter().GetResult();

        // Ok with a null Value also counts as a failure.
        if (result.Status != SendStatus.Ok || result.Value == null)
        {
            // Unauthorized and Rejected both mean the server is not accepting enrollments and map
            // to RegistrationRefused. RateLimited, NetworkError and every other status map to
            // EnrollFailed, each with a message matching its cause.
            bool notActive = result.Status is SendStatus.Unauthorized or SendStatus.Rejected;
            string msg = result.Status switch
            {
                SendStatus.Unauthorized or SendStatus.Rejected =>
                    "La registrazione di nuovi computer non è attiva in questo momento. "
                    + "Contatta Mario Rossi e riprova più tardi.",
                SendStatus.RateLimited => "Troppi tentativi ravvicinati. Attendi qualche minuto e riprova.",
                SendStatus.NetworkError =>
                    "Non riesco a contattare il server di PiperAgent (agent.server.example). "
                    + "Controlla che il computer sia connesso a Internet e riprova.",
                _ => "Il server ha rifiutato la registrazione di questo computer."
            };
            throw new SetupException(notActive ? ExitCodes.RegistrationRefused : ExitCodes.EnrollFailed, msg,
                $"registrazione non riuscita: {result.Status} {result.Detail}");
        }

        var state = new AgentState
        {
            Server = opt.Server,
            DeviceId = result.Value.DeviceId,
            Customer = result.Value.Customer,
            Secret = result.Value.Secret
        };
        // Saved immediately, before the service exists, so the service started later and the final
        // check in InstallCore can load it.
        state.Save();
        return state;
    }

    /// <summary>Copia a Program Files: il servizio esistente viene fermato prima; se la copia fallisce
    /// viene riacceso.</summary>
    private static void CopyToProgramFiles(string source, FileLog log)
    {
        // Created first so its permissions can be checked even on a fresh install.
        Directory.CreateDirectory(InstallDir);
        // A folder that ordinary users can write stops setup before anything is copied into it.
        if (ServiceInstaller.IsFolderWritableByUsers(InstallDir))
        {
            throw new SetupException(ExitCodes.Other,
                "La cartella di installazione non è protetta: per sicurezza PiperAgent non viene installato.",
                InstallDir + " scrivibile da utenti non amministratori");
        }
        log.Info("Cartella Program Files verificata: non scrivibile dagli utenti.");

        // Captured before Stop, so the catch below restarts the service only if it was running
        // beforehand.
        bool wasRunning = ServiceInstaller.IsRunning();
        if (ServiceInstaller.Exists())
        {
            log.Info("Servizio esistente: lo fermo per l'aggiornamento sul posto.");
            if (!ServiceInstaller.Stop())
            {
                throw new SetupException(ExitCodes.ServiceError,
                    "Non è stato possibile fermare il servizio PiperAgent già presente.",
                    "stop del servizio esistente non riuscito");
            }
        }

        try
        {
            // Prima copia di lato, poi scambio: i blocchi momentanei (antivirus in scansione) non
            // lasciano il programma installato a metà.
            string staged = InstalledExe + ".new";
            // The true flag overwrites any .new file left by an earlier attempt.
            File.Copy(source, staged, true);
            // Up to 10 move attempts, 1 s apart. On the tenth failure the filter no longer
            // matches, so the exception leaves the loop and the outer catch restarts the service
            // and reports the copy error. Example: a lock held for about 3 s is cleared by roughly
            // the fourth attempt.
            for (int i = 1; ; i++)
            {
                try
                {
                    File.Move(staged, InstalledExe, true);
                    break;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < 10)
                {
                    Thread.Sleep(1000);
                }
            }
            log.Info("Copiato l'eseguibile in " + InstalledExe + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Il servizio è stato fermato: riaccenderlo prima di lasciare l'errore.
            if (wasRunning)
            {
                ServiceInstaller.Start();
            }
            // The exception type and message go only into the log detail; the user sees the fixed
            // message.
            throw new SetupException(ExitCodes.Other,
                "Non è stato possibile copiare i file di PiperAgent.",
                "copia non riuscita: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>Voce sotto "Programmi installati" di Windows.</summary>
    private static void WriteUninstallEntry(string version)
    {
        // Opening the 64-bit registry view explicitly places the entry under the native uninstall
        // key, whatever the process bitness.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .CreateSubKey(UninstallKey, true)!;
        key.SetValue("DisplayName", "PiperAgent");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "GarraVik");
        key.SetValue("InstallLocation", InstallDir);
        key.SetValue("DisplayIcon", InstalledExe);
        // Local date in yyyyMMdd form, rewritten on every install, update and rollback.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // Quoted because Program Files contains a space; the command runs the installed copy with
        // --uninstall, which ends in Uninstall above.
        key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
        // NoModify and NoRepair set as DWORD 1 leave only the uninstall action for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>Primo heartbeat e primo inventario subito, senza attendere il servizio. Il servizio è già
    /// installato e attivo: se questo invio non riesce (o non fa in tempo) ci pensa lui; nessun fallimento
    /// qui annulla l'installazione.</summary>
    private static void FirstSend(string version, FileLog log)
    {
        try
        {
            // Task.Run moves the async work to a thread-pool thread so this synchronous code can
            // wait on it with a timeout. A timed-out task is not cancelled here; it runs on until
            // its own token fires or the process ends.
            var step = Task.Run(() => FirstSendAsync(version, log));
            // Wait rethrows a task failure wrapped in an AggregateException, which is why the
            // handler logs the type from GetBaseException.
            if (!step.Wait(FirstSendMax))
            {
                log.Warn($"Primo invio non terminato entro {FirstSendMax.TotalSeconds:0} s: proseguira' il servizio.");
            }
        }
        catch (Exception ex)
        {
            log.Warn("Primo invio non riuscito (" + ex.GetBaseException().GetType().Name + "): proseguira' il servizio.");
        }
    }

    private static async Task FirstSendAsync(string version, FileLog log)
    {
        // Reloaded from disk, so this step uses exactly what was saved by Enroll or by an earlier
        // run.
        var state = AgentState.Load();
        if (state == null || !state.IsRegistered)
        {
            return;
        }

        var inventory = InventoryBuilder.Build(version);
        string hash = InventoryHasher.Compute(inventory);
        // The first IPv4 address of the first non-virtual adapter that has a gateway, or null when
        // no adapter qualifies.
        string? ip = inventory.Network
            .FirstOrDefault(n => !n.Virtual && n.Gateway != null)?.Ipv4.FirstOrDefault();

        using var client = new ServerClient(state.Server, version);
        // This token starts after the inventory is built, so the two network calls together get up
        // to FirstSendMax even if building took part of the outer wait.
        using var cts = new CancellationTokenSource(FirstSendMax);

        // The heartbeat goes first, and its reply decides whether the server wants the inventory
        // at all.
        var hb = await client.HeartbeatAsync(state, new HeartbeatRequest
        {
            AgentVersion = version,
            InventoryHash = hash,
            ActiveUser = inventory.User.ActiveUser,
            PrimaryIp = ip,
            SmbiosUuid = inventory.Computer.SmbiosUuid,
            SerialNumber = inventory.Computer.SerialNumber
        }, cts.Token);
        if (hb.Status != SendStatus.Ok || hb.Value == null)
        {
            log.Warn($"Primo heartbeat non riuscito ({hb.Status} {hb.Detail}): il servizio e' attivo e riprovera'.");
            return;
        }
        log.Info("Primo heartbeat inviato.");

        if (hb.Value.SendInventory)
        {
            var send = await client.SendInventoryAsync(state, inventory, cts.Token);
            if (send.Status == SendStatus.Ok)
            {
                // Time and hash are stored only after the server accepted the inventory.
                state.LastInventoryUtc = DateTime.UtcNow;
                state.LastInventoryHash = hash;
                state.Save();
                log.Info("Primo inventario inviato.");
            }
            else
            {
                log.Warn($"Primo invio dell'inventario non riuscito ({send.Status} {send.Detail}): il servizio e' attivo e riprovera'.");
            }
        }
    }

    private static int Relaunch(string[] args, Ui ui)
    {
        try
        {
            // UseShellExecute with the runas verb makes the shell show the elevation prompt and
            // start the same executable elevated, with arguments re-quoted by Quote.
            var psi = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(' ', args.Select(Quote)),
                WorkingDirectory = Path.GetDirectoryName(Environment.ProcessPath!) ?? Environment.SystemDirectory
            };
            using var process = Process.Start(psi);
            // With shell execute, Start can return null instead of a process; that case is
            // reported as a cancellation.
            if (process == null)
            {
                return ExitCodes.CancelledOrUacDenied;
            }
            // Waiting makes the parent's exit code equal the elevated child's, so a caller
            // checking the code sees the real result.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // Native error 1223 is the cancelled error the shell raises when the elevation prompt
            // is declined; only silent runs print a line about it.
            if (ui.Silent)
            {
                Console.WriteLine("Annullato: permessi di amministratore negati.");
            }
            return ExitCodes.CancelledOrUacDenied;
        }
        catch (Exception ex)
        {
            if (ui.Silent)
            {
                Console.WriteLine("Impossibile ottenere i permessi di amministratore: " + ex.Message);
            }
            return ExitCodes.Other;
        }
    }

    /// <summary>
    /// Arguments without spaces, tabs or quotes pass unchanged, and others are wrapped in quotes
    /// with inner quotes escaped. Example: --server stays as it is, C:\My Dir becomes "C:\My Dir",
    /// and an empty argument becomes "" so it is not lost.
    /// </summary>
    private static string Quote(string a) =>
        a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\"";

    private static Mutex? AcquireMutex()
    {
        // Creating the mutex unowned and then calling WaitOne(0) tries to take it without
        // blocking, so a second operation fails at once instead of queueing.
        var mutex = new Mutex(false, MutexName);
        try
        {
            if (mutex.WaitOne(0))
            {
                return mutex;
            }
        }
        catch (AbandonedMutexException)
        {
            // AbandonedMutexException means the previous owner exited without releasing; ownership
            // still passes to this thread, so the run proceeds.
            return mutex;
        }
        // Not acquired: the handle is closed here, and null tells the caller that another
        // operation is running.
        mutex.Dispose();
        return null;
    }

    private static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// Returns null when the file is missing, has no parsable FileVersion, or cannot be read.
    /// InstallCore then skips the downgrade check, and UpdateCore finds nothing to update.
    /// </summary>
    private static Version? ReadVersion(string exe)
    {
        try
        {
            if (!File.Exists(exe))
            {
                return null;
            }
            return Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out var v) ? v : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both paths are made absolute, stripped of trailing backslashes and compared
    /// case-insensitively. For example, C:\Program Files\PiperAgent\ equals c:\program
    /// files\piperagent.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static void TryDeleteDirectory(string dir)
    {
        // Three attempts, 500 ms apart, with every error swallowed; callers check Directory.Exists
        // when they need the outcome.
        for (int i = 0; i < 3; i++)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                return;
            }
            catch
            {
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// The error number shown is E followed by the same exit code the process returns; the log file
    /// name uses today's local date.
    /// </summary>
    private static string Failure(int code, string detail) =>
        $"{detail}\n\nInstallazione non riuscita (errore E{code})." +
        $"\nSe il problema continua, invia a Mario il file di log più recente nella cartella C:\\ProgramData\\PiperAgent\\log (installazione-{DateTime.Now:yyyyMMdd}.log).";

    /// <summary>Comando <c>--remove-self</c>, lanciato dall'eseguibile nella cartella degli aggiornamenti su
    /// richiesta del server: ferma e rimuove il servizio, rimuove la voce "App e funzionalita'" e affida a
    /// un cmd.exe la cancellazione delle cartelle dopo l'uscita. Nessuna finestra. Codici: 0 partita,
    /// 13 servizio non rimosso, 14 niente permessi, 15 errore.</summary>
    public static int RemoveSelf(string version)
    {
        // No relaunch here: this command shows no window, so without rights it returns at once.
        if (!AgentState.IsAdministrator())
        {
            return ExitCodes.CancelledOrUacDenied;
        }
        // La rimozione passa solo dall'eseguibile nella cartella degli aggiornamenti, mai da quello installato.
        if (!SamePath(Path.GetDirectoryName(Environment.ProcessPath)!, UpdateFiles.Dir))
        {
            return ExitCodes.Other;
        }

        // Shares the mutex with install, uninstall and update, so removal never overlaps them.
        using var mutex = AcquireMutex();
        if (mutex == null)
        {
            return ExitCodes.Other;
        }

        var log = new FileLog(null, "rimozione");
        ServiceInstaller.Out = line => log.Info("sc: " + line);
        log.Info("=== Rimozione di PiperAgent " + version + " su richiesta del server ===");
        try
        {
            // Unlike Uninstall, a failed service removal returns ServiceError without throwing,
            // and the folders are left in place.
            if (ServiceInstaller.Exists())
            {
                ServiceInstaller.Stop();
                int sc = ServiceInstaller.Uninstall();
                if (sc != 0)
                {
                    log.Error($"ServiceInstaller.Uninstall ha restituito {sc}: rimozione interrotta.");
                    return ExitCodes.ServiceError;
                }
                log.Info("Servizio rimosso.");
            }
            // A registry failure is ignored so it cannot stop the folder cleanup.
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
                log.Info("Voce 'App e funzionalita'' rimossa.");
            }
            catch
            {
            }

            // Dopo l'uscita un cmd.exe cancella entrambe le cartelle, stato di registrazione compreso.
            string cmd = $"for /l %i in (1,1,20) do (rmdir /s /q \"{InstallDir}\" 2>nul & rmdir /s /q \"{AgentState.Directory}\" 2>nul & (if not exist \"{InstallDir}\" if not exist \"{AgentState.Directory}\" exit /b 0) & ping -n 3 127.0.0.1 >nul)";
            // The loop deletes both the install folder and the state folder, up to 20 passes about
            // two seconds apart, and exits only when both are gone. The state folder is removed
            // here with no keep-state option.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
            {
                Arguments = "/d /c \"" + cmd + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory
            };
            Process.Start(psi)?.Dispose();
            log.Info("Cancellazione di Program Files e ProgramData pianificata dopo l'uscita: PiperAgent rimosso.");
            // Ok means removal was started; cmd.exe deletes the folders after this process exits.
            return ExitCodes.Ok;
        }
        catch (Exception ex)
        {
            log.Error("Rimozione interrotta: " + ex.GetType().Name + ": " + ex.Message);
            return ExitCodes.Other;
        }
    }

    /// <summary>Comando <c>--update</c>, lanciato dall'eseguibile scaricato: aggiorna PiperAgent su
    /// questo computer, con ripristino della versione precedente se il programma nuovo non
    /// riparte o non conferma.</summary>
    public static int Update(string version)
    {
        // Like RemoveSelf, this command shows no window, so missing rights end it instead of
        // prompting.
        if (!AgentState.IsAdministrator())
        {
            return ExitCodes.CancelledOrUacDenied;
        }

        using var mutex = AcquireMutex();
        if (mutex == null)
        {
            return ExitCodes.Other;
        }

        var log = new FileLog(null, "aggiornamento");
        ServiceInstaller.Out = line => log.Info("sc: " + line);
        log.Info("=== Aggiornamento automatico a " + version + " ===");

        // Every exception is logged and returned as Other, including a failed manifest read or
        // Version.Parse in UpdateCore.
        try
        {
            return UpdateCore(version, log);
        }
        catch (Exception ex)
        {
            log.Error("Aggiornamento interrotto: " + ex.GetType().Name + ": " + ex.Message);
            return ExitCodes.Other;
        }
    }

    private static int UpdateCore(string version, FileLog log)
    {
        string source = Environment.ProcessPath!;
        // Only an executable sitting in the updates folder may update, the same folder the
        // manifest and signature are read from.
        if (!SamePath(Path.GetDirectoryName(source)!, UpdateFiles.Dir))
        {
            log.Error("Il programma non si trova nella cartella degli aggiornamenti: rifiutato.");
            return ExitCodes.Other;
        }

        // Le prove, una alla volta: manifest firmato, versione del manifest uguale alla propria,
        // impronta del programma uguale a quella dichiarata.
        string manifestJson = File.ReadAllText(Path.Combine(UpdateFiles.Dir, "manifest.txt"));
        // Trim removes surrounding whitespace or newlines from the signature file before
        // verification.
        string signature = File.ReadAllText(Path.Combine(UpdateFiles.Dir, "manifest.sig")).Trim();
        // Verify returns either a parsed manifest or an error text; a null Manifest stops the
        // update before anything installed is touched.
        var verified = UpdateVerifier.Verify(manifestJson, signature, UpdateVerifier.PublicKeyBase64);
        var manifest = verified.Manifest;
        if (manifest == null)
        {
            log.Error("Manifest non valido: " + verified.Error + ".");
            return ExitCodes.Other;
        }
        // This ties the signed manifest to the executable carrying the same version, so a manifest
        // for another release cannot vouch for this file.
        if (!UpdateFiles.Same(manifest.Version, version))
        {
            log.Error($"La versione di questo programma ({version}) non e' quella del manifest ({manifest.Version}).");
            return ExitCodes.Other;
        }
        string actual;
        // Opened without asking for exclusive access, so the running executable can be hashed
        // while other handles hold it.
        using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Lower-case hex of the SHA-256; the comparison below ignores case, so a manifest with
            // upper-case hex also matches.
            actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            log.Error("L'impronta di questo programma non corrisponde al manifest firmato.");
            return ExitCodes.Other;
        }

        var installedVersion = ReadVersion(InstalledExe);
        // Both the installed executable and the service must exist; this path never performs a
        // first install.
        if (installedVersion == null || !ServiceInstaller.Exists())
        {
            log.Error("Nessuna installazione di PiperAgent da aggiornare.");
            return ExitCodes.Other;
        }
        // Example: installed 1.5.0 and incoming 1.5.0 compare equal, so an update launched again
        // after success returns Ok without changes.
        if (Norm(installedVersion) >= Norm(Version.Parse(version)))
        {
            // L'aggiornamento è già avvenuto: si esce in silenzio.
            log.Warn("Installata gia' la " + installedVersion.ToString(3) + ": nulla da fare.");
            return ExitCodes.Ok;
        }

        // Si registra la versione da ripristinare e una copia del programma attuale.
        string previous = installedVersion.ToString(3);
        // The backup sits beside the installed executable and is the only source used for
        // rollback.
        string backup = InstalledExe + ".bak";
        File.Copy(InstalledExe, backup, true);
        // Written before any file changes, and cleared below both after success and after
        // rollback.
        UpdateFiles.WritePending(version, previous);
        log.Info("Copia di sicurezza della versione " + previous + " fatta.");

        string? failure = null;
        try
        {
            // Reuses the install copy path: permission check, service stop, staged copy, and
            // restart on copy failure. Its SetupException is caught below and becomes the failure
            // text instead of ending the update.
            CopyToProgramFiles(source, log);
            int start = ServiceInstaller.Install(InstalledExe);
            if (start != 0)
            {
                failure = $"il servizio non e' ripartito (codice {start})";
            }
            else
            {
                // The uninstall entry shows the new version only once the service has started; a
                // rollback rewrites it with the previous version.
                WriteUninstallEntry(version);
            }
        }
        catch (Exception ex)
        {
            failure = ex.GetType().Name + ": " + ex.Message;
        }

        // Il nuovo servizio deve confermare entro il tempo previsto; se non gira o non conferma,
        // l'aggiornamento è fallito.
        if (failure == null)
        {
            // Polling runs every 5 s for up to 30 minutes from the start of the wait.
            var waitStart = DateTime.UtcNow;
            while (DateTime.UtcNow - waitStart < UpdateConfirmMax)
            {
                if (UpdateFiles.IsConfirmed(version))
                {
                    break;
                }
                Thread.Sleep(5000);
                // The first 4 minutes let the new service start. After that, a service that is
                // neither running nor confirmed ends the wait early instead of running to the full
                // timeout.
                if (DateTime.UtcNow - waitStart > TimeSpan.FromMinutes(4)
                    && !ServiceInstaller.IsRunning()
                    && !UpdateFiles.IsConfirmed(version))
                {
                    failure = "il nuovo servizio non e' in esecuzione";
                    break;
                }
            }
            // Checked again after the loop because the timeout can expire between a sleep and the
            // next confirmation check.
            if (failure == null && !UpdateFiles.IsConfirmed(version))
            {
                failure = $"il nuovo servizio non ha confermato entro {UpdateConfirmMax.TotalMinutes:0} minuti";
            }
        }

        if (failure == null)
        {
            // On success the pending record is cleared and the backup deleted; a backup that
            // cannot be deleted stays and does not change the result.
            UpdateFiles.ClearPending();
            try
            {
                File.Delete(backup);
            }
            catch
            {
            }
            log.Info($"Aggiornamento riuscito: {previous} -> {version}.");
            return ExitCodes.Ok;
        }

        log.Error($"Aggiornamento non riuscito ({failure}): ripristino la versione {previous}.");
        bool restored = false;
        try
        {
            // The service is stopped so the installed executable is free. The backup is then
            // copied back with up to 10 attempts, 1 s apart, as in the forward copy.
            ServiceInstaller.Stop();
            for (int i = 1; ; i++)
            {
                try
                {
                    File.Copy(backup, InstalledExe, true);
                    break;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < 10)
                {
                    Thread.Sleep(1000);
                }
            }
            // Set only after the backup has been copied over; it decides later whether the backup
            // may be deleted.
            restored = true;
            int start = ServiceInstaller.Install(InstalledExe);
            if (start != 0)
            {
                log.Error($"Il servizio con la versione precedente non e' ripartito (codice {start}).");
            }
            // Written even if the service did not restart, because the file on disk is now the
            // previous version.
            WriteUninstallEntry(previous);
            log.Info("Versione precedente ripristinata.");
        }
        catch (Exception ex)
        {
            log.Error("Ripristino fallito: " + ex.GetType().Name + ": " + ex.Message);
            // If the copy back never succeeded, one more service install is tried with whatever
            // executable is now in place.
            if (!restored)
            {
                try
                {
                    ServiceInstaller.Install(InstalledExe);
                }
                catch (Exception ex2)
                {
                    log.Error("Riavvio del servizio non riuscito: " + ex2.GetType().Name + ": " + ex2.Message);
                }
            }
        }
        // The version is marked bad on every failure path, whether or not the restore worked.
        UpdateFiles.MarkBad(version);
        UpdateFiles.ClearPending();
        // The backup is kept when the restore failed so it can still be copied back by hand, and
        // its path is logged.
        if (restored)
        {
            try
            {
                File.Delete(backup);
            }
            catch
            {
            }
        }
        else
        {
            log.Error($"La copia di sicurezza della versione {previous} resta in {backup}.");
        }
        // Every failed update returns ServiceError, even when the cause was a copy error.
        return ExitCodes.ServiceError;
    }
}
