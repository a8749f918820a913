using PiperAgent.Installer;

namespace PiperAgent.Tests;

public sealed class SetupOptionsTests
{
    [Fact]
    public void Flags_are_read_and_a_bare_trailing_server_falls_back_to_the_default()
    {
        var opt = SetupOptions.Parse(["--silent", "--server", "http://127.0.0.1:5080", "--keep-state"]);
        Assert.Equal((true, "http://127.0.0.1:5080", true), (opt.Silent, opt.Server, opt.KeepState));

        var bare = SetupOptions.Parse(["--uninstall", "--server"]);
        Assert.Equal((false, "https://agent.example", false), (bare.Silent, bare.Server, bare.KeepState));
    }
}
