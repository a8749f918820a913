/*
 * Gathers a Windows machine inventory from WMI/CIM queries, the 64-bit registry view and
 * DriveInfo, and maps raw numeric codes to readable labels. InventoryBuilder.Build runs each
 * collector in turn inside Run, which catches any exception into Inventory.Errors and records that
 * collector's elapsed time, so one failure leaves the others intact. The User step fills a
 * SID-to-user map that the later Software and Printers steps read, and Security runs last with the
 * partly built inventory. HardwareIdentity reuses the computer collector for enrollment, and
 * LightProbe offers cheap user and IP lookups for check-ins.
 */
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>
/// Collectors hardware: WMI/CIM, registro, dischi e volumi.
/// </summary>
internal static class HardwareCollector
{
    /// <summary>
    /// WMI namespace for every query here except Disks, which reads the Storage namespace.
    /// </summary>
    private const string Cimv2 = @"root\cimv2";

    /// <summary>
    /// Only the SKU query catches its own ManagementException, leaving ProductNumber null; failures
    /// in the other queries or the registry read propagate, ending up in Errors under Build but
    /// reaching the caller directly from HardwareIdentity.Read.
    /// </summary>
    public static ComputerInfo Computer()
    {
        var c = new ComputerInfo { Name = Environment.MachineName };
        var cs = Wmi.Query(Cimv2, "SELECT Manufacturer, Model, PartOfDomain, Domain FROM Win32_ComputerSystem").FirstOrDefault();
        if (cs != null)
        {
            c.Manufacturer = Wmi.Str(cs, "Manufacturer");
            c.Model = Wmi.Str(cs, "Model");
            c.PartOfDomain = Wmi.Bool(cs, "PartOfDomain");
            c.DomainOrWorkgroup = Wmi.Str(cs, "Domain");
        }
        var bios = Wmi.Query(Cimv2, "SELECT SerialNumber FROM Win32_BIOS").FirstOrDefault();
        c.SerialNumber = bios == null ? null : Wmi.Str(bios, "SerialNumber");
        try
        {
            var sku = Wmi.Query(Cimv2, "SELECT SystemSKUNumber FROM Win32_ComputerSystem").FirstOrDefault();
            c.ProductNumber = sku == null ? null : Wmi.Str(sku, "SystemSKUNumber");
        }
        catch (ManagementException) { }
        var csProd = Wmi.Query(Cimv2, "SELECT UUID FROM Win32_ComputerSystemProduct").FirstOrDefault();
        c.SmbiosUuid = csProd == null ? null : Wmi.Str(csProd, "UUID");
        // The explicit 64-bit view makes a 32-bit process read the real key rather than the
        // WOW6432Node redirect; a missing key or a non-string value leaves MachineGuid null.
        using (var bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = bk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            c.MachineGuid = key?.GetValue("MachineGuid") as string;
        c.FormFactor = FormFactor();
        return c;
    }

    /// <summary>
    /// Only the first reported chassis type decides the label, and a missing, non-ushort[] or empty
    /// value gives null; for example a first entry of 9 gives "portatile", while 12 matches no case
    /// and gives "altro(12)".
    /// </summary>
    private static string? FormFactor()
    {
        // Chassis types -> portatile/desktop/etc.
        var enc = Wmi.Query(Cimv2, "SELECT ChassisTypes FROM Win32_SystemEnclosure").FirstOrDefault();
        if (enc == null || !enc.TryGetValue("ChassisTypes", out var v)
            || v is not ushort[] chassis || chassis.Length == 0) return null;
        return chassis[0] switch
        {
            8 or 9 or 10 or 14 or 30 or 31 or 32 => "portatile",
            3 or 4 or 5 or 6 or 7 or 13 or 15 or 16 or 24 or 35 or 36 => "desktop",
            11 => "palmare",
            17 or 23 or 28 => "server",
            34 => "mini-pc",
            _ => "altro(" + chassis[0] + ")",
        };
    }

    public static OsInfo Os()
    {
        // Architecture comes from the runtime, so it is set even when the CurrentVersion key
        // cannot be opened.
        var os = new OsInfo { Architecture = RuntimeInformation.OSArchitecture.ToString() };
        using var bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var nt = bk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (nt != null)
        {
            os.Build = nt.GetValue("CurrentBuildNumber") as string;
            // Registry DWORDs come back as int, so any other value type leaves Ubr null.
            os.Ubr = nt.GetValue("UBR") as int?;
            os.DisplayVersion = nt.GetValue("DisplayVersion") as string
                                ?? nt.GetValue("ReleaseId") as string;
            var name = nt.GetValue("ProductName") as string;
            // The rename only applies when the build parses as a number, e.g. "22631" passes the
            // 22000 threshold, while a missing or non-numeric build keeps the name unchanged.
            if (name != null && int.TryParse(os.Build, out var b) && b >= 22000)
                name = name.Replace("Windows 10", "Windows 11");  // ProductName rimane "Windows 10" anche in Win11
            os.Name = name;
            os.Edition = nt.GetValue("EditionID") as string;
            // InstallDate is read as seconds since the Unix epoch.
            if (nt.GetValue("InstallDate") is int secs)
                os.InstallDateUtc = DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
        }
        // Runs even when CurrentVersion was missing, in which case only the Source OS keys can
        // supply a date.
        os.CleanInstallDateUtc = CleanInstallDate(os.InstallDateUtc);
        // Boot time is derived as now minus the milliseconds elapsed since system start, so it
        // shifts slightly between calls.
        os.LastBootUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        return os;
    }

    /// <summary>
    /// InstallDate può essere aggiornato da un feature update: la data più
    /// vecchia tra le chiavi "Source OS" è un baseline più affidabile.
    /// </summary>
    private static DateTime? CleanInstallDate(DateTime? current)
    {
        // Starts from the CurrentVersion date and keeps the minimum; if that date was moved
        // forward by an update and a Source OS key holds an earlier time, the earlier time wins.
        DateTime? best = current;
        try
        {
            using var bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var setup = bk.OpenSubKey(@"SYSTEM\Setup");
            if (setup == null) return best;
            foreach (var name in setup.GetSubKeyNames())
            {
                if (!name.StartsWith("Source OS", StringComparison.OrdinalIgnoreCase)) continue;
                using var sub = setup.OpenSubKey(name);
                // Values that are not DWORDs, or are zero or negative, are ignored rather than
                // read as the epoch.
                if (sub?.GetValue("InstallDate") is not int secs || secs <= 0) continue;
                var d = DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
                // Dates more than a day in the future are treated as bogus and skipped.
                if (d > DateTime.UtcNow.AddDays(1)) continue;
                if (best == null || d < best.Value) best = d;
            }
        }
        catch { /* best-effort */ }
        // Any exception ends the scan early but still returns the earliest date found so far.
        return best;
    }

    public static CpuInfo Cpu()
    {
        // Counts are summed over every processor row, so multi-socket machines report totals; the
        // name comes from the first row only, and a missing count adds 0.
        var rows = Wmi.Query(Cimv2, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
        return new CpuInfo
        {
            Name = rows.FirstOrDefault() is { } first ? Wmi.Str(first, "Name") : null,
            Cores = rows.Sum(r => (int?)(Wmi.Long(r, "NumberOfCores") ?? 0)),
            LogicalProcessors = rows.Sum(r => (int?)(Wmi.Long(r, "NumberOfLogicalProcessors") ?? 0)),
        };
    }

    /// <summary>
    /// Unlisted codes are passed through as "tipo" plus the number, e.g. 20 becomes "tipo20".
    /// </summary>
    private static string? MemType(long? t) => t switch
    {
        18 => "DDR", 19 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5",
        35 => "LPDDR5", 30 => "LPDDR4", null => null, _ => "tipo" + t,
    };

    public static MemoryInfo Memory()
    {
        var m = new MemoryInfo();
        var cs = Wmi.Query(Cimv2, "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem").FirstOrDefault();
        // A missing row or property gives 0 rather than null.
        m.TotalBytes = (cs == null ? null : Wmi.Long(cs, "TotalPhysicalMemory")) ?? 0;
        var arrays = Wmi.Query(Cimv2, "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
        // SlotsTotal is left at its default when no memory array rows exist, instead of being set
        // to 0.
        if (arrays.Count > 0) m.SlotsTotal = arrays.Sum(a => (int?)(Wmi.Long(a, "MemoryDevices") ?? 0));
        foreach (var r in Wmi.Query(Cimv2,
            "SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
        {
            m.Modules.Add(new MemoryModule
            {
                Slot = Wmi.Str(r, "DeviceLocator"),
                CapacityBytes = Wmi.Long(r, "Capacity") ?? 0,
                SpeedMhz = Wmi.Long(r, "ConfiguredClockSpeed") is { } cfg ? (int)cfg
                           : Wmi.Long(r, "Speed") is { } sp ? (int)sp : null,
                Type = MemType(Wmi.Long(r, "SMBIOSMemoryType")),
                Manufacturer = Wmi.Str(r, "Manufacturer"),
                PartNumber = Wmi.Str(r, "PartNumber"),
            });
        }
        return m;
    }

    /// <summary>
    /// These three mappers share one pattern: null stays null and unknown codes keep their number
    /// behind a prefix.
    /// </summary>
    private static string? MediaType(long? v) => v switch
    {
        3 => "HDD", 4 => "SSD", 5 => "SCM", 0 => "Sconosciuto", null => null, _ => "tipo" + v,
    };

    private static string? BusType(long? v) => v switch
    {
        3 => "ATA", 7 => "USB", 8 => "RAID", 10 => "SAS", 11 => "SATA", 12 => "SD",
        16 => "Storage Spaces", 17 => "NVMe", 18 => "SCM", null => null, _ => "bus" + v,
    };

    private static string? Health(long? v) => v switch
    {
        0 => "Sano", 1 => "Attenzione", 2 => "Non sano", 5 => "Sconosciuto", null => null, _ => "stato" + v,
    };

    public static List<DiskInfo> Disks()
    {
        var list = new List<DiskInfo>();
        const string store = @"root\Microsoft\Windows\Storage";
        foreach (var r in Wmi.Query(store,
            "SELECT FriendlyName, Model, SerialNumber, MediaType, BusType, HealthStatus, Size, FirmwareVersion FROM MSFT_PhysicalDisk"))
        {
            list.Add(new DiskInfo
            {
                Model = Wmi.Str(r, "FriendlyName") ?? Wmi.Str(r, "Model"),
                SerialNumber = Wmi.Str(r, "SerialNumber"),
                MediaType = MediaType(Wmi.Long(r, "MediaType")),
                BusType = BusType(Wmi.Long(r, "BusType")),
                SizeBytes = Wmi.Long(r, "Size") ?? 0,
                Health = Health(Wmi.Long(r, "HealthStatus")),
                Firmware = Wmi.Str(r, "FirmwareVersion"),
            });
        }
        return list;
    }

    public static List<VolumeInfo> Volumes()
    {
        var list = new List<VolumeInfo>();
        foreach (var d in System.IO.DriveInfo.GetDrives()
                     .Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady))
        {
            list.Add(new VolumeInfo
            {
                Drive = d.Name.TrimEnd('\\'),
                Label = string.IsNullOrEmpty(d.VolumeLabel) ? null : d.VolumeLabel,
                FileSystem = d.DriveFormat,
                TotalBytes = d.TotalSize,
                FreeBytes = d.AvailableFreeSpace,
            });
        }
        return list;
    }
}

public static class HardwareIdentity
{
    public static EnrollComputer Read()
    {
        // Runs the full computer collector but keeps only the identifying fields, and nothing here
        // catches its exceptions.
        var c = HardwareCollector.Computer();
        return new EnrollComputer
        {
            Name = c.Name,
            SerialNumber = c.SerialNumber,
            SmbiosUuid = c.SmbiosUuid,
            MachineGuid = c.MachineGuid,
        };
    }
}

/// <summary>
/// Snapshot completo dell'inventario: ogni collector è isolato (un errore
/// non blocca gli altri) e registrato in Errors, con i tempi di ciascuno.
/// </summary>
public static class InventoryBuilder
{
    public static Inventory Build(string agentVersion)
    {
        var sw = Stopwatch.StartNew();
        var inv = new Inventory { CollectedAtUtc = DateTime.UtcNow };
        // The identity is disposed when Build returns, after its name and system flag have been
        // copied.
        using var id = WindowsIdentity.GetCurrent();
        inv.Agent = new AgentInfo { Version = agentVersion, RunningAs = id.Name, IsSystem = id.IsSystem };

        // SID -> utente delle sessioni attive o disconnesse, per le
        // enumerazioni per-utente (HKU\<SID>).
        var userHives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Must run before Software and Printers, which read userHives; if it throws partway, they
        // still run with whatever entries were added.
        Run("User", inv, () =>
        {
            var sessions = Sessions.List();
            inv.User.Sessions = sessions;
            var pick = Sessions.Pick(sessions);
            inv.User.ActiveUser = pick == null ? null : Sessions.Display(pick);
            inv.User.LastLoggedOnUser = Sessions.LastLoggedOnUser();
            foreach (var s in sessions.Where(s => s.Sid != null
                         && s.State is "Active" or "Disconnected"))
                userHives[s.Sid!] = Sessions.Display(s);
        });
        Run("Computer", inv, () => inv.Computer = HardwareCollector.Computer());
        Run("Os", inv, () => inv.Os = HardwareCollector.Os());
        Run("Cpu", inv, () => inv.Cpu = HardwareCollector.Cpu());
        Run("Memory", inv, () => inv.Memory = HardwareCollector.Memory());
        Run("Disks", inv, () => inv.Disks = HardwareCollector.Disks());
        Run("Volumes", inv, () => inv.Volumes = HardwareCollector.Volumes());
        Run("Network", inv, () => inv.Network = NetworkCollector.Collect());
        Run("Software", inv, () => inv.Software = SoftwareCollector.Collect(userHives));
        Run("Printers", inv, () => inv.Printers = PrinterCollector.Collect(userHives));
        Run("Monitors", inv, () => inv.Monitors = MonitorCollector.Collect());
        // Runs last because it receives the inventory and can read what earlier collectors filled
        // in.
        Run("Security", inv, () => inv.Security = SecurityCollector.Collect(inv));

        // Total time includes identity lookup and every collector, failed ones included.
        inv.Agent.CollectionMs = sw.ElapsedMilliseconds;
        return inv;
    }

    private static void Run(string name, Inventory inv, Action action)
    {
        var sw = Stopwatch.StartNew();
        try { action(); }
        catch (Exception ex) { inv.Errors.Add(new CollectorError { Collector = name, Message = ex.GetType().Name + ": " + ex.Message }); }
        // Timing is recorded whether the action succeeded or failed; reusing a name would
        // overwrite the earlier entry.
        inv.Agent.TimingsMs[name] = sw.ElapsedMilliseconds;
    }
}

/// <summary>Probe leggeri per il check-in: utente attivo e IP primario,
/// senza l'inventario completo.</summary>
public static class LightProbe
{
    public static string? ActiveUser()
    {
        // Same user-selection logic as the User step in Build, without building the inventory.
        var pick = Sessions.Pick(Sessions.List());
        return pick == null ? null : Sessions.Display(pick);
    }

    public static string? PrimaryIp()
    {
        // Takes the first non-virtual adapter with a gateway in collection order and returns its
        // first IPv4 address, or null when none qualifies.
        var nic = NetworkCollector.Collect()
            .FirstOrDefault(n => n is { Virtual: false, Gateway: not null });
        return nic?.Ipv4.FirstOrDefault();
    }
}
