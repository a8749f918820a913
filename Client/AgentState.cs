/*
 * Holds the agent's persisted state and stores it as JSON in a folder under CommonApplicationData.
 * The secret is kept only as DPAPI ciphertext with machine scope. Secret encrypts or decrypts on
 * each access, and only the Base64 ciphertext is serialized. Save first calls EnsureDirectory,
 * which gives the folder's owner and ACL to SYSTEM and Administrators and, if the folder had
 * another owner, resets everything inside it. It then writes through a temporary file that
 * replaces stato.json.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

// Stato locale dell'agente. Su Windows vive in ProgramData (Secret cifrato
// con DPAPI) e viene scritto in modo atomico.
namespace PiperAgent.Client;

public sealed class AgentState
{
    // Orchestratore (radice).
    public string Server { get; set; } = "https://agent.example";
    public Guid DeviceId { get; set; }
    public string? ProtectedSecret { get; set; }   // secret cifrato DPAPI (macchina)
    public string Customer { get; set; } = "";
    public DateTime? LastInventoryUtc { get; set; } = null;
    public string? LastInventoryHash { get; set; } = null;

    // Sovrascritture decise dall'orchestratore.
    public int? HeartbeatSecondsOverride { get; set; } = null;
    public int? StartupDelaySecondsOverride { get; set; } = null;

    /// <summary>
    /// Inside this class the name Directory resolves to this property, not System.IO.Directory,
    /// which is why EnsureDirectory works through DirectoryInfo.
    /// </summary>
    public static string Directory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PiperAgent");
    private static string FilePath => Path.Combine(Directory, "stato.json");

    [JsonIgnore]
    public string Secret
    {
        get
        {
            if (ProtectedSecret == null) return "";
            var data = Convert.FromBase64String(ProtectedSecret);
            // Machine scope lets any process on this computer decrypt the value, so reading the
            // ciphertext is limited by the folder ACL that EnsureDirectory sets.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine));
        }
        set
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
            ProtectedSecret = Convert.ToBase64String(data);
        }
    }
    /// <summary>
    /// Both values are required: a DeviceId with no encrypted secret counts as unregistered.
    /// </summary>
    [JsonIgnore] public bool IsRegistered => DeviceId != Guid.Empty && ProtectedSecret != null;

    public static AgentState? Load()
    {
        // A missing file yields null, and malformed JSON throws from the deserializer; JsonIgnore
        // members are not read, so Secret comes only from ProtectedSecret.
        if (!File.Exists(FilePath)) return null;
        return JsonSerializer.Deserialize<AgentState>(File.ReadAllText(FilePath));
    }

    public static void EnsureDirectory()
    {
        var dir = new DirectoryInfo(Directory);
        if (!dir.Exists) dir.Create();
        // La cartella vive in CommonApplicationData: ne prendo PROPRIETA' e ACL
        // in una volta, lasciando il pieno controllo solo a SYSTEM e agli
        // amministratori.
        var system = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        var admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        var owner = dir.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
            as System.Security.Principal.SecurityIdentifier;
        // The owner is read before the ACL is rewritten, so this reflects who owned the folder
        // beforehand, for example one that an ordinary user created earlier.
        bool trustedOwner = owner == system || owner == admins;
        try
        {
            // Taking ownership can fail for a caller without that privilege; the retry applies the
            // same access rules and leaves the owner unchanged.
            dir.SetAccessControl(Regole(system, admins, withOwner: true));
        }
        catch (Exception)
        {
            dir.SetAccessControl(Regole(system, admins, withOwner: false));
        }
        // Outside the catch: a child that cannot be reset stops the write instead of leaving a
        // foreign file (a planted .tmp, say) with its own owner and ACL.
        if (!trustedOwner) ResetContent(dir, admins);
    }

    private static DirectorySecurity Regole(System.Security.Principal.SecurityIdentifier system,
        System.Security.Principal.SecurityIdentifier admins, bool withOwner)
    {
        var acl = new DirectorySecurity();
        if (withOwner) acl.SetOwner(admins);
        // With preserveInheritance false, the rules inherited from CommonApplicationData are
        // discarded, so only the two allow rules below remain and no other account is granted
        // access.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // With these flags and no propagation flags, each rule applies to the folder itself and to
        // every subfolder and file inside it.
        var heredity = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, heredity,
            PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, heredity,
            PropagationFlags.None, AccessControlType.Allow));
        return acl;
    }

    // Proprieta' estranea: tutto il contenuto passa agli amministratori e
    // torna a ereditare le regole della cartella.
    private static void ResetContent(DirectoryInfo dir, System.Security.Principal.SecurityIdentifier admins)
    {
        foreach (var sub in dir.EnumerateDirectories("*", SearchOption.AllDirectories))
        {
            var acl = new DirectorySecurity();
            acl.SetOwner(admins);
            // Protection off and no explicit rules leave each item governed only by what it
            // inherits from the folder.
            acl.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            sub.SetAccessControl(acl);
        }
        foreach (var f in dir.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            var acl = new FileSecurity();
            acl.SetOwner(admins);
            acl.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            f.SetAccessControl(acl);
        }
    }

    // Scrittura atomica con flush prima dello spostamento
    public void Save()
    {
        // The folder ACL is set first so the temporary file is created under the restricted
        // inherited rules.
        EnsureDirectory();
        var tmp = FilePath + ".tmp";
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // WriteThrough and the disk flush make the bytes durable before the rename, so a crash
        // leaves either the old stato.json or the complete new one; FileShare.None blocks other
        // handles meanwhile.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(bytes);
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Checks the role of the current process token.
    /// </summary>
    public static bool IsAdministrator()
        => new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
}
