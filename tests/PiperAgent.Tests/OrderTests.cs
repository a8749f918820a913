using PiperAgent.Client;
using PiperAgent.Contract;
using PiperAgent.Service;

namespace PiperAgent.Tests;

public sealed class OrderTests
{
    private static readonly Guid Device = Guid.NewGuid();
    private static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>Un ordine di installazione stampante valido per Device, modificato da change e firmato con la chiave del test.</summary>
    private OrderInfo Signed(Action<OrderManifest>? change = null)
    {
        var m = new OrderManifest
        {
            Kind = OrderVerifier.Kind,
            Id = Guid.NewGuid(),
            Devices = [Device],
            IssuedUtc = Now.AddHours(-1).ToString("o"),
            ExpiresUtc = Now.AddDays(2).ToString("o"),
            Action = OrderVerifier.InstallPrinter,
            Printer = new PrinterOrder { Ip = "192.168.1.50", ReferenceIp = "192.168.1.49", Name = "Ufficio (piano 1)", Driver = "Kyocera KX", Duplex = "lato-lungo", Color = true },
        };
        change?.Invoke(m);
        var (text, sig) = TestKey.Sign(m);
        return new OrderInfo { Manifest = text, Signature = sig };
    }

    [Fact]
    public void A_signed_printer_order_for_this_device_passes()
    {
        var r = OrderVerifier.Verify(Signed(), Device, Now, TestKey.PublicKey);

        Assert.Null(r.Error);
        Assert.True(r.Signed);
        Assert.Equal("192.168.1.50", r.Order!.Printer!.Ip);
    }

    [Fact]
    public void Orders_that_break_a_rule_are_refused()
    {
        var changed = Signed();
        changed.Manifest = changed.Manifest!.Replace("192.168.1.50", "192.168.1.51");
        var cases = new (OrderInfo Order, Guid Device, string Error)[]
        {
            (changed, Device, "firma non valida"),
            (Signed(), Guid.NewGuid(), "questo PC non e' nell'elenco dell'ordine"),
            (Signed(m => m.ExpiresUtc = Now.AddMinutes(-1).ToString("o")), Device, "ordine scaduto"),
            (Signed(m => m.ExpiresUtc = Now.AddDays(31).ToString("o")), Device, "scadenza troppo lunga"),
            (Signed(m => { m.IssuedUtc = Now.AddDays(2).ToString("o"); m.ExpiresUtc = Now.AddDays(3).ToString("o"); }), Device, "ordine emesso nel futuro (orologio?)"),
            (Signed(m => m.Printer!.Ip = "8.8.8.8"), Device, "indirizzo non ammesso"),
            (Signed(m => m.Printer!.Ip = m.Printer.ReferenceIp), Device, "stampante e riferimento coincidono"),
            (Signed(m => m.Printer!.Name = "Ufficio; del *"), Device, "nome o driver con caratteri non ammessi"),
            (Signed(m => m.Printer!.Duplex = "si"), Device, "fronte-retro non valido"),
            (Signed(m => m.Action = "formatta-disco"), Device, "azione sconosciuta: formatta-disco"),
        };

        foreach (var (order, device, error) in cases)
            Assert.Equal(error, OrderVerifier.Verify(order, device, Now, TestKey.PublicKey).Error);
    }

    [Fact]
    public async Task The_embedded_key_refuses_an_order_signed_by_another_key_and_no_result_is_sent()
    {
        using var server = new TestServer();
        using var temp = new TempLog();
        using var client = new ServerClient(server.Url, "0.6.0");

        await OrderManager.HandleAsync(client, new AgentState { Server = server.Url, DeviceId = Device }, [Signed()], temp.Log, CancellationToken.None);

        Assert.Contains("Ordine ignorato: firma non valida.", temp.Text());
        Assert.Empty(server.Requests);
    }
}
