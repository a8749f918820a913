using PiperAgent.Client;
using PiperAgent.Contract;

namespace PiperAgent.Service;

/// <summary>
/// Gestione degli ordini ricevuti nell'heartbeat: verifica firma e validità,
/// esegue al massimo 5 ordini per ciclo, conserva l'esito in locale (per non ripetere un ordine) e
/// lo comunica al server. Eseguito dopo l'invio dell'inventario e prima dell'aggiornamento.
/// </summary>
public static class OrderManager
{
    // Chiave pubblica per la verifica della firma degli ordini.
    private const string OrderSigningPublicKey = OrderVerifier.OrderPublicKeyBase64;

    public static async Task HandleAsync(ServerClient client, AgentState st, List<OrderInfo> orders, FileLog log, CancellationToken ct)
    {
        // Al massimo 5 ordini per ciclo.
        foreach (var item in orders.Take(5))
        {
            try
            {
                // Verification takes the device id and current time, so an order signed for
                // another device or outside its validity yields an error.
                var v = OrderVerifier.Verify(item, st.DeviceId, DateTime.UtcNow, OrderSigningPublicKey);
                OrderManifest order;
                if (!v.Signed || v.Order is null)
                {
                    log.Warn("Ordine ignorato: " + v.Error + ".");
                    // An unsigned or unparsable order leaves no record and sends no result.
                    continue; // invalido = ignorato, nessun esito registrato
                }
                order = v.Order;

                // A recorded entry means the order already ran. Only its result is sent again, so
                // a repeated order never runs twice.
                var done = OrderFiles.Find(order.Id);
                if (done is null)
                {
                    string outcome, detail;
                    // The order is signed but fails validation: it is recorded as refused without
                    // running.
                    if (v.Error is not null)
                    {
                        outcome = "rifiutato";
                        detail = v.Error;
                        log.Warn($"Ordine {order.Id} rifiutato: {v.Error}.");
                    }
                    else
                    {
                        log.Info($"Ordine {order.Id} ({order.Action}): eseguo.");
                        (outcome, detail) = order.Action == OrderVerifier.InstallPrinter
                            ? await PrinterInstaller.RunAsync(order.Printer, ct)
                            : ("rifiutato", "azione sconosciuta");
                        log.Info($"Ordine {order.Id}: {outcome} - {detail}");
                    }

                    done = new OrderFiles.Entry(order.Id, outcome, detail, DateTime.UtcNow);
                    // The result is recorded before the send, so a failed report keeps the result
                    // and is retried without running the order again.
                    OrderFiles.Record(done);
                }

                var res = await client.SendOrderResultAsync(st, new OrderResultRequest
                {
                    OrderId = done.Id,
                    Outcome = done.Outcome,
                    Detail = done.Detail,
                }, ct);
                if (res.Status != SendStatus.Ok)
                    log.Warn($"Esito dell'ordine {done.Id} non inviato ({res.Status} {res.Detail}): lo rimando al prossimo contatto.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes up to the loop, while any other error only skips this order.
                throw; // arresto del servizio
            }
            catch (Exception ex)
            {
                log.Warn("Gestione ordine non riuscita: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
