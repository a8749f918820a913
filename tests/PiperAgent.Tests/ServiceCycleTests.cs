using System.Text.Json;
using PiperAgent.Client;
using PiperAgent.Service;

namespace PiperAgent.Tests;

public sealed class ServiceCycleTests : AgentStateTest
{
    [Fact]
    public async Task Unregistered_state_is_noted_in_the_log_and_nothing_is_sent()
    {
        using var server = new TestServer();
        using var temp = new TempLog();
        File.WriteAllText(StatePath("stato.json"),
            JsonSerializer.Serialize(new AgentState { Server = server.Url, StartupDelaySecondsOverride = 0 }));

        using var cts = new CancellationTokenSource();
        var run = new AgentLoop("0.6.0", temp.Log).RunAsync(cts.Token);
        for (var i = 0; i < 100 && !temp.Text().Contains("Non registrato"); i++) await Task.Delay(100);
        cts.Cancel();
        await run;

        var text = temp.Text();
        Assert.Contains("Attesa iniziale di 0 s.", text);
        Assert.Contains("WARN  Non registrato (stato mancante o incompleto)", text);
        Assert.Contains("Servizio in arresto.", text);
        Assert.Empty(server.Requests);
    }
}
