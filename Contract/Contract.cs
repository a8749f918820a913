// Messaggi tra agente e server (JSON camelCase, vedi ServerClient), inventario e manifest firmati
// di ordini e aggiornamenti.
namespace PiperAgent.Contract;

// --- inventario ---

/// <summary>
/// Lists and blocks that collectors fill start empty, so a failed collector leaves an empty value
/// and not a null.
/// </summary>
public sealed class Inventory
{
    public DateTime CollectedAtUtc { get; set; }
    public AgentInfo Agent { get; set; } = new();
    public UserInfo User { get; set; } = new();
    public ComputerInfo Computer { get; set; } = new();
    /// <summary>
    /// These blocks have no initial value, so each stays null until something sets it, unlike
    /// Agent, User, Computer, Network and Errors.
    /// </summary>
    public OsInfo? Os { get; set; }
    public CpuInfo? Cpu { get; set; }
    public MemoryInfo? Memory { get; set; }
    public List<DiskInfo>? Disks { get; set; }
    public List<VolumeInfo>? Volumes { get; set; }
    public List<NetworkInterfaceInfo> Network { get; set; } = new();
    public List<SoftwareItem>? Software { get; set; }
    public List<PrinterInfo>? Printers { get; set; }
    public List<MonitorInfo>? Monitors { get; set; }
    public SecurityInfo? Security { get; set; }
    public List<CollectorError> Errors { get; set; } = new();
}

public sealed class AgentInfo
{
    public string? Version { get; set; }
    public string? RunningAs { get; set; }
    public bool IsSystem { get; set; }
    public long CollectionMs { get; set; }
    // Tempo di ogni collector (nome -> ms).
    public Dictionary<string, long> TimingsMs { get; set; } = new();
}

public sealed class UserInfo
{
    public List<SessionInfo>? Sessions { get; set; }
    public string? ActiveUser { get; set; }
    public string? LastLoggedOnUser { get; set; }
}

public sealed class SessionInfo
{
    public int SessionId { get; set; }
    public string? State { get; set; }
    public string? User { get; set; }
    public string? Domain { get; set; }
    public bool Remote { get; set; }
    public string? Sid { get; set; }
}

public sealed class ComputerInfo
{
    public string? Name { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public bool? PartOfDomain { get; set; }
    public string? DomainOrWorkgroup { get; set; }
    public string? SerialNumber { get; set; }
    public string? ProductNumber { get; set; }
    public string? SmbiosUuid { get; set; }
    public string? MachineGuid { get; set; }
    public string? FormFactor { get; set; }
}

public sealed class OsInfo
{
    public string? Architecture { get; set; }
    public string? Build { get; set; }
    public int? Ubr { get; set; }
    public string? DisplayVersion { get; set; }
    public string? Name { get; set; }
    public string? Edition { get; set; }
    public DateTime? InstallDateUtc { get; set; }
    public DateTime? CleanInstallDateUtc { get; set; }
    public DateTime? LastBootUtc { get; set; }
}

public sealed class CpuInfo
{
    public string? Name { get; set; }
    public int? Cores { get; set; }
    public int? LogicalProcessors { get; set; }
}

public sealed class MemoryInfo
{
    /// <summary>
    /// Not nullable: if never set it is sent as 0, the same as a real zero.
    /// </summary>
    public long TotalBytes { get; set; }
    public int? SlotsTotal { get; set; }
    public List<MemoryModule> Modules { get; set; } = new();
}

public sealed class MemoryModule
{
    public string? Slot { get; set; }
    public long CapacityBytes { get; set; }
    public int? SpeedMhz { get; set; }
    public string? Type { get; set; }
    public string? Manufacturer { get; set; }
    public string? PartNumber { get; set; }
}

public sealed class DiskInfo
{
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? MediaType { get; set; }
    public string? BusType { get; set; }
    public long SizeBytes { get; set; }
    public string? Health { get; set; }
    public string? Firmware { get; set; }
}

public sealed class VolumeInfo
{
    public string? Drive { get; set; }
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
}

public sealed class NetworkInterfaceInfo
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Type { get; set; }
    public string? Mac { get; set; }
    public List<string> Ipv4 { get; set; } = new();
    public string? Gateway { get; set; }
    public List<string> Dns { get; set; } = new();
    public long? SpeedMbps { get; set; }
    public bool Virtual { get; set; }
    public bool? Dhcp { get; set; }
}

public sealed class SoftwareItem
{
    /// <summary>
    /// Starts as an empty string, so a new item never has a null name.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? InstallDate { get; set; }
    public bool? Component { get; set; }
    public string? Scope { get; set; }
}

public sealed class PrinterInfo
{
    public string Name { get; set; } = "";
    public string? Driver { get; set; }
    public string? Port { get; set; }
    public bool? Network { get; set; }
    public bool IsDefault { get; set; }
    public bool Virtual { get; set; }
    public string? Scope { get; set; }
}

public sealed class MonitorInfo
{
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public int? YearOfManufacture { get; set; }
    public bool Internal { get; set; }
}

public sealed class SecurityInfo
{
    public bool? FirewallDomain { get; set; }
    public bool? FirewallPrivate { get; set; }
    public bool? FirewallPublic { get; set; }
    /// <summary>
    /// Not nullable: false when nothing set it, which is the same value as no reboot pending.
    /// </summary>
    public bool PendingReboot { get; set; }
    public bool? SecureBoot { get; set; }
    public bool? DefenderServiceEnabled { get; set; }
    public bool? DefenderRealTimeProtection { get; set; }
    public int? DefenderSignatureAgeDays { get; set; }
    public string? DefenderVersion { get; set; }
    public List<AntivirusProduct> Antivirus { get; set; } = new();
    public List<BitLockerVolume> BitLocker { get; set; } = new();
    public bool? TpmPresent { get; set; }
    public string? TpmSpecVersion { get; set; }
    /// <summary>
    /// Nullable, unlike Antivirus and BitLocker, which start as empty lists.
    /// </summary>
    public List<LocalAdminMember>? LocalAdmins { get; set; }
}

public sealed class AntivirusProduct
{
    public string? Name { get; set; }
    public bool? Enabled { get; set; }
    public bool? UpToDate { get; set; }
}

public sealed class BitLockerVolume
{
    public string? Drive { get; set; }
    public string? Protection { get; set; }
}

public sealed class LocalAdminMember
{
    public string Name { get; set; } = "";
    public string? Kind { get; set; }
    public string? Source { get; set; }
    public bool BuiltInAdministrator { get; set; }
    public bool? Disabled { get; set; }
}

public sealed class CollectorError
{
    public string? Collector { get; set; }
    public string? Message { get; set; }
}

// --- registrazione ---

public sealed class EnrollComputer
{
    public string? Name { get; set; }
    public string? SerialNumber { get; set; }
    public string? SmbiosUuid { get; set; }
    public string? MachineGuid { get; set; }
}

public sealed class EnrollRequest
{
    /// <summary>
    /// Setup sends an empty string here to enroll without a code.
    /// </summary>
    public string? Code { get; set; }
    public string? AgentVersion { get; set; }
    public EnrollComputer? Computer { get; set; }
}

public sealed class EnrollResponse
{
    public Guid DeviceId { get; set; }
    public string Customer { get; set; } = "";
    /// <summary>
    /// Setup copies DeviceId, Customer and Secret into the saved agent state right after a
    /// successful enrollment.
    /// </summary>
    public string Secret { get; set; } = "";
}

// --- heartbeat, inventario, esiti ---

public sealed class HeartbeatRequest
{
    public string? AgentVersion { get; set; }
    /// <summary>
    /// Setup fills this with InventoryHasher.Compute of the current inventory. It sends the full
    /// inventory only when the reply sets SendInventory.
    /// </summary>
    public string? InventoryHash { get; set; }
    public string? ActiveUser { get; set; }
    /// <summary>
    /// Setup takes the first IPv4 address of the first non-virtual adapter that has a gateway, or
    /// null.
    /// </summary>
    public string? PrimaryIp { get; set; }
    public string? SmbiosUuid { get; set; }
    public string? SerialNumber { get; set; }
}

public sealed class HeartbeatResponse
{
    public bool Remove { get; set; }
    public bool SendInventory { get; set; }
    public List<OrderInfo>? Orders { get; set; }
    public UpdateInfo? Update { get; set; }
    public int NextHeartbeatSeconds { get; set; }
}

public sealed class InventoryResponse
{
}

public sealed class OrderResultRequest
{
    public Guid OrderId { get; set; }
    public string? Outcome { get; set; }
    public string? Detail { get; set; }
}

public sealed class OrderResultResponse
{
}

// --- ordini firmati ---

/// <summary>
/// Manifest is the signed JSON text exactly as issued, Signature its base64 signature.
/// </summary>
public sealed class OrderInfo
{
    public string? Manifest { get; set; }
    public string? Signature { get; set; }
}

public sealed class OrderManifest
{
    public string? Kind { get; set; }
    public Guid Id { get; set; }
    public List<Guid> Devices { get; set; } = new();
    // Date come testo: le legge OrderVerifier.
    public string? IssuedUtc { get; set; }
    public string? ExpiresUtc { get; set; }
    public string? Action { get; set; }
    public PrinterOrder? Printer { get; set; }
}

public sealed class PrinterOrder
{
    public string? Ip { get; set; }
    public string? ReferenceIp { get; set; }
    public string? Name { get; set; }
    public string? Driver { get; set; }
    public string? Duplex { get; set; }
    /// <summary>
    /// Defaults to false when the manifest leaves it out.
    /// </summary>
    public bool Color { get; set; }
}

// --- aggiornamenti ---

public sealed class UpdateInfo
{
    /// <summary>
    /// Version and Sha256 here sit outside the signed Manifest text. The update step checks the
    /// Version and Sha256 read from the signed manifest, not these.
    /// </summary>
    public string? Version { get; set; }
    public string? Sha256 { get; set; }
    public string? Manifest { get; set; }
    public string? Signature { get; set; }
}

/// <summary>
/// Read from signed text. Setup.UpdateCore accepts it only when Version names the running exe's own
/// version and Sha256 matches that exe's SHA-256, with case ignored.
/// </summary>
public sealed class UpdateManifest
{
    public string? Version { get; set; }
    public string? Sha256 { get; set; }
    public long Size { get; set; }
    public string? Url { get; set; }
    public string? Channel { get; set; }
    public bool Suspended { get; set; }
}
