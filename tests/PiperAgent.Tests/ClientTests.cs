using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PiperAgent.Client;
using PiperAgent.Collectors;
using PiperAgent.Contract;

namespace PiperAgent.Tests;

public sealed class ClientTests
{
    [Fact]
    public async Task Each_server_answer_maps_to_the_status_the_agent_acts_on()
    {
        using var server = new TestServer();
        using var client = new ServerClient(server.Url, "0.6.0");
        var cases = new (int Code, SendStatus Status, string? Detail)[]
        {
            (200, SendStatus.Ok, null),
            (401, SendStatus.Unauthorized, null),
            (403, SendStatus.Revoked, null),
            (409, SendStatus.Conflict, null),
            (422, SendStatus.Rejected, "422"),
            (429, SendStatus.RateLimited, null),
            (500, SendStatus.ServerError, "500"),
        };
        foreach (var (code, status, detail) in cases)
        {
            server.Status = code;
            var r = await client.EnrollAsync(new EnrollRequest { Code = "" });
            Assert.Equal((status, detail), (r.Status, r.Detail));
        }

        using var nobody = new ServerClient($"http://127.0.0.1:{TestServer.FreePort()}", "0.6.0");
        var down = await nobody.EnrollAsync(new EnrollRequest { Code = "" });
        Assert.Equal(SendStatus.NetworkError, down.Status);
        Assert.StartsWith("HttpRequestException", down.Detail);
    }

    [Fact]
    public async Task The_inventory_goes_out_as_gzip_camelCase_JSON_with_the_same_fingerprint()
    {
        using var server = new TestServer();
        using var client = new ServerClient(server.Url, "0.6.0");
        var inv = new Inventory
        {
            CollectedAtUtc = DateTime.UtcNow,
            Computer = { Name = "PC-UFFICIO", SerialNumber = "SN-123" },
            Software = [new SoftwareItem { Name = "7-Zip", Version = "24.08", Scope = "machine" }],
        };

        var r = await client.SendInventoryAsync(new AgentState { Server = server.Url }, inv);

        Assert.Equal(SendStatus.Ok, r.Status);
        var sent = Assert.Single(server.Requests);
        Assert.Equal("/v1/inventory", sent.Path);
        Assert.Equal("gzip", sent.Headers["Content-Encoding"]);
        using var gz = new GZipStream(new MemoryStream(sent.Body), CompressionMode.Decompress);
        var json = new StreamReader(gz).ReadToEnd();
        Assert.Contains("\"computer\":{\"name\":\"PC-UFFICIO\",\"serialNumber\":\"SN-123\"}", json);
        Assert.Equal(InventoryHasher.Compute(inv), InventoryHasher.Compute(JsonSerializer.Deserialize<Inventory>(json, JsonSerializerOptions.Web)!));
    }

    [Fact]
    public async Task A_download_returns_its_SHA256_and_size_and_nothing_past_the_limit()
    {
        var data = RandomNumberGenerator.GetBytes(3000);
        using var server = new TestServer { Body = data };
        using var client = new ServerClient(server.Url, "0.6.0");
        var dest = Path.GetTempFileName();
        try
        {
            var ok = await client.DownloadAsync("/download/PiperAgent-0.7.0.exe", dest, 3000, CancellationToken.None);
            Assert.Equal((Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), 3000L), ok);
            Assert.Equal(data, File.ReadAllBytes(dest));

            // Oltre il limite: dalla lunghezza dichiarata e, senza di essa, dal conteggio dei byte.
            Assert.Null(await client.DownloadAsync("/download/PiperAgent-0.7.0.exe", dest, 2999, CancellationToken.None));
            server.Chunked = true;
            Assert.Null(await client.DownloadAsync("/download/PiperAgent-0.7.0.exe", dest, 2999, CancellationToken.None));
        }
        finally { File.Delete(dest); }
    }
}
