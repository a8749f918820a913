/*
 * Installs a printer ordered by the server by filling placeholders in a fixed Windows PowerShell
 * script and running it as one encoded command. RunAsync turns the order into those values, starts
 * powershell.exe, reads both output streams and keeps to a five-minute limit. The script checks
 * that a printer exists on the reference IP, that none exists on the target IP and that none has
 * the same name. It then installs the driver, the port and the printer, writes colour and duplex
 * into the PrintTicket and reads them back. Its answer is a single "status|detail" line, which
 * RunAsync parses and shortens with Cut.
 */
using System.Diagnostics;
using System.Text;
using PiperAgent.Contract;

namespace PiperAgent.Service;

/// <summary>
/// Installa una stampante che il server ha ordinato dalla dashboard, traducendo i campi del modello nei cmdlet
/// di Windows PowerShell. Lo script ripete i controlli (stampante di riferimento presente, nessuna stampante gia'
/// installata sullo stesso IP, nessuna omonima) anche qui, sul PC. Script fisso, passato codificato (-EncodedCommand)
/// per non avere problemi di quoting.
/// </summary>
internal static class PrinterInstaller
{
    /// <summary>
    /// Limit on the whole PowerShell run; when it expires the process tree is killed and the result
    /// is "errore", while cancellation by the caller is not converted this way.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    // Esiti riconosciuti: fatto / gia_presente / non_applicabile / driver_mancante / errore
    private const string Script = """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$ip = '@@IP@@'; $rif = '@@RIF@@'; $nome = '@@NOME@@'; $driver = '@@DRIVER@@'
function Esito($e, $d) { Write-Output ("$e|$d"); exit 0 }
try {
    $porte = @(Get-PrinterPort)
    $stampanti = @(Get-Printer)
    function SuIp($indirizzo) {
        # porta riconosciuta dall'elenco delle porte (anche se ha un nome diverso dall'IP) oppure dal nome della porta sulla stampante
        $nomiPorte = @($porte | Where-Object { $_.Name -eq $indirizzo -or $_.Name -eq "IP_$indirizzo" -or $_.PrinterHostAddress -eq $indirizzo } | ForEach-Object { $_.Name })
        @($stampanti | Where-Object { $nomiPorte -contains $_.PortName -or $_.PortName -eq $indirizzo -or $_.PortName -eq "IP_$indirizzo" })
    }
    # SEMPRE @(...): in Windows PowerShell 5.1 una funzione che restituisce UNA sola stampante la "spacchetta" e .Count
    # risulta vuoto, quindi 'Count -gt 0' era falso e una .149 gia' installata non veniva vista (UFFICIO-PC1, 17/10/2026)
    $riferimento = @(SuIp $rif)
    if ($riferimento.Count -eq 0) { Esito 'non_applicabile' "nessuna stampante su $rif" }
    $gia = @(SuIp $ip)
    if ($gia.Count -gt 0) { Esito 'gia_presente' ("gia' installata: " + (($gia | ForEach-Object { $_.Name + ' (' + $_.DriverName + ')' }) -join ', ')) }
    $omonima = Get-Printer -Name $nome -ErrorAction SilentlyContinue
    if ($omonima) { Esito 'errore' "esiste gia' una stampante '$nome' sulla porta '$($omonima.PortName)' ($($omonima.DriverName)): non tocco nulla" }

    if (-not (Get-PrinterDriver -Name $driver -ErrorAction SilentlyContinue)) {
        try { Add-PrinterDriver -Name $driver }
        catch {
            # non e' fra i driver pronti: lo cerco nei pacchetti gia' presenti nell'archivio driver (es. KX installato per un altro modello)
            $radice = Join-Path $env:windir 'System32\DriverStore\FileRepository'
            $inf = Get-ChildItem -Path $radice -Directory -ErrorAction SilentlyContinue |
                ForEach-Object { Get-ChildItem -Path $_.FullName -Filter '*.inf' -File -ErrorAction SilentlyContinue } |
                Select-String -SimpleMatch -List -Pattern ('"' + $driver + '"') -ErrorAction SilentlyContinue |
                Select-Object -First 1 -ExpandProperty Path
            if (-not $inf) { Esito 'driver_mancante' "driver '$driver' non presente sul PC" }
            try { Add-PrinterDriver -Name $driver -InfPath $inf }
            catch { Esito 'driver_mancante' ("driver trovato in $inf ma non installabile: " + $_.Exception.Message) }
        }
    }

    if (-not (Get-PrinterPort -Name $ip -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $ip -PrinterHostAddress $ip }
    Add-Printer -Name $nome -DriverName $driver -PortName $ip
    # colore e fronte-retro si impostano dal PrintTicket, che il driver traduce nelle SUE impostazioni: "Set-PrintConfiguration -Color"
    # cambia solo il campo generico di Windows e il driver Kyocera KX lo ignora (PORTATILE-NB1, 17/10/2026: restava a colori).
    # Sono le impostazioni della stampante per tutti: chi non ha ancora preferenze sue le eredita.
    try {
        $pt = (Get-PrintConfiguration -PrinterName $nome).PrintTicketXML
        $nuovo = $pt -replace '(name="psk:PageOutputColor">\s*<psf:Option name=")[^"]*"', ('${1}' + '@@OPZCOLORE@@"')
        $nuovo = $nuovo -replace '(name="psk:JobDuplexAllDocumentsContiguously">\s*<psf:Option name=")[^"]*"', ('${1}' + 'psk:@@FRONTERETRO@@"')
        if ($nuovo -notmatch 'name="psk:PageOutputColor">\s*<psf:Option name="@@OPZCOLORE@@"') { throw 'voce del colore non trovata nel PrintTicket' }
        Set-PrintConfiguration -PrinterName $nome -PrintTicketXml $nuovo
    }
    catch { Esito 'errore' ("stampante installata ma impostazioni non applicate: " + $_.Exception.Message) }
    # controllo dal punto che conta (le impostazioni predefinite della stampante come le vede il driver), non dal campo generico
    Add-Type -AssemblyName System.Printing
    $t = (New-Object System.Printing.LocalPrintServer).GetPrintQueue($nome).DefaultPrintTicket
    $colore = if ("$($t.OutputColor)" -eq 'Monochrome') { 'bianco/nero' } else { "colore $($t.OutputColor)" }
    if ("$($t.OutputColor)" -ne '@@ATTESOCOLORE@@' -or "$($t.Duplexing)" -ne '@@FRONTERETRO@@') { Esito 'errore' "stampante installata ma impostazioni diverse dall'ordine: $colore, fronte-retro $($t.Duplexing)" }
    Esito 'fatto' "installata su $ip con $driver; $colore; fronte-retro $($t.Duplexing)"
}
catch { Esito 'errore' $_.Exception.Message }
""";

    /// <summary>
    /// Returns one of the five statuses the script can write; empty or unrecognised output becomes
    /// "errore" with the exit code and both streams, and cancellation of ct propagates as
    /// OperationCanceledException.
    /// </summary>
    public static async Task<(string Status, string Detail)> RunAsync(PrinterOrder p, CancellationToken ct)
    {
        // Any other Duplex value, null included, becomes OneSided; the three names are used both
        // as the psk: PrintTicket option suffix and as the Duplexing value the script expects when
        // it reads the settings back.
        var duplex = p.Duplex switch
        {
            "lato-lungo" => "TwoSidedLongEdge",
            "lato-corto" => "TwoSidedShortEdge",
            _ => "OneSided",
        };
        // Only the four free-text fields pass through Quote, because they land inside
        // single-quoted literals; colour and duplex come from fixed strings. Replace changes every
        // occurrence, so one value feeds both the ticket edit and the check. Example: Color=false
        // and Duplex="lato-corto" write psk:Monochrome and psk:TwoSidedShortEdge, and the script
        // then expects Monochrome and TwoSidedShortEdge.
        var script = Script
            .Replace("@@IP@@", Quote(p.Ip)).Replace("@@RIF@@", Quote(p.ReferenceIp))
            .Replace("@@NOME@@", Quote(p.Name)).Replace("@@DRIVER@@", Quote(p.Driver))
            .Replace("@@OPZCOLORE@@", p.Color ? "psk:Color" : "psk:Monochrome")
            .Replace("@@ATTESOCOLORE@@", p.Color ? "Color" : "Monochrome")
            .Replace("@@FRONTERETRO@@", duplex);
        // Windows PowerShell is run from its fixed path under the system directory, not looked up
        // through PATH.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Environment.SystemDirectory,
        };
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces;
        // ArgumentList quotes each element on its own.
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
        {
            psi.ArgumentList.Add(arg);
        }
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("PowerShell non avviato");
        // Both streams start draining before the wait, so a full pipe on either one cannot stall
        // the script while this method waits for it to exit.
        var outTask = proc.StandardOutput.ReadToEndAsync(ct);
        var errTask = proc.StandardError.ReadToEndAsync(ct);
        // The linked token fires on caller cancellation or after Timeout; the exception filter
        // below treats it as a timeout only when ct itself is not cancelled.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try { await proc.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Kill errors are ignored, for example when the process has already exited.
            try { proc.Kill(entireProcessTree: true); } catch { }
            return ("errore", "tempo scaduto (5 minuti)");
        }
        var stdout = await outTask;
        var stderr = await errTask;
        // Esito writes "status|detail" and exits, so the result is the last line that contains
        // '|'; trimming removes the '\r' of CRLF endings. Example: "gia_presente|gia' installata:
        // A (B)" splits at the first '|' into "gia_presente" and "gia' installata: A (B)", and any
        // later '|' stays in the detail.
        var last = stdout.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Contains('|'));
        if (last != null)
        {
            var i = last.IndexOf('|');
            var status = last[..i];
            // A prefix outside this list does not count as an answer and falls through to the
            // generic error below.
            if (status is "fatto" or "gia_presente" or "non_applicabile" or "driver_mancante" or "errore")
                return (status, Cut(last[(i + 1)..]));
        }
        // ExitCode can be read here because the wait above has completed.
        return ("errore", Cut($"risposta inattesa (codice {proc.ExitCode}): {stderr.Trim()} {stdout.Trim()}"));
    }

    /// <summary>Raddoppia gli apici per usare il valore dentro una stringa PowerShell tra apici singoli.</summary>
    private static string Quote(string? s)
    {
        // Each single quote, and each typographic variant that PowerShell also accepts as a single
        // quote, is doubled so it stays literal; "l'ufficio" becomes "l''ufficio", and null
        // becomes an empty string.
        var sb = new StringBuilder();
        foreach (var c in s ?? string.Empty)
        {
            sb.Append(c);
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Toglie caratteri di controllo e taglia a 380 caratteri.</summary>
    private static string Cut(string s)
    {
        // Control characters, CR and LF included, are removed before trimming, and the limit
        // counts UTF-16 chars: a 500-char message keeps its first 380.
        s = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length <= 380 ? s : s[..380];
    }
}
