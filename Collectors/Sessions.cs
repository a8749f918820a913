/*
 * Lists the user sessions signed in on the local machine and adds helpers to choose one, format it
 * and read the last recorded logon. List enumerates the sessions, queries user, domain and remote
 * flag per session, resolves a SID through NTAccount translation, and skips sessions without a
 * user name. Every native buffer is freed in a finally block after its contents are copied out,
 * and each call passes a zero server handle. Pick, Display and LastLoggedOnUser don't call into
 * wtsapi32.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>
/// Logged-on session enumeration via wtsapi32: who is signed in, with user, domain, state, remote-ness and SID.
/// </summary>
public static class Sessions
{
    /// <summary>
    /// Info-class values for WTSQuerySessionInformation: user and domain come back as UTF-16
    /// strings, and the remote flag as a byte.
    /// </summary>
    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;
    private const int WTSIsRemoteSession = 29;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint hServer, int reserved, int version, out nint ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint p);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, int infoClass, out nint buffer, out int bytes);

    /// <summary>
    /// Sequential layout must match the native row so that List can step through the returned array
    /// using Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint pWinStationName;
        public int State;
    }

    /// <summary>
    /// Returns null when the query fails; otherwise the string is copied into managed memory before
    /// the native buffer is freed.
    /// </summary>
    private static string? QueryString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(nint.Zero, sessionId, infoClass, out var p, out _)) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { WTSFreeMemory(p); }
    }

    private static bool QueryRemote(int sessionId)
    {
        if (!WTSQuerySessionInformation(nint.Zero, sessionId, WTSIsRemoteSession, out var p, out var bytes)) return false;
        // The flag is a one-byte BOOLEAN: an empty buffer reports false instead of reading past it.
        try { return bytes >= sizeof(byte) && Marshal.ReadByte(p) != 0; }
        finally { WTSFreeMemory(p); }
    }

    /// <summary>
    /// Unlisted values keep their number, so 2 becomes "Other2"; Pick depends on the exact "Active"
    /// and "Disconnected" labels produced here.
    /// </summary>
    private static string StateName(int s) => s switch
    {
        0 => "Active",
        1 => "Connected",
        4 => "Disconnected",
        5 => "Idle",
        _ => "Other" + s,
    };

    public static List<SessionInfo> List()
    {
        var result = new List<SessionInfo>();
        // On failure the empty list is returned before the try, so there is no buffer to free.
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var list, out var count)) return result;
        try
        {
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                // Row i starts i * size bytes into the array; in a 64-bit process the row is 24
                // bytes (int, padding, pointer, int, padding), so the third row starts 48 bytes
                // in.
                var row = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                var user = QueryString(row.SessionId, WTSUserName);
                if (string.IsNullOrWhiteSpace(user)) continue; // services/listeners carry no interactive user
                var domain = QueryString(row.SessionId, WTSDomainName);

                string? sid = null;
                try
                {
                    // Without a domain the bare user name is translated; Translate throws when the
                    // name can't be mapped, which the catch turns into a null Sid.
                    var account = string.IsNullOrEmpty(domain) ? new NTAccount(user) : new NTAccount(domain, user);
                    sid = ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
                }
                catch { /* unresolvable account (e.g. offline domain) — leave null */ }

                result.Add(new SessionInfo
                {
                    SessionId = row.SessionId,
                    State = StateName(row.State),
                    User = user,
                    Domain = string.IsNullOrEmpty(domain) ? null : domain,
                    Remote = QueryRemote(row.SessionId),
                    Sid = sid,
                });
            }
        }
        finally
        {
            // Runs even if a per-session query throws, so the enumeration array is released on
            // every path after a successful enumerate.
            WTSFreeMemory(list);
        }
        return result;
    }

    /// <summary>
    /// User is dereferenced without a null check; sessions from List always carry a non-blank user.
    /// </summary>
    public static string Display(SessionInfo s) =>
        string.IsNullOrEmpty(s.Domain) ? s.User! : $"{s.Domain}\\{s.User}";

    /// <summary>Prefer a live Active session, otherwise the first Disconnected one.</summary>
    public static SessionInfo? Pick(IEnumerable<SessionInfo> sessions) =>
        sessions.FirstOrDefault(s => s.State == "Active")
        ?? sessions.FirstOrDefault(s => s.State == "Disconnected");

    /// <summary>Last interactive logon as recorded by LogonUI in the LastLoggedOnUser value.
    /// Returns null when nothing is recorded.</summary>
    public static string? LastLoggedOnUser()
    {
        // A missing key yields null, and the null-conditional then returns null; a non-string
        // value also becomes null through the as cast.
        using var logonUi = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI");
        return logonUi?.GetValue("LastLoggedOnUser") as string;
    }
}
