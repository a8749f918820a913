using PiperAgent.Collectors;
using PiperAgent.Contract;

namespace PiperAgent.Tests;

public sealed class InventoryHasherTests
{
    private static Inventory Inventory(DateTime collected, long ms, string serial = "SN-123", string program = "7-Zip") => new()
    {
        CollectedAtUtc = collected,
        Agent = { Version = "0.6.0", CollectionMs = ms, TimingsMs = { ["Computer"] = ms } },
        Computer = { Name = "PC-UFFICIO", SerialNumber = serial },
        Software = [new SoftwareItem { Name = program, Version = "24.08" }],
    };

    [Fact]
    public void The_fingerprint_follows_the_PC_and_not_the_collection()
    {
        var first = InventoryHasher.Compute(Inventory(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), 1200));

        Assert.Matches("^[0-9a-f]{64}$", first);
        Assert.Equal(first, InventoryHasher.Compute(Inventory(new DateTime(2026, 12, 2, 9, 30, 0, DateTimeKind.Utc), 3400)));
        Assert.NotEqual(first, InventoryHasher.Compute(Inventory(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), 1200, serial: "SN-999")));
        Assert.NotEqual(first, InventoryHasher.Compute(Inventory(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), 1200, program: "Firefox")));
    }
}
