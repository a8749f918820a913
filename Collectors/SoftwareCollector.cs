/*
 * Builds an installed-software inventory from registry uninstall keys: first the machine 64-bit
 * and WOW6432Node paths, then both paths inside each given user hive under HKU. Read filters each
 * entry (no name, system components, patches, updates) and appends survivors to one shared list
 * tagged with its scope. Collect then removes duplicates and sorts. One regex drops update-style
 * names, and the other only marks runtime or vendor-tool entries as components.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

internal static partial class SoftwareCollector
{
    /// <summary>
    /// Both paths are opened under the explicit 64-bit view, so the WOW6432Node subtree is read
    /// directly rather than through redirection.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPathWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    // Redistributables and runtime bundles flagged SystemComponent=0 but that still clutter the list.
    [GeneratedRegex(
        @"redistributable|application compatibility fix|update health tools|updater service|webview2|" +
        @"^microsoft \.net .*(runtime|host|targeting pack|apphost|templates)|" +
        @"^microsoft asp\.net core .*(runtime|shared framework|targeting)|windows desktop runtime|" +
        @"^hp (connection optimizer|documentation|notifications|one agent|security update service|sure (recover|run|click|sense)|wolf security)|" +
        @"^poly (studio|lens|camera)|^wxp insights agent",
        RegexOptions.IgnoreCase)]
    private static partial Regex ComponentName();

    /// <summary>
    /// Anchored at the start, so "KB123 for Windows" is dropped but "Tool (KB123)" is kept.
    /// </summary>
    [GeneratedRegex(@"^(KB\d+|Update for|Security Update for|Hotfix for)", RegexOptions.IgnoreCase)]
    private static partial Regex UpdateName();

    /// <summary>
    /// Installed software read directly from the uninstall keys of HKLM (64-bit and WOW6432Node) and of
    /// the given user hives under HKU, de-duplicated by name, version and scope and sorted by name.
    /// </summary>
    public static List<SoftwareItem>? Collect(IReadOnlyDictionary<string, string> userHives)
    {
        var items = new List<SoftwareItem>();
        using (var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            Read(hklm64, UninstallPath, "machine", items);
            Read(hklm64, UninstallPathWow, "machine", items);
        }
        using (var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
        {
            // Keys are subkey paths under HKU and values are user labels; each pair reads two
            // uninstall paths tagged "user:" plus the label.
            foreach (var (keyPath, user) in userHives)
            {
                var scope = "user:" + user;
                Read(users, keyPath + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", scope, items);
                Read(users, keyPath + @"\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", scope, items);
            }
        }
        // Only the name is lowercased in the key, so "Foo" 1.0 and "foo" 1.0 in the same scope
        // collapse to whichever was read first, while the same product in machine and user scope
        // stays twice; null versions group together.
        return [.. items
            .GroupBy(i => (i.Name.ToLowerInvariant(), i.Version, i.Scope))
            .Select(g => g.First())
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Unreadable nodes are skipped, not allowed to fail the whole inventory.</summary>
    private static void Read(RegistryKey root, string path, string scope, List<SoftwareItem> into)
    {
        using var uninstall = root.OpenSubKey(path);
        if (uninstall is null) return;
        foreach (var sub in uninstall.GetSubKeyNames())
        {
            try
            {
                using var key = uninstall.OpenSubKey(sub);
                var name = (key?.GetValue("DisplayName") as string)?.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                // Skips only when SystemComponent is stored as a DWORD equal to 1; a string "1" or
                // any other value keeps the entry.
                if (key!.GetValue("SystemComponent") is int flag && flag == 1) continue;
                if (key.GetValue("ParentKeyName") is not null) continue; // windows-installer patch collapsed under its parent
                var releaseType = key.GetValue("ReleaseType") as string;
                // Exact, case-sensitive comparison against these ReleaseType values.
                if (releaseType is "Update" or "Hotfix" or "Security Update" or "Update Rollup" or "ServicePack") continue;
                if (UpdateName().IsMatch(name)) continue;
                // InstallDate is copied as the raw string, unparsed; Component is true for regex
                // matches and otherwise left null rather than false.
                into.Add(new SoftwareItem
                {
                    Name = name,
                    Version = (key.GetValue("DisplayVersion") as string)?.Trim(),
                    Publisher = (key.GetValue("Publisher") as string)?.Trim(),
                    InstallDate = key.GetValue("InstallDate") as string,
                    Component = ComponentName().IsMatch(name) ? true : null,
                    Scope = scope,
                });
            }
            catch { /* unreadable node — skip, keep the rest of the inventory */ }
        }
    }
}
