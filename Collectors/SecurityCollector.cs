/*
 * Builds a SecurityInfo from firewall, pending-reboot and Secure Boot registry values, then runs
 * Defender, antivirus, BitLocker, TPM and local-admin collection as separate guarded steps. Each
 * step runs through Sub, which times it into the inventory's TimingsMs and turns an exception into
 * a CollectorError in the inventory's Errors list. A failure in one step therefore leaves the
 * fields filled by the others in place. BitLocker and TPM are read only when the current process
 * holds the Administrator role.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>Sicurezza e configurazione difensiva: Defender/BitLocker/TPM/firewall/SecureBoot/reboot-pending/admin locali. Ogni namespace in blocco separato: un namespace assente o un accesso negato non azzera gli altri.</summary>
internal static class SecurityCollector
{
    private const string FwPath = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";

    private static bool? FirewallEnabled(string profile)
    {
        using var key = Registry.LocalMachine.OpenSubKey(FwPath + profile);
        // Returns true for 1, false for any other integer, and null when the key or value is
        // missing or is not an integer.
        return key?.GetValue("EnableFirewall") is int v ? v == 1 : null;
    }

    private static bool PendingReboot()
    {
        using var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        // Presence of either key alone counts as pending. Their values are not read.
        return cbs is not null || wu is not null;
    }

    public static SecurityInfo Collect(Inventory inv)
    {
        var errors = inv.Errors;
        var timings = inv.Agent.TimingsMs;
        using var identity = WindowsIdentity.GetCurrent();
        var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        // These registry reads run outside Sub, so an exception here leaves Collect instead of
        // being recorded as a collector error.
        var s = new SecurityInfo
        {
            FirewallDomain = FirewallEnabled("DomainProfile"),
            FirewallPrivate = FirewallEnabled("StandardProfile"),
            FirewallPublic = FirewallEnabled("PublicProfile"),
            PendingReboot = PendingReboot(),
        };
        using (var sb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
            s.SecureBoot = sb?.GetValue("UEFISecureBootEnabled") is int v ? v == 1 : null;

        Sub("Defender", errors, timings, () =>
        {
            // Only the first status instance is used. When there is none, the Defender fields stay
            // unset.
            var o = Wmi.Query(@"root\Microsoft\Windows\Defender", "SELECT AMServiceEnabled, RealTimeProtectionEnabled, AntivirusSignatureAge, AMProductVersion FROM MSFT_MpComputerStatus", timeoutSeconds: 30).FirstOrDefault();
            if (o is null) return;
            s.DefenderServiceEnabled = Wmi.Bool(o, "AMServiceEnabled");
            s.DefenderRealTimeProtection = Wmi.Bool(o, "RealTimeProtectionEnabled");
            s.DefenderSignatureAgeDays = (int?)Wmi.Long(o, "AntivirusSignatureAge");
            s.DefenderVersion = Wmi.Str(o, "AMProductVersion");
        });

        Sub("Antivirus", errors, timings, () =>
        {
            foreach (var o in Wmi.Query("root\\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct", timeoutSeconds: 30))
            {
                var name = Wmi.Str(o, "displayName");
                if (name is null) continue;
                var state = Wmi.Long(o, "productState");
                s.Antivirus.Add(new AntivirusProduct
                {
                    Name = name,
                    Enabled = state.HasValue ? (state.Value & 0x1000) != 0 : null, // 1000 = realtime protection on
                    UpToDate = state.HasValue ? (state.Value & 0x10) == 0 : null,
                });
            }
        });

        Sub("BitLocker", errors, timings, () =>
        {
            // Throwing instead of returning makes Sub record why the data is absent rather than
            // leaving a silent empty list.
            if (!elevated) throw new System.UnauthorizedAccessException("non letto: servono privilegi elevati (il servizio SYSTEM li ha)");
            foreach (var o in Wmi.Query(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume", timeoutSeconds: 30))
                s.BitLocker.Add(new BitLockerVolume { Drive = Wmi.Str(o, "DriveLetter") ?? "?", Protection = Wmi.Long(o, "ProtectionStatus") switch { 0 => "Off", 1 => "On", _ => "Sconosciuto" } });
        });

        Sub("TPM", errors, timings, () =>
        {
            if (!elevated) throw new System.UnauthorizedAccessException("non letto: servono privilegi elevati (il servizio SYSTEM li ha)");
            var o = Wmi.Query(@"root\CIMV2\Security\MicrosoftTpm", "SELECT IsEnabled_InitialValue, SpecVersion FROM Win32_Tpm", timeoutSeconds: 30).FirstOrDefault();
            // TpmPresent is false when the query returns no instance. A query failure instead
            // leaves it unset and records an error.
            s.TpmPresent = o is not null;
            // Keeps the text before the first comma, so a value like "2.0, 0, 1.59" becomes "2.0".
            if (o is not null) s.TpmSpecVersion = Wmi.Str(o, "SpecVersion")?.Split(',')[0].Trim();
        });

        // A failing NetLocalGroupGetMembers status surfaces here as the InvalidOperationException
        // message in the error list.
        Sub("LocalAdmins", errors, timings, () => s.LocalAdmins = LocalAdminsCollector.Collect());

        return s;
    }

    private static void Sub(string name, List<CollectorError> errors, Dictionary<string, long> timings, System.Action a)
    {
        var sw = Stopwatch.StartNew();
        try { a(); }
        catch (System.Exception ex) { errors.Add(new CollectorError { Collector = "Security." + name, Message = ex.GetType().Name + ": " + ex.Message }); }
        // The time is written even when the action threw. The indexer overwrites any earlier entry
        // with the same name.
        timings["Security." + name] = sw.ElapsedMilliseconds;
    }
}
