/*
 * Gathers system printers from Win32_Printer and tags them with scope "machine". It then walks
 * each loaded user hive for that user's printer connections and default printer. The user pass
 * also flips IsDefault on a matching machine printer, so it must run after the WMI list is
 * complete.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>Stampanti di sistema (Win32_Printer) + connessioni utente per-SID (HKU\{SID}).</summary>
internal static class PrinterCollector
{
    /// <summary>
    /// Matched as case-insensitive substrings, so broad entries such as "pdf" and "fax" flag any
    /// name or driver containing them.
    /// </summary>
    private static readonly string[] VirtualMarkers = { "microsoft print to pdf", "microsoft xps", "onenote", "fax", "send to", "pdf", "adobe pdf", "cutepdf", "primopdf" };

    private static bool IsVirtual(string name, string? driver)
        => VirtualMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase) || (driver?.Contains(m, StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>userHives: chiave hive sotto HKU → utente.</summary>
    public static List<PrinterInfo> Collect(IReadOnlyDictionary<string, string> userHives)
    {
        var result = new List<PrinterInfo>();
        foreach (var o in Wmi.Query(@"root\cimv2", "SELECT Name, DriverName, PortName, Network, Default FROM Win32_Printer", timeoutSeconds: 30))
        {
            var name = Wmi.Str(o, "Name");
            // Instances without a name are skipped because Name is the record's key field.
            if (name is null) continue;
            var driver = Wmi.Str(o, "DriverName");
            result.Add(new PrinterInfo
            {
                Name = name, Driver = driver, Port = Wmi.Str(o, "PortName"),
                Network = Wmi.Bool(o, "Network"), IsDefault = Wmi.Bool(o, "Default") ?? false,
                Virtual = IsVirtual(name, driver), Scope = "machine",
            });
        }

        // HKU\{SID}\Printers\Connections: nei nomi delle connessioni ',' sostituisce '\'.
        using var hkUsers = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        foreach (var (hive, user) in userHives)
        {
            var scope = "user:" + user;
            string? defaultName = null;
            using (var win = hkUsers.OpenSubKey($@"{hive}\Software\Microsoft\Windows NT\CurrentVersion\Windows"))
            {
                // Only the text before the first comma is kept as the default printer's name.
                if (win?.GetValue("Device") is string dev && dev.Length > 0) defaultName = dev.Split(',')[0];
            }
            using var connections = hkUsers.OpenSubKey($@"{hive}\Printers\Connections");
            if (connections is not null)
            {
                foreach (var share in connections.GetSubKeyNames())
                {
                    // Example: subkey ",,srv,Laser" becomes "\\srv\Laser".
                    var fullName = share.Replace(',', '\\');
                    // Takes the last non-empty segment, so "\\srv\Laser" gives "Laser". This lets
                    // a default stored in another form still match by share name.
                    var shareName = fullName.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? fullName;
                    result.Add(new PrinterInfo
                    {
                        Name = fullName,
                        Port = fullName,
                        Network = true, Virtual = false, Scope = scope,
                        IsDefault = defaultName is not null && (defaultName.Equals(fullName, StringComparison.OrdinalIgnoreCase) || defaultName.EndsWith("\\" + shareName, StringComparison.OrdinalIgnoreCase)),
                    });
                }
            }
            if (defaultName is null) continue;
            // A machine printer named as this user's default is marked default. No pass ever
            // clears the flag, so one user's default is enough to mark it.
            foreach (var machine in result.Where(p => p.Scope == "machine" && p.Name.Equals(defaultName, StringComparison.OrdinalIgnoreCase))) machine.IsDefault = true;
        }
        return result;
    }
}
