/*
 * Reads monitor identity data from the root\wmi WmiMonitorID class, skips synthetic entries whose
 * manufacturer is "MS_", and builds one MonitorInfo per remaining instance. Each record marks a
 * display as internal by substring matches on its WMI instance name.
 */
using System.Collections.Generic;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>root\wmi: identificativo produttore per modello (EDID del monitor).</summary>
internal static class MonitorCollector
{
    public static List<MonitorInfo> Collect()
    {
        var result = new List<MonitorInfo>();
        // A 30-second query timeout is passed so a stalled WMI provider cannot hold up the caller
        // indefinitely.
        foreach (var o in Wmi.Query(@"root\wmi", "SELECT InstanceName, ManufacturerName, UserFriendlyName, SerialNumberID, YearOfManufacture FROM WmiMonitorID", timeoutSeconds: 30))
        {
            // Defaults to an empty string so the Contains checks below never run on null.
            var instance = Wmi.Str(o, "InstanceName") ?? "";
            var mfg = Wmi.UShortText(o, "ManufacturerName"); // nomi PnP a 3 lettere: MS_ = monitor senza EDID valido (WMI sintetico)
            // Entries with manufacturer "MS_" are skipped.
            if (mfg == "MS_") continue;
            // Internal is true when the instance name contains any of the seven three-letter codes
            // listed, compared without regard to case. Any other instance is reported as not
            // internal.
            result.Add(new MonitorInfo
            {
                Manufacturer = mfg,
                Model = Wmi.UShortText(o, "UserFriendlyName"),
                SerialNumber = Wmi.UShortText(o, "SerialNumberID"),
                YearOfManufacture = (int?)Wmi.Long(o, "YearOfManufacture"),
                Internal = instance.Contains("LGD", StringComparison.OrdinalIgnoreCase) || instance.Contains("AUO", StringComparison.OrdinalIgnoreCase) || instance.Contains("BOE", StringComparison.OrdinalIgnoreCase)
                   || instance.Contains("SDC", StringComparison.OrdinalIgnoreCase) || instance.Contains("IVO", StringComparison.OrdinalIgnoreCase) || instance.Contains("CMN", StringComparison.OrdinalIgnoreCase)
                   || instance.Contains("CSO", StringComparison.OrdinalIgnoreCase),
            });
        }
        return result;
    }
}
