/*
 * Lists the members of the local Administrators group. The group's localized name is looked up
 * from its SID, and all members are read with one NetLocalGroupGetMembers call at level 2. Each
 * native entry is copied out of the unmanaged buffer and classified by its SID into a source
 * (azuread, builtin, local or domain) and a kind. Local users then get a second NetUserGetInfo
 * call to read their disabled flag. Both native buffers are released with NetApiBufferFree in
 * finally blocks.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>Membri del gruppo locale Administrators (SID S-1-5-32-544).</summary>
internal static class LocalAdminsCollector
{
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(string? server, string group, int level, out nint buf, int prefMaxLen, out int read, out int total, ref nint resume);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? server, string user, int level, out nint buf);
    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buf);

    /// <summary>
    /// The SID is fixed, so lookup works whatever the group is called on a localized system.
    /// </summary>
    private const string AdministratorsSid = "S-1-5-32-544";
    /// <summary>
    /// MAX_PREFERRED_LENGTH (-1) asks the API to allocate a buffer large enough for every entry, so
    /// one call returns the whole list and resume is not reused.
    /// </summary>
    private const int NERR_Success = 0, MAX_PREFERRED_LENGTH = -1, UF_ACCOUNTDISABLE = 0x2;
    private const int SidTypeUser = 1, SidTypeGroup = 2, SidTypeAlias = 4, SidTypeWellKnownGroup = 5, SidTypeDeletedAccount = 6, SidTypeUnknown = 8;

    /// <summary>
    /// Field order and types must match the native level 2 record, because the loop steps through
    /// the array by this struct's marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LOCALGROUP_MEMBERS_INFO_2
    {
        public nint Sid;
        public int SidUsage;
        public string DomainAndName;
    }

    /// <summary>
    /// Must match the native level 1 layout so that Flags lands at the right offset. Only Flags is
    /// read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_1
    {
        public string Name, Password;
        public int PasswordAge, Priv;
        public string? HomeDir, Comment;
        public int Flags;
        public string? ScriptPath;
    }

    /// <summary>Il nome del gruppo può essere localizzato: si risolve dal SID.</summary>
    public static List<LocalAdminMember> Collect()
    {
        // Translate yields a domain-qualified name such as "BUILTIN\Administrators".
        var groupName = new System.Security.Principal.SecurityIdentifier(AdministratorsSid).Translate(typeof(System.Security.Principal.NTAccount)).Value;
        // Keeps the text after the backslash, so "BUILTIN\Administrators" becomes
        // "Administrators". With no backslash, IndexOf returns -1 and the +1 makes the slice start
        // at 0, keeping the whole string.
        var group = groupName[(groupName.IndexOf('\\') + 1)..];
        var machine = Environment.MachineName;
        // May be null. Source then falls back to comparing the domain prefix of the member name
        // with the machine name.
        var machineSid = MachineDomainSid(machine);
        var result = new List<LocalAdminMember>();

        var resume = nint.Zero;
        var rc = NetLocalGroupGetMembers(null, group, 2, out var buf, MAX_PREFERRED_LENGTH, out var read, out _, ref resume);
        // Any non-zero status aborts the whole collection. SecurityCollector records it as a
        // LocalAdmins error.
        if (rc != NERR_Success) throw new InvalidOperationException("NetLocalGroupGetMembers ha restituito " + rc);
        try
        {
            // Entries sit back to back, so entry i starts at buf + i * entrySize.
            var entrySize = Marshal.SizeOf<LOCALGROUP_MEMBERS_INFO_2>();
            for (var i = 0; i < read; i++)
            {
                var info = Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_2>(buf + i * entrySize);
                // Copies the SID out of the native buffer before the buffer is freed.
                var sid = new System.Security.Principal.SecurityIdentifier(info.Sid);
                var usage = info.SidUsage;
                // A member counts as orphaned when its SID type is deleted or unknown, or when no
                // name was resolved. Such a member is reported by its SID string with kind
                // "unknown".
                var orphan = usage is SidTypeDeletedAccount or SidTypeUnknown || string.IsNullOrEmpty(info.DomainAndName);
                var source = Source(sid, info.DomainAndName, machine, machineSid);
                var m = new LocalAdminMember
                {
                    Name = orphan ? sid.Value : info.DomainAndName,
                    Kind = orphan ? "unknown" : usage == SidTypeUser ? "user" : usage is SidTypeGroup or SidTypeAlias or SidTypeWellKnownGroup ? "group" : "unknown",
                    Source = source,
                    BuiltInAdministrator = source == "local" && sid.Value.EndsWith("-500", StringComparison.Ordinal),
                };
                // Disabled is filled only for local users and stays unset for every other member.
                if (source == "local" && m.Kind == "user") m.Disabled = LocalUserDisabled(m.Name);
                result.Add(m);
            }
        }
        finally { NetApiBufferFree(buf); }
        return result;
    }

    /// <summary>S-1-12-1- = Azure AD/Entra; appartiene all'account domain della macchina = locale (anche se rinominato); altrimenti domain o builtin.</summary>
    private static string Source(System.Security.Principal.SecurityIdentifier sid, string? domainAndName, string machine, System.Security.Principal.SecurityIdentifier? machineSid)
    {
        var v = sid.Value;
        // Checks run in order, so a SID matching the first prefix never reaches the account-domain
        // tests.
        if (v.StartsWith("S-1-12-1-", StringComparison.Ordinal)) return "azuread";
        if (!v.StartsWith("S-1-5-21-", StringComparison.Ordinal)) return "builtin";
        // Example: member "S-1-5-21-1-2-3-1001" has account domain "S-1-5-21-1-2-3". When that
        // equals the machine SID the member is local, even if the account was renamed.
        if (machineSid is not null && sid.AccountDomainSid == machineSid) return "local";
        // A null name gives a null prefix, which never equals the machine name, so the result is
        // "domain".
        return string.Equals(domainAndName?.Split('\\')[0], machine, StringComparison.OrdinalIgnoreCase) ? "local" : "domain";
    }

    private static System.Security.Principal.SecurityIdentifier? MachineDomainSid(string machine)
    {
        try
        {
            // Translating the bare machine name resolves to the machine's own account domain SID.
            // Failure of any kind is caught below and yields null.
            var sid = (System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(machine).Translate(typeof(System.Security.Principal.SecurityIdentifier));
            // Accepts only the prefix followed by three sub-authorities. "S-1-5-21-1-2-3" splits
            // into 7 parts, while a SID with an extra RID gives 8 and is rejected.
            return sid.Value.StartsWith("S-1-5-21-", StringComparison.Ordinal) && sid.Value.Split('-').Length == 7 ? sid : null;
        }
        catch { return null; }
    }

    private static bool? LocalUserDisabled(string domainAndName)
    {
        // The API takes the bare user name, so "PC01\bob" becomes "bob".
        var user = domainAndName[(domainAndName.IndexOf('\\') + 1)..];
        // Returns null, meaning unknown, when the lookup fails. No buffer is freed on this path.
        if (NetUserGetInfo(null, user, 1, out var buf) != NERR_Success) return null;
        try
        {
            var info = Marshal.PtrToStructure<USER_INFO_1>(buf);
            return (info.Flags & UF_ACCOUNTDISABLE) != 0;
        }
        finally { NetApiBufferFree(buf); }
    }
}
