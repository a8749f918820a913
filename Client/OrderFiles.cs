/*
 * Keeps a JSON list of executed orders and their outcomes in the agent folder, so a redelivered
 * order can be found by Id and not run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

// Ordini gia' eseguiti e loro esito, cosi' che riconsegnarli non li riapplichi.
namespace PiperAgent.Client;

public static class OrderFiles
{
    private static string FilePath => Path.Combine(AgentState.Directory, "ordini-eseguiti.json");

    public sealed record Entry(Guid Id, string Outcome, string? Detail, DateTime Utc);

    public static Entry? Find(Guid id) => ReadAll().FirstOrDefault(e => e.Id == id);

    public static void Record(Entry e)
    {
        // Any entry with the same Id is replaced, so Ids stay unique. After sorting newest first,
        // only 200 entries remain, so an entry older than all 200 others is itself dropped.
        var all = ReadAll().Where(x => x.Id != e.Id).Append(e)
                   .OrderByDescending(x => x.Utc).Take(200).ToList();
        AgentState.EnsureDirectory();
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all));
        File.Move(tmp, FilePath, overwrite: true);
    }

    private static List<Entry> ReadAll()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (FileNotFoundException) { return new(); }
    }
}
