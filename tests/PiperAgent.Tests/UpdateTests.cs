using System.Text.Json;
using PiperAgent.Client;
using PiperAgent.Contract;
using PiperAgent.Service;

namespace PiperAgent.Tests;

public sealed class UpdateTests : AgentStateTest
{
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>Un manifest valido per la 0.7.0, modificato da change e firmato con la chiave del test.</summary>
    private (string Text, string Signature) Signed(Action<UpdateManifest>? change = null)
    {
        // Every field here passes the rules, so each change in the tests below breaks exactly one
        // rule.
        var m = new UpdateManifest { Version = "0.7.0", Sha256 = Sha, Size = 5_000_000, Url = "/download/PiperAgent-0.7.0.exe", Channel = "stabile" };
        change?.Invoke(m);
        return TestKey.Sign(m);
    }

    private UpdateVerifier.Result Verify(Action<UpdateManifest>? change = null)
    {
        var (text, sig) = Signed(change);
        return UpdateVerifier.Verify(text, sig, TestKey.PublicKey);
    }

    [Fact]
    public void A_signed_manifest_passes_and_one_that_breaks_a_rule_is_refused()
    {
        var ok = Verify();
        Assert.Null(ok.Error);
        Assert.Equal("/download/PiperAgent-0.7.0.exe", ok.Manifest!.Url);

        Assert.Equal("indirizzo non ammesso", Verify(m => m.Url = "/altro/PiperAgent.exe").Error);
        // A path that starts with the allowed prefix but climbs out of it with ".." must still be
        // refused.
        Assert.Equal("indirizzo non ammesso", Verify(m => m.Url = "/download/../PiperAgent.exe").Error);
        // These sizes probe both ends of the accepted range, just outside each edge; the base
        // manifest's 5,000,000 sits inside it.
        Assert.Equal("dimensione non plausibile", Verify(m => m.Size = 999_999).Error);
        Assert.Equal("dimensione non plausibile", Verify(m => m.Size = 400_000_001).Error);
        Assert.Equal("canale non valido", Verify(m => m.Channel = "beta").Error);
        Assert.Equal("versione non valida", Verify(m => m.Version = "0.7.x").Error);
        // La versione a due parti vale come "0.7.0".
        Assert.Null(Verify(m => m.Version = "0.7").Error);
    }

    [Fact]
    public void At_most_three_attempts_a_version_in_24_hours_one_hour_apart()
    {
        Assert.True(UpdateFiles.MayAttempt("0.7.0"));
        UpdateFiles.RecordAttempt("0.7.0");
        // A single recorded attempt already blocks a retry, because less than an hour has passed;
        // other versions keep their own allowance.
        Assert.False(UpdateFiles.MayAttempt("0.7.0"));
        Assert.True(UpdateFiles.MayAttempt("0.8.0"));

        // Writes the state file directly to backdate the last attempt, since the test cannot move
        // the clock.
        void Attempts(int count, double hoursAgo) => File.WriteAllText(StatePath("update-tentativi.json"),
            JsonSerializer.Serialize(new { Version = "0.7.0", LastUtc = DateTime.UtcNow.AddHours(-hoursAgo), Count = count }));
        Attempts(2, 1.1);
        Assert.True(UpdateFiles.MayAttempt("0.7.0"));
        Attempts(3, 1.1);
        Assert.False(UpdateFiles.MayAttempt("0.7.0"));
        // After 24 hours the count no longer blocks, even at three.
        Attempts(3, 24.1);
        Assert.True(UpdateFiles.MayAttempt("0.7.0"));
    }

    [Fact]
    public void A_bad_version_is_refused_for_seven_days()
    {
        UpdateFiles.MarkBad("0.7.0");
        // "0.7" must match the stored "0.7.0".
        Assert.True(UpdateFiles.IsBad("0.7"));
        Assert.False(UpdateFiles.IsBad("0.7.1"));

        File.WriteAllText(StatePath("update-bad.json"),
            JsonSerializer.Serialize(new { Version = "0.7.0", Utc = DateTime.UtcNow.AddDays(-7.1) }));
        Assert.False(UpdateFiles.IsBad("0.7.0"));
    }

    [Fact]
    public void A_pending_update_is_confirmed_only_by_the_process_of_its_version()
    {
        UpdateFiles.WritePending("0.7.0", "0.6.0");
        // The process still running the old version must not confirm the update.
        Assert.False(UpdateFiles.ConfirmIfPending("0.6.0"));
        Assert.False(UpdateFiles.IsConfirmed("0.7.0"));

        Assert.True(UpdateFiles.ConfirmIfPending("0.7.0"));
        Assert.True(UpdateFiles.IsConfirmed("0.7.0"));

        // Un nuovo aggiornamento non eredita la conferma del precedente.
        UpdateFiles.WritePending("0.7.0", "0.6.0");
        Assert.False(UpdateFiles.IsConfirmed("0.7.0"));
    }

    [Fact]
    public async Task An_offer_signed_by_another_key_downloads_nothing()
    {
        using var server = new TestServer();
        using var temp = new TempLog();
        using var client = new ServerClient(server.Url, "0.6.0");
        var (text, sig) = Signed();

        await UpdateManager.TryAsync(client, new UpdateInfo { Version = "0.7.0", Sha256 = Sha, Manifest = text, Signature = sig }, "0.6.0", temp.Log, CancellationToken.None);

        Assert.Contains("Aggiornamento ignorato: firma non valida.", temp.Text());
        // Refusal must happen before any download request reaches the server.
        Assert.Empty(server.Requests);
    }
}
