/*
 * Runs WQL queries and flattens each result object into a case-insensitive property-name
 * dictionary. The extension members then read typed values from those rows, returning null for any
 * missing, null, blank or unconvertible value.
 */
using System.Management;

namespace PiperAgent.Collectors;

internal static class Wmi
{
    /// <summary>Runs a WQL query, returning each row as a property-name → value dictionary.</summary>
    public static List<Dictionary<string, object?>> Query(string scope, string query, int timeoutSeconds = 30)
    {
        var rows = new List<Dictionary<string, object?>>();
        // ReturnImmediately false makes Get wait for the full result set rather than streaming it.
        var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(timeoutSeconds), ReturnImmediately = false };
        using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query), options);
        using var results = searcher.Get();
        // Each object is disposed after its property values are copied into the row.
        foreach (var mo in results)
        using (mo)
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in mo.Properties) row[p.Name] = p.Value;
            rows.Add(row);
        }
        return rows;
    }

    extension(Dictionary<string, object?> row)
    {
        public string? Str(string key)
        {
            if (!row.TryGetValue(key, out var v) || v is null) return null;
            var s = v.ToString()?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        // Parses the value's text, so integer types and numeric strings convert, but a double such
        // as 1.5 yields null.
        public long? Long(string key) =>
            row.TryGetValue(key, out var v) && v is not null && long.TryParse(v.ToString(), out var n) ? n : null;

        public bool? Bool(string key) =>
            row.TryGetValue(key, out var v) && v is bool b ? b : null;

        // Reads a ushort array as UTF-16 code units up to the first zero, so {65, 66, 0, 67} gives
        // "AB".
        public string? UShortText(string key)
        {
            if (!row.TryGetValue(key, out var v) || v is not ushort[] chars) return null;
            var s = new string(chars.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()).Trim();
            return s.Length == 0 ? null : s;
        }
    }
}
