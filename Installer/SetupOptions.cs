namespace PiperAgent.Installer;

public sealed record SetupOptions(
    bool Silent,
    string Server,
    bool KeepState,
    string[] RawArgs)
{
    /// <summary>
    /// Flags are matched exactly and case-sensitively; unknown arguments are ignored and kept in
    /// RawArgs.
    /// </summary>
    public static SetupOptions Parse(string[] args) => new(
        Silent:    Enumerable.Contains(args, "--silent"),
        // Default = il nostro server di produzione: facciamo il
        // setup con un semplice doppio clic in GUI, senza badiare agli argomenti da
        // riga di comando. `--server` resta per l'IT degli abbonati che hanno una
        // propria istanza self-hosted.
        Server:    Arg("--server", args) ?? "https://agent.example",
        KeepState: Enumerable.Contains(args, "--keep-state"),
        RawArgs:   args);

    static string? Arg(string n, string[] a)
    {
        var i = Array.IndexOf(a, n);
        // Yields null when the flag is absent or is the last argument, so a bare "--server" falls
        // back to the default; only the first occurrence counts.
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
}
