using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>
/// Impronta dell'inventario per il server: cambia solo se cambia il PC, non a ogni raccolta.
/// </summary>
public static class InventoryHasher
{
    /// <summary>
    /// SHA-256 in lowercase hex of the inventory JSON, without CollectedAtUtc and the Agent block
    /// (version, account and timings of the run), which change at every collection.
    /// </summary>
    public static string Compute(Inventory inv)
    {
        var json = JsonSerializer.SerializeToNode(inv)!.AsObject();
        json.Remove(nameof(Inventory.CollectedAtUtc));
        json.Remove(nameof(Inventory.Agent));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json.ToJsonString()))).ToLowerInvariant();
    }
}
