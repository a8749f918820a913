// Sostituto di prova del server PiperAgent, che qui non c'è: registrazione, heartbeat e inventario,
// tenuti in memoria. Non emette ordini né aggiornamenti (non ha chiavi di firma).
// Avvio: dotnet run --project stubs/PiperServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PiperAgent.Collectors;
using PiperAgent.Contract;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();

// Impostazioni: --Customer "Nome" e --NextHeartbeatSeconds 900 (o appsettings / variabili d'ambiente).
var customer = app.Configuration["Customer"] ?? "Cliente di prova";
var nextHeartbeat = app.Configuration.GetValue("NextHeartbeatSeconds", 900);

// Dispositivi registrati, per secret.
var devices = new ConcurrentDictionary<string, Device>();

Device? Caller(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ", StringComparison.Ordinal) && devices.TryGetValue(auth[7..], out var d) ? d : null;
}

app.MapPost("/v1/enroll", (EnrollRequest req) =>
{
    var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    var device = new Device(Guid.NewGuid(), req.Computer?.Name);
    devices[secret] = device;
    Console.WriteLine($"enroll: {device.Name} (seriale {req.Computer?.SerialNumber}, agente {req.AgentVersion}) -> DeviceId {device.Id}, cliente {customer}");
    return new EnrollResponse { DeviceId = device.Id, Customer = customer, Secret = secret };
});

app.MapPost("/v1/heartbeat", (HttpRequest http, HeartbeatRequest req) =>
{
    if (Caller(http) is not { } device)
    {
        Console.WriteLine("heartbeat: bearer sconosciuto -> 401");
        return Results.Unauthorized();
    }
    // L'inventario serve se non ne è mai arrivato uno o se l'impronta del PC è cambiata.
    var send = device.InventoryHash is null || device.InventoryHash != req.InventoryHash;
    Console.WriteLine($"heartbeat: {device.Id} ({device.Name}), impronta {req.InventoryHash}, utente {req.ActiveUser}, IP {req.PrimaryIp} -> sendInventory {send}");
    return Results.Ok(new HeartbeatResponse { SendInventory = send, NextHeartbeatSeconds = nextHeartbeat });
});

app.MapPost("/v1/inventory", (HttpRequest http, Inventory inv) =>
{
    if (Caller(http) is not { } device)
    {
        Console.WriteLine("inventory: bearer sconosciuto -> 401");
        return Results.Unauthorized();
    }
    device.Inventory = inv;
    device.InventoryHash = InventoryHasher.Compute(inv);
    Console.WriteLine($"inventory: {device.Id} ({device.Name}), {inv.Software?.Count ?? 0} programmi, {inv.Errors.Count} errori dei collector -> impronta {device.InventoryHash}");
    return Results.Ok(new InventoryResponse());
});

app.Run();

sealed class Device(Guid id, string? name)
{
    public Guid Id { get; } = id;
    public string? Name { get; } = name;
    public Inventory? Inventory { get; set; }
    public string? InventoryHash { get; set; }
}
